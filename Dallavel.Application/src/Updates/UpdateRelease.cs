/*
 * Records holding a validated release's signed fields and the plan handed to the installer helper.
 */
namespace Dallavel.Application.Updates;

public sealed record UpdateRelease(string Version, string DisplayVersion, string DownloadUrl, string Sha256, long Size, string NotesUrl, string SignedManifest);
public sealed record UpdatePlan(string TargetDirectory, string ArchivePath, string SignedManifest, int ParentProcessId, string ParentExecutable);
