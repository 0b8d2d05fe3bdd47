// Stand-in host part: sends the plug-in's requests for the Przelewy24 hosts to the server stand-in named by the
// setting Przelewy24:GatewayUrl (empty: requests go out unchanged).
namespace NopHost;

public class GatewayRewriteHandler : DelegatingHandler
{
    private static readonly string[] GatewayHosts = ["api.przelewy24.pl", "sandbox.przelewy24.pl", "secure.przelewy24.pl"];
    private readonly string _gatewayUrl;

    public GatewayRewriteHandler(string gatewayUrl) => _gatewayUrl = gatewayUrl?.TrimEnd('/');

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(_gatewayUrl) && GatewayHosts.Contains(request.RequestUri!.Host, StringComparer.OrdinalIgnoreCase))
            request.RequestUri = new Uri(_gatewayUrl + request.RequestUri.PathAndQuery);
        return base.SendAsync(request, cancellationToken);
    }
}
