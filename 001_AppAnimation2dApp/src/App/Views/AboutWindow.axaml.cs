using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core.Help;

namespace AppAnimation2d.App.Views;

/// <summary>
/// The About surface: logo, version and the channel it was installed from,
/// a manual update check, outbound links, the release notes for the current
/// version and the third-party credits (each name opens its own page).
/// </summary>
public sealed partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        VersionText.Text = Loc.F("about.version.channel",
            AppBuild.Version, Loc.T(ChannelKey(AppBuild.Channel)));

        var notes = ReleaseNotesService.ForCurrent();
        // With no notes for the current version, the whole "what's new" box is hidden rather than
        // shown empty.
        WhatsNewBox.IsVisible = notes.Count > 0;
        NotesBullets.Fill(WhatsNew, notes);

        // The help links follow the active UI language, so they are built only after localization
        // is initialised.
        AddLinks(HelpWeb.Locale(Loc.Instance.ActiveLanguage));

        // The credits are built in code: names/licences stay identical in every
        // language and URLs never pass through a translator.
        foreach (var component in ThirdPartyComponents.All)
            Components.Children.Add(Row(component));
    }

    // Localized channel label for the version line.
    private static string ChannelKey(AppChannel channel) => channel switch
    {
        AppChannel.Store => "about.channel.store",
        AppChannel.Development => "about.channel.dev",
        _ => "about.channel.direct",
    };

    private void AddLinks(string locale)
    {
        Links.Children.Add(Link(Loc.T("about.link.site"), HelpWeb.Home(locale)));
        Links.Children.Add(Link(Loc.T("about.link.learn"), HelpWeb.Learn(locale)));
        Links.Children.Add(Link(Loc.T("about.link.youtube"), "https://www.youtube.com/@studio-channel"));
        Links.Children.Add(Link(Loc.T("about.link.privacy"), HelpWeb.Privacy(locale)));
        Links.Children.Add(Link(Loc.T("about.link.terms"), HelpWeb.Terms(locale)));
    }

    // ↗ marks a link that leaves the app.
    private Button Link(string text, string url)
    {
        var button = new Button
        {
            Content = text + " ↗",
            Margin = new Avalonia.Thickness(0, 0, 8, 8),
            Padding = new Avalonia.Thickness(12, 6),
        };
        // The target URL shows as the tooltip.
        ToolTip.SetTip(button, url);
        button.Click += (_, _) => OpenUrl(url);
        return button;
    }

    // One row per dependency: the name opens its page, the licence sits beside it.
    private Grid Row(ThirdPartyComponents.Component component)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(4, 2),
        };

        var name = new Button
        {
            Content = component.Name,
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(4, 3),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        ToolTip.SetTip(name, component.Url);
        name.Click += (_, _) => OpenUrl(component.Url);

        var licence = new TextBlock
        {
            Text = component.License,
            FontSize = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(8, 0, 4, 0),
        };
        // The licence sits in the Auto column and keeps its natural width. The name takes whatever
        // width remains.
        Grid.SetColumn(licence, 1);

        row.Children.Add(name);
        row.Children.Add(licence);
        return row;
    }

    private void OpenUrl(string url)
    {
        // Relative or malformed URLs are ignored without feedback. The launch is not awaited, and
        // its result is discarded.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            _ = Launcher.LaunchUriAsync(uri);
    }

    private void OnLicensesClick(object? sender, RoutedEventArgs e)
    {
        // The notices file is resolved against the application's base directory, not the current
        // working directory. If it is absent, the click does nothing.
        var file = new FileInfo(Path.Combine(AppContext.BaseDirectory,
            "licenses", "THIRD-PARTY-NOTICES.txt"));
        if (file.Exists) _ = Launcher.LaunchFileInfoAsync(file);
    }

    private async void OnCheckClick(object? sender, RoutedEventArgs e)
    {
        // The result states what happened, and an available update opens
        // the offer window.
        CheckButton.IsEnabled = false;
        UpdateStatus.Text = Loc.T("about.checking");
        // The button stays disabled while the check runs, so a second click can't start another
        // check. It is re-enabled before any offer dialog opens.
        var (check, offer) = await UpdateService.CheckAsync(manual: true);
        CheckButton.IsEnabled = true;
        // Any outcome other than Offline or UpToDate clears the status line. When an update
        // exists, the offer window below reports it instead.
        UpdateStatus.Text = check switch
        {
            UpdateCheck.Offline => Loc.T("about.offline"),
            UpdateCheck.UpToDate => Loc.T("about.uptodate"),
            _ => "",
        };
        // The offer dialog is modal and owned by this window.
        if (offer is not null)
            await new UpdateWindow(offer).ShowDialog(this);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
