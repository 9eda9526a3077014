/*
 * Provides per-provider lists of model choices for the picker. The constructor starts from the
 * embedded models.json and replaces it with the cached catalog file if that file parses and passes
 * Valid. RefreshAsync downloads a new catalog, checks it, writes the cache, swaps the dictionary
 * and raises Changed. The semaphore lets only one refresh run at a time. RefreshIfStale calls it
 * only when not local-only and when the cache is missing or at least 24 hours old.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Dallavel.Application;

// The LLM model picker's options. Built in from the embedded models.json, overridden by the catalog the app last downloaded.
public sealed record ModelChoice(string Id, string Label)
{
    public override string ToString() => Label + " · " + Id;
}

public sealed class ModelCatalogService
{
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    readonly PrivacyPolicy _privacy;
    readonly string _cachePath;
    readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// The dictionary is replaced whole and never edited, so Choices sees either the old catalog or
    /// the new one.
    /// </summary>
    Dictionary<string, List<ModelChoice>> _providers;
    public event Action? Changed;

    public ModelCatalogService(PrivacyPolicy privacy)
    {
        _privacy = privacy;
        _cachePath = Path.Combine(AppPaths.ProfileRoot, "model-catalog.json");
        // The embedded catalog is the baseline and is not passed through Valid.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dallavel.Application.Assets.models.json")!;
        _providers = JsonSerializer.Deserialize<Catalog>(s, Options)!.Providers;
        try
        {
            if (File.Exists(_cachePath))
            {
                var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(_cachePath), Options);
                // Any failure to read or parse the cache keeps the built-in catalog.
                if (Valid(catalog)) _providers = catalog!.Providers;
            }
        }
        catch { }
    }

    /// <summary>
    /// Lookup is an exact key match; an unknown label gives an empty list.
    /// </summary>
    public IReadOnlyList<ModelChoice> Choices(string label) => _providers.TryGetValue(label, out var list) ? list : [];

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await _refreshGate.WaitAsync(ct);
        try
        {
            // The millisecond query value and the no-cache header both keep an intermediate cache
            // from serving an old catalog.
            var url = Licensing.LicenseService.ServerBase + "/v1/models/dallavel?cb=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The privacy check runs before any network access.
            _privacy.AssertCloudAllowed(url);
            // 4 << 20 caps the response at 4 MiB.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 4 << 20 };
            using var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { CacheControl = new() { NoCache = true } } };
            using var response = await http.SendAsync(request, ct); response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(ct);
            var catalog = JsonSerializer.Deserialize<Catalog>(json, Options) ?? throw new InvalidOperationException(Core.Logic.Bilingual.Pick("模型清单为空", "The model list is empty"));
            if (!Valid(catalog)) throw new InvalidDataException("Invalid model catalog");
            // The raw validated JSON is cached before the swap, and Changed fires only once both
            // succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!); await File.WriteAllTextAsync(_cachePath, json, ct);
            _providers = catalog.Providers;
            Changed?.Invoke();
        }
        finally { _refreshGate.Release(); }
    }

    public async Task RefreshIfStale(CancellationToken ct = default)
    {
        // Since && binds tighter than ||, this returns when local-only, or when the cache exists
        // and was written under 24 hours ago. RefreshAsync's write sets that time.
        if (_privacy.LocalOnly || File.Exists(_cachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(_cachePath) < TimeSpan.FromHours(24)) return;
        try { await RefreshAsync(ct); } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or CloudBlockedException or InvalidOperationException) { }
    }

    /// <summary>
    /// Valid requires at least one provider, a non-null list for each one, and a non-blank Id for
    /// every model. An empty list for a provider still passes.
    /// </summary>
    static bool Valid(Catalog? catalog)
        => catalog?.Providers is { Count: > 0 } p && p.All(c => c.Value is not null && c.Value.All(m => m is not null && !string.IsNullOrWhiteSpace(m.Id)));

    sealed class Catalog { public Dictionary<string, List<ModelChoice>> Providers { get; set; } = new(); }
}
