using System.Collections.Generic;

namespace Velreza.Nexus.Client.Time;

/// <summary>
/// One catalogued series: stable identifier, metric, full label bag, and the
/// number of samples currently published for it.
/// </summary>
public sealed record TimeSeriesCatalogEntry(
    ulong SeriesId,
    string MetricName,
    IReadOnlyDictionary<string, string> Labels,
    int SampleCount);
