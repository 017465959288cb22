namespace EternityLauncher.ViewModels;

/// <summary>
/// The phase the launcher screen is in.
/// </summary>
public enum LauncherState
{
    /// <summary>
    /// These four share names and order with PatchPhase; Ready, Starting and Error have no phase
    /// counterpart.
    /// </summary>
    Checking,
    Verifying,
    Downloading,
    Applying,
    Ready,
    Starting,
    Error,
}
