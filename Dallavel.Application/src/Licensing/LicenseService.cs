/*
 * Manages this application's licence and trial state. Signed JSON tokens from the licence server
 * are checked with Ed25519 and kept as files under a root folder. BootAsync, ActivateAsync and
 * DeactivateAsync each hold one semaphore, so only one of them runs at a time; each settles a
 * LicenseSnapshot through Set, which raises Changed. Stored tokens are applied first so the state
 * is usable offline, and then the server is asked for a fresh one. A last-seen timestamp file
 * catches clocks turned back by more than a day.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Linq;

namespace Dallavel.Application.Licensing;

public sealed class LicenseService
{
    public const string ProductId = "dallavel";
    public const string PublicKey = "Bb7NGwU2RCX09MY666mISx3zDKfo41eiIkUk08IlN6g=";

    private readonly HttpClient _http;
    private readonly string _root;
    private readonly string _deviceId;
    private readonly string _deviceLabel;
    private readonly string _publicKey;
    private readonly string _version;
    private readonly string _osVersion;
    private readonly Func<DateTimeOffset> _clock;
    private readonly SemaphoreSlim _operations = new(1);
    /// <summary>
    /// Volatile so readers on other threads see each replaced snapshot; snapshots are swapped whole
    /// and never mutated here.
    /// </summary>
    private volatile LicenseSnapshot _state = new(LicenseStatus.Checking);
    /// <summary>
    /// Guards the files written by Write and the read-then-write in ClockRolledBack; Monitor is
    /// reentrant, so ClockRolledBack may call Write while holding it.
    /// </summary>
    private readonly object _storeGate = new();

    public event Action<LicenseSnapshot>? Changed;

    public LicenseSnapshot State => _state;

    /// <summary>
    /// Truncates toward zero, so 2.9 days left reads as 2; a null ExpiresAt gives now minus now,
    /// which is 0.
    /// </summary>
    public int TrialDaysLeft => Math.Max(0, (int)((State.ExpiresAt ?? _clock()) - _clock()).TotalDays);

    /// <summary>
    /// Reading this property has side effects: it updates last-seen.txt through ClockRolledBack,
    /// and on expiry or rollback it sets the matching expired status and raises Changed.
    /// </summary>
    public bool IsUsable
    {
        get
        {
            var snapshot = State;
            if (snapshot.Status is not (LicenseStatus.Trial or LicenseStatus.Licensed)) return false;
            if (ClockRolledBack() || snapshot.ExpiresAt is not null && snapshot.ExpiresAt <= _clock())
            {
                Set(new(snapshot.Status == LicenseStatus.Trial ? LicenseStatus.TrialExpired : LicenseStatus.LicenseExpired));
                return false;
            }
            return true;
        }
    }

    public LicenseService(
        string root, string deviceId, string deviceLabel, string version,
        string osVersion = "Windows", HttpClient? http = null, string publicKey = PublicKey,
        Func<DateTimeOffset>? clock = null)
    {
        _root = root; _deviceId = deviceId; _deviceLabel = deviceLabel; _version = version;
        _osVersion = osVersion; _publicKey = publicKey; _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The injected clock drives every expiry and rollback check, so tests can fix time; the
        // default client times out after 15 seconds.
        _http = http ?? new HttpClient { BaseAddress = new Uri(ServerBase), Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>The licence host; VELDALIO_LICENSE_SERVER points it at another (e.g. a loopback stand-in).</summary>
    public static string ServerBase => Dallavel.Core.Logic.DownloadSources.Host("VELDALIO_LICENSE_SERVER", "https://license.vendor.example");

    /// <summary>
    /// Network failures, timeouts, bad JSON and server error codes are swallowed, because
    /// LicenseApiException derives from HttpRequestException, so the locally applied state stands.
    /// </summary>
    public async Task BootAsync(bool allowNetwork = true, CancellationToken ct = default)
    {
        await _operations.WaitAsync(ct);
        try
        {
            var stored = Read("license.json");
            // Valid checks signature, product and device but not dates; ApplyLicense decides
            // expiry. A present but invalid license.json falls through to trial evaluation.
            if (stored is not null && Valid(stored.Value, false))
            {
                ApplyLicense(stored.Value);
                if (!allowNetwork) return;
                try
                {
                    var response = await Post("/v1/verify", new
                    {
                        productId = ProductId, licenseKey = Field(stored.Value.GetProperty("payload"), "licenseKey"),
                        deviceId = _deviceId, osVersion = _osVersion, appVersion = _version
                    }, ct);
                    var status = Optional(response, "status");
                    // Revocation deletes the stored token, so later boots go to trial evaluation
                    // instead of re-applying it.
                    if (status == "revoked")
                    {
                        File.Delete(Path.Combine(_root, "license.json"));
                        Set(new(LicenseStatus.Revoked, Message: Optional(response, "reason")));
                    }
                    else if (status != "soft_fail" && Valid(response, false))
                    {
                        Write("license.json", response.GetRawText());
                        ApplyLicense(response);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
                return;
            }

            await EvaluateTrial(allowNetwork, ct);
        }
        finally { _operations.Release(); }
    }

    public async Task<ActivationResult> ActivateAsync(string key, bool confirmTransfer = false, CancellationToken ct = default)
    {
        await _operations.WaitAsync(ct);
        try
        {
            var response = await Post("/v1/activate", new
            {
                productId = ProductId, licenseKey = NormalizeKey(key), deviceId = _deviceId,
                deviceLabel = _deviceLabel, osVersion = _osVersion, appVersion = _version, confirmTransfer
            }, ct);
            // A key bound to another device returns that device's label so the caller can ask the
            // user and retry with confirmTransfer set.
            if (Optional(response, "status") == "transfer_required")
            {
                var current = response.TryGetProperty("currentDevice", out var element) && element.ValueKind == JsonValueKind.Object
                    ? Optional(element, "deviceLabel") : null;
                return new(false, Optional(response, "message"), true, current);
            }
            if (!Valid(response, false)) return new(false, "signature_invalid");
            var validUntil = Date(Field(response.GetProperty("payload"), "validUntil"));
            // Stricter than ApplyLicense, which allows 30 days past validUntil: an already lapsed
            // token is refused here and not stored.
            if (validUntil is null || validUntil <= _clock()) return new(false, "token_expired");
            Write("license.json", response.GetRawText());
            ApplyLicense(response);
            return new(true);
        }
        catch (LicenseApiException ex) { return new(false, ex.Code); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return new(false, "network_error"); }
        finally { _operations.Release(); }
    }

    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        await _operations.WaitAsync(ct);
        try
        {
            var license = Read("license.json");
            // Without a valid stored token there is nothing to release, so nothing changes. Server
            // or network errors from Post propagate, and the file is then kept.
            if (license is null || !Valid(license.Value, false)) return;
            await Post("/v1/deactivate", new
            {
                productId = ProductId,
                licenseKey = Field(license.Value.GetProperty("payload"), "licenseKey"), deviceId = _deviceId
            }, ct);
            File.Delete(Path.Combine(_root, "license.json"));
            await EvaluateTrial(true, ct);
        }
        finally { _operations.Release(); }
    }

    /// <summary>
    /// Applies the stored trial first, or TrialCheckRequired without one, and then asks the server
    /// to register or confirm the trial; failures keep the local result.
    /// </summary>
    private async Task EvaluateTrial(bool allowNetwork, CancellationToken ct)
    {
        var trial = Read("trial.json");
        if (trial is not null && Valid(trial.Value, true)) ApplyTrial(trial.Value);
        else Set(new(LicenseStatus.TrialCheckRequired));
        if (!allowNetwork) return;
        try
        {
            var response = await Post("/v1/trial/register", new
            {
                productId = ProductId, deviceId = _deviceId, deviceLabel = _deviceLabel, osVersion = _osVersion
            }, ct);
            if (!Valid(response, true)) return;
            var startedAt = Field(response.GetProperty("payload"), "trialStartedAt");
            var firstSeen = Date(ReadText("trial-firstseen.txt"));
            // Keeps only the earliest known start. If the server reports a later start than the
            // one recorded, the file is not overwritten, and ApplyTrial then shortens the trial
            // accordingly.
            if (Date(startedAt) is { } remoteStart && (firstSeen is null || remoteStart < firstSeen))
                Write("trial-firstseen.txt", startedAt);
            Write("trial.json", response.GetRawText());
            ApplyTrial(response);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
    }

    private void ApplyLicense(JsonElement signed)
    {
        var payload = signed.GetProperty("payload");
        // Licensed status runs until validUntil plus 30 days. A missing or unparsable date gives
        // null, the lifted comparison is false, and the status becomes LicenseExpired.
        var updatesUntil = Date(Field(payload, "validUntil"))?.AddDays(30);
        Set(updatesUntil > _clock() && !ClockRolledBack()
            ? new(LicenseStatus.Licensed, updatesUntil, Field(payload, "email"))
            : new(LicenseStatus.LicenseExpired));
    }

    private void ApplyTrial(JsonElement signed)
    {
        var payload = signed.GetProperty("payload");
        var expires = Date(Field(payload, "trialExpiresAt"));
        var started = Date(Field(payload, "trialStartedAt"));
        var firstSeen = Date(ReadText("trial-firstseen.txt"));
        // Shifts expiry back by the gap between the local first-seen time and the server's start,
        // keeping the trial length. Example: started day 5, expires day 19, first seen day 2, so
        // it now expires day 16. A null firstSeen compares false and no shift happens.
        if (firstSeen < started && started is not null && expires is not null)
            expires = firstSeen + (expires.Value - started.Value);
        Set(expires > _clock() && !ClockRolledBack()
            ? new(LicenseStatus.Trial, expires)
            : new(LicenseStatus.TrialExpired));
    }

    /// <summary>
    /// Missing properties throw KeyNotFoundException and wrong value kinds throw
    /// InvalidOperationException; both end as false instead of escaping.
    /// </summary>
    public bool Valid(JsonElement signed, bool trial)
    {
        try
        {
            var payload = signed.GetProperty("payload");
            if (payload.GetProperty("v").GetInt32() != 1 ||
                Field(payload, "productId") != ProductId || Field(payload, "deviceId") != _deviceId)
                return false;
            var fields = trial
                ? new[] { "kind", "trialStartedAt", "trialExpiresAt", "issuedAt", "validUntil" }
                : new[] { "licenseKey", "email", "purchaseDate", "updatesUntil", "issuedAt", "validUntil" };
            // Every listed field must be present and a JSON string; a number or null in any of
            // them rejects the token.
            if (fields.Any(name => !payload.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)) return false;
            if (trial && Field(payload, "kind") != "trial") return false;
            // The signature covers the canonical form of the payload, not the bytes as received,
            // so key order and whitespace from the server do not matter.
            return VerifySignature(Encoding.UTF8.GetBytes(CanonicalJson(payload)), Field(signed, "signature"), _publicKey);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return false; }
    }

    public static bool VerifySignature(byte[] message, string signature, string publicKey)
    {
        try
        {
            var keyBytes = Convert.FromBase64String(publicKey);
            var signatureBytes = Convert.FromBase64String(signature);
            // Ed25519 public keys are 32 bytes and signatures 64; any other length is rejected
            // before BouncyCastle sees it.
            if (keyBytes.Length != 32 || signatureBytes.Length != 64) return false;
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(keyBytes, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signatureBytes);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Sorts keys ordinally and emits no whitespace, so {"b":1,"a":"x"} becomes {"a":"x","b":1}.
    /// Numbers keep their raw text, so 1.0 and 1 stay different. The output must match the signer's
    /// byte layout exactly for signatures to verify.
    /// </summary>
    public static string CanonicalJson(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", value.EnumerateObject()
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => Quote(p.Name) + ":" + CanonicalJson(p.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", value.EnumerateArray().Select(CanonicalJson)) + "]",
        JsonValueKind.String => Quote(value.GetString()!),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => "null",
        _ => throw new JsonException("Invalid canonical value")
    };

    private static string Quote(string text)
    {
        var builder = new StringBuilder("\"");
        foreach (var ch in text)
            builder.Append(ch switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\b' => "\\b",
                '\f' => "\\f",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                < ' ' => "\\u" + ((int)ch).ToString("x4"),
                _ => ch.ToString()
            });
        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Trims, uppercases invariantly, drops all inner whitespace and maps the listed dash and minus
    /// variants to an ASCII hyphen, so " abcd–efgh " becomes "ABCD-EFGH".
    /// </summary>
    public static string NormalizeKey(string raw) => string.Concat(raw.Trim().ToUpperInvariant()
        .Where(c => !char.IsWhiteSpace(c))
        .Select(c => "‐‑‒–—―−﹘﹣－".Contains(c) ? '-' : c));

    /// <summary>
    /// Stores the larger of now and the previous value in Unix seconds, so the high-water mark
    /// never drops. It reports rollback only when that mark is more than one day ahead: 36 hours
    /// ahead is true, 20 hours is false.
    /// </summary>
    private bool ClockRolledBack()
    {
        lock (_storeGate)
        {
            var now = _clock();
            DateTimeOffset? last = null;
            // The range check keeps FromUnixTimeSeconds from throwing on a tampered or corrupt
            // file; such values count as no previous reading.
            if (long.TryParse(ReadText("last-seen.txt"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stored) &&
                stored >= DateTimeOffset.MinValue.ToUnixTimeSeconds() &&
                stored <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
                last = DateTimeOffset.FromUnixTimeSeconds(stored);
            Write("last-seen.txt", Math.Max(now.ToUnixTimeSeconds(), last?.ToUnixTimeSeconds() ?? 0).ToString(CultureInfo.InvariantCulture));
            return last is { } observed && observed - now > TimeSpan.FromDays(1);
        }
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, possibly inside the IsUsable getter or
    /// while the operation semaphore is held.
    /// </summary>
    private void Set(LicenseSnapshot value) { _state = value; Changed?.Invoke(value); }
    private JsonElement? Read(string name)
    {
        // Clone detaches the element from the disposed document. A missing file raises
        // FileNotFoundException, an IOException, and yields null.
        try { using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, name))); return document.RootElement.Clone(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
    private string? ReadText(string name)
    {
        try { return File.ReadAllText(Path.Combine(_root, name)).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
    private void Write(string name, string content)
    {
        lock (_storeGate)
        {
            Directory.CreateDirectory(_root);
            var target = Path.Combine(_root, name);
            // Writes to a unique temporary file and then moves it over the target, so readers
            // never see a half-written file; the finally block removes the temporary file if the
            // move failed.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temporary, content, new UTF8Encoding(false)); File.Move(temporary, target, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    private async Task<JsonElement> Post(string path, object body, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(path, body, ct);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // The body is parsed before the status is checked, so a non-JSON error body surfaces as
        // JsonException, not as LicenseApiException.
        if (!response.IsSuccessStatusCode) throw new LicenseApiException(Optional(document.RootElement, "error") ?? "server_error");
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Throws when the property is missing or is not a string or null; Valid relies on that to
    /// reject malformed tokens.
    /// </summary>
    private static string? Field(JsonElement obj, string name) => obj.GetProperty(name).GetString();
    private static string? Optional(JsonElement obj, string name) => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Offset-less strings are read as UTC; null or unparsable text gives null.
    /// </summary>
    private static DateTimeOffset? Date(string? value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;
}

/// <summary>
/// Deriving from HttpRequestException lets catch filters aimed at network errors also absorb
/// server-reported error codes.
/// </summary>
public sealed class LicenseApiException : HttpRequestException
{
    public LicenseApiException(string code) => Code = code;
    public string Code { get; }
}
