namespace Velreza.Time;

/// <summary>
/// Identifies a series: its metric name and label set.
/// </summary>
public sealed record TimeSeriesKey(string MetricName, IReadOnlyDictionary<string, string> Labels);
