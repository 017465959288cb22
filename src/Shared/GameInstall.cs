using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace EternityLauncher.Shared;

/// <summary>The game's program inside the game folder.</summary>
public static class GameInstall
{
    /// <summary>
    /// Finds candidates by process name, then compares the main module's path; processes that may
    /// not be inspected are passed over.
    /// </summary>
    public static bool IsGameRunning(string gameDirectory, string executable)
    {
        var path = PatchPaths.ResolveInside(gameDirectory, executable);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                }
            }
        }
        return false;
    }

    /// <summary>Starts the game's program, with the game folder as its working directory.</summary>
    public static void Start(string gameDirectory, string executable) =>
        Process.Start(new ProcessStartInfo(PatchPaths.ResolveInside(gameDirectory, executable))
        {
            WorkingDirectory = gameDirectory,
        })?.Dispose();
}
