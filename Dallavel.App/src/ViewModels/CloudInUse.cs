/*
 * Builds the read-only "cloud in use" list from the app settings, the AI service state, the
 * credential store and a check for whether a local model is downloaded. The result is exactly
 * three rows, in the order AI analysis, cloud transcription and live captions. Each row carries a
 * purpose, a service name, a status word and a note, plus the Ok/Warn flags that colour it. Row
 * text goes through T on every call, so it follows the current language. Credential checks share
 * one helper that treats any read failure as "not stored".
 */
using Dallavel.Application;
using Dallavel.Cloud;
using static Dallavel.App.Platform.LocalizationService;

namespace Dallavel.App.ViewModels;

/// <summary>
/// One row of "设置 › AI" → "云服务正在用" — 只读的盘点: 哪几项能力现在会把
/// 录音/文字交给云。说清三件事: 用的哪个服务, 它在干什么, 当前状态。
/// </summary>
/// <param name="Purpose">功能名 — "AI 分析与对话 / 高精度重转 / 实时字幕"。</param>
/// <param name="PurposeDetail">一句大白话 — 这个功能拿它干什么。</param>
/// <param name="Name">服务名。</param>
/// <param name="Tag">状态词 — "使用中 / 未配置 / 已暂停 / 未就绪"。</param>
/// <param name="Ok">绿 — 现在就在用它。</param>
/// <param name="Warn">橙 — 想用却用不了(没填 / 被本地模式拦住 / 没下载)。</param>
/// <param name="Note">补充说明。</param>
public sealed record CloudInUseLine(
    string Purpose, string PurposeDetail, string Name, string Tag, bool Ok, bool Warn, string Note)
{
    /// <summary>两灯都不亮 = 中性状态, 淡色展示。</summary>
    public bool Neutral => !Ok && !Warn;
}

/// <summary>
/// 「云服务正在用」的判定 — 纯函数, 不碰 UI / 网络: 输入是设置、AI 开关状态、凭证库和
/// 「模型下载没下载」的判定, 输出三行。
/// </summary>
public static class CloudInUse
{
    /// <param name="credentials">
    /// 判「某个凭证存没存」用的凭证库; 读不到(密钥库损坏、系统拒绝)一律当「没存」。
    /// </param>
    /// <param name="modelOnDisk">判某个本地模型是否已下载。</param>
    public static IReadOnlyList<CloudInUseLine> Read(
        AppSettings settings, AiServiceState aiState, ICredentialStore credentials, Func<string, bool> modelOnDisk)
    {
        // A credential counts as stored only when Get returns a non-empty string. Any exception
        // also maps to false, so a broken store shows up as "not configured" on the rows instead
        // of making the whole list fail.
        bool Saved(string name)
        {
            try
            {
                return credentials.Get(name).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The array order fixes the order the rows are shown in. The transcription and
        // live-caption rows get the same Saved delegate, so they judge credentials the same way.
        return [Ai(settings, aiState), Transcription(settings, Saved), LiveCaptions(settings, Saved, modelOnDisk)];
    }

    // 动态取现行语言 — 静态字段会把「启动时那一种语言」钉死。
    private static string InUse => T("使用中", "In use");
    private static string NotConfigured => T("未配置", "Not configured");
    private static string Paused => T("已暂停", "Paused");
    private static string NotReady => T("未就绪", "Not ready");

    private static CloudInUseLine Ai(AppSettings settings, AiServiceState state)
    {
        var purpose = T("AI 分析与对话", "AI analysis and chat");
        var purposeDetail = T("会议纪要、AI 对话、行动项都用它", "Meeting notes, AI chat and action items all use it");
        var cfg = settings.Cloud;
        var label = AiServiceSwitcher.CurrentLabel(cfg);
        // An empty label means no AI service is chosen. This returns early with a "Disabled" warn
        // row, before the model or the display name is looked up.
        if (label.Length == 0)
        {
            return new CloudInUseLine(purpose, purposeDetail,
                T("未启用", "Disabled"), NotConfigured, Ok: false, Warn: true,
                T("还没有选择 AI 服务，AI 分析和 AI 对话暂时不能用。",
                  "No AI service is chosen yet, so AI analysis and AI chat cannot be used."));
        }
        var model = AiServiceSwitcher.CurrentModel(cfg);
        var name = AiServiceNames.WithModel(label, model);

        // 本机服务 = Ollama, 或地址是本机回环的 OpenAI 兼容服务(与 PrivacyPolicy 同一口径)。
        var cloudExempt = cfg.Kind == ProviderKind.Ollama
            || (cfg.Kind == ProviderKind.OpenAiCompatible && PrivacyPolicy.IsLocalEndpoint(cfg.OpenAiBaseUrl));
        // Active gives a green row. Paused and any other state give orange rows. Because + binds
        // tighter than ?:, the connection-test suffix is added only to the cloud note, never to
        // the note for a service on this PC.
        return state switch
        {
            AiServiceState.Active => new CloudInUseLine(
                purpose, purposeDetail, name, InUse, Ok: true, Warn: false,
                cloudExempt
                    ? T("本机服务 · 不用 API Key，开着本地模式也能用", "On this PC · needs no API key and works in local-only mode")
                    : T("云服务 · 需要联网", "Cloud service · needs the network")
                      + cfg.LastStatus switch
                      {
                          ProviderStatus.Ok   => T(" · 连接测试通过", " · connection test passed"),
                          ProviderStatus.Fail => T(" · 上次连接测试失败", " · the last connection test failed"),
                          _                   => T(" · 还没有测试连接", " · connection not tested yet"),
                      }),
            AiServiceState.Paused => new CloudInUseLine(
                purpose, purposeDetail, name, Paused, Ok: false, Warn: true,
                T("已开启本地模式，云端服务暂停；本机的 Ollama 不受影响。", "Local-only mode is on: cloud services are paused. Ollama on this PC is not affected.")),
            _ => new CloudInUseLine(
                purpose, purposeDetail, name, NotConfigured, Ok: false, Warn: true,
                cloudExempt ? T("还没填地址或模型，AI 分析和 AI 对话暂时不能用。", "The address or the model is missing, so AI analysis and AI chat cannot be used.")
                            : T("还没填 API Key（或地址、模型），AI 分析和 AI 对话暂时不能用。", "The API key (or the address or model) is missing, so AI analysis and AI chat cannot be used.")),
        };
    }

    private static CloudInUseLine Transcription(AppSettings settings, Func<string, bool> saved)
    {
        var purpose = T("高精度重转", "Cloud transcription");
        var purposeDetail = T("录音后交给云端重新转写", "Transcribes a recording again in the cloud, afterwards");
        var name = "AWS Transcribe";
        // The row counts as configured only when the region and the bucket are non-blank and both
        // AWS keys are stored. If anything is missing, the row is neutral (Ok and Warn both
        // false), because this feature is optional.
        var configured = !string.IsNullOrWhiteSpace(settings.AwsTranscribeRegion)
                         && !string.IsNullOrWhiteSpace(settings.AwsTranscribeBucket)
                         && saved("awsAccessKey") && saved("awsSecretKey");
        if (!configured)
        {
            return new CloudInUseLine(purpose, purposeDetail, name, NotConfigured, Ok: false, Warn: false,
                T("还没填凭证（含 S3 Bucket），暂时不能用。不用云端重转可以不填。", "Its credentials (including the S3 bucket) are not filled in, so it cannot be used. Leave them empty if you do not use it."));
        }
        // Once the service is configured, local-only mode takes precedence: the row shows Paused
        // in orange. Otherwise it shows green with the "Configured" tag.
        return settings.LocalOnlyMode
            ? new CloudInUseLine(purpose, purposeDetail, name, Paused, Ok: false, Warn: true,
                              T("已开启本地模式，云端重转暂停。", "Local-only mode is on: cloud transcription is paused."))
            : new CloudInUseLine(purpose, purposeDetail, name, T("已配置", "Configured"), Ok: true, Warn: false,
                              T("云服务 · 需要联网，音频上传到你自己的云账号", "Cloud service · needs the network; audio is uploaded to your own cloud account"));
    }

    /// <summary>
    /// 实时字幕行。选了云引擎却被本地模式拦住 / 凭证没填时橙色标出来,
    /// 别让人以为字幕走的是云。
    /// </summary>
    private static CloudInUseLine LiveCaptions(AppSettings settings, Func<string, bool> saved, Func<string, bool> modelOnDisk)
    {
        var purpose = T("实时字幕", "Live captions");
        var purposeDetail = T("录音时边说边出字；引擎在 设置 › 录制 里选", "Text as people speak, while recording; the engine is chosen in Settings › Recording");
        var model = WhisperModelManager.DisplayNameOf(settings.WhisperModel);
        var localName = T("本地模型", "Local model") + " · " + model;
        // Whatever note is passed in, a model that is not on disk turns the row into orange
        // NotReady. The note is shown only when the model is present.
        CloudInUseLine Local(string note) =>
            !modelOnDisk(settings.WhisperModel)
                ? new CloudInUseLine(purpose, purposeDetail, localName, NotReady, Ok: false, Warn: true,
                                     T($"{model} 还没下载，下载后才有实时字幕。", $"{model} is not downloaded yet; there are no live captions until it is."))
                : new CloudInUseLine(purpose, purposeDetail, localName, InUse, Ok: true, Warn: false, note);

        // The explicit cloud-engine check below needs both AWS keys to be stored.
        var awsSaved = saved("awsAccessKey") && saved("awsSecretKey");
        switch (settings.RealtimeEngine)
        {
            // "off" gives a neutral row: there are no captions, and that is not a problem.
            case "off":
                return new CloudInUseLine(purpose, purposeDetail,
                    T("关闭", "Off"), T("关闭", "Off"), Ok: false, Warn: false,
                    T("录音时不出字幕；录完可以用本地模型或云端转写。", "No captions while recording; transcribe afterwards with a local model or in the cloud."));

            case "whisper":
                // 点名了就用本地 — 离线, 不标「已暂停」。
                return Local(T("本机运行 · 不联网", "Runs on this PC · offline"));

            // Cases are tested top to bottom. This guard comes first, so "auto" never routes to
            // AWS while local-only mode is on.
            case "auto" when settings.LocalOnlyMode:
                return Local(T("选的是「自动」：已开启本地模式，用本地模型。", "“Automatic” is chosen: local-only mode is on, so the local model is used."));

            // This case is reached only when local-only mode is off. Here "auto" picks AWS as soon
            // as the access key is stored.
            case "auto" when settings.RealtimeEngine == "auto" && saved("awsAccessKey"):
                return new CloudInUseLine(purpose, purposeDetail, "AWS Transcribe", InUse, Ok: true, Warn: false,
                    T("选的是「自动」：已填 AWS 凭证，用 AWS Transcribe · 需要联网", "“Automatic” is chosen: AWS has credentials, so AWS Transcribe is used · needs the network"));

            // With "auto" and no AWS access key, the row falls back to the local model.
            case "auto":
                return Local(T("选的是「自动」：还没填 AWS 凭证，用本地模型。", "“Automatic” is chosen: AWS has no credentials, so the local model is used."));
        }

        // 剩下是点名的云引擎 — 阿里云百炼的钥匙存在 AI 服务商下, 其余走 AWS 凭证。
        var dashscopeChosen = settings.RealtimeEngine == "dashscope";
        // Every engine value that is not handled by the switch and is not "dashscope" is labelled
        // AWS Transcribe. For example, an engine value of "aws" ends up here as AWS Transcribe.
        var engine = dashscopeChosen ? T("阿里云百炼 (Paraformer)", "Alibaba Bailian (Paraformer)") : "AWS Transcribe";
        // Local-only mode is checked before credentials, so a chosen cloud engine reads Paused
        // even when its keys are missing.
        if (settings.LocalOnlyMode)
        {
            return new CloudInUseLine(purpose, purposeDetail, engine, Paused, Ok: false, Warn: true,
                T($"你选的是 {engine}，但已开启本地模式，录音时没有实时字幕。", $"You chose {engine}, but local-only mode is on: there are no live captions while recording."));
        }
        // DashScope needs the AI provider key stored under that fixed credential name. Every other
        // cloud engine needs both AWS keys. Without them the row is orange NotReady, and its note
        // says the local model stands in.
        if (!(dashscopeChosen ? saved("aiAPIKey::阿里云百炼 (Qwen)") : awsSaved))
        {
            return new CloudInUseLine(purpose, purposeDetail, engine, NotReady, Ok: false, Warn: true,
                T($"你选的是 {engine}，但凭证还没填，暂时由本地模型（{model}）代替。",
                  $"You chose {engine}, but its credentials are not filled in; the local model ({model}) takes over for now."));
        }
        // Local-only mode is off and the credentials are present, so the chosen cloud engine is
        // live.
        return new CloudInUseLine(purpose, purposeDetail, engine, InUse, Ok: true, Warn: false,
            T("云服务 · 需要联网", "Cloud service · needs the network"));
    }
}
