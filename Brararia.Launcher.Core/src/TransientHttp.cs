/*
 * Decides whether a failed request on the signed update channel is worth retrying, how long to
 * wait before each retry, and how to rethrow once retrying stops. IsRetryable accepts transient
 * statuses, connection failures other than TLS or authentication errors, internal timeouts and
 * interrupted response reads; RethrowOriginal unwraps NetworkReadException so the caller sees the
 * underlying error.
 */
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Runtime.ExceptionServices;

namespace Brararia.Launcher.Core;

/// <summary>
/// Transport retry policy for the signed update channel.
/// </summary>
internal static class TransientHttp
{
    internal const int MaximumRetries = 3;

    internal static bool IsRetryable(Exception error, CancellationToken token)
    {
        // The caller's own cancellation ends retrying before the exception type is looked at.
        if (token.IsCancellationRequested)
        {
            return false;
        }
        return error switch
        {
            HttpRequestException http => http.StatusCode is { } status
                ? IsTransientStatus(status)
                : http.HttpRequestError
                    is not HttpRequestError.SecureConnectionError
                        and not HttpRequestError.UserAuthenticationError
                    && !HasAuthenticationCause(http),
            // Many framework APIs report an expired internal request timeout
            // as an ordinary cancellation without the caller asking to stop.
            OperationCanceledException => true,
            NetworkReadException => true,
            _ => false,
        };
    }

    /// <summary>
    /// The wait doubles per retry: retry 0 waits 250 ms, 1 waits 500 ms, 2 waits 1000 ms.
    /// </summary>
    internal static async Task DelayAsync(int retry, CancellationToken token) =>
        await Task.Delay(TimeSpan.FromMilliseconds(250 << retry), token);

    internal static void RethrowOriginal(Exception error)
    {
        // The wrapper only marks an interrupted stream, so its cause is thrown with its original
        // stack trace.
        if (error is NetworkReadException { InnerException: { } inner })
        {
            ExceptionDispatchInfo.Capture(inner).Throw();
        }
        ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static bool IsTransientStatus(HttpStatusCode status) => status is
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or
        HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or
        HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    private static bool HasAuthenticationCause(Exception error)
    {
        // Walks the whole InnerException chain, so an AuthenticationException at any depth counts.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is AuthenticationException)
            {
                return true;
            }
        }
        return false;
    }
}

internal sealed class NetworkReadException(Exception cause)
    : Exception("Update response stream was interrupted.", cause);
