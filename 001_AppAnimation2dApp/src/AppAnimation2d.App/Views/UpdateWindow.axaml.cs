/*
 * Shows an available update, explains how to install it and drives the main action from the
 * offer's data. The constructor picks text keys by a fixed precedence: store channel, then a
 * downloadable package, then a page ending in .deb, then a plain page. A main click opens the page
 * when there is no package, or downloads with live progress. After a successful download, the same
 * button closes the app.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core.Update;

namespace AppAnimation2d.App.Views;

public sealed partial class UpdateWindow : Window
{
    // Window shown when a newer release exists. While downloading, the window
    // doubles as its own progress UI.

    private readonly UpdateOffer _offer;
    /// <summary>
    /// Set only by a successful download. The next main click then closes the app instead of
    /// downloading again.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Leaves _offer null, so OnMainClick returns at once and OnSkipClick only closes.
    /// </summary>
    public UpdateWindow()
    {
        InitializeComponent();
    }

    public UpdateWindow(UpdateOffer offer) : this()
    {
        _offer = offer;

        Summary.Text = Loc.F("update.available", offer.Version, AppBuild.Version);

        var notes = UpdateNotes.Lines(offer.Notes);
        NotesBox.IsVisible = notes.Count > 0;
        NotesTitle.Text = Loc.F("update.whatsnew", offer.Version);
        NotesBullets.Fill(NotesList, notes);

        // Pick the install explanation and the visitor's next action by what can
        // actually install here: the store, a downloadable package, a .deb or a
        // plain release page.
        HowTo.Text = Loc.T(HowToKey(offer));
        MainButton.Content = Loc.T(MainKey(offer));
    }

    /// <summary>
    /// Checks run in order, so a Store offer that also has a Package still gets the store text.
    /// </summary>
    private static string HowToKey(UpdateOffer offer)
    {
        if (offer is { Channel: AppChannel.Store }) return "update.how.store";
        if (offer is { Package: not null }) return "update.how.installer";
        return IsDeb(offer) ? "update.how.deb" : "update.how.page";
    }

    private static string MainKey(UpdateOffer offer)
    {
        if (offer is { Channel: AppChannel.Store }) return "update.store";
        if (offer is { Package: not null }) return "update.download";
        return IsDeb(offer) ? "update.deb" : "update.page";
    }

    /// <summary>
    /// The suffix test ignores case, so a page ending ".DEB" counts.
    /// </summary>
    private static bool IsDeb(UpdateOffer offer)
        => offer.Page.EndsWith(".deb", StringComparison.OrdinalIgnoreCase);

    private async void OnMainClick(object? sender, RoutedEventArgs e)
    {
        if (_offer is null) return;

        if (_ready)
        {
            CloseApp();
            return;
        }

        if (_offer.Package is null)
        {
            // A page that is not an absolute URI launches nothing, but the window still closes.
            // The launch is not awaited.
            if (Uri.TryCreate(_offer.Page, UriKind.Absolute, out var uri))
                _ = Launcher.LaunchUriAsync(uri);
            Close();
            return;
        }

        await DownloadAsync(_offer);
    }

    private async Task DownloadAsync(UpdateOffer offer)
    {
        // Both buttons stay disabled until the download finishes, so no second download or skip
        // can start mid-way.
        MainButton.IsEnabled = SkipButton.IsEnabled = false;
        Progress.IsVisible = Status.IsVisible = true;
        Status.Text = Loc.T("update.downloading");

        var result = await UpdateService.DownloadAsync(offer, new Progress<double>(v => Progress.Value = v)
        );

        Progress.IsVisible = false;
        MainButton.IsEnabled = true;
        // On failure _ready stays false and the button reads download again, so the next click
        // retries.
        _ready = result;
        Status.Text = Loc.T(result ? "update.ready" : "update.failed");
        MainButton.Content = Loc.T(result ? "update.restart" : "update.download");
        SkipButton.IsVisible = !result;
        SkipButton.IsEnabled = true;
    }

    private async void OnSkipClick(object? sender, RoutedEventArgs e)
    {
        if (_offer is not null) await UpdateService.SkipAsync(_offer);
        Close();
    }

    private void OnLaterClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Closes this window, then the desktop main window if one exists.
    /// </summary>
    private void CloseApp()
    {
        Close();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow?.Close();
    }
}
