using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Dallavel.Application;

/// <summary>
/// The flat fields hold only the active service's connection. Activate copies them into Profiles
/// when leaving a service and restores them on return.
/// </summary>
public sealed class CloudProviderConfig
{
    public ProviderKind Kind { get; set; }
    public ProviderStatus LastStatus { get; set; }

    // AWS Bedrock
    public string BedrockRegion { get; set; } = "us-east-1";
    public string BedrockModel { get; set; } = "us.anthropic.claude-haiku-4-5-20251001-v1:0";
    /// <summary>"bearer" (modern Bedrock API key) or "sigv4".</summary>
    public string BedrockAuthStyle { get; set; } = "bearer";

    /// <summary>"converse" or "invoke" — which Bedrock request shape to build.</summary>
    public string BedrockApi { get; set; } = "converse";

    // OpenAI-compatible
    public string OpenAiBaseUrl { get; set; } = "https://api.openai.com/v1";
    public string OpenAiModel { get; set; } = "gpt-4o-mini";

    // Ollama
    public string OllamaEndpoint { get; set; } = "http://localhost:11434";
    public string OllamaModel { get; set; } = "qwen2.5:7b";

    /// <summary>Isolates items within one Kind — every Online service is
    /// ProviderKind.OpenAICompat, so OpenAI, DeepSeek and Kimi must not share a
    /// bucket.</summary>
    public string ProviderLabel { get; set; } = "";
    /// <summary>
    /// Format, AuthStyle and ApiVersion belong to whichever service is active. Activate swaps them
    /// rather than keeping them per kind.
    /// </summary>
    public string Format { get; set; } = "openai";
    public string AuthStyle { get; set; } = "bearer";
    public string ApiVersion { get; set; } = "";

    /// <summary>Each service's own latest connection, keyed by the label the service
    /// goes by — every Online service is <see cref="ProviderKind.OpenAICompat"/>, so
    /// <see cref="Kind"/> alone cannot tell DeepSeek from Kimi. The flat
    /// <see cref="OpenAiBaseUrl"/> and its siblings hold only whichever came last.</summary>
    public Dictionary<string, ProviderProfile> Profiles { get; set; } = new();
}
