// Stands in for the Nexus server's time engine: keeps every logical database in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;

namespace NexusServer;

/// <summary>
/// In-memory time engine; data is kept apart per logical database, named by the x-nexus-database header.
/// Series and table ids are their positions (from 1) in their database.
/// </summary>
public sealed class TimeEngineService : NexusTimeEngineService.NexusTimeEngineServiceBase
{
    private static readonly NexusStatus Ok = new() { Code = "OK" };

    private readonly ConcurrentDictionary<string, TimeDatabase> _databases = new();

    private sealed record Series(string Key, TimeSeriesCatalogWire Entry, List<TimeSampleWire> Samples);

    private sealed record Table(string Name, List<TimeWideEventWire> Events);

    private sealed class TimeDatabase
    {
        public List<Series> Series { get; } = [];
        public List<Table> Tables { get; } = [];
        public ulong LastEventId { get; set; }
    }

    public override Task<TimePingResponse> Ping(TimePingRequest request, ServerCallContext context) =>
        Task.FromResult(new TimePingResponse { Status = Ok });

    public override Task<TimeDoctorResponse> Doctor(TimeDoctorRequest request, ServerCallContext context) =>
        Run(context, db => new TimeDoctorResponse
        {
            Status = Ok,
            ActiveSeriesCount = db.Series.Count,
            TotalSampleCount = db.Series.Sum(s => s.Samples.Count),
            ActiveEventTableCount = db.Tables.Count,
            TotalEventCount = db.Tables.Sum(t => t.Events.Count),
        });

    public override Task<TimeRegisterSeriesResponse> RegisterSeries(TimeRegisterSeriesRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            var key = string.Join('\n', request.Labels.Select(l => $"{l.Key}={l.Value}").Order().Prepend(request.MetricName));
            var series = db.Series.Find(s => s.Key == key);
            if (series is null)
            {
                var entry = new TimeSeriesCatalogWire { SeriesId = (ulong)db.Series.Count + 1, MetricName = request.MetricName };
                entry.Labels.Add(request.Labels);
                series = new Series(key, entry, []);
                db.Series.Add(series);
            }
            return new TimeRegisterSeriesResponse { Status = Ok, SeriesId = series.Entry.SeriesId };
        });

    public override Task<TimeAppendResponse> AppendSample(TimeAppendSampleRequest request, ServerCallContext context) =>
        AppendSamples(context, request.SeriesId,
            [new TimeSampleWire { TimestampUnixNanos = request.TimestampUnixNanos, Value = request.Value }]);

    public override Task<TimeAppendResponse> AppendSampleBatch(TimeAppendSampleBatchRequest request, ServerCallContext context) =>
        AppendSamples(context, request.SeriesId, request.Samples);

    public override Task<TimeQueryRangeResponse> QueryRange(TimeQueryRangeRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            if (ById(db.Series, request.SeriesId) is not { } series)
                return new TimeQueryRangeResponse { Status = NotFound("series", request.SeriesId) };
            var response = new TimeQueryRangeResponse { Status = Ok };
            response.Samples.Add(series.Samples
                .Where(s => s.TimestampUnixNanos >= request.FromInclusive && s.TimestampUnixNanos < request.ToExclusive)
                .OrderBy(s => s.TimestampUnixNanos)
                .Take(request.Limit));
            return response;
        });

    public override Task<TimeLastResponse> Last(TimeLastRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            if (ById(db.Series, request.SeriesId) is not { } series)
                return new TimeLastResponse { Status = NotFound("series", request.SeriesId) };
            var last = series.Samples.MaxBy(s => s.TimestampUnixNanos);
            return new TimeLastResponse { Status = Ok, HasSample = last is not null, Sample = last };
        });

    public override Task<TimeRegisterEventTableResponse> RegisterEventTable(TimeRegisterEventTableRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            var index = db.Tables.FindIndex(t => t.Name == request.TableName);
            if (index < 0)
            {
                db.Tables.Add(new Table(request.TableName, []));
                index = db.Tables.Count - 1;
            }
            return new TimeRegisterEventTableResponse { Status = Ok, TableId = (ulong)index + 1 };
        });

    public override Task<TimeAppendEventResponse> AppendEvent(TimeAppendEventRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            if (ById(db.Tables, request.TableId) is not { } table)
                return new TimeAppendEventResponse { Status = NotFound("table", request.TableId) };
            var stored = new TimeWideEventWire { EventId = ++db.LastEventId, TimestampUnixNanos = request.TimestampUnixNanos };
            stored.Cells.Add(request.Cells);
            table.Events.Add(stored);
            return new TimeAppendEventResponse { Status = Ok, EventId = stored.EventId };
        });

    public override Task<TimeEventsResponse> QueryEvents(TimeQueryEventsRequest request, ServerCallContext context) =>
        FindEvents(context, request.TableId, request.Limit,
            e => e.TimestampUnixNanos >= request.FromInclusive && e.TimestampUnixNanos < request.ToExclusive);

    public override Task<TimeEventsResponse> LookupInverted(TimeLookupInvertedRequest request, ServerCallContext context) =>
        FindEvents(context, request.TableId, request.Limit,
            e => CellText(e, request.FieldOrdinal) == request.ExactValue);

    public override Task<TimeSearchFullTextResponse> SearchFullText(TimeSearchFullTextRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            if (ById(db.Tables, request.TableId) is not { } table)
                return new TimeSearchFullTextResponse { Status = NotFound("table", request.TableId) };
            var words = Words(request.Query);
            var response = new TimeSearchFullTextResponse { Status = Ok };
            // Score: the share of the text's words that are query words.
            response.Hits.Add(table.Events
                .Select(e => (Event: e, Text: Words(CellText(e, request.FieldOrdinal))))
                .Where(x => x.Text.Length > 0 && words.All(x.Text.Contains))
                .Select(x => new TimeSearchHitWire
                {
                    EventId = x.Event.EventId,
                    TimestampUnixNanos = x.Event.TimestampUnixNanos,
                    Score = (double)x.Text.Count(words.Contains) / x.Text.Length,
                })
                .OrderByDescending(h => h.Score)
                .ThenBy(h => h.TimestampUnixNanos)
                .Take(request.Limit));
            return response;
        });

    public override Task<TimeListSeriesResponse> ListSeries(TimeListSeriesRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            var response = new TimeListSeriesResponse { Status = Ok };
            foreach (var s in db.Series.Take(request.Limit))
            {
                var entry = s.Entry.Clone();
                entry.SampleCount = s.Samples.Count;
                response.Series.Add(entry);
            }
            return response;
        });

    public override Task<TimeGetCardinalityResponse> GetCardinality(TimeGetCardinalityRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            var response = new TimeGetCardinalityResponse
            {
                Status = Ok,
                ActiveSeriesCount = db.Series.Count,
                TotalSampleCount = db.Series.Sum(s => s.Samples.Count),
            };
            response.TopMetricsBySeriesCount.Add(db.Series
                .GroupBy(s => s.Entry.MetricName)
                .Select(g => new TimeMetricCardinalityWire { MetricName = g.Key, SeriesCount = g.Count() })
                .OrderByDescending(m => m.SeriesCount)
                .ThenBy(m => m.MetricName, StringComparer.Ordinal)
                .Take(request.TopN));
            return response;
        });

    public override Task<TimeApplyRetentionResponse> ApplyRetention(TimeApplyRetentionRequest request, ServerCallContext context) =>
        Run(context, db =>
        {
            var cutoff = request.RetainAfterExclusiveUnixNanos;
            var removed = db.Series.Sum(s => s.Samples.RemoveAll(x => x.TimestampUnixNanos <= cutoff))
                + db.Tables.Sum(t => t.Events.RemoveAll(x => x.TimestampUnixNanos <= cutoff));
            return new TimeApplyRetentionResponse { Status = Ok, RemovedCount = removed };
        });

    private Task<TimeAppendResponse> AppendSamples(ServerCallContext context, ulong seriesId, IEnumerable<TimeSampleWire> samples) =>
        Run(context, db =>
        {
            if (ById(db.Series, seriesId) is not { } series)
                return new TimeAppendResponse { Status = NotFound("series", seriesId) };
            series.Samples.AddRange(samples);
            return new TimeAppendResponse { Status = Ok };
        });

    private Task<TimeEventsResponse> FindEvents(ServerCallContext context, ulong tableId, int limit, Func<TimeWideEventWire, bool> match) =>
        Run(context, db =>
        {
            if (ById(db.Tables, tableId) is not { } table)
                return new TimeEventsResponse { Status = NotFound("table", tableId) };
            var response = new TimeEventsResponse { Status = Ok };
            response.Events.Add(table.Events.Where(match).OrderBy(e => e.TimestampUnixNanos).Take(limit));
            return response;
        });

    private Task<T> Run<T>(ServerCallContext context, Func<TimeDatabase, T> work)
    {
        var db = _databases.GetOrAdd(context.RequestHeaders.GetValue("x-nexus-database") ?? string.Empty, _ => new TimeDatabase());
        lock (db)
            return Task.FromResult(work(db));
    }

    private static T? ById<T>(List<T> items, ulong id) where T : class =>
        id >= 1 && id <= (ulong)items.Count ? items[(int)id - 1] : null;

    private static NexusStatus NotFound(string kind, ulong id) =>
        new() { Code = "TIME_UNKNOWN_ID", Message = $"No {kind} with id {id} in this database." };

    /// <summary>The value of the event's cell at the ordinal, as text; null when absent or null.</summary>
    private static string? CellText(TimeWideEventWire e, uint ordinal)
    {
        if (ordinal >= e.Cells.Count || e.Cells[(int)ordinal].IsNull)
            return null;
        var cell = e.Cells[(int)ordinal];
        return cell.WireTypeName switch
        {
            "Int64" => cell.I64.ToString(CultureInfo.InvariantCulture),
            "UInt64" => cell.U64.ToString(CultureInfo.InvariantCulture),
            "Double" => cell.F64.ToString(CultureInfo.InvariantCulture),
            "Boolean" => cell.Boolean ? "true" : "false",
            _ => cell.Utf8,
        };
    }

    private static string[] Words(string? text) =>
        Regex.Split((text ?? string.Empty).ToLowerInvariant(), @"\W+").Where(w => w.Length > 0).ToArray();
}
