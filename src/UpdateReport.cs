/*
 * Mutable summary of one update run: counts, launch, offline and downgrade outcomes, installed
 * build.
 */
namespace BrareRix;

internal sealed class UpdateReport
{
    public long DownloadedBytes;
    public int FilesDownloaded;
    public int FilesRemoved;
    public bool Launched;
    public bool Offline;
    public bool DowngradeRefused;
    public string? InstalledBuild;
}
