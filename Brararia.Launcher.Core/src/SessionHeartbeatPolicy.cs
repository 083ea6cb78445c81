/*
 * Sends one heartbeat and keeps retrying it until it succeeds, fails with a non-transient error or
 * the caller cancels. Each try gets its own 10-second limit, linked to the caller's token. A
 * rejected admission session is never retried. Transient failures wait 2, 4, 6, 8 and then 10
 * seconds, and stay at 10 seconds from then on.
 */
namespace Brararia.Launcher.Core;

public static class SessionHeartbeatPolicy
{
    /// <summary>Retries a transient heartbeat after 2s, 4s, 6s, …, capped at 10s.</summary>
    public static async Task SendAsync(
        Func<CancellationToken, Task> heartbeat,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);

        for (int attempt = 0; ;)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                using var request = CancellationTokenSource.CreateLinkedTokenSource(token);
                request.CancelAfter(TimeSpan.FromSeconds(10));
                await heartbeat(request.Token);
                return;
            }
            catch (AdmissionSessionRejectedException)
            {
                throw;
            }
            catch (Exception exception) when (IsTransient(exception, token))
            {
                // Capping the counter at 5 limits the delay to 2 * 5 = 10 seconds, and the counter
                // cannot overflow however many tries fail.
                attempt = Math.Min(attempt + 1, 5);
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), token);
            }
        }
    }

    /// <summary>
    /// Once the caller's token is cancelled, nothing counts as transient, so the cancellation
    /// escapes instead of being retried. An OperationCanceledException from the 10-second per-try
    /// limit is retried.
    /// </summary>
    private static bool IsTransient(Exception error, CancellationToken owner) =>
        !owner.IsCancellationRequested &&
        (error switch
        {
            HttpRequestException http => TransientHttp.IsRetryable(http, owner),
            IOException or TimeoutException or OperationCanceledException => true,
            _ => false
        });
}
