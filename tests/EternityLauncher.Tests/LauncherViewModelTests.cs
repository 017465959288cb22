/*
 * Drives LauncherViewModel against an in-process TestServer and a fresh temporary game directory.
 * It checks the status text, button caption and version the view model exposes after updates,
 * errors, retries and language changes, and that unusable settings files end in the error state.
 * The constructor publishes version 1.0.0 at sequence 1 before each test. Dispose puts the shared
 * Strings.Instance language back to English, so a language change in one test cannot leak into
 * others.
 */
using EternityLauncher.Localization;
using EternityLauncher.Services;
using EternityLauncher.ViewModels;

namespace EternityLauncher.Tests;

public sealed class LauncherViewModelTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;
    private readonly LauncherViewModel _viewModel;

    public LauncherViewModelTests()
    {
        _viewModel = new LauncherViewModel(_server.Engine(_game));
        _server.Publish(1, "1.0.0", ("Game.exe", "game"), ("data/a.pak", "alpha"));
    }

    public void Dispose()
    {
        Strings.Instance.Language = "en";
        Directory.Delete(_game, recursive: true);
    }

    [Fact]
    public void StartRunEndsReadyWithTheInstalledVersion()
    {
        Assert.Equal("Not installed", _viewModel.InstalledVersion);

        // The assertions that follow rely on Run returning only after the whole update has
        // finished.
        SingleThreadContext.Run(() => _viewModel.UpdateAsync(fullVerify: false));

        Assert.Equal(LauncherState.Ready, _viewModel.State);
        Assert.Equal(("Ready to play", "PLAY", "Version 1.0.0"),
            (_viewModel.Status, _viewModel.MainButtonText, _viewModel.InstalledVersion));
        Assert.Null(_viewModel.Detail);
    }

    [Fact]
    public void ErrorShowsItsMessageAndRetryReachesReady()
    {
        _server.Unreachable = true;
        SingleThreadContext.Run(() => _viewModel.UpdateAsync(fullVerify: false));

        Assert.Equal(LauncherState.Error, _viewModel.State);
        Assert.Equal(("Could not reach the update server.", "RETRY"), (_viewModel.Status, _viewModel.MainButtonText));

        _server.Unreachable = false;
        // In the Error state the main action is the retry named by the RETRY caption, so it must
        // run the update again.
        SingleThreadContext.Run(_viewModel.MainActionAsync);

        Assert.Equal(LauncherState.Ready, _viewModel.State);
    }

    [Fact]
    public void LanguageChangeRerendersTheStatus()
    {
        SingleThreadContext.Run(() => _viewModel.UpdateAsync(fullVerify: false));
        var notified = 0;
        // Counts notifications for Status itself or for the empty property name, which WPF
        // bindings treat as every property changing; exactly one of the two must fire.
        _viewModel.PropertyChanged += (_, e) => notified += e.PropertyName is "" or nameof(_viewModel.Status) ? 1 : 0;

        // The view model must react to the shared Strings.Instance, not to a copy of its own.
        Strings.Instance.Language = "pt";

        Assert.Equal(1, notified);
        Assert.Equal("Pronto para jogar", _viewModel.Status);
    }

    /// <summary>
    /// Only part of the reason text is matched, so each case needs its message to name the
    /// offending setting. The ftp case expects ServerUrl even though its PublicKey is also empty.
    /// </summary>
    [Theory]
    [InlineData(null, "Could not find file")]
    [InlineData("""{"ServerUrl":"ftp://127.0.0.1/","PublicKey":"","GameDirectory":"Game"}""", "ServerUrl")]
    [InlineData("""{"ServerUrl":"http://localhost/","PublicKey":"bm90IGEga2V5","GameDirectory":"Game"}""", "PublicKey")]
    public void UnusableSettingsGiveErrorConfig(string? json, string reason)
    {
        var path = Path.Combine(_game, "launcher.json");
        // The null case leaves launcher.json absent, so loading fails with a file-not-found
        // message.
        if (json != null) File.WriteAllText(path, json);

        // Create does not throw on bad settings; the failure only shows once UpdateAsync runs.
        var viewModel = LauncherViewModel.Create(path);
        SingleThreadContext.Run(() => viewModel.UpdateAsync(fullVerify: false));

        Assert.Equal(LauncherState.Error, viewModel.State);
        Assert.StartsWith("Invalid launcher configuration: ", viewModel.Status);
        Assert.Contains(reason, viewModel.Status);
    }

    [Fact]
    public void ShippedSettingsLoad()
    {
        // Reads the launcher.json copied beside the test binaries; its GameDirectory comes back as
        // a full path under that same folder.
        var settings = LauncherSettings.Load(Path.Combine(AppContext.BaseDirectory, "launcher.json"));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Game"), settings.GameDirectory);
    }
}
