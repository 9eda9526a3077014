using System;
using System.Reflection;

namespace Dallavel.App.Platform;

/// <summary>
/// The app's version as stamped in the assembly's file version: the full
/// four-part number (<see cref="File"/>), its three-part series
/// (<see cref="Product"/>) and the fourth, build number (<see cref="Build"/>).
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Null when the assembly has no file-version attribute; File then falls back.
    /// </summary>
    private static readonly string? Raw =
        typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

    /// <summary>
    /// The full four-part version — <c>1.4.0.11</c>. "0.0.0.0" when not stamped.
    /// </summary>
    public static string File { get; } =
        Version.TryParse(Raw, out _) ? Raw! : "0.0.0.0";

    /// <summary>
    /// Whether this build knows its own version at all.
    /// </summary>
    public static bool IsKnown { get; } = Version.TryParse(Raw, out _);

    /// <summary>
    /// The series — <c>1.4.0</c>.
    /// </summary>
    public static string Product { get; } = ProductOf(File);

    /// <summary>
    /// The build within that series — <c>11</c>: the fourth number.
    /// </summary>
    public static string Build { get; } = BuildOf(File);

    /// <summary>
    /// The series part of a full four-part version — <c>1.4.0.11</c> → <c>1.4.0</c>.
    /// A missing third number counts as 0.
    /// </summary>
    public static string ProductOf(string file)
    {
        // Throws on unparsable text; File always parses, being validated or the zero fallback.
        var v = System.Version.Parse(file);
        // Version reports a missing part as -1, hence the clamp: "1.4" gives "1.4.0" and BuildOf
        // gives "0". File can be that short, since TryParse accepts two parts.
        return $"{v.Major}.{v.Minor}.{System.Math.Max(0, v.Build)}";
    }

    /// <summary>Just the fourth number — <c>1.4.0.11</c> → <c>11</c>; 0 when missing.</summary>
    public static string BuildOf(string file) => System.Math.Max(0, System.Version.Parse(file).Revision).ToString();
}
