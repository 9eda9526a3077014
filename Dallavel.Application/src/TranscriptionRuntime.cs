namespace Dallavel.Application;

/// <summary>
/// Whether a model is on disk, mid-download, or absent.
/// </summary>
public enum ModelState
{
    Missing,
    /// <summary>
    /// Partial and InProgress both describe an incomplete download; ModelInfo.PartialBytes carries
    /// how much of it is present.
    /// </summary>
    Partial,
    InProgress,
    Installed,
    Downloading = InProgress,
    Downloaded = Installed,
}

/// <summary>
/// One catalogued model: its name, expected size, state and bytes on disk,
/// whether it was verified, how much of a partial download is present, and
/// which of its CPU and GPU variants are downloaded.
/// </summary>
public sealed record ModelInfo(
    string Name,
    long ExpectedBytes,
    ModelState State,
    long OnDiskBytes,
    bool Verified = false,
    long PartialBytes = 0,
    long GpuBytes = 0,
    bool CpuDownloaded = false,
    bool GpuDownloaded = false);
