/*
 * Turns a connection URI plus options into one shared gRPC channel bound to a single database and
 * bearer token. Connect parses the URI, resolves TLS, scheme and token from options or
 * environment, and creates the channel. Only after all of that succeeds does it construct the
 * client, and it returns any failure as a Result instead of throwing. The graph and time stores
 * are built in the constructor, while document, relational and raw wire clients are created on
 * demand over the same channel. The health check and the client factories test the disposed flag
 * first, and disposing closes the channel they all share.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Wire.V1;
using Velreza.Graph;
using Velreza.Nexus.Client.Document;
using Velreza.Nexus.Client.Graph;
using Velreza.Nexus.Client.Relational;
using Velreza.Nexus.Client.Time;
using Velreza.Results;
using Velreza.Results.Errors;
using Velreza.Time;

namespace Velreza.Nexus.Client;

public sealed class NexusClient : IAsyncDisposable, IDisposable
{
    private readonly GrpcChannel _channel;
    private readonly string _bearerToken;
    /// <summary>
    /// Set by either Dispose or DisposeAsync. It makes both of them idempotent and makes later
    /// factory calls return an NXS_DISPOSED error.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private, so a client can only be built through Connect, after URI parsing and channel
    /// creation have succeeded.
    /// </summary>
    private NexusClient(
        GrpcChannel channel,
        NexusConnectionUriParts parsed,
        string boundDatabase,
        string bearerToken)
    {
        _channel = channel;
        _bearerToken = bearerToken;

        Scheme = parsed.Scheme;
        Database = boundDatabase;

        Graph = new NexusGraphStore(channel, bearerToken, boundDatabase);
        Time = new NexusTimeStore(channel, bearerToken, boundDatabase);
    }

    public string Scheme { get; }

    public string Database { get; }

    public IGraphStore Graph { get; }

    public ITimeStore Time { get; }

    public static Result<NexusClient> Connect(string connectionUri, NexusClientOptions? options = null)
    {
        var uriResult = NexusConnectionUri.TryParse(connectionUri);

        if (!uriResult.IsSuccess(out var parsed, out var uriError))
        {
            return Result.Error<NexusClient>(uriError!);
        }

        var materialOptions = options ?? new NexusClientOptions();
        // Resolved TLS material takes priority: when present, its UseHttps decides the scheme, and
        // the option or NEXUS_TLS_MODE is ignored.
        var material = materialOptions.ResolveTls();
        var useHttps = materialOptions.ResolveUseHttps(material);

        var channelResult = NexusGrpcChannelFactory.CreateChannel(parsed!, material, useHttps);

        if (!channelResult.IsSuccess(out var channel, out var channelError))
        {
            return Result.Error<NexusClient>(channelError!);
        }

        var database = string.IsNullOrWhiteSpace(parsed!.Database)
            ? NexusConnectionUri.DefaultDatabase(parsed.Scheme)
            : parsed.Database;

        // May be null when neither the option nor either environment variable is set; metadata
        // building then omits the Authorization header.
        var token = materialOptions.ResolveBearerToken();

        return Result.Success(new NexusClient(channel!, parsed, database, token));
    }

    public Result CheckHealth()
    {
        var disposedCheck = EnsureNotDisposed();

        if (!disposedCheck.IsSuccess())
        {
            return disposedCheck;
        }

        var client = new NexusHealthService.NexusHealthServiceClient(_channel);

        try
        {
            // Blocking call. A reply with Ready false is reported as NXS_UNAVAILABLE rather than
            // success.
            var response = client.Check(new HealthCheckRequest(), NexusCallMetadata.Build(Database, _bearerToken));

            return response.Ready
                ? Result.Success()
                : Result.Error(NexusErrors.Error("Nexus health check reports not ready.", NexusErrors.Unavailable));
        }
        catch (RpcException exception)
        {
            // RPC failures are mapped to NXS_* codes, so the caller receives a Result rather than
            // an exception.
            return Result.Error(NexusWireStatus.FromException(exception));
        }
    }

    public Result<NexusDocumentClient> CreateDocumentClient()
    {
        var disposedCheck = EnsureNotDisposed();

        if (!disposedCheck.IsSuccess())
        {
            return Result.Error<NexusDocumentClient>(AsError(disposedCheck));
        }

        return Result.Success(new NexusDocumentClient(_channel, Database, _bearerToken));
    }

    public Result<NexusRelationalClient> CreateRelationalClient()
    {
        var disposedCheck = EnsureNotDisposed();

        if (!disposedCheck.IsSuccess())
        {
            return Result.Error<NexusRelationalClient>(AsError(disposedCheck));
        }

        return Result.Success(new NexusRelationalClient(_channel, Database, _bearerToken));
    }

    /// <summary>
    /// Raw wire clients carry no database or token, so callers must attach headers themselves, e.g.
    /// from BuildCallMetadata.
    /// </summary>
    public Result<NexusDocumentEngineService.NexusDocumentEngineServiceClient> CreateDocumentWireClient()
    {
        var disposedCheck = EnsureNotDisposed();

        if (!disposedCheck.IsSuccess())
        {
            return Result.Error<NexusDocumentEngineService.NexusDocumentEngineServiceClient>(AsError(disposedCheck));
        }

        return Result.Success(new NexusDocumentEngineService.NexusDocumentEngineServiceClient(_channel));
    }

    public Result<NexusRelationalEngineService.NexusRelationalEngineServiceClient> CreateRelationalWireClient()
    {
        var disposedCheck = EnsureNotDisposed();

        if (!disposedCheck.IsSuccess())
        {
            return Result.Error<NexusRelationalEngineService.NexusRelationalEngineServiceClient>(AsError(disposedCheck));
        }

        return Result.Success(new NexusRelationalEngineService.NexusRelationalEngineServiceClient(_channel));
    }

    /// <summary>
    /// A null or blank override uses the bound database; the bearer token is always the client's
    /// own.
    /// </summary>
    public Metadata BuildCallMetadata(string? databaseNameOverride = null)
    {
        var name = string.IsNullOrWhiteSpace(databaseNameOverride) ? Database : databaseNameOverride;

        return NexusCallMetadata.Build(name, _bearerToken);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _channel.Dispose();
    }

    /// <summary>
    /// Does the same work as Dispose; disposing the channel here is synchronous, so a completed
    /// task is returned.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        _disposed = true;
        _channel.Dispose();

        return ValueTask.CompletedTask;
    }

    private Result EnsureNotDisposed() =>
        _disposed
            ? Result.Error(NexusErrors.Error("NexusClient is disposed.", NexusErrors.Disposed))
            : Result.Success();

    /// <summary>
    /// Extracts the error from a failed Result so it can be re-wrapped as Result&lt;T&gt;. The
    /// fallback covers a Result that yields no error object.
    /// </summary>
    private static IError AsError(Result failed)
    {
        failed.IsError(out var error);

        return error ?? NexusErrors.Error("NexusClient operation failed.");
    }
}
