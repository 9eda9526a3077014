/*
 * Immutable row holding one live caption line, its speaker and source.
 */
namespace Dallavel.App.ViewModels;

public sealed record LiveCaptionRow(string Speaker, string Text, bool IsMic);
