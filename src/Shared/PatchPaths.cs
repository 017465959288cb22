using System.IO;

namespace EternityLauncher.Shared;

/// <summary>Relative game paths, taken with either separator, and where they land.</summary>
public static class PatchPaths
{
    private static readonly char[] Separators = ['/', '\\'];

    /// <summary>Non-empty, with no root, drive or ".." segment.</summary>
    public static bool IsSafeRelativePath(string? path) =>
        !string.IsNullOrEmpty(path)
        && !Separators.Contains(path[0])
        && !path.Contains(':')
        && !path.Split(Separators).Contains("..");

    /// <summary>The full path of relative inside root; throws when it is unsafe or lands outside.</summary>
    public static string ResolveInside(string root, string relative)
    {
        if (!IsSafeRelativePath(relative)) throw new ArgumentException($"unsafe path: {relative}", nameof(relative));

        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot,
            string.Join(Path.DirectorySeparatorChar, relative.Split(Separators))));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"path leaves {root}: {relative}", nameof(relative));
        }
        return full;
    }
}
