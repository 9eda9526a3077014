namespace Dallavel.Cloud;

/// <summary>
/// One turn of a chat conversation. Providers translate this minimal shape into their own
/// wire format, so the surrounding code never depends on a particular API's message layout.
/// </summary>
public sealed record ChatMessage(string Role, string Content)
{
    /// <summary>
    /// The role strings are lowercase constants that providers map onto their own wire format.
    /// </summary>
    public static ChatMessage System(string content) => new("system", content);

    public static ChatMessage User(string content) => new("user", content);

    public static ChatMessage Assistant(string content) => new("assistant", content);
}

/// <summary>
/// Produces a language model's reply to a conversation. Implementations own transport,
/// authentication and error mapping; callers own the conversation and where the output goes.
/// </summary>
public interface IChatProvider
{
    string DisplayName { get; }

    /// <summary>Completes the conversation in one response.</summary>
    Task<string> CompleteAsync(IReadOnlyList<ChatMessage> messages, CancellationToken ct = default);

    /// <summary>
    /// Yields the reply as incremental text fragments, so long answers appear as they are
    /// generated rather than after the whole completion finishes.
    /// </summary>
    async IAsyncEnumerable<string> StreamAsync(
        IReadOnlyList<ChatMessage> messages,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The default yields the whole completion as a single fragment. Providers override it to
        // stream real increments, and the token still cancels the underlying call.
        yield return await CompleteAsync(messages, ct);
    }
}
