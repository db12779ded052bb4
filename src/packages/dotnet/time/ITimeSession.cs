/*
 * Declares the operations on an open time database. Registering a series or an event table returns
 * a ulong id, and the append, query, lookup and search calls then take that id. Every call returns
 * a Result holding either the value or an error, and the session is disposable.
 */
using Velreza.Results;

namespace Velreza.Time;

/// <summary>
/// An open time database: series of samples, event tables and their lookups.
/// </summary>
public interface ITimeSession : IDisposable
{
    Result<TimeDoctorReport> Doctor();

    /// <summary>
    /// The returned id is the seriesId that AppendSample, AppendSampleBatch, QueryRange and Last
    /// take.
    /// </summary>
    Result<ulong> RegisterSeries(TimeSeriesKey key);

    Result AppendSample(ulong seriesId, long timestampUnixNanos, double value);

    Result AppendSampleBatch(ulong seriesId, IReadOnlyList<TimeSample> samples);

    Result<IReadOnlyList<TimeSample>> QueryRange(ulong seriesId, long fromInclusive, long toExclusive, int limit);

    /// <summary>
    /// The sample type is nullable, so a successful result can still carry no sample.
    /// </summary>
    Result<TimeSample?> Last(ulong seriesId);

    Result<ulong> RegisterEventTable(TimeEventTableSchema schema);

    Result<ulong> AppendEvent(ulong tableId, long timestampUnixNanos, IReadOnlyList<TimeCell> cells);

    Result<IReadOnlyList<TimeWideEvent>> QueryEvents(ulong tableId, long fromInclusive, long toExclusive, int limit);

    Result<IReadOnlyList<TimeWideEvent>> LookupInverted(ulong tableId, ushort fieldOrdinal, string exactValue, int limit);

    Result<IReadOnlyList<TimeSearchHit>> SearchFullText(ulong tableId, ushort fieldOrdinal, string query, int limit);

    /// <summary>
    /// Takes one Unix-nanosecond cutoff and no series or table id, so it covers the whole session.
    /// </summary>
    Result<long> ApplyRetention(long retainAfterExclusiveUnixNanos);
}
