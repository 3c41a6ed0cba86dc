/*
 * Plain mutable data holders for channel, manifest, install state and backup journal records.
 * Required text fields default to empty strings, while optional ones stay null, which lets
 * JsonOut.Installed omit unset timestamps. A channel record points to a manifest by name and hash,
 * and a manifest lists each file with its size, hash and encoding. InstalledState maps paths to
 * recorded file facts, and BackupJournal lists moved and created paths.
 */
using System.Collections.Generic;
namespace BrareRix;

/// <summary>The channel file describing the current build.</summary>
internal sealed class ChannelInfo
{
    public int Schema { get; set; }
    public string Channel { get; set; } = "";
    public string Build { get; set; } = "";
    public string PublishedUtc { get; set; }
    public string Manifest { get; set; } = "";
    public string ManifestSha256 { get; set; } = "";
    public string MinUpdater { get; set; }
    public string Message { get; set; }
    public string Notes { get; set; }
}

/// <summary>A build's full file inventory.</summary>
internal sealed class Manifest
{
    public int Schema { get; set; }
    public string Build { get; set; } = "";
    public string Commit { get; set; }
    public string CreatedUtc { get; set; }
    public string PublishedUtc { get; set; }
    public string Updater { get; set; }
    /// <summary>
    /// Unless the manifest data sets another value, the launch target defaults to MuMono.exe, the
    /// same default that InstalledState uses.
    /// </summary>
    public string Launch { get; set; } = "MuMono.exe";
    public List<string> UserFiles { get; set; } = new List<string>();
    public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
}

internal sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Encoding defaults to "gz" when unset; Csize is kept separate from Size.
    /// </summary>
    public string Enc { get; set; } = "gz";
    public long Csize { get; set; }
}

/// <summary>The game folder's own install state.</summary>
internal sealed class InstalledState
{
    /// <summary>
    /// Schema starts at 1 so that a newly built state always writes a non-zero schema number.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string Build { get; set; } = "";
    public string PublishedUtc { get; set; }
    public string InstalledUtc { get; set; }
    public string Launch { get; set; } = "MuMono.exe";
    /// <summary>
    /// Keys are file paths; JsonOut.Installed writes them sorted case-insensitively, so the order
    /// of insertion here does not affect the output.
    /// </summary>
    public Dictionary<string, InstalledFile> Files { get; set; } = new Dictionary<string, InstalledFile>();
}

internal sealed class InstalledFile
{
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// The modification time is stored as raw ticks, and JsonOut writes it as a plain number.
    /// </summary>
    public long MtimeTicks { get; set; }
}

/// <summary>Journal of a backup run, used for rollback.</summary>
internal sealed class BackupJournal
{
    public string FromBuild { get; set; } = "";
    public string ToBuild { get; set; } = "";
    /// <summary>
    /// JsonOut.Journal writes this flag as hadInstalledJson next to the moved and created path
    /// lists.
    /// </summary>
    public bool HadInstalledJson { get; set; }
    public List<string> Moved { get; set; } = new List<string>();
    public List<string> Created { get; set; } = new List<string>();
}
