/*
 * Names the build editions; ValidateManifest accepts only manifests whose edition equals Current.
 */
namespace Dallavel.Application.Updates;

public static class BuildEdition
{
    public const string Public = "public";
    public const string Private = "private";
    public static readonly string Current = Public;
}
