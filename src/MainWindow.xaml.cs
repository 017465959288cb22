/*
 * Sends the top bar's drag, the minimize and close buttons to the window itself, and the main,
 * verify and open-folder buttons to the LauncherViewModel held in DataContext. The async handlers
 * await the view model so that its state follows the work.
 */
using System.Windows;
using System.Windows.Input;
using EternityLauncher.ViewModels;

namespace EternityLauncher;

/// <summary>The borderless launcher window; its DataContext is the LauncherViewModel.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast runs on every use, so DataContext must be a LauncherViewModel before any button
    /// handler fires; otherwise the cast throws.
    /// </summary>
    private LauncherViewModel ViewModel => (LauncherViewModel)DataContext;

    /// <summary>
    /// DragMove moves the borderless window while the mouse is held down on the top bar.
    /// </summary>
    private void OnTopBarMouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private async void OnMainButton(object sender, RoutedEventArgs e) => await ViewModel.MainActionAsync();

    private async void OnVerify(object sender, RoutedEventArgs e) => await ViewModel.UpdateAsync(fullVerify: true);

    private void OnOpenFolder(object sender, RoutedEventArgs e) => ViewModel.OpenFolder();
}
