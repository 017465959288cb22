namespace EternityLauncher.Shared;

/// <summary>
/// The update server's list of files for one version. Sequence only grows, so a lower one than
/// installed is an older list.
/// </summary>
public sealed class PatchManifest
{
    public long Sequence { get; set; }
    public string Version { get; set; } = "";
    /// <summary>The game's program, relative to the game folder.</summary>
    public string Executable { get; set; } = "";
    public List<PatchFile> Files { get; set; } = [];
}

/// <summary>
/// One game file. Path is relative and '/'-separated; Sha256 is the lowercase hex of the
/// uncompressed content, and CompressedSize the length of its gzip blob on the server.
/// </summary>
public sealed class PatchFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long CompressedSize { get; set; }
    public string Sha256 { get; set; } = "";
}
