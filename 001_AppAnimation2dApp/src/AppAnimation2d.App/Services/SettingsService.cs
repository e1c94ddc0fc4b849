using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Services;

// Keeps the settings snapshot in memory and persists it. The whole record is
// rewritten on every saved change — the file is tiny and there is a single
// writer, so this stays simple.
public static class SettingsService
{
    private static readonly SettingsStore Store = new();
    /// <summary>
    /// One permit, so only one save runs at a time and writes never overlap.
    /// </summary>
    private static readonly SemaphoreSlim SaveLock = new(1, 1);

    public static AppSettings Current { get; private set; } = new();

    // The one launch-time read; everything else reads from memory.
    public static void Load() => Current = Task.Run(Store.LoadAsync).GetAwaiter().GetResult();

    // Replace the snapshot without touching the disk.
    public static void Set(Func<AppSettings, AppSettings> change) => Current = change(Current);

    public static async Task UpdateAsync(Func<AppSettings, AppSettings> change)
    {
        // Memory is updated before the write, so readers see the change even when the save then
        // fails.
        Set(change);
        await SaveAsync();
    }

    public static async Task SaveAsync()
    {
        // The write runs and resumes off the UI thread, so the lock is released even when the caller's
        // dispatcher stops first (at exit, or a headless test's at its end).
        await SaveLock.WaitAsync().ConfigureAwait(false);
        // Current is read once the lock is held, so each save writes the newest snapshot rather
        // than the one from when it was called.
        try { await Task.Run(() => Store.SaveAsync(Current)).ConfigureAwait(false); }
        // A locked or otherwise unwritable OS location must not crash the app —
        // the preference simply won't survive this session.
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Trace.TraceError("No se pudieron guardar las preferencias: " + ex);
        }
        finally { SaveLock.Release(); }
    }
}
