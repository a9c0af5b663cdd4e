/*
 * Holds the host options that every host applies through Apply: a shared shutdown deadline,
 * sequential service start and stop, and a host that keeps running when a background service
 * fails.
 */
using Microsoft.Extensions.Hosting;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// Every host in this app is built from these options, so shutdown behaves the same in each of them.
/// </summary>
internal static class RalsavexHostOptions
{
    /// <summary>
    /// Wall-clock ceiling for the whole shutdown, bounding the hosted services' StopAsync calls.
    /// </summary>
    internal static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(30);

    internal static void Apply(HostOptions opts)
    {
        // The timeout bounds all services' StopAsync calls together, not each one, so a slow
        // service shortens the time left for those stopped after it.
        opts.ShutdownTimeout = ShutdownTimeout;
        // Hosted services start and stop one after another, in registration order.
        opts.ServicesStartConcurrently = false;
        opts.ServicesStopConcurrently = false;
        // A failing background service is logged by the host and does not stop it.
        opts.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
    }
}
