/*
 * Checks SettingsStore against a settings.json in a per-test temporary folder. It covers three
 * cases: saved values round-trip and unknown keys are kept, a corrupt file is set aside as .bak
 * and defaults are used, and a missing Whisper model gets a default. The default differs for an
 * existing file and for a missing one. ModelCatalogTests checks that the catalog offers each
 * preset's model.
 */
using Dallavel.Application;

namespace Dallavel.Tests.Application;

public sealed class SettingsStoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("appl-settings-").FullName;
    string PathOf => Path.Combine(_dir, "settings.json");

    [Fact]
    public void SavedSettingsLoadBackWithUnknownKeysKept()
    {
        var store = new SettingsStore(PathOf);
        var settings = store.Load();
        settings.LocalOnlyMode = true;
        settings.WhisperModel = "small";
        settings.Cloud.Kind = ProviderKind.Ollama;
        store.Save(settings);
        // Inserting futureKey just before schemaVersion adds a key the store does not know without
        // breaking the JSON. The load and save that follow must carry it through.
        File.WriteAllText(PathOf, File.ReadAllText(PathOf).Replace("\"schemaVersion\"", "\"futureKey\": 7, \"schemaVersion\""));

        var loaded = new SettingsStore(PathOf).Load();
        new SettingsStore(PathOf).Save(loaded);

        Assert.True(loaded.LocalOnlyMode);
        Assert.Equal("small", loaded.WhisperModel);
        Assert.Equal(ProviderKind.Ollama, loaded.Cloud.Kind);
        Assert.Contains("\"futureKey\": 7", File.ReadAllText(PathOf));
    }

    [Fact]
    public void CorruptFileIsKeptAsBakAndDefaultsAreUsed()
    {
        File.WriteAllText(PathOf, "{ not json");

        var loaded = new SettingsStore(PathOf).Load();

        Assert.False(loaded.LocalOnlyMode);
        Assert.Equal("{ not json", File.ReadAllText(PathOf + ".bak"));
    }

    [Fact]
    public void AFileNamingNoModelKeepsTheLegacyDefault()
    {
        File.WriteAllText(PathOf, "{ \"localOnlyMode\": true }");

        // An existing file with no model key gets "base", while a file that does not exist gets
        // "qwen3-asr-0.6b".
        Assert.Equal("base", new SettingsStore(PathOf).Load().WhisperModel);
        Assert.Equal("qwen3-asr-0.6b", new SettingsStore(Path.Combine(_dir, "none.json")).Load().WhisperModel);
    }

    public void Dispose() => Directory.Delete(_dir, true);
}

public class ModelCatalogTests
{
    [Fact]
    public void BuiltInListOffersEachPresetItsModel()
    {
        var catalog = new ModelCatalogService(new PrivacyPolicy(() => true));

        // Presets whose model is empty or starts with '<' are skipped. For every other preset, its
        // model id must appear among the choices for its label.
        foreach (var preset in ProviderCatalog.Presets.Where(p => p.Model.Length > 0 && !p.Model.StartsWith('<')))
            Assert.Contains(catalog.Choices(preset.Label), m => m.Id == preset.Model);
    }
}
