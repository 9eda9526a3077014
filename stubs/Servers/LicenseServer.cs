// Stand-in of the licence server (LicenseService's /v1/activate, /v1/verify, /v1/deactivate,
// /v1/trial/register). It always refuses: an error status with a JSON {"error": code} body, the shape
// LicenseService.Post reads. It signs nothing and grants nothing. GETs (the model catalog
// /v1/models/dallavel that ModelCatalogService reads from the same host) are served from --root when
// given, else 404.
using System.Net;

namespace Dallavel.Stubs.Servers;

public sealed class LicenseServer : StubServer
{
    protected override async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod is "GET" or "HEAD")
        {
            if (Options.Root is { } root && await FileHostServer.TryServeAsync(context, root, null, null)) return;
            await JsonAsync(context.Response, 404, new { error = "not_found" });
            return;
        }
        var body = await ReadBodyAsync(request);
        // The key an activation names is never found; a trial is never granted.
        var (status, code) = path switch
        {
            "/v1/activate" or "/v1/verify" or "/v1/deactivate" => (404, "license_not_found"),
            "/v1/trial/register" => (403, "trial_unavailable"),
            _ => (404, "not_found"),
        };
        Log($"licence {path} refused ({code}); request {body.Length} bytes");
        await JsonAsync(context.Response, status, new { error = code });
    }
}
