namespace Dallavel.Cloud;

/// <summary>Completion ceilings sent to model providers.</summary>
public static class ProviderLimits
{
    /// <summary>OpenAI-compatible completion ceiling.</summary>
    public const int OpenAICompatMaxTokens = 4_000;

    /// <summary>Claude completion ceiling.</summary>
    public const int ClaudeMaxTokens = 16_000;
}
