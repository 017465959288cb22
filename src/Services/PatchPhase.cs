namespace EternityLauncher.Services;

/// <summary>The stage an update is in.</summary>
public enum PatchPhase
{
    /// <summary>
    /// Checking through Applying reappear, in the same order, as LauncherState's first four
    /// members.
    /// </summary>
    Checking,
    Verifying,
    Downloading,
    Applying,
}
