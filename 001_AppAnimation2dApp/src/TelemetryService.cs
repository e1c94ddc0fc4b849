using System;
using System.Diagnostics;
using System.Threading.Tasks;
using AppAnimation2d.Core.Telemetry;

namespace AppAnimation2d.App.Services;

// The app's telemetry root: state kept in memory, the on-disk file written
// on consent changes and at session start, and one fire-and-forget event per
// tracked action. Off by default.
public sealed class TelemetryService
{
    public static TelemetryService Instance { get; } = new();

    public string Version { get; private set; } = "0.0.0";

    public bool Asked => _state.Asked;

    public bool Enabled => _state.Enabled;

    private readonly TelemetryStore _store = new();
    private readonly TelemetryClient _client = new();
    private readonly Stopwatch _session = new();
    /// <summary>
    /// Disabled and never asked until LoadAsync replaces it with the stored state.
    /// </summary>
    private TelemetryState _state = new(
        Asked: false, Enabled: false, InstallId: null,
        InstallReported: false, Launches: 0, LastSent: null);

    public async Task LoadAsync(string version)
    {
        Version = version;
        _state = await _store.LoadAsync().ConfigureAwait(false);
    }

    public async Task SetEnabledAsync(bool enabled)
    {
        _state = _state with
        {
            Asked = true,
            Enabled = enabled,
            InstallId = enabled ? _state.InstallId ?? TelemetryPayload.NewInstallId() : _state.InstallId
        };
        await _store.SaveAsync(_state).ConfigureAwait(false);
    }

    // Counts the launch and reports the session start; the first run of an
    // install goes out as "app_instalada" instead, once per install.
    public async Task StartSessionAsync()
    {
        // Nothing is counted or sent while disabled or before an install id exists.
        if (!_state.Enabled || _state.InstallId is null) return;
        _session.Restart();
        _state = _state with { Launches = _state.Launches + 1 };
        if (!_state.InstallReported)
        {
            await SendAsync("app", "app_instalada", null).ConfigureAwait(false);
            // Marked reported after one attempt, whatever the send returned, so it is not sent
            // again.
            _state = _state with { InstallReported = true };
        }
        await SendAsync("app", "app_abierta", null).ConfigureAwait(false);
        // Saved after the sends so the launch count and install flag persist together.
        await _store.SaveAsync(_state).ConfigureAwait(false);
    }

    // Reports "app_sesion" with the seconds elapsed. Closures under a second
    // are dropped, so rapid test launches don't inflate the count.
    public async Task EndSessionAsync()
    {
        if (!_state.Enabled || _state.InstallId is null || !_session.IsRunning) return;
        _session.Stop();
        var seconds = _session.Elapsed.TotalSeconds;
        // A 0.8 s session is dropped; 59.7 s is reported as "59", since the cast truncates.
        if (seconds < 1) return;
        await SendAsync("app", "app_sesion", ((int)seconds).ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Like every tracking call, returns without sending while telemetry is off.
    /// </summary>
    public Task TrackToolAsync(string tool) => SendAsync("uso", "app_herramienta", tool);

    public Task TrackExportAsync(string format) => SendAsync("uso", "app_exporto", format);

    private async Task SendAsync(string category, string action, string? name)
    {
        if (!_state.Enabled || _state.InstallId is null) return;
        var props = TelemetryPayload.Build(category, action, name, _state.InstallId, Version,
            SystemName());
        // LastSent moves only when the client reports success.
        if (await _client.SendAsync(props).ConfigureAwait(false))
            _state = _state with { LastSent = DateTimeOffset.UtcNow };
    }

    private static string SystemName()
        => OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
}
