using Dallavel.Cloud;
using Dallavel.Core.Logic;

namespace Dallavel.Application;

/// <summary>
/// Builds a chat provider for the user's Cloud-AI setting, enforcing local-only mode at create
/// time, and runs the Settings "测试连接" check.
/// </summary>
public sealed class CloudConfigService
{
    /// <summary>The credential key names for the Bedrock slot and the generic OpenAI-compatible slot.</summary>
    public const string BedrockKeyName = "aiAPIKey::AWS Bedrock";
    public const string OpenAiKeyName = "aiAPIKey::OpenAI Compatible";

    private readonly PrivacyPolicy _privacy;
    private readonly Func<CloudProviderConfig> _config;
    private readonly ICredentialStore _credentials;
    private readonly HttpClient? _http;

    public CloudConfigService(PrivacyPolicy privacy, Func<CloudProviderConfig> config,
                              ICredentialStore? credentials = null, HttpClient? http = null)
    {
        _privacy = privacy;
        _config = config;
        _credentials = credentials ?? CredentialStore.Default;
        _http = http;
    }

    /// <summary>The effective status the Settings card shows (pauses a cloud provider offline).</summary>
    public ProviderStatus StatusOf(CloudProviderConfig cfg)
    {
        // Bedrock always counts as cloud. Ollama and OpenAI-compatible are paused only when their
        // endpoint is not local. None is never paused.
        if (_privacy.LocalOnly && cfg.Kind != ProviderKind.None &&
            (cfg.Kind == ProviderKind.Bedrock ||
             !PrivacyPolicy.IsLocalEndpoint(cfg.Kind == ProviderKind.Ollama ? cfg.OllamaEndpoint : cfg.OpenAiBaseUrl)))
            return ProviderStatus.PausedLocalOnly;
        return cfg.LastStatus;
    }

    /// <summary>Builds the provider. Throws when Off, when local-only forbids a cloud call, or on a
    /// missing key — each with a bilingual, actionable message.</summary>
    public IChatProvider Create()
    {
        var cfg = _config();
        switch (cfg.Kind)
        {
            case ProviderKind.Bedrock:
            {
                // The Mantle endpoint (OpenAI Responses shape) when the Responses API is chosen, else the
                // Converse endpoint. Gate the egress check on the host we're about to call.
                var converseEndpoint = "https://bedrock-runtime." + cfg.BedrockRegion + ".amazonaws.com";
                var mantleEndpoint = "https://bedrock-mantle." + cfg.BedrockRegion + ".api.aws/openai/v1";
                var endpoint = cfg.BedrockApi == "responses" ? mantleEndpoint : converseEndpoint;
                // The egress check runs before any credential lookup, so in local-only mode the
                // user sees the local-only refusal rather than a missing-key error.
                _privacy.AssertCloudAllowed(endpoint);

                if (cfg.BedrockAuthStyle == "bearer")
                {
                    var token = _credentials.Get(BedrockKeyName);
                    // An empty stored token throws here, before any provider is built.
                    if (token.Length == 0)
                        throw new InvalidOperationException(Bilingual.Pick(
                            "Bedrock API key 未配置", "The Bedrock API key is not set"));
                    if (cfg.BedrockApi == "responses")
                        return new ResponsesProvider("AWS Bedrock Responses (" + cfg.BedrockModel + ")", endpoint,
                            cfg.BedrockModel, token, _http, "bearer", null, null);
                    return BedrockProvider.WithBearerToken(cfg.BedrockModel, cfg.BedrockRegion, token, null, _http);
                }
                // Stored as "accessKey:secretKey".
                var pair = _credentials.Get(BedrockKeyName);
                // The pair is split at the first colon, so the secret may itself contain colons:
                // "abc:de:f" gives access "abc" and secret "de:f". idx <= 0 rejects both a missing
                // colon (-1) and an empty access key (0).
                int idx = pair.IndexOf(':');
                if (idx <= 0)
                    throw new InvalidOperationException(Bilingual.Pick(
                        "Bedrock IAM 凭证未配置（格式 accessKey:secretKey）",
                        "The Bedrock IAM credentials are not set (format accessKey:secretKey)"));
                if (cfg.BedrockApi == "responses")
                {
                    var access = pair[..idx];
                    var secret = pair[(idx + 1)..];
                    // No bearer token is passed with this provider; each request is SigV4-signed
                    // instead, under the "bedrock-mantle" service name and the configured region.
                    Action<System.Net.Http.HttpRequestMessage, byte[]> responsesSigner =
                        (req, body) => AwsSigV4.Sign(req, body, access, secret, cfg.BedrockRegion,
                            "bedrock-mantle");
                    return new ResponsesProvider("AWS Bedrock Responses (" + cfg.BedrockModel + ")", endpoint,
                        cfg.BedrockModel, null, _http, "bearer", null, responsesSigner);
                }
                return new BedrockProvider(cfg.BedrockModel, cfg.BedrockRegion,
                    pair[..idx], pair[(idx + 1)..], null, null, _http);
            }

            case ProviderKind.OpenAICompat:
            {
                // `aiAPIKey::<label>` is a built-in preset's own credential slot; the generic
                // `aiAPIKey::OpenAI Compatible` slot is the "自定义" (Other) preset's key store.
                _privacy.AssertCloudAllowed(cfg.OpenAiBaseUrl);
                var key = _credentials.Get(KeyNameFor(cfg));
                if (key.Length == 0 && string.IsNullOrEmpty(cfg.ProviderLabel))
                    key = _credentials.Get(OpenAiKeyName);
                // A keyless local endpoint (Ollama on localhost) is allowed; anything else needs a key.
                if (key.Length == 0 && !PrivacyPolicy.IsLocalEndpoint(cfg.OpenAiBaseUrl))
                    throw new InvalidOperationException(Bilingual.Pick(
                        "API key 未配置", "The API key is not set"));
                // An empty key is passed on as null, so the provider gets no key rather than an
                // empty one.
                if (cfg.Format == "responses")
                    return new ResponsesProvider(cfg.ProviderLabel, cfg.OpenAiBaseUrl, cfg.OpenAiModel,
                        key.Length > 0 ? key : null, _http, cfg.AuthStyle, cfg.ApiVersion, null);
                return new OpenAICompatProvider(string.IsNullOrEmpty(cfg.ProviderLabel) ? "OpenAI Compatible" : cfg.ProviderLabel,
                    cfg.OpenAiBaseUrl, cfg.OpenAiModel, key.Length > 0 ? key : null, _http,
                    cfg.AuthStyle, cfg.ApiVersion, cfg.Format);
            }

            case ProviderKind.Ollama:
            {
                _privacy.AssertCloudAllowed(cfg.OllamaEndpoint);
                // Ollama's native chat path is not OpenAI-shaped — use its /v1 compatibility endpoint.
                var baseUrl = cfg.OllamaEndpoint.TrimEnd('/');
                if (!baseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                    baseUrl += "/v1";
                return new OpenAICompatProvider("Ollama (本地)", baseUrl, cfg.OllamaModel,
                    null, _http, "bearer", null, "openai");
            }
        }
        // Reached for ProviderKind.None and for any kind that has no case above.
        throw new InvalidOperationException(Bilingual.Pick(
            "尚未选择 AI 服务商", "No AI service has been chosen yet"));
    }

    /// <summary>The credential slot for this config: the label's own slot for a preset, else the generic OpenAI one.</summary>
    public static string KeyNameFor(CloudProviderConfig cfg) =>
        string.IsNullOrEmpty(cfg.ProviderLabel) ? OpenAiKeyName : "aiAPIKey::" + cfg.ProviderLabel;

    /// <summary>Settings "测试连接": a cheap round trip through the configured provider.</summary>
    public async Task<(bool ok, string message)> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            var provider = Create();
            await provider.CompleteAsync(new[] { ChatMessage.User("Reply with the single word: ok") }, ct);
            // Only a completed round trip matters here; the reply text is never checked.
            return (true, Bilingual.Pick("连接成功（" + provider.DisplayName + "）", "Connected (" + AiServiceLabelText.Display(provider.DisplayName, true) + ")"));
        }
        catch (Exception ex)
        {
            // Every failure becomes the message shown to the user, including Create's local-only
            // and missing-key errors and a cancellation.
            return (false, ex.Message);
        }
    }
}
