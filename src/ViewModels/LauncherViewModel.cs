using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using EternityLauncher.Localization;
using EternityLauncher.Services;
using EternityLauncher.Shared;

namespace EternityLauncher.ViewModels;

/// <summary>
/// The launcher screen: runs updates through PatchEngine and starts the game. Every text is read
/// from Strings when asked for, and a language change notifies them all. It uses no WPF type.
/// </summary>
public sealed class LauncherViewModel : INotifyPropertyChanged
{
    /// <summary>Null when the settings could not be used: the screen stays in Error then.</summary>
    private readonly PatchEngine? _engine;
    private LauncherState _state;
    private PatchProgress _progress;
    private string? _manifestVersion;
    private string? _installedVersion;
    private bool _fullVerify;
    private Func<string> _errorMessage = () => "";
    private string? _errorDetail;

    public LauncherViewModel(PatchEngine? engine)
    {
        _engine = engine;
        _installedVersion = engine?.LoadState().Version;
        Strings.LanguageChanged += Refresh;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Joins launcher.json to a real PatchClient and PatchEngine. Settings that can't be used give a
    /// screen in Error with ErrorConfig and the reason, which runs no check.
    /// </summary>
    public static LauncherViewModel Create(string settingsPath)
    {
        try
        {
            var settings = LauncherSettings.Load(settingsPath);
            var http = new HttpClient { BaseAddress = settings.ServerUrl, Timeout = TimeSpan.FromSeconds(30) };
            return new LauncherViewModel(new PatchEngine(new PatchClient(http), settings.GameDirectory, settings.PublicKey));
        }
        catch (InvalidDataException ex)
        {
            var viewModel = new LauncherViewModel(null);
            viewModel.Fail(() => Strings.Instance.Format("ErrorConfig", ex.Message), null);
            return viewModel;
        }
    }

    /// <summary>Bindings read `{Binding Strings[Close]}`.</summary>
    public Strings Strings => Strings.Instance;

    public IEnumerable<KeyValuePair<string, string>> Languages =>
        Strings.Languages.Select(l => new KeyValuePair<string, string>(l.Code, l.Name));

    public string Language
    {
        get => Strings.Language;
        set => Strings.Language = value;
    }

    public LauncherState State
    {
        get => _state;
        private set
        {
            _state = value;
            Refresh();
        }
    }

    public string? GameDirectory => _engine?.GameDirectory;
    public long Done => _progress.Done;
    public long Total => _progress.Total;
    public bool IsIndeterminate => Total == 0 && State < LauncherState.Ready;
    /// <summary>The main button and Verify files are enabled in Ready and Error only.</summary>
    public bool IsIdle => State is LauncherState.Ready or LauncherState.Error;

    public string Status => State switch
    {
        LauncherState.Checking => Strings.Get("StatusChecking"),
        LauncherState.Verifying => Strings.Format("StatusVerifying", _progress.FilesDone, _progress.FilesTotal),
        LauncherState.Downloading => Strings.Format("StatusDownloading", _manifestVersion ?? ""),
        LauncherState.Applying => Strings.Get("StatusApplying"),
        LauncherState.Ready => Strings.Get("StatusReady"),
        LauncherState.Starting => Strings.Get("StatusStarting"),
        _ => _errorMessage(),
    };

    public string? Detail => State == LauncherState.Downloading
        ? Strings.Format("DownloadDetail", Strings.Bytes(Done), Strings.Bytes(Total), Strings.Bytes(_progress.BytesPerSecond))
        : null;

    /// <summary>The failure's own message under the localized one, null outside Error.</summary>
    public string? ErrorDetail => State == LauncherState.Error ? _errorDetail : null;

    public string InstalledVersion => _installedVersion == null
        ? Strings.Get("NotInstalled")
        : Strings.Format("InstalledVersion", _installedVersion);

    public string MainButtonText => Strings.Get(State switch
    {
        LauncherState.Ready => "Play",
        LauncherState.Starting => "Starting",
        LauncherState.Error => "Retry",
        _ => "Updating",
    });

    /// <summary>Play in Ready; in Error, Retry runs the last update run again.</summary>
    public Task MainActionAsync() => State == LauncherState.Error ? UpdateAsync(_fullVerify) : PlayAsync();

    /// <summary>
    /// Checks, then always applies: nothing is written when nothing differs, and the new state is
    /// saved. Ends in Ready or Error.
    /// </summary>
    public async Task UpdateAsync(bool fullVerify)
    {
        if (_engine == null) return;
        _fullVerify = fullVerify;
        _progress = default;
        State = LauncherState.Checking;
        // The four phases share names and order with LauncherState's first four. A report posted
        // before a run that failed at once lands after it, and is dropped.
        var progress = new Progress<PatchProgress>(p =>
        {
            if (State >= LauncherState.Ready) return;
            _progress = p;
            State = (LauncherState)p.Phase;
        });
        try
        {
            var plan = await _engine.CheckAsync(fullVerify, progress, CancellationToken.None);
            _manifestVersion = plan.Manifest.Version;
            await _engine.ApplyAsync(plan, progress, CancellationToken.None);
            State = LauncherState.Ready;
        }
        catch (Exception ex)
        {
            Fail(ErrorMessage(ex), ex.Message);
        }
        _installedVersion = _engine.LoadState().Version;
        Refresh();
    }

    public async Task PlayAsync()
    {
        State = LauncherState.Starting;
        try
        {
            var executable = _engine!.LoadState().Executable!;
            await Task.Run(() => GameInstall.Start(_engine.GameDirectory, executable));
            State = LauncherState.Ready;
        }
        catch (Exception ex)
        {
            Fail(() => Strings.Get("ErrorLaunch"), ex.Message);
        }
    }

    public void OpenFolder()
    {
        if (_engine == null) return;
        var folder = Directory.CreateDirectory(_engine.GameDirectory).FullName;
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// A PatchException's Error picks the message; any other failure, such as one of a download that
    /// PatchEngine lets propagate, is a failed download.
    /// </summary>
    private Func<string> ErrorMessage(Exception ex) => (ex as PatchException)?.Error switch
    {
        PatchError.ServerUnreachable => () => Strings.Get("ErrorServer"),
        PatchError.InvalidManifest => () => Strings.Get("ErrorManifest"),
        PatchError.OlderThanInstalled => () => Strings.Get("ErrorOlder"),
        PatchError.DiskFull => () => Strings.Format("ErrorDisk", Strings.Bytes(long.Parse(((PatchException)ex).Detail!))),
        PatchError.GameRunning => () => Strings.Get("ErrorGameRunning"),
        PatchError.WriteFailed => () => Strings.Format("ErrorWrite", _engine!.GameDirectory),
        _ => () => Strings.Get("ErrorDownload"),
    };

    private void Fail(Func<string> message, string? detail)
    {
        _errorMessage = message;
        _errorDetail = detail;
        State = LauncherState.Error;
    }

    /// <summary>An empty property name tells bindings that every property may have changed.</summary>
    private void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
