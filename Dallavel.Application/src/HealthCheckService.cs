/*
 * Checks whether the app's dependencies are usable and reports each one as a HealthItem with an
 * Ok, Degraded or Missing state and a detail text. RunAll loads settings once and runs four
 * synchronous checks: the library folder is writable, ffmpeg is found, the echo-cancellation DLL
 * sits beside the program, and the selected speech model is present. The Ollama check is separate
 * and asynchronous. Each check turns failure into a state and a message instead of throwing; the
 * one exception is the Ollama check, which rethrows when the caller cancels. Most labels and
 * details pass through Bilingual.Pick.
 */
using Dallavel.Cloud;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Transcription;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
namespace Dallavel.Application;
public sealed record HealthItem(string Name, HealthState State, string Detail);
public sealed class HealthCheckService
{
    private readonly SettingsStore _settings;
    private readonly string _exeDir;

    /// <summary>Ollama must be a loopback endpoint with the selected model downloaded.</summary>
    public static async Task<HealthItem> CheckOllamaAsync(CloudProviderConfig cfg, HttpClient? http = null,
        CancellationToken ct = default)
    {
        // A non-local endpoint is rejected before any request is sent.
        if (!PrivacyPolicy.IsLocalEndpoint(cfg.OllamaEndpoint))
            return new("Ollama", HealthState.Missing, "Ollama endpoint must be a local loopback address.");
        // Only a client created here is disposed in finally. A caller-supplied client is used as
        // is and left open.
        var owned = http is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(5) } : null;
        try
        {
            // The endpoint may carry the /v1 of the chat route (the Ollama preset does); the model
            // list is served at the root.
            var root = cfg.OllamaEndpoint.TrimEnd('/');
            if (root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) root = root[..^3];
            using var response = await (http ?? owned!).GetAsync(root + "/api/tags", ct);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A missing "models" or "name" property throws, and the general catch below reports
            // that as Missing.
            var models = document.RootElement.GetProperty("models").EnumerateArray()
                .Select(m => m.GetProperty("name").GetString()).ToArray();
            // A bare model name is compared both as written and with Ollama's default ":latest"
            // tag, so "llama3" matches "llama3:latest". A name that already has a tag is compared
            // exactly.
            var expected = cfg.OllamaModel.Contains(':') ? cfg.OllamaModel : cfg.OllamaModel + ":latest";
            var ready = models.Any(n => n == cfg.OllamaModel || n == expected);
            return new("Ollama", ready ? HealthState.Ok : HealthState.Degraded,
                ready ? "Ollama ready · " + cfg.OllamaModel : "Ollama is running; model " + cfg.OllamaModel + " is not downloaded. Install it in Ollama first.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return new("Ollama", HealthState.Missing, "Local Ollama is unavailable. Install/start Ollama and download the selected model."); }
        finally { owned?.Dispose(); }
    }

    public HealthCheckService(SettingsStore settings, string? exeDir = null)
    {
        _settings = settings;
        // When no directory is given, the AEC3 DLL is looked for next to the running application.
        _exeDir = exeDir ?? AppContext.BaseDirectory;
    }

    /// <summary>All dependency checks.</summary>
    public IReadOnlyList<HealthItem> RunAll()
    {
        var s = _settings.Load();
        return [CheckLibraryRoot(s), CheckFfmpeg(), CheckAec3(), CheckWhisperModel(s)];
    }

    /// <summary>
    /// Actually writes a probe file: a read-only or unrecoverable library folder
    /// is exactly the case "配置 → 目录" has to surface instead of dots turning green.
    /// </summary>
    private static HealthItem CheckLibraryRoot(AppSettings s)
    {
        try
        {
            // The check creates recordings/ if needed, then writes and deletes an empty, uniquely
            // named dot file. Any exception along the way becomes a Missing item that includes the
            // exception message.
            var recordings = Path.Combine(s.EffectiveLibraryRoot, "recordings");
            Directory.CreateDirectory(recordings);
            var probe = Path.Combine(recordings, $".probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return new(Bilingual.Pick("录音库目录", "Library folder"), HealthState.Ok, s.EffectiveLibraryRoot);
        }
        catch (Exception ex)
        {
            return new(Bilingual.Pick("录音库目录", "Library folder"), HealthState.Missing,
                Bilingual.Pick("不可写（" + ex.Message + "）— 请在 设置→录制 更换目录",
                    "Not writable (" + ex.Message + "). Choose another folder in Settings → Recording"));
        }
    }

    /// <summary>ffmpeg decodes m4a/mp3 and mixes the playback audio; wav works without it.</summary>
    private HealthItem CheckFfmpeg()
    {
        // A null result from FindFfmpeg is reported as Degraded, since wav input still works
        // without ffmpeg.
        var path = AudioDecoder.FindFfmpeg();
        return path is not null
            ? new("ffmpeg", HealthState.Ok, path)
            : new("ffmpeg", HealthState.Degraded, Bilingual.Pick("未找到 — 转写只能读系统轨（麦克风轨不可用），播放只有系统声。安装：winget install Gyan.FFmpeg", "Not found. Transcription can read only the system track (the microphone track is unavailable) and playback has system audio only. Install: winget install Gyan.FFmpeg"));
    }

    /// <summary>Degraded, not missing: recording still works without AEC.</summary>
    private HealthItem CheckAec3()
    {
        var dll = Path.Combine(_exeDir, "webrtc_aec3.dll");
        return File.Exists(dll)
            ? new(Bilingual.Pick("回声消除（AEC3）", "Echo cancellation (AEC3)"), HealthState.Ok, dll)
            : new(Bilingual.Pick("回声消除（AEC3）", "Echo cancellation (AEC3)"), HealthState.Degraded,
                Bilingual.Pick("webrtc_aec3.dll 不在程序目录 — 录音继续但外放会议会有回声",
                    "webrtc_aec3.dll is not in the program folder. Recording continues, but a meeting played through the speakers will have echo"));
    }

    /// <summary>Missing: transcription jobs wait until the model is downloaded.</summary>
    private static HealthItem CheckWhisperModel(AppSettings s)
    {
        var display = WhisperModelManager.DisplayNameOf(s.WhisperModel);
        // Presence is checked in WhisperModelManager.DefaultDirectory for the model named in the
        // settings.
        return WhisperModelManager.IsPresent(WhisperModelManager.DefaultDirectory, s.WhisperModel)
            ? new(Bilingual.Pick("语音模型（" + display + "）", "Speech model (" + display + ")"), HealthState.Ok, Bilingual.Pick("已下载", "Downloaded"))
            : new(Bilingual.Pick("语音模型（" + display + "）", "Speech model (" + display + ")"), HealthState.Missing,
                Bilingual.Pick("未下载 — 转写任务将等待；在 设置→AI 下载（中国大陆建议开镜像）",
                    "Not downloaded. Transcription jobs will wait; download it in Settings → AI (in mainland China, turn on the mirror)"));
    }

}
