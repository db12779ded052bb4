/*
 * Resolves a logical database name, checks reachability through the engine's Ping call, and hands
 * out NexusTimeSession instances that share one gRPC client built from the channel. Open and
 * OpenOrCreate succeed only when Ping reports an OK status. Create first requires that Ping does
 * not report OK and then runs the same check as Open. A blank path falls back to the default
 * database name when one was given.
 */
using System;
using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Wire.V1;
using Velreza.Time;
using Velreza.Results;

namespace Velreza.Nexus.Client.Time
{
    /// <summary>
    /// Remote time store that speaks to Nexus over gRPC.
    /// </summary>
    public sealed class NexusTimeStore : ITimeStore
    {
        private readonly NexusTimeEngineService.NexusTimeEngineServiceClient _client;
        private readonly string _bearerToken;
        private readonly string _defaultDatabaseName;

        internal NexusTimeStore(GrpcChannel channel, string bearerToken, string? defaultDatabaseName)
        {
            // One client is created per store and passed to every session it opens, so all of
            // those sessions share the same channel.
            _client = new NexusTimeEngineService.NexusTimeEngineServiceClient(channel);
            _bearerToken = bearerToken;
            _defaultDatabaseName = defaultDatabaseName;
        }

        public Result<ITimeSession> Create(string databaseFilePath, int maxActiveSeries = 0)
        {
            var nameResult = ResolveName(databaseFilePath);
            if (nameResult.IsError(out var nameError))
                return Result.Error<ITimeSession>(nameError);
            var name = nameResult.Value!;

            var reachable = PingReachable(name);
            if (reachable.IsError(out var pingError))
                return Result.Error<ITimeSession>(pingError);
            // An OK Ping status is taken to mean the database already exists, and Create returns
            // AlreadyExists without opening a session.
            if (reachable.Value)
                return Result.Error<ITimeSession>(NexusErrors.Error($"Time database '{name}' already answers to Ping. Nexus Ping is engine-level, not per-database, so Create cannot distinguish a fresh logical database — use OpenOrCreate.", NexusErrors.AlreadyExists));

            return OpenCore(name);
        }

        public Result<ITimeSession> Open(string databaseFilePath)
        {
            var nameResult = ResolveName(databaseFilePath);
            if (nameResult.IsError(out var nameError))
                return Result.Error<ITimeSession>(nameError);
            return OpenCore(nameResult.Value!);
        }

        public Result<ITimeSession> OpenOrCreate(string databaseFilePath, int maxActiveSeries = 0)
        {
            // Delegates to Open, so the same name resolution and Ping check apply.
            return Open(databaseFilePath);
        }

        private Result<ITimeSession> OpenCore(string name)
        {
            var reachable = PingReachable(name);
            if (reachable.IsError(out var pingError))
                return Result.Error<ITimeSession>(pingError);
            if (!reachable.Value)
                return Result.Error<ITimeSession>(NexusErrors.Error($"Time engine ping failed for database '{name}'.", NexusErrors.Unavailable));
            return Result.Success<ITimeSession>(new NexusTimeSession(_client, name, _bearerToken));
        }

        /// <summary>
        /// Three outcomes: an OK status gives true, any other status gives a successful false, and
        /// an RpcException gives an error Result; the name travels in the call metadata.
        /// </summary>
        private Result<bool> PingReachable(string name)
        {
            try
            {
                var response = _client.Ping(new TimePingRequest(), NexusCallMetadata.Build(name, _bearerToken));
                return Result.Success(NexusWireStatus.IsOk(response.Status));
            }
            catch (RpcException ex)
            {
                return Result.Error<bool>(NexusWireStatus.FromException(ex));
            }
        }

        /// <summary>
        /// Example: "  metrics " resolves to "metrics"; null or "   " resolves to the default name
        /// if one was given, otherwise to an InvalidArgument error.
        /// </summary>
        private Result<string> ResolveName(string? databaseFilePath)
        {
            if (string.IsNullOrWhiteSpace(databaseFilePath))
            {
                if (!string.IsNullOrWhiteSpace(_defaultDatabaseName))
                    return Result.Success(_defaultDatabaseName);
                return Result.Error<string>(NexusErrors.Error("Logical database name is required.", NexusErrors.InvalidArgument));
            }

            return Result.Success(databaseFilePath.Trim());
        }
    }
}
