/*
 * Drives the time session API end to end through NexusClient and the server's in-memory time
 * engine. Each test opens its own database name on the shared fixture, so ids start again at 1 and
 * counts start at zero. Several expected values follow from that engine's rules: half-open time
 * ranges, sorting by timestamp on read, and the word-share score of full-text search. The last two
 * tests also tell apart errors the session raises before calling the server from codes the server
 * sends back.
 */
using Velreza.Nexus.Client.Time;
using Velreza.Results;
using Velreza.Time;

namespace Velreza.Nexus.Client.Tests;

/// <summary>
/// The time engine's jobs, through NexusClient.Connect against the stand-in server; each test has its own database.
/// </summary>
public sealed class TimeJobTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// Shared label set used by several tests; one test copies it to show that keys compare by
    /// content.
    /// </summary>
    private static readonly Dictionary<string, string> Web1 = new() { ["host"] = "web-1" };

    [Fact]
    public void Open_binds_blank_names_to_the_connection_database_and_Create_refuses_a_live_engine()
    {
        using var client = server.Connect("open");
        // A blank name binds the session to the connection's database, "open". That is why the
        // session opened by name below sees the one series registered here.
        Assert.True(client.Time.Open(" ").IsSuccess(out var bound, out _));
        bound!.RegisterSeries(new TimeSeriesKey("cpu", Web1));
        Assert.True(client.Time.OpenOrCreate("open").IsSuccess(out var named, out _));
        Assert.Single(((NexusTimeSession)named!).ListSeries().Value!);

        // Even a name not used before is refused with AlreadyExists.
        Assert.True(client.Time.Create("fresh").IsError(out var error));
        Assert.Equal(NexusErrors.AlreadyExists, error.Code);
    }

    [Fact]
    public void Series_store_samples_and_answer_ranges_and_the_last_sample()
    {
        var session = server.Open("series");
        var id = session.RegisterSeries(new TimeSeriesKey("cpu", Web1)).Value;
        // The server's key is the metric name plus the sorted key=value labels, compared exactly.
        // Getting the same id for " cpu " and a copied dictionary therefore means the session
        // trims the metric name before sending.
        Assert.Equal(id, session.RegisterSeries(new TimeSeriesKey(" cpu ", new Dictionary<string, string>(Web1))).Value);
        // With no samples, the server answers HasSample false and Last gives a null Value.
        Assert.Null(session.Last(id).Value);

        Assert.True(session.AppendSample(id, 30, 3.0).IsSuccess());
        // Samples arrive out of timestamp order (30, then 10, 20, 40); the server sorts them when
        // queried.
        Assert.True(session.AppendSampleBatch(id, [new TimeSample(10, 1.0), new TimeSample(20, 2.0), new TimeSample(40, 4.0)]).IsSuccess());

        // The range is [10, 40), so 40 is left out. A limit of 0 still returns all three samples.
        // The server's Take(0) would return nothing, so the session must replace a limit below 1
        // before sending.
        Assert.Equal([new TimeSample(10, 1.0), new TimeSample(20, 2.0), new TimeSample(30, 3.0)], session.QueryRange(id, 10, 40, 0).Value!);
        // From 15 the sorted matches are 20, 30 and 40, and a limit of 1 keeps only 20.
        Assert.Equal([new TimeSample(20, 2.0)], session.QueryRange(id, 15, 100, 1).Value!);
        Assert.Equal(new TimeSample(40, 4.0), session.Last(id).Value);
    }

    [Fact]
    public void Event_tables_return_each_wire_type_and_nulls_as_sent_and_answer_lookups()
    {
        var session = server.Open("events");
        var table = session.RegisterEventTable(new TimeEventTableSchema("requests",
        [
            new TimeEventField("path", "Utf8", TimeEventFieldIndexKind.Utf8String),
            new TimeEventField("status", "UInt64", TimeEventFieldIndexKind.Unsigned),
            new TimeEventField("latency", "Int64", TimeEventFieldIndexKind.Unsigned),
            new TimeEventField("ratio", "Double", TimeEventFieldIndexKind.Unsigned),
            new TimeEventField("cached", "Boolean", TimeEventFieldIndexKind.Unsigned),
        ])).Value;
        // One cell per wire type, each with only the slot of its type set, including a negative
        // Int64.
        TimeCell[] first =
        [
            new("Utf8", false, null, null, "checkout failed card declined", null, null),
            new("UInt64", false, null, 402UL, null, null, null),
            new("Int64", false, -5L, null, null, null, null),
            new("Double", false, null, null, null, 0.25, null),
            new("Boolean", false, null, null, null, null, true),
        ];
        var firstId = session.AppendEvent(table, 100, first).Value;
        // The second event has a null UInt64 cell, and the third below has only a path cell.
        var secondId = session.AppendEvent(table, 200, [new("Utf8", false, null, null, "card declined", null, null), new("UInt64", true, null, null, null, null, null)]).Value;
        session.AppendEvent(table, 300, [new("Utf8", false, null, null, "checkout ok", null, null)]);

        // The event at 300 falls outside [0, 300), leaving the first two in timestamp order.
        var events = session.QueryEvents(table, 0, 300, 0).Value!;
        Assert.Equal([firstId, secondId], events.Select(e => e.EventId));
        Assert.Equal(first, events[0].Cells);
        Assert.True(events[1].Cells[1].IsNull);

        // The server renders the UInt64 402 as the invariant text "402". The null cell and the
        // missing cell both give null, so only the first event matches.
        Assert.Equal([firstId], session.LookupInverted(table, 1, "402", 10).Value!.Select(e => e.EventId));
        // The query becomes the words card and declined. The first event has both among its 4
        // words, scoring 2/4 = 0.5. The second has 2 of 2, scoring 1.0, and the third has neither.
        // So the second event ranks first.
        var hits = session.SearchFullText(table, 0, "Card declined", 10).Value!;
        Assert.Equal([secondId, firstId], hits.Select(h => h.EventId));
        Assert.True(hits[0].Score > hits[1].Score);
    }

    [Fact]
    public void Catalog_lists_series_with_labels_and_counts_and_ranks_metrics()
    {
        var session = server.Open("catalog");
        var cpu = session.RegisterSeries(new TimeSeriesKey("cpu", Web1)).Value;
        session.RegisterSeries(new TimeSeriesKey("cpu", new Dictionary<string, string> { ["host"] = "web-2" }));
        session.RegisterSeries(new TimeSeriesKey("mem", Web1));
        session.AppendSampleBatch(cpu, [new TimeSample(1, 1), new TimeSample(2, 2)]);

        // The server lists series in registration order, so entry 0 is cpu on web-1 with its 2
        // samples.
        var entry = session.ListSeries().Value![0];
        Assert.Equal((cpu, "cpu", "web-1", 2), (entry.SeriesId, entry.MetricName, entry.Labels["host"], entry.SampleCount));

        // Three series and two samples in all. With a top-N of 1, cpu (2 series) beats mem (1).
        var cardinality = session.GetCardinality(1).Value!;
        Assert.Equal((3L, 2L), (cardinality.ActiveSeriesCount, cardinality.TotalSampleCount));
        Assert.Equal([new("cpu", 2)], cardinality.TopMetricsBySeriesCount);
    }

    [Fact]
    public void Retention_removes_what_lies_at_or_before_the_cutoff_and_doctor_reports_the_counts()
    {
        var session = server.Open("retention");
        var id = session.RegisterSeries(new TimeSeriesKey("cpu", Web1)).Value;
        session.AppendSampleBatch(id, [new TimeSample(10, 1), new TimeSample(20, 2), new TimeSample(30, 3)]);
        var table = session.RegisterEventTable(new TimeEventTableSchema("log", [new TimeEventField("msg", "Utf8", TimeEventFieldIndexKind.Utf8String)])).Value;
        session.AppendEvent(table, 20, [new("Utf8", false, null, null, "old", null, null)]);

        // The cutoff is inclusive: the samples at 10 and 20 and the event at 20 are removed, 3 in
        // all.
        Assert.Equal(3L, session.ApplyRetention(20).Value);
        Assert.Equal([new TimeSample(30, 3)], session.QueryRange(id, 0, 100, 0).Value!);

        var report = session.Doctor().Value!;
        Assert.Equal((1L, 1L, 1L, 0L), (report.ActiveSeriesCount, report.TotalSampleCount, report.ActiveEventTableCount, report.TotalEventCount));
        // The server's doctor response sets no path, so this value comes from the client, built
        // from the database name.
        Assert.Equal("nexus://retention", report.PrimaryPath);
    }

    [Fact]
    public void Session_checks_its_input_before_calling_the_server()
    {
        var session = server.Open("checks");
        // Series 1 does not exist in "checks", so a server answer would be TIME_UNKNOWN_ID.
        // TM_INVALID_ARGUMENT therefore shows the session rejects NaN, an empty batch and an
        // infinite value itself.
        Result[] refused =
        [
            session.AppendSample(1, 1, double.NaN),
            session.AppendSampleBatch(1, []),
            session.AppendSampleBatch(1, [new TimeSample(1, 1), new TimeSample(2, double.PositiveInfinity)]),
        ];
        Assert.All(refused, r => Assert.Equal("TM_INVALID_ARGUMENT", r.IsError(out var e) ? e.Code : null));
        // The same reasoning covers a blank metric name, a schema with no fields, an event with no
        // cells and a cutoff of 0.
        Assert.True(session.RegisterSeries(new TimeSeriesKey(" ", Web1)).IsError(out var metric));
        Assert.True(session.RegisterEventTable(new TimeEventTableSchema("t", [])).IsError(out var fields));
        Assert.True(session.AppendEvent(1, 1, []).IsError(out var cells));
        Assert.True(session.ApplyRetention(0).IsError(out var cutoff));
        Assert.All([metric, fields, cells, cutoff], e => Assert.Equal("TM_INVALID_ARGUMENT", e.Code));
    }

    [Fact]
    public void Non_OK_status_envelope_keeps_the_server_code()
    {
        // No series 99 was ever registered in "unknown". The server's status code TIME_UNKNOWN_ID
        // comes through as the error code unchanged.
        Assert.True(server.Open("unknown").QueryRange(99, 0, 1, 10).IsError(out var error));
        Assert.Equal("TIME_UNKNOWN_ID", error.Code);
    }
}
