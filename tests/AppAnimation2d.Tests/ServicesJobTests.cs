using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;

namespace AppAnimation2d.Tests;

/// <summary>
/// The services' outside hosts for this test process: the update manifest and the usage-data endpoint
/// answered on 127.0.0.1 (what stubs/update-server and stubs/telemetry-server stand in for when the
/// program runs), and the settings, usage-data state and data folder (audio cache, file type) in a
/// temp folder. The program reads each through its own override, set before anything reads it.
/// </summary>
internal static class ServiceStandIns
{
    /// <summary>The manifest answered at /latest.json; null answers 404.</summary>
    public static volatile string? Manifest;

    /// <summary>Each usage-data event posted to /v1/event, as its form fields.</summary>
    public static readonly ConcurrentQueue<Dictionary<string, string>> Events = new();

    /// <summary>
    /// One temp folder per process holds the settings, usage-data state and data folder, so each
    /// test run writes only there.
    /// </summary>
    public static string Folder { get; } = Directory.CreateTempSubdirectory("services-tests").FullName;

    private static HttpListener? _listener;

    /// <summary>
    /// A module initializer runs before any test code in this assembly, so every override is in
    /// place before a service first reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        var port = FreePort();
        var data = Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName;
        // A settings path already set, by the environment or by TestFiles.Redirect, is kept so
        // that both files of tests use one settings file.
        if (Environment.GetEnvironmentVariable("APPANIMATION2D_SETTINGS") is null)
            Environment.SetEnvironmentVariable("APPANIMATION2D_SETTINGS", Path.Combine(Folder, "settings.json"));
        // This is set without a check. If TestFiles.Redirect runs later, it sees this value and
        // keeps it, so the usage-data state always lands in Folder/telemetry.json, which the
        // usage-data test reads back.
        Environment.SetEnvironmentVariable("APPANIMATION2D_TELEMETRY", Path.Combine(Folder, "telemetry.json"));
        // The file-type entries and the audio cache go under this folder. The file-type test reads
        // this variable back to find them.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // Both endpoints share one port and one listener. Only the path tells the update manifest
        // from the usage-data endpoint.
        Environment.SetEnvironmentVariable("APPANIMATION2D_UPDATE_URL", $"http://127.0.0.1:{port}/latest.json");
        Environment.SetEnvironmentVariable("APPANIMATION2D_TELEMETRY_URL", $"http://127.0.0.1:{port}/v1/event");

        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The serve loop runs in the background for the rest of the process. Nothing awaits it.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Port 0 makes the OS pick a free port. The probe is stopped at once so the HttpListener can
    /// bind the same number.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task ServeAsync()
    {
        // Requests are answered one at a time, in arrival order. The loop ends once the listener
        // stops listening.
        while (_listener is { IsListening: true } listener)
        {
            var context = await listener.GetContextAsync();
            var response = context.Response;
            var path = context.Request.Url!.AbsolutePath;
            // The volatile field is read once into a local, so a test that changes Manifest
            // mid-request cannot swap the body after the check. A null Manifest falls through to
            // the 404 branch.
            if (path == "/latest.json" && Manifest is { } manifest)
            {
                var body = Encoding.UTF8.GetBytes(manifest);
                response.ContentType = "application/json";
                // The length is set before the body is written, so the response is sent with a
                // fixed length rather than chunked.
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            else if (path == "/v1/event" && context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream);
                var form = await reader.ReadToEndAsync();
                // Each pair is split at its first '=' only. The key and value are URL-decoded, and
                // a pair with no '=' gets an empty value, so "a=1&b" gives {a: "1", b: ""}.
                Events.Enqueue(form.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('=', 2))
                    .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : "")));
                // 204 acknowledges the event with no body.
                response.StatusCode = 204;
            }
            else
            {
                response.StatusCode = 404;
            }
            // Every branch ends here, so each request gets its response.
            response.Close();
        }
    }

    /// <summary>A manifest with the fields UpdateManifest reads, as stubs/update-server/latest.json has them.</summary>
    public static string ManifestFor(string version) => $$"""
        {
          "version": "{{version}}",
          "page": "https://descargas.vendor.example/motloop/{{version}}/",
          "linux": { "url": "https://descargas.vendor.example/Motloop-{{version}}-linux-x64.tar.gz", "sha256": "D2D3CAE6DF449EE4179C9A4C16716234605C4366135F040288B96EE869C0ADC9" },
          "notes": { "es": "Versión de prueba.", "en": "Test release." }
        }
        """;

    /// <summary>Lets the UI thread run until <paramref name="done"/> holds (at most five seconds).</summary>
    public static async Task Until(Func<bool> done)
    {
        // The loop waits at most 250 × 20 ms = 5 s, yielding to the UI thread between checks. The
        // assert after the loop turns a timeout into a failure.
        for (var i = 0; i < 250 && !done(); i++)
            await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>
    /// Raising Click directly runs the button's handlers with no pointer input. A missing button
    /// fails on the null-forgiving access.
    /// </summary>
    public static void Click(Window window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}

// Jobs: check for updates (About, the update window's Later and Skip), usage data (off by default, on
// from Preferences, off again), diagnostics and the first-run measure, and the project file type (File menu).
public class ServicesJobTests
{
    /// <summary>
    /// A null manifest is served as 404. The text "{ not a manifest" is served as it stands and
    /// cannot be read. Both cases must end as Offline.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("9.9.0", UpdateCheck.Available)]
    [InlineData("1.0.0", UpdateCheck.UpToDate)]
    [InlineData(null, UpdateCheck.Offline)]
    [InlineData("{ not a manifest", UpdateCheck.Offline)]
    public async Task About_CheckForUpdates_ShowsTheOffer_OrSaysUpToDate_OrOffline(string? published, UpdateCheck expected)
    {
        // A value starting with '{' is raw JSON and is served unchanged. Any other non-null value
        // is a version number and is wrapped by ManifestFor.
        ServiceStandIns.Manifest = published is null or ['{', ..] ? published : ServiceStandIns.ManifestFor(published);
        // Clearing the last check time and the skipped version keeps earlier tests from changing
        // the outcome.
        SettingsService.Set(s => s with { UpdateCheckedAt = null, SkippedUpdate = null });
        var about = new AboutWindow();
        about.Show();
        var status = about.FindControl<TextBlock>("UpdateStatus")!;

        ServiceStandIns.Click(about, "CheckButton");
        // The check is done when either an offer window is owned by About or the status text
        // leaves the "checking" message.
        await ServiceStandIns.Until(() => about.OwnedWindows.Count > 0
                                          || (status.Text is { Length: > 0 } text && text != Loc.T("about.checking")));

        if (expected == UpdateCheck.Available)
        {
            var offer = Assert.IsType<UpdateWindow>(Assert.Single(about.OwnedWindows));
            Assert.Contains("9.9.0", offer.FindControl<TextBlock>("Summary")!.Text);
            offer.Close();
        }
        else
        {
            Assert.Empty(about.OwnedWindows);
            Assert.Equal(Loc.T(expected == UpdateCheck.UpToDate ? "about.uptodate" : "about.offline"), status.Text);
        }
        // Only a manifest that was read counts as a check (the start's 20-hour rule reads it).
        Assert.Equal(expected != UpdateCheck.Offline, SettingsService.Current.UpdateCheckedAt is not null);
        about.Close();
    }

    [AvaloniaFact]
    public async Task UpdateWindow_Later_KeepsTheOffer_SkipHidesThisVersionFromTheStartCheckOnly()
    {
        ServiceStandIns.Manifest = ServiceStandIns.ManifestFor("9.9.0");
        SettingsService.Set(s => s with { SkippedUpdate = null });
        // The manual check is used to get an offer to build the update window from.
        var (_, offer) = await UpdateService.CheckAsync(manual: true);
        Assert.NotNull(offer);

        var later = new UpdateWindow(offer);
        later.Show();
        ServiceStandIns.Click(later, "LaterButton");
        // Later hides the window synchronously, with no wait needed.
        Assert.False(later.IsVisible);
        Assert.Null(SettingsService.Current.SkippedUpdate);
        // After Later, the start check (manual: false) still offers the same version.
        Assert.Equal(UpdateCheck.Available, (await UpdateService.CheckAsync(manual: false)).Check);

        var skip = new UpdateWindow(offer);
        skip.Show();
        ServiceStandIns.Click(skip, "SkipButton");
        // Skip hides its window asynchronously, so the test polls instead of asserting at once.
        await ServiceStandIns.Until(() => !skip.IsVisible);

        Assert.Equal("9.9.0", SettingsService.Current.SkippedUpdate);
        Assert.Equal(UpdateCheck.UpToDate, (await UpdateService.CheckAsync(manual: false)).Check);
        // Asked for in About, the skipped version is still offered; a newer one is offered at start again.
        Assert.Equal(UpdateCheck.Available, (await UpdateService.CheckAsync(manual: true)).Check);
        // 9.9.1 differs from the skipped 9.9.0, so the start check offers it.
        ServiceStandIns.Manifest = ServiceStandIns.ManifestFor("9.9.1");
        Assert.Equal(UpdateCheck.Available, (await UpdateService.CheckAsync(manual: false)).Check);
    }

    [AvaloniaFact]
    public async Task UsageData_OffSendsNothing_OnFromPreferencesSendsOpenedToolAndSession_OffAgainStops()
    {
        var telemetry = TelemetryService.Instance;
        // The shared instance starts disabled, so these three calls must post nothing.
        await telemetry.LoadAsync(AppBuild.Version);          // as the start does
        await telemetry.StartSessionAsync();
        await telemetry.TrackToolAsync("Pencil");
        Assert.False(telemetry.Enabled);
        Assert.Empty(ServiceStandIns.Events);

        var preferences = new PreferencesViewModel();
        Assert.False(preferences.SendUsageData);
        // Switching on posts the installed event, then the opened event, asynchronously. The wait
        // allows for that.
        preferences.SendUsageData = true;
        await ServiceStandIns.Until(() => ServiceStandIns.Events.Count >= 2);
        Assert.Equal(["app_instalada", "app_abierta"], ServiceStandIns.Events.Select(e => e["e_a"]));
        Assert.All(ServiceStandIns.Events, e => Assert.Equal(AppBuild.Version, e["dimension1"]));

        await telemetry.TrackToolAsync("Eraser");
        // The pause lets the session's e_n, checked below to be at least 1, reach 1.
        await Task.Delay(1000);
        await telemetry.EndSessionAsync();                    // as the exit does
        await telemetry.StartSessionAsync();                  // the next launch: opened again, installed only once
        Assert.Equal(["app_instalada", "app_abierta", "app_herramienta", "app_sesion", "app_abierta"],
            ServiceStandIns.Events.Select(e => e["e_a"]));
        Assert.Equal("Eraser", ServiceStandIns.Events.ElementAt(2)["e_n"]);
        Assert.True(int.Parse(ServiceStandIns.Events.ElementAt(3)["e_n"]) >= 1);

        preferences.SendUsageData = false;
        // Switching off also applies asynchronously, so the test waits for Enabled to drop before
        // tracking again.
        await ServiceStandIns.Until(() => !telemetry.Enabled);
        await telemetry.TrackToolAsync("Brush");
        await telemetry.TrackExportAsync("gif");
        // The count is still 5: the tool and export calls after switching off posted nothing.
        Assert.Equal(5, ServiceStandIns.Events.Count);
        // The choice is kept for the next start (the switch writes it without waiting for it).
        var saved = "";
        // The test polls for up to 100 × 20 ms = 2 s. An IOException from reading while the file
        // is being written is ignored, and the read is retried.
        for (var i = 0; i < 100 && !saved.Contains("\"Enabled\": false"); i++)
        {
            await Task.Delay(20);
            try { saved = await File.ReadAllTextAsync(Path.Combine(ServiceStandIns.Folder, "telemetry.json")); }
            catch (IOException) { }
        }
        Assert.Contains("\"Enabled\": false", saved);
        preferences.Dispose();
    }

    [AvaloniaFact]
    public async Task FirstRunMeasure_RunsOnceAndStoresTheProfile_NotWhenDiagnosticsOpenAtStart_GpuChoiceIsWindowsOnly()
    {
        // Score is reset to 0 so that the range check below proves the measure wrote a new score.
        SettingsService.Set(s => s with { FirstRunCompleted = false, ShowDiagnosticsOnStart = true, Score = 0 });
        Assert.Null(await ProfileMeasure.RunIfNeededAsync());           // the diagnostics window measures instead
        Assert.False(SettingsService.Current.FirstRunCompleted);

        SettingsService.Set(s => s with { ShowDiagnosticsOnStart = false });
        var profile = await ProfileMeasure.RunIfNeededAsync();

        Assert.NotNull(profile);
        Assert.Equal(profile, SettingsService.Current.Profile);
        Assert.True(SettingsService.Current.FirstRunCompleted);
        Assert.InRange(SettingsService.Current.Score, 0.1, 10);
        Assert.True(SettingsService.Current.BenchSingleFps > 0);
        // A completed first run measures no more.
        Assert.Null(await ProfileMeasure.RunIfNeededAsync());

        using var diagnostics = new DiagnosticsViewModel();
        // FastGpuSupported is false on this host, and setting FastGpu there is refused.
        Assert.False(diagnostics.FastGpuSupported);
        diagnostics.FastGpu = true;
        Assert.False(diagnostics.FastGpu);                                // the registry key is Windows only
    }

    [AvaloniaFact]
    public async Task FileType_FromTheFileMenu_RegistersTheDesktopEntryAndMimeType_ThenRemovesThem()
    {
        var vm = new MainViewModel();
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        // Both paths are under XDG_DATA_HOME, which the module initializer points into the temp
        // folder.
        var desktop = Path.Combine(data, "applications", "motloop.desktop");
        var mime = Path.Combine(data, "mime", "packages", "motloop.xml");

        Assert.True(vm.AssociateFilesCommand.CanExecute(null));
        await vm.AssociateFilesCommand.ExecuteAsync(null);

        var entry = await File.ReadAllTextAsync(desktop);
        Assert.Contains("%f", entry);
        Assert.Contains("Exec=", entry);
        Assert.Contains(".a2d", await File.ReadAllTextAsync(mime));

        // Removing the association must delete both files written above.
        await vm.RemoveFileAssociationCommand.ExecuteAsync(null);

        Assert.False(File.Exists(desktop));
        Assert.False(File.Exists(mime));
        vm.Dispose();
    }
}

/// <summary>A first start under a fresh HOME: no ~/.config nor ~/.local/share yet (nor their XDG overrides), the
/// usage-data state at its default place, an empty working folder. All put back when disposed.</summary>
internal sealed class FreshHome : IDisposable
{
    /// <summary>
    /// These four variables are saved and cleared. HOME is then set to the fresh folder, so the XDG
    /// paths and the usage-data path fall back to their defaults under it.
    /// </summary>
    private static readonly string[] Names = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "APPANIMATION2D_TELEMETRY"];
    /// <summary>
    /// Field initializers run before the constructor body, so the values captured here are the ones
    /// from before the variables are cleared.
    /// </summary>
    private readonly Dictionary<string, string?> _before = Names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
    private readonly string _workingBefore = Environment.CurrentDirectory;

    public string Home { get; } = Directory.CreateTempSubdirectory("a2d-home").FullName;
    public string WorkingFolder { get; } = Directory.CreateTempSubdirectory("a2d-working").FullName;

    public FreshHome()
    {
        // Every name is cleared first, then HOME is set. A null value removes the variable from
        // the process environment.
        foreach (var name in Names) Environment.SetEnvironmentVariable(name, null);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.CurrentDirectory = WorkingFolder;
    }

    public void Dispose()
    {
        // Restoring puts back the captured values, including null, which removes variables that
        // were unset before.
        Environment.CurrentDirectory = _workingBefore;
        foreach (var (name, value) in _before) Environment.SetEnvironmentVariable(name, value);
    }
}

// Jobs: usage data and the audio cache at a first start, when the folders under HOME are not made yet. HOME and the
// working folder are the process's own: these run alone.
[Collection(nameof(FilesDialogs))]
public class ServicesFirstStartJobTests
{
    // Switched on at the first start, before anything made ~/.config, usage data is still on at the next start.
    [AvaloniaFact]
    public async Task UsageData_OnAtAFirstStartWithoutConfigFolder_IsStillOnAtTheNextStart()
    {
        // The shared instance is touched before FreshHome clears APPANIMATION2D_TELEMETRY, so it
        // is not first made under the fresh HOME.
        _ = TelemetryService.Instance; // the test run's own, its state kept in the test folder
        using var fresh = new FreshHome();
        var first = new TelemetryService();                                // App's start makes the store first
        await first.LoadAsync(AppBuild.Version);
        await first.SetEnabledAsync(true);                                 // Preferences
        // ~/.config appears only after usage data was switched on. The next start must still find
        // the choice.
        Directory.CreateDirectory(Path.Combine(fresh.Home, ".config"));    // the settings saved at that start

        var next = new TelemetryService();
        await next.LoadAsync(AppBuild.Version);

        Assert.True(next.Enabled);
        // An empty working folder shows that nothing fell back to a relative path.
        Assert.Empty(Directory.GetFileSystemEntries(fresh.WorkingFolder));
    }

    // A first start without ~/.local/share decodes an imported sound into the cache under HOME.
    [AvaloniaFact]
    public async Task ImportAudio_AtAFirstStartWithoutDataFolder_CachesUnderHome()
    {
        // The window is started before FreshHome, under the test run's own folders. Only the
        // import runs under the fresh HOME.
        var (window, vm) = FilesJob.Start();
        using (var fresh = new FreshHome())
        {
            var import = vm.ImportAudioAsync([new AudioFileData("voice", ".wav", ImportTests.MonoWav(48000, 0.25f))]);
            await FilesJob.Until(() => import.IsCompleted);

            Assert.Single(vm.Project.Audio.Tracks);
            Assert.True(Directory.Exists(AudioCache.DefaultRoot(Path.Combine(fresh.Home, ".local", "share"))));
            Assert.Empty(Directory.GetFileSystemEntries(fresh.WorkingFolder));
        }
        FilesJob.Stop(window);
    }
}
