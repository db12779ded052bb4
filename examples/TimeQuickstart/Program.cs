// Quickstart: checks a Nexus server's health, writes a series to its time engine and reads it back.
// Usage: dotnet run --project examples/TimeQuickstart -- nexus+time://127.0.0.1:50051/telemetry
using Velreza.Nexus.Client;
using Velreza.Results;
using Velreza.Time;

// Exit codes: 2 for wrong usage, 1 when connect or open fails, 0 otherwise. Failures of the other
// steps are only printed.
if (args.Length != 1)
{
    Console.WriteLine("usage: TimeQuickstart <connection-uri>");
    return 2;
}

var client = ShowValue("connect", NexusClient.Connect(args[0]));
if (client is null)
    return 1;
using (client)
{
    Show("health", client.CheckHealth());
    var session = ShowValue("open", client.Time.OpenOrCreate(client.Database));
    if (session is null)
        return 1;
    using (session)
    {
        var labels = new Dictionary<string, string> { ["host"] = "web-1", ["region"] = "eu" };
        // If registration fails, ShowValue returns default, so seriesId is 0 and the later calls
        // still run with it.
        var seriesId = ShowValue("register series", session.RegisterSeries(new TimeSeriesKey("cpu.load", labels)));
        // Milliseconds times 1_000_000 gives Unix nanoseconds, so the precision is only one
        // millisecond. For example, 5 ms becomes 5,000,000 ns.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000;
        Show("append sample", session.AppendSample(seriesId, now, 0.42));
        // These samples are one and two seconds after now, since 1_000_000_000 ns is one second.
        Show("append batch", session.AppendSampleBatch(seriesId,
            [new TimeSample(now + 1_000_000_000, 0.57), new TimeSample(now + 2_000_000_000, 0.61)]));
        // The range from now to now plus three seconds spans all three appended samples.
        var samples = ShowValue("query range", session.QueryRange(seriesId, now, now + 3_000_000_000, 100));
        // samples is null when the query failed, so the loop then runs over an empty collection.
        foreach (var sample in samples ?? [])
            Console.WriteLine($"  {sample}");
        ShowValue("last", session.Last(seriesId));
    }
}
return 0;

// Prints the step with either its value or its error code and message. On error, it returns the
// value the Result carries.
static T? ShowValue<T>(string step, Result<T> result)
{
    Console.WriteLine(result.IsSuccess(out var value, out var error)
        ? $"{step}: {value}"
        : $"{step}: {error.Code} {error.Message}");
    return value;
}

static void Show(string step, Result result) =>
    Console.WriteLine(result.IsError(out var error) ? $"{step}: {error.Code} {error.Message}" : $"{step}: ok");
