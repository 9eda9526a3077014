using System;
using System.Collections.Generic;

namespace Dallavel.Core.Logic;

/// Where the model downloads are fetched from, and what a failure against one of them means.
///
/// Hugging Face is unreachable for enough people that the mirror is always tried as well.
public static class DownloadSources
{
    /// <summary>
    /// Hosts always returns both bases, so a retry has somewhere to go. It moves on only after
    /// Failure.Other: a cancellation stops, and a full disk would fail the same against either
    /// host. The mirror-first default matches `zh`, `zh-CN` or `ZH-tw`, ignoring case.
    /// </summary>
    public const string HuggingFace = "https://huggingface.co";

    /// `https://hf-mirror.com` resolves a repository path exactly as the origin does.
    public const string Mirror = "https://hf-mirror.com";

    /// Both hosts, the mirror first when asked for, Hugging Face first otherwise.
    public static IReadOnlyList<string> Hosts(bool mirrorFirst) =>
        mirrorFirst ? [Host(MirrorVariable, Mirror), Host(HostVariable, HuggingFace)] : [Host(HostVariable, HuggingFace), Host(MirrorVariable, Mirror)];

    /// Environment variables naming other hosts for the two (e.g. loopback stand-ins).
    public const string HostVariable = "VELDALIO_MODEL_HOST", MirrorVariable = "VELDALIO_MODEL_MIRROR";

    /// The host the variable names, or the code's own when it is unset.
    public static string Host(string variable, string host) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } named ? named.TrimEnd('/') : host;

    /// What went wrong with a source. Separated because they have different causes and
    /// different remedies, and lumping them together is what left people staring at a network
    /// error when they had run out of room.
    public enum Failure { Cancelled, NoSpace, Other, DiskFull = NoSpace, Network = Other }

    /// Only an ordinary failure is retried against the other host.
    public static bool TriesNext(Failure failure) => failure == Failure.Other;

    /// A person whose system reports a Chinese language is far more likely to need the
    /// mirror, and the order is a default not a restriction, so getting it wrong costs
    /// one failed request and nothing else.
    public static bool MirrorFirstByDefault(string systemLanguage) =>
        systemLanguage is not null && systemLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
}
