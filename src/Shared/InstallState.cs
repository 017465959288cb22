using System.IO;
using System.Text.Json;

namespace EternityLauncher.Shared;

/// <summary>
/// What the launcher installed last, kept in its own folder inside the game folder. Files is keyed
/// by manifest path, ignoring case.
/// </summary>
public sealed class InstallState
{
    private const string FileName = "state.json";

    public long Sequence { get; set; }
    public string? Version { get; set; }
    public string? Executable { get; set; }
    public Dictionary<string, InstalledFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The launcher's own folder, which also holds the staging folder.</summary>
    public static string DataDirectory(string gameDirectory) => Path.Combine(gameDirectory, ".launcher");

    /// <summary>An empty state (sequence 0, no files) when there is none or it can't be read.</summary>
    public static InstallState Load(string gameDirectory)
    {
        try
        {
            var state = JsonSerializer.Deserialize<InstallState>(
                File.ReadAllText(Path.Combine(DataDirectory(gameDirectory), FileName)));
            if (state?.Files != null)
            {
                state.Files = new Dictionary<string, InstalledFile>(state.Files, StringComparer.OrdinalIgnoreCase);
                return state;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new InstallState();
    }

    /// <summary>Writes a temporary file and moves it over the old one, so no half file is left.</summary>
    public void Save(string gameDirectory)
    {
        var directory = Directory.CreateDirectory(DataDirectory(gameDirectory)).FullName;
        var temporary = Path.Combine(directory, FileName + ".tmp");
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        File.Move(temporary, Path.Combine(directory, FileName), overwrite: true);
    }
}

/// <summary>
/// An installed file as last hashed. While size and write time still agree, the quick check
/// trusts the hash without reading the file.
/// </summary>
public sealed class InstalledFile
{
    public long Size { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    public string Sha256 { get; set; } = "";

    public static InstalledFile From(FileInfo info, string sha256) =>
        new() { Size = info.Length, LastWriteTimeUtc = info.LastWriteTimeUtc, Sha256 = sha256 };

    public bool Matches(FileInfo info, string sha256) =>
        Size == info.Length && LastWriteTimeUtc == info.LastWriteTimeUtc && Sha256 == sha256;
}
