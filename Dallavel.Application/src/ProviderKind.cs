namespace Dallavel.Application;

/// <summary>
/// Which kind of AI service a configuration talks to. Saved as its number in settings.json, so
/// the order is fixed.
/// </summary>
public enum ProviderKind
{
    None,
    Bedrock,
    OpenAICompat,
    Ollama,

    Compatible = OpenAICompat,
    OpenAiCompatible = OpenAICompat,
}
