/*
 * Forwards canvas, top-bar, recent-menu and window lifecycle events to the MainViewModel in
 * DataContext, mostly turning them into localized notes for the user. Nearly every handler first
 * checks that DataContext is a MainViewModel and otherwise does nothing, so events that arrive
 * before a view model is set are dropped. Loading probes hardware, measures, shows diagnostics if
 * needed, opens the startup project and then offers the tour. A DataContext change hands the
 * canvas and the frame requester to the view model and re-attaches the window's panels and key
 * bindings. Closing unsubscribes from shortcut changes, ends autosave and closes the store.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Docking;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pressing the top bar sets the pressing flag, while release and capture loss both clear it,
    /// so losing capture cannot leave the flag stuck on.
    /// </summary>
    private void OnTopBarPressed(object? sender, PointerPressedEventArgs e) => SetUserPressing(true);
    private void OnTopBarReleased(object? sender, PointerReleasedEventArgs e) => SetUserPressing(false);
    private void OnTopBarLost(object? sender, PointerCaptureLostEventArgs e) => SetUserPressing(false);

    private void OnNewOpenCompleted(BucketResult result)
    {
        if (DataContext is not MainViewModel vm) return;
        vm.Fill.Report(result);
        // Only a fill or a recolor shows a note; any other result is only reported to the fill
        // state.
        if (result is BucketResult.Filled or BucketResult.Recolored)
            vm.ShowNote(vm.Fill.ResultText);
    }

    private void OnRailSizeRequested(double size)
    {
        if (DataContext is MainViewModel vm) vm.PencilTool.Size = size;
    }

    private void OnShadeMissed()
        => (DataContext as MainViewModel)?.NoteShadeMissed();

    private void OnPencilPicked(uint argb)
        => (DataContext as MainViewModel)?.Colors.PickFromCanvas(argb);

    private void OnCanvasMissed()
        => (DataContext as MainViewModel)?.ShowNote(Loc.T("canvas.outside.hint"));

    private void OnDeformRestRequested(string layer)
        => (DataContext as MainViewModel)?.ShowNote(Loc.F("deform.rest.note", layer));

    private void OnWorkAreaChanged()
    {
        RefreshWindowMenu();
        // Every work-area change saves the dock layout to settings as JSON, and the record copy
        // replaces only that field.
        SettingsService.UpdateAsync(current => current with { DockLayout = Dock.Layout.ToJson() });
    }

    private async void OnLoaded(object? sender, EventArgs e)
    {
        // Settings are read before the project opens, so the tour offer sees the values as they
        // were at startup.
        var atStart = SettingsService.Current;
        _ = HardwareProbe.SummaryAsync();
        MeasureSilentlyAsync();
        await ShowDiagnosticsIfNeededAsync();
        if (DataContext is not MainViewModel vm) return;
        // The open call is told not to offer recovery itself, so recovery is offered here, only
        // after the startup open fails.
        if (!await vm.OpenStartupProjectAsync(App.StartupProjectPath, offerRecoveryOnFailure: false))
            await vm.OfferRecoveryAsync();
        await OfferTourAsync(atStart);
    }

    private void OnStrokeSelectionCommitRequested()
        => (DataContext as MainViewModel)?.NotifyStrokeSelection();

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.StrokeSelection = Canvas;
            vm.RequestFrame = RequestAnimationFrame;
        }
        AttachWorkspaces();
        AttachPreferences();
        AttachRigCheck();
        AttachPuppet();
        AttachImport360();
        AttachCanvasView();
        AttachTour();
        BuildKeyBindings();
    }

    private void OnDangerousMoveDiscarded()
        => (DataContext as MainViewModel)?.ShowNote(Loc.T("deform.discarded"));

    private void OnBitmapToolRefused()
        => (DataContext as MainViewModel)?.ShowNote(Loc.T("layer.bitmap.tool.note"));

    private void OnLockedLayerRefused()
        => (DataContext as MainViewModel)?.ShowNote(Loc.T("layer.locked.note"));

    private void OnLayerHintRequested(string key)
        => (DataContext as MainViewModel)?.ShowNote(Loc.T(key));

    private void OnRetouchApplied(RetouchResult result)
    {
        if (DataContext is not MainViewModel vm) return;
        // A result with a name reports that item as updated; otherwise the note reports the held
        // value.
        vm.ShowNote(result.Name is { } name
            ? Loc.F("retouch.updated", name)
            : Loc.F("retouch.held", result.Held));
    }

    private void OnHoldRequested(string key, string name)
        => (DataContext as MainViewModel)?.ShowNote(Loc.F(key, name));

    private void OnCanvasDraggingOut(object? sender, DragEventArgs e)
        => DropOverlay.IsVisible = false;

    private void OnClosed(object? sender, EventArgs e)
    {
        ShortcutService.Current.Changed -= OnShortcutsChanged;
        if (DataContext is MainViewModel vm) vm.EndAutosave();
        AppStore.Close();
    }

    private void OnRecentOpening(object? sender, RoutedEventArgs e)
    {
        // Entries whose files no longer exist are pruned before the menu is filled.
        AppStore.Recent.Prune(File.Exists);
        FillRecent();
    }

    private void OnClearRecent(object? sender, RoutedEventArgs e)
    {
        AppStore.Recent.ClearUnpinned();
        FillRecent();
    }
}
