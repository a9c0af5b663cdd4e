/*
 * The network under the real RalsavexHttpClient, for the replies the stand-in server never gives
 * (503, a 429 on delivery, a refused or unreadable diagnostics report, a poll without lists): each
 * request is answered by the test's function and kept. Nothing leaves the process.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Tests.Fakes;

internal sealed class CannedServer : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

    public CannedServer(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

    public List<HttpRequestMessage> Requests { get; } = [];

    /// <summary>The client as the app builds it, sending to <paramref name="origin"/> by default.</summary>
    public IServerClient Client(string origin = "https://server.example") =>
        new RalsavexHttpClient(new HttpClient(this), new FixedEndpoint(new Uri(origin)), NullLogger<RalsavexHttpClient>.Instance);

    public static HttpResponseMessage Reply(int status, string? body = null) => new((HttpStatusCode)status)
    {
        Content = new StringContent(body ?? "", Encoding.UTF8, "application/json"),
    };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests) Requests.Add(request);
        return Task.FromResult(_answer(request));
    }
}

internal sealed class FixedEndpoint(Uri baseUri) : IServerEndpointProvider
{
    public Uri BaseUri { get; } = baseUri;
}
