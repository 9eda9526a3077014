/*
 * Defines the built-in provider presets offered for model calls and the editable profile whose
 * settings they supply. Each preset pairs a display label and ProviderKind with a default base
 * URL, model, request format, auth style and API version. ProviderProfile holds those five
 * settings for the user to change.
 */
namespace Dallavel.Application;

using Dallavel.Cloud;

/// <summary>
/// Format and AuthStyle default to OpenAI-style requests with bearer auth; ApiVersion stays empty
/// unless a preset sets it, as the Azure one does.
/// </summary>
public sealed record ProviderPreset(
    string Label, ProviderKind Kind, string BaseUrl, string Model,
    string Format = "openai", string AuthStyle = "bearer", string ApiVersion = "");

public static class ProviderCatalog
{
    /// <summary>
    /// Entries with an empty BaseUrl (the disabled first entry, Bedrock and the custom last entry)
    /// leave the endpoint to the user. The Azure entry holds angle-bracket placeholders for
    /// resource and deployment, and Anthropic uses its own format and auth style.
    /// </summary>
    public static IReadOnlyList<ProviderPreset> Presets { get; } =
    [
        new("未启用", ProviderKind.None, "", ""),
        new("AWS Bedrock", ProviderKind.Bedrock, "", "us.anthropic.claude-opus-5", "bedrock", "bearer", ""),
        new("Anthropic Claude", ProviderKind.OpenAICompat, "https://api.anthropic.com/v1", "claude-opus-5", "anthropic", "anthropic", ""),
        new("Ollama (本地)", ProviderKind.Ollama, "http://localhost:11434/v1", "llama3.3"),
        new("OpenRouter (聚合)", ProviderKind.OpenAICompat, "https://openrouter.ai/api/v1", "anthropic/claude-sonnet-5"),
        new("阿里云百炼 (Qwen)", ProviderKind.OpenAICompat, "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-plus"),
        new("GCP Gemini", ProviderKind.OpenAICompat, "https://generativelanguage.googleapis.com/v1beta/openai", "gemini-3.6-flash"),
        new("Azure OpenAI", ProviderKind.OpenAICompat,
            "https://<resource>.openai.azure.com/openai/deployments/<deployment>", "<deployment>",
            AuthStyle: "azure", ApiVersion: "2024-10-21"),
        new("OpenAI", ProviderKind.OpenAICompat, "https://api.openai.com/v1", "gpt-5.5"),
        new("DeepSeek", ProviderKind.OpenAICompat, "https://api.deepseek.com/v1", "deepseek-v4-flash"),
        new("智谱 GLM", ProviderKind.OpenAICompat, "https://open.bigmodel.cn/api/paas/v4", "glm-5.2"),
        new("Moonshot Kimi", ProviderKind.OpenAICompat, "https://api.moonshot.cn/v1", "kimi-k3"),
        new("自定义", ProviderKind.OpenAICompat, "", ""),
    ];
}

/// <summary>
/// Mutable settings that start with the same openai format and bearer auth defaults as
/// ProviderPreset.
/// </summary>
public sealed class ProviderProfile
{
    public string BaseUrl { get; set; } = "";
    public string Model { get; set; } = "";
    public string Format { get; set; } = "openai";        // openai | anthropic | bedrock
    public string AuthStyle { get; set; } = "bearer";     // bearer | azure | anthropic
    public string ApiVersion { get; set; } = "";
}
