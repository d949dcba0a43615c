/*
 * Drives the launcher window: it loads settings.json from the root, runs the update flow through
 * PatchService and exposes one primary command whose meaning follows State. UpdateAsync moves
 * State through checking, waiting for the game to close, downloading and verifying, and ends in a
 * repair prompt, a restart request, a runtime check or Error. A background loop, started and
 * stopped by the polling methods, refreshes the player count and changelog, probes every route and
 * rechecks a missing runtime once a minute. Shutdown stops that loop and writes the settings back.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DreamLauncher.Config;
using DreamLauncher.Models;
using DreamLauncher.Services;
using DreamLauncher.Utilities;

namespace DreamLauncher.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly string _root;
    private readonly string _settingsPath;
    private readonly PatchService _patcher;
    private readonly LauncherApiService _api;
    /// <summary>
    /// Non-null only while a poll loop has been started and not paused; its token is what ends that
    /// loop.
    /// </summary>
    private CancellationTokenSource? _polling;

    // The files that still failed verification when the repair prompt came up.
    private List<string> _damaged = [];

    /// <summary>
    /// Changing State also refreshes the button label, the tray-launch flag and whether the primary
    /// command can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTrayLaunch), nameof(PrimaryActionLabel))]
    [NotifyCanExecuteChangedFor(nameof(PrimaryActionCommand))]
    private LauncherState _state;

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private double _progress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLaunchError))]
    private string? _launchError;

    [ObservableProperty] private int? _online;
    [ObservableProperty] private IReadOnlyList<ChangelogEntry> _changelog = [];
    [ObservableProperty] private RoutingServer _selectedServer;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _leftClickLaunches;
    [ObservableProperty] private AppTheme _theme;

    public MainViewModel()
        : this(LauncherConfig.RootPath, LauncherConfig.RemoteUrl, LauncherConfig.LauncherApiUrl, RoutingServers.All)
    {
    }

    // The root folder, patch server, launcher API and routing servers that a run or a test uses.
    public MainViewModel(string root, string remoteUrl, string apiUrl, IReadOnlyList<RoutingServer> servers)
    {
        _root = root;
        _settingsPath = Path.Combine(root, "settings.json");
        _patcher = new PatchService(remoteUrl, root);
        _api = new LauncherApiService(apiUrl);
        Servers = servers;

        var settings = new Settings();
        try
        {
            // A missing, unreadable or malformed file, or one holding a JSON null, leaves the
            // defaults in place.
            settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath)) ?? settings;
        }
        catch
        {
        }

        // Backing fields are set directly, so construction raises no change notifications.
        _minimizeToTray = settings.MinimizeToTray;
        _leftClickLaunches = settings.LeftClickLaunches;
        _theme = settings.Theme;
        // A saved index that matches no route falls back to the first route; an empty route list
        // throws here.
        _selectedServer = servers.FirstOrDefault(s => s.Index == settings.Server) ?? servers[0];
    }

    public IReadOnlyList<RoutingServer> Servers { get; }

    public bool HasLaunchError => LaunchError != null;

    public bool CanTrayLaunch => State == LauncherState.ReadyToPlay;

    public string PrimaryActionLabel => State switch
    {
        LauncherState.Error => "Retry",
        LauncherState.PromptRepair => "Repair",
        LauncherState.RestartRequired => "Restart",
        LauncherState.MissingRuntime => "Get DreamLib",
        _ => "Play"
    };

    public Task InitializeAsync() => UpdateAsync();

    public void Shutdown()
    {
        // SelectedServer is saved by its Index, not its list position; a write failure propagates
        // to the caller.
        PauseBackgroundPolling();
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(
            new Settings(MinimizeToTray, LeftClickLaunches, Theme, SelectedServer.Index)));
    }

    public void ResumeBackgroundPolling()
    {
        // A second call while a loop is running starts nothing.
        if (_polling != null)
            return;
        _polling = new CancellationTokenSource();
        // The task is not awaited; PollAsync ends quietly on cancellation.
        _ = PollAsync(_polling.Token);
    }

    public void PauseBackgroundPolling()
    {
        // With no loop running this does nothing.
        _polling?.Cancel();
        _polling = null;
    }

    [RelayCommand]
    private void OpenLink(string url) => LinkService.Open(url);

    [RelayCommand(CanExecute = nameof(CanPrimaryAction))]
    private async Task PrimaryAction()
    {
        // The cases match the states CanPrimaryAction accepts; in any other state the switch does
        // nothing.
        switch (State)
        {
            case LauncherState.ReadyToPlay:
                Play();
                break;
            case LauncherState.Error:
                await UpdateAsync();
                break;
            case LauncherState.PromptRepair:
                // Only the files kept in _damaged are fetched again, starting in the Repairing
                // state.
                await UpdateAsync(LauncherState.Repairing, _damaged);
                break;
            case LauncherState.RestartRequired:
                // A new launcher process is started, settings are saved through Shutdown, then
                // this process exits.
                Process.Start(Environment.ProcessPath!);
                Shutdown();
                Environment.Exit(0);
                break;
            case LauncherState.MissingRuntime:
                LinkService.Open(LauncherConfig.DreamLibUrl);
                break;
        }
    }

    private bool CanPrimaryAction() => State is LauncherState.ReadyToPlay or LauncherState.Error
        or LauncherState.PromptRepair or LauncherState.RestartRequired or LauncherState.MissingRuntime;

    // Without files, checks the whole manifest first. What fails verification is fetched once more,
    // then left to the repair prompt.
    private async Task UpdateAsync(LauncherState step = LauncherState.Updating, List<string>? files = null)
    {
        try
        {
            // With SkipUpdate set and no list given, files stays null, so no download pass runs
            // and the flow goes straight to the restart or runtime check.
            if (files == null && !LauncherConfig.SkipUpdate)
            {
                SetState(LauncherState.CheckingForUpdates, "Checking for updates...");
                files = await _patcher.FetchManifestAsync();
                // Rechecked every two seconds while a process named GameProcessName exists, but
                // only when something needs downloading.
                while (files.Count > 0 && Process.GetProcessesByName(LauncherConfig.GameProcessName).Length > 0)
                {
                    SetState(LauncherState.BlockedByClients, $"Close {LauncherConfig.GameName} to update.");
                    await Task.Delay(2000);
                }
            }

            // Each later pass downloads a subset of this first list, so written names every file
            // this run may replace.
            var written = files ?? [];
            // Pass 0 runs in the given step, later passes in AutoRepairing; the loop ends once
            // verification finds nothing outdated. A file whose hash never matches is fetched in
            // passes 0 and 1, and pass 2 hands it to the repair prompt.
            for (var pass = 0; files?.Count > 0; pass++, step = LauncherState.AutoRepairing)
            {
                if (pass == 2)
                {
                    // Kept for the Repair command, which calls back here with these files and
                    // starts again at pass 0, giving two more attempts.
                    _damaged = files;
                    SetState(LauncherState.PromptRepair, $"{files.Count} file(s) failed verification.");
                    return;
                }

                for (var i = 0; i < files.Count; i++)
                {
                    SetState(step, $"Downloading {files[i]} ({i + 1}/{files.Count})");
                    // The share finished before this file: with 4 files, 0, 25, 50 and 75, then
                    // 100 after the loop.
                    Progress = 100.0 * i / files.Count;
                    await _patcher.DownloadAsync(files[i]);
                }

                Progress = 100;
                SetState(LauncherState.Verifying, "Verifying files...");
                // Only the files just downloaded are rehashed against the manifest from the last
                // fetch.
                files = await _patcher.FindOutdatedAsync(files);
            }

            // Whole manifest paths are compared to a bare file name, so only a root-level entry
            // named like the launcher executable counts as a launcher update.
            if (written.Contains(Path.GetFileName(Environment.ProcessPath)!))
                SetState(LauncherState.RestartRequired, "The launcher was updated: restart it.");
            else
                CheckRuntime();
        }
        catch (Exception ex)
        {
            // HTTP errors, a manifest line without two spaces, a duplicate path or a failed move
            // all end in Error with the exception message; Retry reruns the full check.
            SetState(LauncherState.Error, ex.Message);
        }
    }

    private void CheckRuntime()
    {
        // Only the presence of the DreamLib file in the root is checked, not its content.
        if (File.Exists(Path.Combine(_root, LauncherConfig.DreamLibFile)))
            SetState(LauncherState.ReadyToPlay, "Ready to play.");
        else
            SetState(LauncherState.MissingRuntime, $"{LauncherConfig.DreamLibFile} is missing: install DreamLib.");
    }

    private void SetState(LauncherState state, string text)
    {
        State = state;
        StatusText = text;
    }

    private void Play()
    {
        try
        {
            // The host is the only argument and the root the working directory; disposing the
            // returned handle releases it while the game keeps running.
            Process.Start(new ProcessStartInfo(Path.Combine(_root, LauncherConfig.GameExecutable))
            {
                ArgumentList = { SelectedServer.Host },
                WorkingDirectory = _root
            })?.Dispose();
            // A successful start clears an earlier launch message.
            LaunchError = null;
        }
        catch (Exception ex)
        {
            // A failed start only sets LaunchError; State stays ReadyToPlay, so Play can be tried
            // again.
            LaunchError = ex.Message;
        }
    }

    private async Task PollAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var status = await _api.FetchAsync(5, ct);
                // A fetch that completes after cancellation is dropped before any property
                // changes.
                ct.ThrowIfCancellationRequested();
                Online = status.Online;
                Changelog = status.Entries;
                // All routes are probed at once and the loop waits for the slowest, each bounded
                // by the two-second connect limit.
                await Task.WhenAll(Servers.Select(server => PingService.ProbeAsync(server, ct)));
                // Only MissingRuntime is rechecked, so installing DreamLib while the launcher is
                // open enables Play without a restart.
                if (State == LauncherState.MissingRuntime)
                    CheckRuntime();
                // Cancellation here or in a probe throws OperationCanceledException, which ends
                // the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(60), ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Defaults cover both a fresh install and properties absent from the JSON: no tray, no
    /// left-click launch, dark theme, route index 0.
    /// </summary>
    private sealed record Settings(
        bool MinimizeToTray = false, bool LeftClickLaunches = false, AppTheme Theme = AppTheme.Dark, int Server = 0);
}
