using System.Text.Json;

namespace Dallavel.Application;

/// <summary>
/// Versioned JSON persistence for <see cref="AppSettings"/>. Writes are atomic
/// (temp file + replace) so a crash mid-write can never corrupt the settings file, and
/// unknown fields survive because they live in AppSettings.ExtraFields.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path;
    private readonly Action<string>? _log;
    private readonly object _gate = new();

    /// <summary>
    /// The default path is settings.json under the profile root. The lock guards only this
    /// instance.
    /// </summary>
    public SettingsStore(string? path = null, Action<string>? log = null)
    {
        _path = path ?? Path.Combine(AppPaths.ProfileRoot, "settings.json");
        _log = log;
    }

    /// <summary>Never throws: a corrupt or unreadable file quarantines a .bak and yields defaults.</summary>
    public AppSettings Load()
    {
        lock (_gate)
        {
            // A missing file is a new install and gets every default, including the new model.
            if (!File.Exists(_path)) return new AppSettings();
            try
            {
                // Some writers BOM the file despite saying they don't; the parser would otherwise
                // call a valid settings file corrupt and reset the whole wizard.
                var raw = File.ReadAllBytes(_path).AsSpan();
                if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) raw = raw[3..];
                var loaded = JsonSerializer.Deserialize<AppSettings>(raw, JsonOpts);
                if (loaded is null) return QuarantineAndDefault("decoded to null");
                // A settings file that names no model predates the setting: it keeps the legacy
                // default instead of the new one.
                if (!NamesAModel(raw)) loaded.WhisperModel = AppSettings.LegacyDefaultModel;
                // A newer schema is only logged, not rejected. Its unknown fields ride along in
                // ExtraFields.
                if (loaded.SchemaVersion > AppSettings.CurrentSchemaVersion)
                    _log?.Invoke($"settings schema {loaded.SchemaVersion} is newer than {AppSettings.CurrentSchemaVersion} — " +
                                 "fields preserved via extension data");
                return Migrate(loaded);
            }
            catch (Exception ex)
            {
                return QuarantineAndDefault(ex.Message);
            }
        }
    }

    public void Save(AppSettings settings)
    {
        lock (_gate)
        {
            // Max never lowers the version, so a newer file saved by this build keeps its number
            // next to its preserved fields.
            settings.SchemaVersion = Math.Max(settings.SchemaVersion, AppSettings.CurrentSchemaVersion);
            var dir = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(dir);
            // The temp file sits beside the target so the move stays on one volume. A fresh name
            // per save never collides with leftovers from an earlier failure.
            var tmp = Path.Combine(dir, $"settings.{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(settings, JsonOpts));
                // The replace happens in one step, so readers see either the old file or the new
                // one, never a partial write.
                File.Move(tmp, _path, overwrite: true);
            }
            catch
            {
                try { File.Delete(tmp); } catch { /* best effort */ }
                // Unlike Load, Save throws after removing its temp file, and the existing settings
                // file is left as it was.
                throw;
            }
        }
    }

    /// <summary>
    /// True when the settings name a transcription model. Parsed rather than objected to: a naive
    /// contains("whisperModel") would trip on a comment ("// was whisperModel"), on the word as part
    /// of some other key, and on the escaped spellings \u0077hisperModel / whi\u0073perModel.
    /// </summary>
    private static bool NamesAModel(ReadOnlySpan<byte> json)
    {
        try
        {
            // Comments are skipped and trailing commas are allowed, so this key check is lenient.
            var opts = new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            };
            var reader = new Utf8JsonReader(json, opts);
            using var doc = JsonDocument.ParseValue(ref reader);
            // A non-object root counts as naming a model, so the loaded value is not overridden.
            return doc.RootElement.ValueKind != JsonValueKind.Object
                || doc.RootElement.TryGetProperty("whisperModel", out _);
        }
        catch (JsonException)
        {
            return true;   // unparseable: leave the loaded model as it is
        }
    }

    /// <summary>
    /// Pure in-memory migrations, applied in order. Never reinterpret values
    /// the user chose — only fill structure that is missing or renamed.
    /// </summary>
    private static AppSettings Migrate(AppSettings s)
    {
        // v0 → v1: only establishes the version marker. No field-level changes
        // yet; this is where future rename/merge steps plug in, each guarded
        // by the source schema version.
        return s;
    }

    private AppSettings QuarantineAndDefault(string why)
    {
        _log?.Invoke($"settings unreadable ({why}) — preserving as .bak, using defaults");
        try
        {
            // Overwrites any earlier .bak, so only the most recent unreadable file is kept.
            File.Copy(_path, _path + ".bak", overwrite: true);
        }
        catch
        {
            // copy of an unparseable file can't help if the disk refuses; defaults are the fallback
        }
        return new AppSettings();
    }

    /// <summary>
    /// Output is indented. When reading, property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
}
