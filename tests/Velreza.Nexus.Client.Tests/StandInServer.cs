/*
 * Runs the server from NexusServerApp inside the test process, on a loopback port, with settings
 * passed as command-line arguments. xUnit uses the public constructor for class fixtures, starting
 * and stopping the server through IAsyncLifetime. StartAsync gives tests a server with extra
 * settings, which they must dispose themselves. Port, Connect and Open all read the bound URL, so
 * they work only after InitializeAsync has run.
 */
using Microsoft.AspNetCore.Builder;
using NexusServer;
using Velreza.Nexus.Client.Time;
using Velreza.Time;

namespace Velreza.Nexus.Client.Tests;

/// <summary>
/// The stand-in Nexus server started in-process on a free loopback port, with its settings as arguments.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    private readonly string[] _settings;
    private WebApplication? _app;

    /// <summary>
    /// The fixture's default is plain http on a port the OS picks.
    /// </summary>
    public StandInServer() : this("--urls=http://127.0.0.1:0")
    {
    }

    private StandInServer(params string[] settings) => _settings = settings;

    /// <summary>
    /// After StartAsync, Urls holds the address actually bound, so this gives the real port rather
    /// than 0.
    /// </summary>
    public int Port => new Uri(_app!.Urls.First()).Port;

    public static async Task<StandInServer> StartAsync(params string[] settings)
    {
        var server = new StandInServer(settings);
        await server.InitializeAsync();
        return server;
    }

    public async Task InitializeAsync()
    {
        // The logging setting is appended to the caller's settings so that only warnings and above
        // reach the test output.
        _app = NexusServerApp.Build([.. _settings, "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
    }

    public Task DisposeAsync() => _app!.DisposeAsync().AsTask();

    public NexusClient Connect(string database, NexusClientOptions? options = null)
    {
        // The database travels as the URI path under the time scheme. On failure, the assertion
        // message is the client's error message.
        Assert.True(NexusClient.Connect($"nexus+time://127.0.0.1:{Port}/{database}", options).IsSuccess(out var client, out var error), error?.Message);
        return client!;
    }

    public NexusTimeSession Open(string database)
    {
        // Each call connects a new client to the named database and opens a session whose name
        // matches it.
        Assert.True(Connect(database).Time.Open(database).IsSuccess(out var session, out var error), error?.Message);
        return (NexusTimeSession)session!;
    }
}
