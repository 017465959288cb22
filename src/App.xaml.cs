using System.Windows;

namespace EternityLauncher;

/// <summary>The launcher's entry point.</summary>
public partial class App : Application
{
}
