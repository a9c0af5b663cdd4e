/*
 * Wires the server client: one HttpClient pipeline with AuthHandler in front of the network, the
 * client over it, and the reauthorization signal AuthHandler raises when the server revokes the
 * device. The client keeps its own per-request time limits, so the HttpClient has none.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ralsavex.Core.Server;

public static class ServerClientServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IServerClient"/> (<see cref="RalsavexHttpClient"/> behind
    /// <see cref="AuthHandler"/>) and <see cref="IReauthorizationNotifier"/>. The token store and
    /// the endpoint provider come from AddRalsavexStorage.
    /// </summary>
    public static IServiceCollection AddRalsavexServerClient(this IServiceCollection services)
    {
        services.TryAddSingleton<IReauthorizationNotifier, ReauthorizationNotifier>();
        services.AddTransient<AuthHandler>();
        services.AddHttpClient<IServerClient, RalsavexHttpClient>(http => http.Timeout = Timeout.InfiniteTimeSpan)
            .AddHttpMessageHandler<AuthHandler>();
        return services;
    }
}
