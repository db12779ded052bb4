/*
 * Tests client features that are not about time data: health checks, handing out engine clients,
 * raw wire clients with the client's call metadata, and disposal. All but the last test run
 * against the one StandInServer that xUnit shares across the class. Each uses its own database
 * name, so the in-memory data of different tests stays apart. The last test connects to a port
 * with nothing listening.
 */
using System.Net;
using System.Net.Sockets;
using Grpc.Net.Client;
using Lorrovex.Nexus.Wire.V1;
using Velreza.Time;

namespace Velreza.Nexus.Client.Tests;

/// <summary>
/// The client's own jobs (health, handles, wire clients, disposal) against the stand-in server, and one without a server.
/// </summary>
public sealed class ClientJobTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public void Health_checks_answer_for_the_server_and_the_relational_engine()
    {
        using var client = server.Connect("ledger");
        Assert.True(client.CheckHealth().IsSuccess());
        // Relational health goes through the server's relational Ping, which answers with status
        // code OK.
        Assert.True(client.CreateRelationalClient().Value!.CheckHealth().IsSuccess());
    }

    [Fact]
    public void Wire_clients_carry_the_call_metadata_and_its_database_override()
    {
        // The series lands in database "east", while the client below is bound to "west"; the
        // server keeps data apart by the x-nexus-database header.
        var east = server.Open("east");
        east.RegisterSeries(new TimeSeriesKey("cpu", new Dictionary<string, string>()));
        using var client = server.Connect("west");

        var relational = client.CreateRelationalWireClient().Value!;
        Assert.Equal("OK", relational.Ping(new RelationalPingRequest(), client.BuildCallMetadata()).Status.Code);
        Assert.NotNull(client.CreateDocumentWireClient().Value);

        // This channel bypasses the client entirely, so which database the time engine sees
        // depends only on the metadata passed to each call.
        using var channel = GrpcChannel.ForAddress($"http://127.0.0.1:{server.Port}");
        var time = new NexusTimeEngineService.NexusTimeEngineServiceClient(channel);
        var request = new TimeListSeriesRequest { Limit = 10 };
        Assert.Empty(time.ListSeries(request, client.BuildCallMetadata()).Series);
        // With no argument the metadata names the client's database, "west", which is empty.
        // Passing "east" overrides it and finds the series registered above.
        Assert.Equal("cpu", time.ListSeries(request, client.BuildCallMetadata("east")).Series.Single().MetricName);
    }

    [Fact]
    public void Document_client_and_graph_store_are_handed_out()
    {
        using var client = server.Connect("catalog");
        Assert.True(client.CreateDocumentClient().IsSuccess(out var document, out _));
        Assert.NotNull(document);
        Assert.NotNull(client.Graph);
    }

    [Fact]
    public async Task Disposed_client_and_session_refuse_calls_with_NXS_DISPOSED()
    {
        // The session and then the client are disposed before any call, so every call below must
        // fail for that reason alone.
        var client = server.Connect("disposal");
        var session = client.Time.Open("disposal").Value!;
        session.Dispose();
        await client.DisposeAsync();

        Assert.True(client.CheckHealth().IsError(out var health));
        Assert.True(client.CreateRelationalClient().IsError(out var relational));
        // Series 1 does not exist in this database. The expected Disposed code therefore shows the
        // session refuses the call before the server could answer TIME_UNKNOWN_ID.
        Assert.True(session.Last(1).IsError(out var last));
        Assert.All([health, relational, last], e => Assert.Equal(NexusErrors.Disposed, e.Code));
    }

    [Fact]
    public void A_server_that_is_not_there_is_NXS_UNAVAILABLE()
    {
        // Binding to port 0 and stopping at once yields a loopback port with nothing listening on
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Connect succeeds without reaching the server; the absence only surfaces at the first
        // call as Unavailable.
        using var client = NexusClient.Connect($"nexus+time://127.0.0.1:{port}/telemetry").Value!;
        Assert.True(client.CheckHealth().IsError(out var error));
        Assert.Equal(NexusErrors.Unavailable, error.Code);
    }
}
