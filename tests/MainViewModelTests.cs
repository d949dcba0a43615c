/*
 * Exercises MainViewModel end to end against a local HTTP file server. Each test fills a served
 * folder and its manifest, builds a view model on a temporary root, then drives InitializeAsync,
 * the primary command or polling and checks State, files and fields. Every State change is
 * recorded in order, so states passed on the way can be asserted. Some tests run /bin/sleep or a
 * shell script and set Unix file modes, so they need a Unix host.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DreamLauncher.Config;
using DreamLauncher.Models;
using DreamLauncher.Stubs;
using DreamLauncher.Utilities;
using DreamLauncher.ViewModels;
using Xunit;

namespace DreamLauncher.Tests;

// Each test gets a temporary root folder and a stand-in server of its own.
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Separate temporary folders for the launcher root and the served files; Dispose deletes both.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly string _served = Directory.CreateTempSubdirectory().FullName;
    private readonly FileServer _server;
    /// <summary>
    /// Lines accumulate so each Serve call rewrites manifest.txt with every file served so far.
    /// </summary>
    private readonly List<string> _manifest = [];
    /// <summary>
    /// Filled in order by the PropertyChanged handler attached in NewViewModel.
    /// </summary>
    private readonly List<LauncherState> _states = [];

    public MainViewModelTests()
    {
        _server = new FileServer(_served);
        // With DreamLib present by default, a finished update reaches ReadyToPlay rather than
        // MissingRuntime.
        Write(_root, LauncherConfig.DreamLibFile, "lib");
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
        Directory.Delete(_served, true);
    }

    // Its manifest line holds the hash of listed, by default of the content.
    private void Serve(string path, string content, string? listed = null)
    {
        Write(_served, path, content);
        // Listing the hash of other content makes the served file fail verification after every
        // download.
        _manifest.Add($"{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(listed ?? content)))}  {path}");
        File.WriteAllLines(Path.Combine(_served, "manifest.txt"), _manifest);
    }

    private static void Write(string folder, string path, string content)
    {
        var file = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    private string Read(string path) => File.ReadAllText(Path.Combine(_root, path));

    /// <summary>
    /// The default routes have indexes 0 and 3, so a restored route can be told apart from a list
    /// position.
    /// </summary>
    private MainViewModel NewViewModel(string api = "api.json", params RoutingServer[] servers)
    {
        var vm = new MainViewModel(_root, _server.Url, _server.Url + api,
            servers.Length > 0 ? servers : [new(0, "A", "127.0.0.1", 0), new(3, "B", "127.0.0.3", 0)]);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.State))
                _states.Add(vm.State);
        };
        return vm;
    }

    /// <summary>
    /// Checks up to 100 times at 100 ms, about ten seconds, then asserts once more so a timeout
    /// fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public void Settings_saved_by_Shutdown_come_back_and_an_unreadable_file_gives_the_defaults()
    {
        var vm = NewViewModel();
        (vm.MinimizeToTray, vm.LeftClickLaunches, vm.Theme, vm.SelectedServer) = (true, true, AppTheme.Light, vm.Servers[1]);
        vm.Shutdown();

        var back = NewViewModel();
        // Index 3 coming back shows the route was restored by Index, since it sits at position 1.
        Assert.Equal((true, true, AppTheme.Light, 3),
            (back.MinimizeToTray, back.LeftClickLaunches, back.Theme, back.SelectedServer.Index));

        // Malformed JSON is swallowed by the constructor, which then uses the Settings record's
        // defaults.
        File.WriteAllText(Path.Combine(_root, "settings.json"), "{ not json");
        var fresh = NewViewModel();
        Assert.Equal((false, false, AppTheme.Dark, 0),
            (fresh.MinimizeToTray, fresh.LeftClickLaunches, fresh.Theme, fresh.SelectedServer.Index));
    }

    [Fact]
    public async Task The_update_brings_outdated_and_missing_files_in_line_with_the_server()
    {
        // game.pak exists with other content and data/map.pak is missing, covering an outdated
        // file and a new subfolder.
        Write(_root, "game.pak", "old");
        Serve("game.pak", "new");
        Serve("data/map.pak", "map");
        var vm = NewViewModel();

        await vm.InitializeAsync();

        Assert.Equal(LauncherState.ReadyToPlay, vm.State);
        Assert.Equal(("new", "map"), (Read("game.pak"), Read("data/map.pak")));
    }

    [Fact]
    public async Task The_update_waits_while_the_game_runs()
    {
        Serve("game.pak", "new");
        // A copy of sleep named like the game makes the process-name lookup find a running game.
        var sleep = Path.Combine(_root, LauncherConfig.GameProcessName);
        File.Copy("/bin/sleep", sleep);
        using var game = Process.Start(sleep, "30");
        var vm = NewViewModel();

        var update = vm.InitializeAsync();
        await Until(() => _states.Contains(LauncherState.BlockedByClients));
        // While the game runs, the update stays in its two-second wait loop.
        Assert.False(update.IsCompleted);
        game.Kill();
        await game.WaitForExitAsync();
        await update;

        Assert.Equal((LauncherState.ReadyToPlay, "new"), (vm.State, Read("game.pak")));
    }

    [Fact]
    public async Task A_file_that_never_matches_passes_AutoRepairing_into_PromptRepair_and_Repair_mends_it()
    {
        // The listed hash is that of good while the served content is damaged, so both passes fail
        // verification.
        Serve("game.pak", "damaged", listed: "good");
        var vm = NewViewModel();

        await vm.InitializeAsync();
        // The second pass is reported as AutoRepairing.
        Assert.Contains(LauncherState.AutoRepairing, _states);
        Assert.Equal(LauncherState.PromptRepair, vm.State);

        // Once the served file matches, Repair succeeds with the kept file list.
        Write(_served, "game.pak", "good");
        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal((LauncherState.ReadyToPlay, "good"), (vm.State, Read("game.pak")));
    }

    [Fact]
    public async Task A_missing_manifest_gives_Error_and_Retry_recovers()
    {
        // Nothing is served yet, so the manifest request gets 404 and the update ends in Error.
        var vm = NewViewModel();

        await vm.InitializeAsync();
        Assert.Equal(LauncherState.Error, vm.State);

        Serve("game.pak", "new");
        // In Error the primary command reruns the full update.
        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal((LauncherState.ReadyToPlay, "new"), (vm.State, Read("game.pak")));
    }

    [Fact]
    public async Task Updating_the_launcher_s_own_file_requires_a_restart()
    {
        // A root-level file named like the running host executable sends the update into the
        // restart path.
        Serve(Path.GetFileName(Environment.ProcessPath)!, "launcher");
        var vm = NewViewModel();

        await vm.InitializeAsync();

        Assert.Equal(LauncherState.RestartRequired, vm.State);
    }

    [Fact]
    public async Task Without_DreamLib_the_runtime_is_missing_until_the_poll_finds_it()
    {
        // Without the DreamLib file the update ends in MissingRuntime; the poll recheck finds it
        // once written again.
        File.Delete(Path.Combine(_root, LauncherConfig.DreamLibFile));
        Serve("game.pak", "new");
        var vm = NewViewModel();

        await vm.InitializeAsync();
        Assert.Equal(LauncherState.MissingRuntime, vm.State);

        Write(_root, LauncherConfig.DreamLibFile, "lib");
        // Each poll iteration rechecks the runtime after fetching and probing.
        vm.ResumeBackgroundPolling();
        await Until(() => vm.State == LauncherState.ReadyToPlay);
        vm.PauseBackgroundPolling();
    }

    [Fact]
    public async Task Play_hands_the_game_the_chosen_host_and_a_failed_start_sets_LaunchError()
    {
        Serve("game.pak", "new");
        var vm = NewViewModel();
        vm.SelectedServer = vm.Servers[1];
        await vm.InitializeAsync();

        // No game executable exists yet, so the start fails and LaunchError is set.
        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.True(vm.HasLaunchError);

        var game = Path.Combine(_root, LauncherConfig.GameExecutable);
        // A shell script as the game executable writes its first argument to host.txt in the
        // working directory.
        File.WriteAllText(game, "#!/bin/sh\necho \"$1\" > host.txt\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.False(vm.HasLaunchError);
        await Until(() => File.Exists(Path.Combine(_root, "host.txt")) && Read("host.txt") == "127.0.0.3\n");
    }

    [Fact]
    public async Task Polling_fills_the_news_and_probes_the_servers()
    {
        File.WriteAllText(Path.Combine(_served, "api.json"), """
            {"ok":true,"data":{"online":42,"changelog":[
              {"title":"W","body":"<details class=\"changelog-spoiler\"><summary><b>Day 1</b></summary><u>Fix</u><li>A</li></details><details class=\"changelog-spoiler\"><summary>Day 2</summary>B</details>"},
              {"title":"P","body":"<u>New</u><li>C</li><li>D &amp; E</li>"},
              {"title":"N","body":"F\nG"}]}}
            """);
        using var probe = new TcpListener(IPAddress.Loopback, RoutingServers.ProbePort);
        probe.Start();
        // Near's 150 ms latency plus a short local connect lands in the Ok band of 100 to 199 ms.
        RoutingServer near = new(0, "Near", "127.0.0.1", 150), off = new(1, "Off", "127.0.0.2", 0);
        var vm = NewViewModel(servers: [near, off]);

        vm.ResumeBackgroundPolling();
        await Until(() => near.PingState != PingState.Measuring && off.PingState != PingState.Measuring);
        vm.PauseBackgroundPolling();

        Assert.Equal(42, vm.Online);
        // Each spoiler becomes an entry titled by its summary in place of the outer title,
        // underlined text becomes a header line, list items and newline-separated text become
        // lines, and entities are decoded.
        Assert.Equal("Day 1: #Fix, A | Day 2: B | P: #New, C, D & E | N: F, G",
            string.Join(" | ", vm.Changelog.Select(e =>
                e.Title + ": " + string.Join(", ", e.Lines.Select(l => (l.IsHeader ? "#" : "") + l.Text)))));
        Assert.Equal((PingState.Ok, LatencyBand.Ok), (near.PingState, near.LatencyBand));
        Assert.Equal(PingState.Unreachable, off.PingState);
    }

    [Fact]
    public async Task A_reply_that_is_not_ok_or_an_HTTP_error_gives_no_news()
    {
        // A reply with ok false is discarded even though its data is well formed.
        File.WriteAllText(Path.Combine(_served, "api.json"),
            """{"ok":false,"data":{"online":42,"changelog":[{"title":"T","body":"B"}]}}""");
        // The second name is not served, so the API request gets 404.
        foreach (var api in new[] { "api.json", "missing.json" })
        {
            RoutingServer off = new(0, "Off", "127.0.0.2", 0);
            var vm = NewViewModel(api, off);

            vm.ResumeBackgroundPolling();
            // Probes run after the fetch, so a finished probe means the fetch of that iteration
            // has been applied.
            await Until(() => off.PingState != PingState.Measuring);
            vm.PauseBackgroundPolling();

            Assert.Equal((null, 0), (vm.Online, vm.Changelog.Count));
        }
    }
}
