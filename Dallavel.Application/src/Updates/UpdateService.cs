/*
 * Checks for, validates and downloads updates. Every manifest goes through ValidateManifest, which
 * verifies the signature over the payload before checking any field and keeps the raw JSON so
 * later steps can verify it again. DownloadAsync takes all its values from that signed JSON rather
 * than from the release it is given. Network access is gated by the privacy policy, and
 * VerifyArchiveAsync repeats the size and hash check on a saved archive.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Dallavel.Application.Licensing;

namespace Dallavel.Application.Updates;

public sealed class UpdateService
{
    public const string PublicKey = "CPbIo9XTVw0/ZGAH7jwQWsdXJ7ksftNqYanB1szxD0U=";
    public const string FeedUrl = "https://updates.example/software/veldalio/windows/latest.json";
    private readonly HttpClient _http;
    private readonly PrivacyPolicy _privacy;
    private readonly string _publicKey;
    private readonly record struct Source(
        string Feed,
        Action<HttpRequestMessage>? Authorize = null,
        Action<Uri>? AssertDownload = null,
        Action<HttpResponseMessage>? AssertResponse = null);
    /// <summary>
    /// A supplied client is used as is, with its own redirect and timeout settings. The default
    /// client refuses redirects and allows ten minutes per request.
    /// </summary>
    private static HttpClient Client(HttpClient? http)
    {
        if (http is not null) return http;
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(10);
        return http;
    }

    public UpdateService(PrivacyPolicy privacy, HttpClient? http = null, string publicKey = PublicKey)
    {
        _privacy = privacy; _publicKey = publicKey;
        _http = Client(http);
    }
    // VELDALIO_UPDATE_FEED points the check at another feed (e.g. a loopback stand-in); FeedUrl by default.
    private static Source Route() => new(Dallavel.Core.Logic.DownloadSources.Host("VELDALIO_UPDATE_FEED", FeedUrl), null, null, null);
    /// <summary>
    /// Applies the same checks as ValidateManifest using the instance key, plus the route's
    /// download check when one is set.
    /// </summary>
    public UpdateRelease VerifyRelease(string manifest)
    {
        var release = ValidateManifest(manifest, _publicKey);
        var source = Route();
        source.AssertDownload?.Invoke(new Uri(release.DownloadUrl));
        return release;
    }
    public async Task<UpdateRelease?> CheckAsync(
        Version current, string language, CancellationToken ct = default)
    {
        var source = Route();
        // Only zh is passed through; every other language requests the English feed.
        var url = source.Feed + "?lang=" + (language == "zh" ? "zh" : "en");
        // The privacy policy sees the full URL before any request is made.
        _privacy.AssertCloudAllowed(url);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20-second limit covers the send and the whole body read below, in addition to the
        // caller's token.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        source.Authorize?.Invoke(request);
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        source.AssertResponse?.Invoke(response);
        response.EnsureSuccessStatusCode();
        // A declared length over 1 MiB is refused early. The loop below enforces the same cap when
        // no length is sent or the declared length is wrong.
        if (response.Content.Headers.ContentLength > 1024 * 1024)
            throw new InvalidDataException("Update manifest is too large");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            if (memory.Length + read > 1024 * 1024)
                throw new InvalidDataException("Update manifest is too large");
            await memory.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
        }
        var release = ValidateManifest(System.Text.Encoding.UTF8.GetString(memory.ToArray()), _publicKey);
        source.AssertDownload?.Invoke(new Uri(release.DownloadUrl));
        return Version.Parse(release.Version) > current ? release : null;
    }
    public static UpdateRelease ValidateManifest(string json, string publicKey = PublicKey)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement; var payload = root.GetProperty("payload");
        string Field(string name) => payload.GetProperty(name).GetString()
            ?? throw new InvalidDataException(name);
        // The signature covers only the canonical form of payload produced by
        // LicenseService.CanonicalJson.
        var canonical = System.Text.Encoding.UTF8.GetBytes(LicenseService.CanonicalJson(payload));
        if (!LicenseService.VerifySignature(
                canonical, root.GetProperty("signature").GetString(), publicKey))
            throw new InvalidDataException("Update signature verification failed");
        if (Field("productId") != "dallavel" || Field("platform") != "win-x64")
            throw new InvalidDataException("Update is for a different product or platform");
        // A missing, non-string or different edition is rejected, so a build accepts only packages
        // of its own edition.
        if (!payload.TryGetProperty("edition", out var edition) ||
            edition.ValueKind != JsonValueKind.String ||
            edition.GetString() != BuildEdition.Current)
            throw new InvalidDataException("Update is for a different edition of Veldalio");
        var version = Field("version"); if (!Version.TryParse(version, out var parsed) || parsed.Revision < 0) throw new InvalidDataException("Invalid Windows update version");
        // The URL must be absolute https with no user info, and its path must end in .zip; the
        // query string is not part of that check.
        var downloadUrl = Field("url"); if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var download) || download.Scheme != "https" || !download.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || download.UserInfo.Length > 0) throw new InvalidDataException("Invalid update download URL");
        // The hash must be exactly 64 hex digits. It is stored lowercase, though later comparisons
        // ignore case.
        var hash = Field("sha256"); if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid update hash");
        // Size must be from 1 byte to 1 GiB inclusive; GetInt64 throws if the value is not an
        // integer.
        var size = payload.GetProperty("size").GetInt64(); if (size <= 0 || size > 1_073_741_824) throw new InvalidDataException("Invalid update size");
        // notesUrl is optional, but when present it must be absolute https with no user info. A
        // JSON null yields null and passes.
        var notes = payload.TryGetProperty("notesUrl", out var notesElement) ? notesElement.GetString() : null; if (notes is not null && (!Uri.TryCreate(notes, UriKind.Absolute, out var notesUri) || notesUri.Scheme != "https" || notesUri.UserInfo.Length > 0)) throw new InvalidDataException("Invalid notes URL");
        // The original JSON becomes SignedManifest, which DownloadAsync and the installer helper
        // verify again.
        return new UpdateRelease(version, Field("displayVersion"), downloadUrl,
            hash.ToLowerInvariant(), size, notes, json);
    }
    /// <summary>
    /// Streams to update.zip.part and renames it to update.zip only after size and SHA-256 match
    /// the signed manifest. An existing update.zip or .part aborts before any request, so every
    /// download needs a fresh or cleared folder.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateRelease release,
        string directory, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var verified = VerifyRelease(release.SignedManifest);
        var source = Route();
        source.AssertDownload?.Invoke(new Uri(verified.DownloadUrl));
        _privacy.AssertCloudAllowed(verified.DownloadUrl);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, "update.zip");
        var temp = target + ".part";
        if (File.Exists(target) || File.Exists(temp))
            throw new IOException("Update staging file already exists");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, verified.DownloadUrl);
            source.Authorize?.Invoke(request);
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct);
            source.AssertResponse?.Invoke(response);
            response.EnsureSuccessStatusCode();
            // A different Content-Length fails before anything is written; a missing one is
            // allowed and left to the byte count.
            if (response.Content.Headers.ContentLength is { } length &&
                length != verified.Size) throw new InvalidDataException("Update download size mismatch");
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[131_072]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    // The privacy check runs again for each chunk, not only before the request.
                    _privacy.AssertCloudAllowed(verified.DownloadUrl); total += read;
                    // Fails as soon as more bytes arrive than were signed, before they are
                    // written.
                    if (total > verified.Size) throw new InvalidDataException("Update exceeds signed size");
                    sha.AppendData(buffer, 0, read); await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Progress is a 0 to 1 fraction; for example, 250 of 1000 bytes reports 0.25.
                    progress?.Report((double)total / verified.Size);
                }
                // A short body fails here, as does a hash mismatch. The file closes at the end of
                // this block, before the rename.
                if (total != verified.Size || !Convert.ToHexString(sha.GetHashAndReset()).Equals(verified.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update integrity verification failed");
            }
            File.Move(temp, target);
            return target;
        }
        finally {
            // After success the rename has already removed the .part, so this only cleans up
            // failed or cancelled downloads.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>
    /// Checks a file already on disk: length first, then a full SHA-256, both against the signed
    /// manifest values.
    /// </summary>
    public static async Task VerifyArchiveAsync(
        string path, UpdateRelease release, CancellationToken ct = default)
    {
        var info = new FileInfo(path);
        if (info.Length != release.Size) throw new InvalidDataException("Update archive size mismatch");
        await using var input = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
        if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update archive hash mismatch");
    }
}
