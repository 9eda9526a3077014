using System.Security.Cryptography;
using System.Text;

namespace Dallavel.Cloud;

/// <summary>
/// AWS Signature Version 4 (HMAC-SHA256): signs an HTTP request in its headers, or presigns a
/// WebSocket URL in its query.
/// </summary>
public static class AwsSigV4
{
    private const string Algorithm = "AWS4-HMAC-SHA256";

    /// <summary>
    /// Signs host, content-type and every x-amz-* header, so those must be set before the call.
    /// payloadHash replaces the body hash, e.g. "UNSIGNED-PAYLOAD" for a streamed S3 upload.
    /// </summary>
    public static void Sign(HttpRequestMessage req, byte[] body, string accessKey, string secretKey, string region,
                            string service, DateTimeOffset? now = null, string? sessionToken = null, string? payloadHash = null)
    {
        var time = (now ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var amzDate = time.ToString("yyyyMMdd'T'HHmmss'Z'");
        var hash = payloadHash ?? Hex(SHA256.HashData(body));
        var uri = req.RequestUri!;

        Replace(req, "x-amz-date", amzDate);
        // S3 requires the payload hash as a header; the other services take it from the body.
        if (service == "s3") Replace(req, "x-amz-content-sha256", hash);
        if (!string.IsNullOrEmpty(sessionToken)) Replace(req, "x-amz-security-token", sessionToken);

        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["host"] = HostOf(uri) };
        foreach (var (name, values) in req.Headers)
        {
            if (name.StartsWith("x-amz-", StringComparison.OrdinalIgnoreCase))
                headers[name.ToLowerInvariant()] = string.Join(",", values.Select(Trim));
        }
        if (req.Content?.Headers.ContentType is { } contentType)
            headers["content-type"] = Trim(contentType.ToString());

        var signedHeaders = string.Join(";", headers.Keys);
        var canonical = string.Join("\n",
            req.Method.Method,
            CanonicalPath(uri, service),
            CanonicalQuery(uri.Query),
            string.Concat(headers.Select(h => h.Key + ":" + h.Value + "\n")),
            signedHeaders,
            hash);

        var scope = $"{time:yyyyMMdd}/{region}/{service}/aws4_request";
        var signature = Signature(secretKey, time, region, service, amzDate, scope, canonical);
        req.Headers.Remove("Authorization");
        req.Headers.TryAddWithoutValidation("Authorization",
            $"{Algorithm} Credential={accessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
    }

    /// <summary>
    /// Returns the URL with the signature in its query, signing only the host header over an empty
    /// payload. The URL is valid for five minutes.
    /// </summary>
    public static Uri PresignWebSocket(Uri uri, string accessKey, string secretKey, string region, string service,
                                       DateTimeOffset? now = null, string? sessionToken = null)
    {
        var time = (now ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var amzDate = time.ToString("yyyyMMdd'T'HHmmss'Z'");
        var scope = $"{time:yyyyMMdd}/{region}/{service}/aws4_request";

        var query = uri.Query.TrimStart('?');
        var added = $"X-Amz-Algorithm={Algorithm}&X-Amz-Credential={Encode(accessKey + "/" + scope)}" +
                    $"&X-Amz-Date={amzDate}&X-Amz-Expires=300&X-Amz-SignedHeaders=host";
        if (!string.IsNullOrEmpty(sessionToken)) added += "&X-Amz-Security-Token=" + Encode(sessionToken);
        var canonicalQuery = CanonicalQuery(query.Length == 0 ? added : query + "&" + added);

        var canonical = string.Join("\n",
            "GET",
            CanonicalPath(uri, service),
            canonicalQuery,
            "host:" + HostOf(uri) + "\n",
            "host",
            Hex(SHA256.HashData(Array.Empty<byte>())));

        var signature = Signature(secretKey, time, region, service, amzDate, scope, canonical);
        return new UriBuilder(uri) { Query = canonicalQuery + "&X-Amz-Signature=" + signature }.Uri;
    }

    private static string Signature(string secretKey, DateTimeOffset time, string region, string service,
                                    string amzDate, string scope, string canonicalRequest)
    {
        var toSign = $"{Algorithm}\n{amzDate}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";
        var key = Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), time.ToString("yyyyMMdd"));
        key = Hmac(key, region);
        key = Hmac(key, service);
        key = Hmac(key, "aws4_request");
        return Hex(Hmac(key, toSign));
    }

    private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    private static void Replace(HttpRequestMessage req, string name, string value)
    {
        req.Headers.Remove(name);
        req.Headers.TryAddWithoutValidation(name, value);
    }

    // The port is part of the signed host only when it is not the scheme's default (e.g. ":8443").
    private static string HostOf(Uri uri) => uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;

    private static string Trim(string value) => string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// S3 encodes each path segment once; every other service encodes the already-encoded path a
    /// second time.
    /// </summary>
    private static string CanonicalPath(Uri uri, string service)
    {
        var path = uri.AbsolutePath;
        if (path.Length == 0) return "/";
        return string.Join("/", path.Split('/').Select(segment =>
        {
            var encoded = Encode(Uri.UnescapeDataString(segment));
            return service == "s3" ? encoded : Encode(encoded);
        }));
    }

    private static string CanonicalQuery(string query)
    {
        var pairs = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            var equals = pair.IndexOf('=');
            var name = equals < 0 ? pair : pair[..equals];
            var value = equals < 0 ? "" : pair[(equals + 1)..];
            return (Name: Encode(Uri.UnescapeDataString(name)), Value: Encode(Uri.UnescapeDataString(value)));
        });
        return string.Join("&", pairs
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ThenBy(p => p.Value, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + p.Value));
    }

    /// <summary>RFC 3986 encoding: everything but A-Z, a-z, 0-9, '-', '_', '.' and '~', as uppercase %XX.</summary>
    private static string Encode(string value)
    {
        var builder = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            if (char.IsAsciiLetterOrDigit((char)b) || b is (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~')
                builder.Append((char)b);
            else
                builder.Append('%').Append(b.ToString("X2"));
        }
        return builder.ToString();
    }
}
