namespace EternityLauncher.Services;

/// <summary>Why an update could not be completed.</summary>
public enum PatchError
{
    /// <summary>
    /// Member order sets the underlying values 0 through 6; reordering changes them.
    /// </summary>
    ServerUnreachable,
    InvalidManifest,
    OlderThanInstalled,
    DiskFull,
    GameRunning,
    WriteFailed,
    DownloadFailed,
}
