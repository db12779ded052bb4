using System.Collections.Generic;

namespace Velreza.Nexus.Client.Time;

/// <summary>
/// Result of <see cref="NexusTimeSession.GetCardinality"/> — active series count and
/// the server-ranked top metrics by series count for the requested pool.
/// </summary>
public sealed record TimeCardinalitySnapshot(
    long ActiveSeriesCount,
    long TotalSampleCount,
    IReadOnlyList<TimeMetricCardinality> TopMetricsBySeriesCount);
