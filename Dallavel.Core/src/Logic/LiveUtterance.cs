/*
 * Immutable settings, request and output records with defaults, carrying values between callers as
 * plain data; the records hold no logic beyond one derived count.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Dallavel.Core.Logic;

public sealed record LiveCaptionOptions
{
    /// <summary>
    /// Nullable, but it starts as a fresh default instance, so it is null only when a caller sets
    /// it so.
    /// </summary>
    public LiveUtteranceOptions? Utterance { get; init; } = new();

    public int Agreement { get; init; } = 3;
    public int HoldBack { get; init; } = 2;

    public bool SentenceCuts { get; init; } = true;
    public double SentenceCutAfterSeconds { get; init; } = 6.0;
    public double SentenceCutReachSeconds { get; init; } = 0.8;
    public double SentenceCutDepthDb { get; init; } = 9.0;

    public double HeadWeight { get; init; } = 8.0;
    public double TailWeight { get; init; } = 3.0;
    public double HeadSeconds { get; init; } = 2.0;
    public double TailSeconds { get; init; } = 0.6;

    public bool ClauseCuts { get; init; } = true;
    public double ClauseCutAfterSeconds { get; init; } = 8.0;
    public double ClauseCutDepthDb { get; init; } = 6.0;

    public LiveCaptionContext Context { get; init; }
    public int ContextCharacters { get; init; } = 80;
}
/// <summary>
/// Each positional parameter seeds an explicit init property of the same name, and the record uses
/// these in place of its own.
/// </summary>
public sealed record LiveCaptionRequest(
    LiveCaptionRequestKind Kind, int Sentence, int Start, int End, string Prompt)
{
    public LiveCaptionRequestKind Kind { get; init; } = Kind;

    public int Sentence { get; init; } = Sentence;

    public int Start { get; init; } = Start;

    public int End { get; init; } = End;

    public string Prompt { get; init; } = Prompt;

    public string Carry { get; init; } = "";

    public bool AfterPause { get; init; }

    /// <summary>
    /// Derived on each read: Start 4 and End 10 give 6, and End below Start gives a negative count.
    /// </summary>
    public int Count => End - Start;
}
/// <summary>
/// Two nested sealed cases share this base.
/// </summary>
public abstract record LiveCaptionOutput
{
    public sealed record Interim(string Text, int Settled) : LiveCaptionOutput;

    public sealed record Final(string Text, int Start, int End) : LiveCaptionOutput;
}
