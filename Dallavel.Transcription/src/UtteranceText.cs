/*
 * Pairs recognized text with its optional language tag.
 */
namespace Dallavel.Transcription;

public readonly record struct UtteranceText(string Text, string? Language);
