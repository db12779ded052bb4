// Stands in for the Nexus server's bearer-token check.
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace NexusServer;

/// <summary>
/// Given the setting NEXUS_WIRE_BEARER, refuses every call whose authorization header is not
/// <c>Bearer &lt;token&gt;</c> with Unauthenticated; without it, checks nothing.
/// </summary>
public sealed class BearerTokenInterceptor(IConfiguration configuration) : Interceptor
{
    public override Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request,
        ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        var token = configuration["NEXUS_WIRE_BEARER"];
        if (token is not null && context.RequestHeaders.GetValue("authorization") != $"Bearer {token}")
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Missing or wrong bearer token."));
        return continuation(request, context);
    }
}
