using Microsoft.Extensions.Hosting;

namespace PelbeRel;

/// <summary>
/// Stops and disposes the host within a bound, so a service that hangs on stop cannot keep Mini's
/// process alive after the user chose "Выход".
/// </summary>
internal static class BoundedHostShutdown
{
    /// <summary>
    /// The stop runs on the pool, so no caller's dispatcher is needed for it to finish.
    /// </summary>
    /// <returns>False when the bound passed first; the rest of the cleanup then goes on on the
    /// pool and errors it raises still reach <paramref name="error"/>.</returns>
    public static async Task<bool> StopAndDisposeAsync(IHost host, TimeSpan bound, Action<Exception> error)
    {
        var cleanup = Task.Run(async () =>
        {
            // The same bound is the host's stop token, so services are told to give up when it
            // passes.
            using (var timeout = new CancellationTokenSource(bound))
            {
                try { await host.StopAsync(timeout.Token).ConfigureAwait(false); }
                catch (Exception ex) { error(ex); }
            }

            try { host.Dispose(); }
            catch (Exception ex) { error(ex); }
        });
        return await Task.WhenAny(cleanup, Task.Delay(bound)).ConfigureAwait(false) == cleanup;
    }
}
