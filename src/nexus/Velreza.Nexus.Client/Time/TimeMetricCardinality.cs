namespace Velreza.Nexus.Client.Time;

/// <summary>
/// One entry in the server-reported top-N metric cardinality list.
/// </summary>
public sealed record TimeMetricCardinality(string MetricName, long SeriesCount);
