/*
 * Converts Nexus status envelopes from response messages, and gRPC transport exceptions, into
 * Result values with NXS_* codes. A status counts as success only when its code is exactly 'OK',
 * compared case-sensitively, and a missing envelope is treated as a wire failure.
 */
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;
using Velreza.Results;
using Velreza.Results.Errors;

namespace Velreza.Nexus.Client;

internal static class NexusWireStatus
{
    private const string OkCode = "OK";

    internal static Result ToResult(NexusStatus? status)
    {
        if (status is null)
        {
            return Result.Error(
                NexusErrors.Error("Nexus response is missing a status envelope.", NexusErrors.WireFailed));
        }

        if (string.Equals(status.Code, OkCode, StringComparison.Ordinal))
        {
            return Result.Success();
        }

        // Server-supplied codes pass through unchanged. A blank code falls back to
        // NXS_WIRE_FAILED, and a blank message falls back to a generic text.
        var code = string.IsNullOrWhiteSpace(status.Code) ? NexusErrors.WireFailed : status.Code;

        return Result.Error(NexusErrors.Error(
            string.IsNullOrWhiteSpace(status.Message) ? "Nexus call failed." : status.Message,
            code));
    }

    internal static Result<T> ToResult<T>(NexusStatus? status, T value)
    {
        var statusResult = ToResult(status);

        // The value is returned only for an OK status; otherwise it is dropped and the status
        // error is carried instead.
        if (!statusResult.IsError(out var error))
        {
            return Result.Success(value);
        }

        return Result.Error<T>(error!);
    }

    internal static bool IsOk(NexusStatus? status) =>
        status is not null && string.Equals(status.Code, OkCode, StringComparison.Ordinal);

    internal static IError FromException(RpcException exception)
    {
        // For example, FailedPrecondition becomes NXS_INVALID_ARGUMENT, DeadlineExceeded becomes
        // NXS_UNAVAILABLE, and any code not listed becomes NXS_WIRE_FAILED.
        var code = exception.StatusCode switch
        {
            Grpc.Core.StatusCode.AlreadyExists => NexusErrors.AlreadyExists,
            Grpc.Core.StatusCode.NotFound => NexusErrors.NotFound,
            Grpc.Core.StatusCode.InvalidArgument
                or Grpc.Core.StatusCode.FailedPrecondition
                or Grpc.Core.StatusCode.OutOfRange => NexusErrors.InvalidArgument,
            Grpc.Core.StatusCode.Unavailable
                or Grpc.Core.StatusCode.Cancelled
                or Grpc.Core.StatusCode.DeadlineExceeded
                or Grpc.Core.StatusCode.ResourceExhausted => NexusErrors.Unavailable,
            _ => NexusErrors.WireFailed
        };

        // Prefers the server's status detail and falls back to the exception message when the
        // detail is blank.
        var detail = string.IsNullOrWhiteSpace(exception.Status.Detail) ? exception.Message : exception.Status.Detail;

        return NexusErrors.Error($"gRPC call failed ({exception.StatusCode}): {detail}", code);
    }
}
