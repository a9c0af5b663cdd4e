/*
 * One canonical spelling of a server origin, "scheme://host[:port]" in lower case without a path,
 * so that origins read from settings, credential targets, queue rows and sidecar files compare by
 * plain string equality. Only addresses ServerUrlPolicy accepts have an origin.
 */
using Ralsavex.Core.App;

namespace Ralsavex.Core.Server;

/// <summary>Нормализованный адрес сервера (схема, хост и порт).</summary>
public static class ServerOrigin
{
    /// <summary>
    /// "https://Example.org:443/" gives "https://example.org"; an address that is not https (http
    /// only on the local host), has a path, query, fragment or credentials, or cannot be parsed
    /// gives null.
    /// </summary>
    public static string? Normalize(string? url)
    {
        if (!ServerUrlPolicy.IsAcceptable(url) || !Uri.TryCreate(url!.Trim(), UriKind.Absolute, out var uri))
            return null;
        // GetLeftPart keeps the scheme, the lower-cased host and only a non-default port.
        return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    }

    /// <summary>The origin of the configured server, or null when it has none.</summary>
    public static string? Current(IServerEndpointProvider endpoint)
    {
        try
        {
            return Normalize(endpoint.BaseUri.AbsoluteUri);
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
