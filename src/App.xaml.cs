using System.IO;
using System.Windows;
using EternityLauncher.ViewModels;

namespace EternityLauncher;

/// <summary>
/// The launcher's entry point: reads launcher.json beside the program, shows the window and starts
/// the first update run.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var viewModel = LauncherViewModel.Create(Path.Combine(AppContext.BaseDirectory, "launcher.json"));
        new MainWindow { DataContext = viewModel }.Show();
        _ = viewModel.UpdateAsync(fullVerify: false);
    }
}
