using System.Collections.Generic;
using System.Linq;

namespace Dallavel.Core.Logic;

/// What a body request over a partial file does with the answer it gets.
///
/// `206` continues from where the file stops. `200` means the
/// server served the whole body anyway; what is on disk at that point is never
/// part of it, so appending there would leave a corrupt file.
public static class DownloadResume
{
    public enum StepKind { Append, Restart, Fail }

    /// <summary>
    /// Status is meaningful only for Fail and is 0 otherwise.
    /// </summary>
    public readonly record struct Step(StepKind Kind, int Status = 0)
    {
        public static readonly Step Append = new(StepKind.Append);

        public static readonly Step Restart = new(StepKind.Restart);

        public static Step Fail(int status) => new(StepKind.Fail, status);
    }

    /// <summary>
    /// 206 over an empty file, or 200 over a partial one, both mean the body does not continue what
    /// is on disk. Either way the file starts again. 416 says the requested range does not exist,
    /// so the partial file is discarded too.
    /// </summary>
    public static Step StepFor(int status, long offset) => status switch
    {
        206 => offset > 0 ? Step.Append : Step.Restart,
        200 => offset > 0 ? Step.Restart : Step.Append,
        416 => Step.Restart,
        _ => Step.Fail(status),
    };

    /// <summary>
    /// Only these two statuses carry file bytes.
    /// </summary>
    public static bool BodyIsUsable(int status) =>
        status == 200 || status == 206;

    /// How much past the bytes still needed there must be before the write starts.
    public const long DefaultMargin = 500_000_000;

    /// Whether a write should go ahead.
    ///
    /// A filesystem that declines to say how much is left is not evidence there is no
    /// room, and the write goes ahead unchanged.
    public static bool HasRoom(long? available, long remaining, long margin = DefaultMargin) =>
        available is { } space ? space >= remaining + margin : true;

    /// <summary>
    /// Two lower-case digits per byte: {0x0A, 0xFF} gives `0aff`.
    /// </summary>
    public static string Hex(IEnumerable<byte> bytes) => string.Concat(bytes.Select(b => $"{b:x2}"));
}
