using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using AppAnimation2d.Core;
using System.IO;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core.Video;
using Microsoft.Win32;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>Меню перечитывается из настроек при каждом открытии — отдельного события не нужно.</summary>
    private void FillRecent()
    {
        List<Control> items = [];
        var list = AppStore.Recent.List();
        for (int i = 0; i < list.Count; i++)
        {
            // Закреплённые отделены черточкой от остальных — сразу видно, что они не вытеснятся.
            if (i > 0 && list[i - 1].Pinned && !list[i].Pinned)
            {
                items.Add(new Separator());
            }
            items.Add(RecentItem(list[i]));
        }

        // An empty list gets a disabled placeholder, and prune and clear are disabled too.
        if (list.Count == 0)
        {
            items.Add(new MenuItem { Header = Loc.T("file.recent.empty"), IsEnabled = false });
        }
        items.Add(new Separator());
        items.Add(FooterItem("file.recent.folder", "📁", OnRecentFolder, CurrentFolder() is not null));
        items.Add(FooterItem("file.recent.prune", "🧹",
            (_, _) => { AppStore.Recent.Prune(File.Exists); FillRecent(); }, list.Count > 0));
        items.Add(FooterItem("file.recent.clear", "✕",
            (_, _) => { AppStore.Recent.ClearUnpinned(); FillRecent(); }, list.Count > 0));
        RecentMenu.ItemsSource = items;
    }

    private static MenuItem FooterItem(string key, string glyph,
        EventHandler<RoutedEventArgs> click, bool enabled)
    {
        var item = new MenuItem
        {
            Header = Loc.T(key),
            Icon = new TextBlock { Text = glyph },
            IsEnabled = enabled,
        };
        item.Click += click;
        return item;
    }

    /// <summary>Пункт меню строкой: превью, имя с подписью и кнопки пина и удаления.</summary>
    private MenuItem RecentItem(RecentProject recent)
    {
        bool exists = File.Exists(recent.Path);
        var thumb = new Border
        {
            Width = ThumbWidth, Height = ThumbHeight,
            CornerRadius = new(4), ClipToBounds = true,
            Background = ThemePaint.Brush(this, "AppLaneBrush"),
        };
        var grid = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto,Auto"),
            MinWidth = 380, Margin = new(0, 3),
            Opacity = exists ? 1 : 0.5,
        };
        grid.Children.Add(thumb);
        grid.Children.Add(RecentTexts(recent, exists));
        // Пин и убрать — две разные вещи: убрать удаляет из списка, пин только закрепляет в нём.
        grid.Children.Add(RowButton(recent.Pinned ? "📌" : "📍",
            recent.Pinned ? "file.recent.unpin" : "file.recent.pin", 2,
            recent.Pinned ? 1 : 0.35,
            () => AppStore.Recent.SetPinned(recent.Path, !recent.Pinned)));
        grid.Children.Add(RowButton("✕", "file.recent.remove", 3, 0.6,
            () => AppStore.Recent.Remove(recent.Path)));
        var item = new MenuItem { Header = grid };
        ToolTip.SetTip(item, recent.Path);
        item.Click += async (_, _) => await OpenRecentAsync(recent);
        if (exists)
        {
            // Fire and forget: the row is returned at once with a plain placeholder. The listed
            // I/O and archive errors are caught inside LoadThumbAsync.
            _ = LoadThumbAsync(recent.Path, thumb);
        }
        return item;
    }

    /// <summary>Имя и подпись только для показа.</summary>
    private static StackPanel RecentTexts(RecentProject recent, bool exists)
    {
        // For "C:\Work\Clip.proj" this gives "Work". A root path has no directory name, and the
        // result falls back to an empty string.
        var folder = Path.GetFileName(Path.GetDirectoryName(recent.Path)) ?? "";
        // The duration appears only when Fps is positive. Otherwise the detail is just folder and
        // age.
        var detail = !exists ? Loc.T("file.recent.missing")
            : recent.Fps > 0
                ? Loc.F("file.recent.detail", folder, Duration(recent.Seconds), Ago(recent.OpenedAt))
                : folder + " · " + Ago(recent.OpenedAt);
        var panel = new StackPanel
        {
            Margin = new(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = recent.Name, FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 320,
                },
                new TextBlock
                {
                    Text = detail, FontSize = 11, Opacity = 0.7,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 320,
                },
            },
        };
        Grid.SetColumn(panel, 1);
        return panel;
    }

    /// <summary>Маленькая кнопка-иконка в строке.</summary>
    private Button RowButton(string glyph, string tipKey, int column, double opacity, Func<bool> act)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = glyph, Opacity = opacity },
            Background = Brushes.Transparent, BorderThickness = new(0),
            Padding = new(6, 2), VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, Loc.T(tipKey));
        // The click is marked handled at the button. FillRecent then rebuilds the whole list so
        // the row shows its new pin state or disappears. The bool returned by `act` is ignored.
        button.Click += (_, e) => { e.Handled = true; act(); FillRecent(); };
        Grid.SetColumn(button, column);
        return button;
    }

    /// <remarks>Перед открытием проверяем файл на диске. Пропавший файл убираем из списка
    /// и показываем заметку.</remarks>
    private async Task OpenRecentAsync(RecentProject recent)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }
        // The file is checked again at click time, because it may have vanished since the menu was
        // built.
        if (!File.Exists(recent.Path))
        {
            AppStore.Recent.Remove(recent.Path);
            vm.ShowNote(Loc.F("file.recent.gone", Path.GetDirectoryName(recent.Path) ?? recent.Path));
            return;
        }
        await vm.OpenStartupProjectAsync(recent.Path, replace: false);
    }

    /// <summary>Папка открытого проекта — пункт «показать папку» не нужен, пока проект не выбран.</summary>
    private string? CurrentFolder()
        => (DataContext as MainViewModel)?.Projects.Session.Path is { } path ? Path.GetDirectoryName(path) : null;

    /// <summary>Показывает папку открытого проекта, если она существует.</summary>
    private void OnRecentFolder(object? sender, RoutedEventArgs e)
    {
        // The folder may have been deleted since the project was opened, so existence is checked
        // before launching.
        if (CurrentFolder() is { } folder && Directory.Exists(folder))
        {
            _ = Launcher.LaunchDirectoryInfoAsync(new(folder));
        }
    }

    /// <remarks>Превью читается из архива проекта. Кэш привязан к дате файла: сохранился —
    /// превью пересчитается. Загружается уже после того, как меню открылось: строка
    /// отображается сразу, с плашкой вместо превью.</remarks>
    private async Task LoadThumbAsync(string path, Border target)
    {
        try
        {
            var written = File.GetLastWriteTimeUtc(path);
            // The cache key is the path, checked against the file's last write time. An entry with
            // no preview is cached too, so a project without a thumbnail is not reopened until the
            // file changes.
            if (!_recentThumbs.TryGetValue(path, out var cached) || cached.Written != written)
            {
                // The archive is read on a worker thread. Creating the bitmap and setting the
                // child happen after the await.
                var png = await Task.Run(async () =>
                {
                    await using var stream = File.OpenRead(path);
                    using var zip = new System.IO.Compression.ZipArchive(stream);
                    return await ProjectThumb.ReadAsync(zip);
                });
                using var bytes = png is null ? null : new MemoryStream(png);
                // A null preview is stored as is and leaves the placeholder in place.
                cached = (written, bytes is null ? null : new Bitmap(bytes));
                _recentThumbs[path] = cached;
            }
            if (cached.Preview is { } preview)
            {
                // This replaces the placeholder content. The border's size, corner clipping and
                // background stay.
                target.Child = new Avalonia.Controls.Image { Source = preview, Stretch = Stretch.UniformToFill };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Файл мог пропасть или перезаписаться между заходами в меню — плашка уже на месте.
        }
    }

    /// <summary>«1:30» — минуты и секунды; короче минуты — в секундах.</summary>
    private static string Duration(double seconds)
        => seconds < 60 ? Loc.F("time.seconds", System.Math.Round(seconds, 1))
            : $"{(int)seconds / 60}:{(int)seconds % 60:00}";

    /// <summary>«сейчас / N мин назад / вчера / дата» — точная метка была бы каждую минуту другой.</summary>
    private static string Ago(DateTimeOffset when)
    {
        // A timestamp in the future gives a negative span and shows as "now".
        var span = DateTimeOffset.Now - when;
        if (span.TotalMinutes < 1)
        {
            return Loc.T("time.now");
        }
        if (span.TotalHours < 1)
        {
            return Loc.F("time.minutes", (int)span.TotalMinutes);
        }
        if (span.TotalDays < 1)
        {
            // Whole hours are truncated, so 90 minutes shows as 1 hour.
            return Loc.F("time.hours", (int)span.TotalHours);
        }
        if (span.TotalDays < 2)
        {
            return Loc.T("time.yesterday");
        }
        // From 30 days on, the local short date is shown instead of a count.
        return span.TotalDays < 30
            ? Loc.F("time.days", (int)span.TotalDays)
            : when.LocalDateTime.ToString("d");
    }

    /// <remarks>
    /// Окно не владеет моделью — подписываемся на её запрос проверки. При смене модели
    /// отписываемся от прежней.
    /// </remarks>
    private void AttachRigCheck()
    {
        // Reattaching the same model does nothing, so repeated calls never subscribe twice.
        if (DataContext is not MainViewModel vm || vm == _rigCheckSource)
        {
            return;
        }
        if (_rigCheckSource is not null)
        {
            _rigCheckSource.RigCheckRequested -= OnRigCheckRequested;
        }
        _rigCheckSource = vm;
        vm.RigCheckRequested += OnRigCheckRequested;
    }

    private void OnRigCheckRequested(RigCheckViewModel model)
    {
        // Повторный вызов закрывает прежнее окно и открывает новое.
        _rigCheckWindow?.Close();
        var window = new RigCheckWindow(model);
        window.Closed += (_, _) =>
        {
            // The identity check keeps a replaced window's Closed event from clearing the
            // reference to its successor.
            if (_rigCheckWindow == window)
            {
                _rigCheckWindow = null;
            }
        };
        _rigCheckWindow = window;
        window.Show(this);
    }

    /// <summary>
    /// Собрано из модели заново при каждом открытии — так меню всегда показывает текущее
    /// состояние проекта.
    /// </summary>
    private void OnSafeZoneOpening(object? sender, EventArgs e)
    {
        // The menu is cleared before the rebuild. Without a project it stays empty.
        SafeZoneMenu.Children.Clear();
        if (Canvas.Project is not { } project)
        {
            return;
        }
        var canvas = project.Canvas;

        SafeZoneMenu.Children.Add(new TextBlock { Text = Loc.T("safezone.title"), FontWeight = FontWeight.SemiBold, FontSize = 13 });

        // Показать и выбрать размер — два разных действия: выбор размера включает и показ.
        var show = new CheckBox { Content = Loc.T("safezone.show"), IsChecked = canvas.ShowSafeZone };
        show.IsCheckedChanged += (_, _) => canvas.SetShowSafeZone(show.IsChecked == true);
        SafeZoneMenu.Children.Add(show);

        var thirds = new CheckBox { Content = Loc.T("safezone.thirds"), IsChecked = canvas.ShowThirds };
        thirds.IsCheckedChanged += (_, _) => canvas.SetShowThirds(thirds.IsChecked == true);
        SafeZoneMenu.Children.Add(thirds);

        foreach (var zone in SafeZone.All)
        {
            var option = new RadioButton
            {
                GroupName = "safezone",
                Content = Loc.T("safezone." + zone.Id),
                IsChecked = zone.Id == canvas.SafeZoneId,
            };
            option.IsCheckedChanged += (_, _) =>
            {
                // IsCheckedChanged also fires on the option being unchecked. Only the newly
                // checked option applies its zone.
                if (option.IsChecked != true)
                {
                    return;
                }
                canvas.SetSafeZone(zone.Id);
                // Setting this fires the show box's handler, which turns the safe zone display on
                // in the model as well.
                show.IsChecked = true;
            };
            SafeZoneMenu.Children.Add(option);
        }

        SafeZoneMenu.Children.Add(new TextBlock
        {
            Text = Loc.T("safezone.note"),
            Classes = { "mini" },
            TextWrapping = TextWrapping.Wrap,
        });

        // The sheet's own settings (size, background, rulers, guides) sit behind this button too.
        var settings = new Button { Content = Loc.T("canvas.title") + "…" };
        settings.Click += OnCanvasSettingsClick;
        SafeZoneMenu.Children.Add(settings);
    }

    /// <remarks>
    /// Окно не владеет моделью — подписываемся на её запросы параметров и справки. При смене
    /// модели отписываемся от прежней.
    /// </remarks>
    private void AttachPreferences()
    {
        if (DataContext is not MainViewModel vm || vm == _preferencesSource)
        {
            return;
        }
        if (_preferencesSource is not null)
        {
            _preferencesSource.PreferencesRequested -= OnPreferencesRequested;
            _preferencesSource.PreferencesRequestedSection -= OnPreferencesSectionRequested;
            _preferencesSource.HelpRequested -= ShowHelp;
        }
        _preferencesSource = vm;
        vm.PreferencesRequested += OnPreferencesRequested;
        vm.PreferencesRequestedSection += OnPreferencesSectionRequested;
        vm.HelpRequested += ShowHelp;
    }

    /// <remarks>Без раздела — параметры открываются на «Горячих клавишах».</remarks>
    private void OnPreferencesRequested() => ShowPreferencesAsync("keyboard");

    private void OnPreferencesSectionRequested(string section) => ShowPreferencesAsync(section);

    /// <remarks>Модальное окно. Второй вызов, пока оно открыто, ничего не делает.</remarks>
    private async Task ShowPreferencesAsync(string section)
    {
        // Only one preferences dialog at a time. A request while it is open is dropped, along with
        // its section.
        if (_preferencesWindow is not null)
        {
            return;
        }
        _preferencesWindow = new(section, _preferencesSource);
        try
        {
            await _preferencesWindow.ShowDialog(this);
        }
        finally
        {
            // The finally block resets the field even if the dialog throws, so preferences can be
            // opened again.
            _preferencesWindow = null;
        }
    }

    /// <summary>Ярлыки окна собираются заново: смена одного не должна оставить старую кнопку рабочей.</summary>
    private void OnShortcutsChanged()
    {
        BuildKeyBindings();
        RefreshMenuGestures();
    }

    private void BuildKeyBindings()
    {
        // Bindings are cleared first, so a shortcut removed from the set stops working even when
        // no view model is attached.
        KeyBindings.Clear();
        if (DataContext is not MainViewModel vm)
        {
            return;
        }
        foreach (var id in ShortcutService.Current.Ids)
        {
            var gesture = ShortcutService.Current.Gesture(id);
            // Gestures that need no window binding are skipped here and handled by
            // TryRunPlainShortcut, which in turn skips those that do need one.
            if (gesture is null || !ShortcutSet.NeedsWindowBinding(gesture))
            {
                continue;
            }
            // A view-model command wins over a window command with the same id.
            var command = vm.CommandFor(id) ?? WindowCommandFor(id);
            if (command is null || !ShortcutKeys.TryGetGesture(gesture, out var key))
            {
                continue;
            }
            KeyBindings.Add(new()
            {
                Gesture = key,
                Command = CanvasFirst(key, command),
            });
        }
    }

    /// <summary>Команды, живущие не во вьюмодели, а в самом окне.</summary>
    private ICommand? WindowCommandFor(string id) => id switch
    {
        "panel.diagnostics" => new RelayCommand(() => ShowDiagnosticsAsync()),
        "file.exit" => new RelayCommand(Close),
        "edit.selectall" => new RelayCommand(Canvas.SelectAll),
        "view.rulers" => new RelayCommand(() => ToggleCanvasView(rulers: true)),
        "view.guides" => new RelayCommand(() => ToggleCanvasView(guides: true)),
        "view.snap" => new RelayCommand(() => ToggleCanvasView(snap: true)),
        // panel.tools, panel.timeline ...: shows or hides that docked panel, as its Window-menu check does.
        _ when id.StartsWith("panel.", StringComparison.Ordinal) && PanelIds.All.Contains(id["panel.".Length..])
            => new RelayCommand(() => Dock.Layout.SetOpen(id["panel.".Length..], !Dock.Layout.Get(id["panel.".Length..]).Open)),
        _ => null,
    };

    /// <summary>Rulers, guides and snapping are the sheet's view settings (the canvas-settings window's boxes).</summary>
    private void ToggleCanvasView(bool rulers = false, bool guides = false, bool snap = false)
    {
        if (Canvas.Project is not { } project) return;
        var view = project.Canvas;
        // XOR flips only the flagged setting and passes the others through. With rulers on and
        // `rulers: true`, rulers turn off while guides and snapping keep their current values.
        view.SetView(view.ShowRulers ^ rulers, view.ShowGuides ^ guides, view.SnapToGuides ^ snap);
        Canvas.InvalidateVisual();
    }

    // Сначала поле ввода получает свои правки текста, затем граф узлов и холст — свои
    // клавиши выделения; только если никто не взял сочетание, выполняется сама команда.
    private ICommand CanvasFirst(KeyGesture gesture, ICommand command) => new RelayCommand(() =>
    {
        // The binding stays enabled whenever the command can run, the canvas has a selection or
        // clipboard, or a text box has focus. That way the text box and canvas handlers still get
        // the key when the command itself is disabled.
        var focused = FocusManager?.GetFocusedElement();
        if (focused is TextBox box && TryTextGesture(box, gesture))
        {
            return;
        }
        if (focused is NodeGraphControl graph && graph.HandleCtrlKey(gesture.Key, gesture.KeyModifiers))
        {
            return;
        }
        // A focused text box never hands the key to the canvas selection handler. If its own text
        // gesture did not match, the window command runs directly.
        if (focused is TextBox || !Canvas.HandleSelectionKey(gesture.Key, gesture.KeyModifiers))
        {
            command.Execute(null);
        }
    }, () => command.CanExecute(null) || Canvas.HasSelection || Canvas.HasClipboard
        || FocusManager?.GetFocusedElement() is TextBox);

    /// <summary>Ярлык без Ctrl/Cmd/Alt: находит команду по клавише и выполняет её.</summary>
    private static bool TryRunPlainShortcut(KeyEventArgs e, MainViewModel vm, bool special = false)
    {
        // Сочетания с модификаторами обрабатываются привязками окна.
        if (e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift))
        {
            return false;
        }
        var service = ShortcutService.Current;
        var id = service.MatchPlain(
            ShortcutKeys.NameOf(e.Key),
            ctrl: false, alt: false, shift: e.KeyModifiers == KeyModifiers.Shift,
            meta: false);
        if (id is null)
        {
            return false;
        }
        var gesture = service.Gesture(id);
        if (gesture is null || ShortcutSet.NeedsWindowBinding(gesture)
            || special == (gesture.Key.Length == 1 && !gesture.Shift))
        {
            return false;
        }
        var command = vm.CommandFor(id);
        if (command is null)
        {
            return false;
        }
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
        // The key is marked handled even when CanExecute is false, so a disabled command still
        // swallows its key.
        e.Handled = true;
        return true;
    }

    // Простые ярлыки, которые не обработал никто другой; в поле ввода они не срабатывают —
    // там введённый символ важнее ярлыка.
    private void OnBubbleKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || IsTyping(e) || DataContext is not MainViewModel vm)
        {
            return;
        }
        // The plain pass runs only when the special pass declined.
        if (!TryRunPlainShortcut(e, vm, special: true)) TryRunPlainShortcut(e, vm);
    }

    /// <remarks>Клавиша пришла из текстового поля или фокус стоит в нём.</remarks>
    private bool IsTyping(KeyEventArgs e)
        => e.Source is TextBox
            || (e.Source as Visual)?.FindAncestorOfType<TextBox>() is not null
            || FocusManager?.GetFocusedElement() is TextBox;

    /// <summary>Подписи ярлыков в меню кнопок окна.</summary>
    private void RefreshMenuGestures()
    {
        foreach (var node in this.GetLogicalDescendants())
        {
            if (node is Button { Flyout: MenuFlyout flyout })
            {
                ApplyMenuGestures(flyout.Items);
            }
        }
    }

    private static void ApplyMenuGestures(ItemCollection items)
    {
        foreach (var item in items)
        {
            if (item is not MenuItem menu)
            {
                continue;
            }
            if (menu.Tag is string id)
            {
                // Подпись берётся из того же набора, что и клавиша.
                menu.InputGesture = ShortcutService.Current.Gesture(id) is { } gesture
                    && ShortcutKeys.TryGetGesture(gesture, out var key)
                        ? key : null;
            }
            // Recursion covers submenus at any depth.
            ApplyMenuGestures(menu.Items);
        }
    }

    /// <summary>Правки текста (копировать, вырезать, вставить, выделить всё, отменить, вернуть)
    /// по платформенным сочетаниям. true — сочетание выполнено полем <c>TextBox</c>.</summary>
    private bool TryTextGesture(TextBox box, KeyGesture gesture)
    {
        // Without platform hotkey settings, no text edit is intercepted and the key goes on to the
        // graph, the canvas or the command.
        var hotkeys = Avalonia.Application.Current?.PlatformSettings?.HotkeyConfiguration;
        if (hotkeys is null)
        {
            return false;
        }
        if (Matches(hotkeys.Copy, gesture))
        {
            box.Copy();
        }
        else if (Matches(hotkeys.Cut, gesture))
        {
            box.Cut();
        }
        else if (Matches(hotkeys.Paste, gesture))
        {
            box.Paste();
        }
        else if (Matches(hotkeys.SelectAll, gesture))
        {
            box.SelectAll();
        }
        else if (Matches(hotkeys.Undo, gesture))
        {
            box.Undo();
        }
        else if (Matches(hotkeys.Redo, gesture))
        {
            box.Redo();
        }
        else
        {
            return false;
        }
        return true;
    }

    private static bool Matches(List<KeyGesture> gestures, KeyGesture gesture)
    {
        foreach (var candidate in gestures)
        {
            // Only key and modifiers are compared.
            if (candidate.Key == gesture.Key && candidate.KeyModifiers == gesture.KeyModifiers)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Стартовые окна уже закрыты — можно спрашивать о туре.</summary>
    public void StartupDialogsClosed() => _startupDialogs.TrySetResult();

    // --- Тур по программе ---------------------------------------------------

    private void AttachTour()
    {
        if (DataContext is MainViewModel vm)
        {
            Tour.Attach(this, vm, Dock.Layout);
        }
    }

    /// <summary>Ждём, пока закроются стартовые диалоги: два окна поверх друг друга — хуже, чем вопрос чуть позже.</summary>
    private async Task OfferTourAsync(AppSettings atStart)
    {
        // This completes only after StartupDialogsClosed. TrySetResult makes repeated calls
        // harmless.
        await _startupDialogs.Task;
        Tour.OfferOnStart(atStart);
    }

    /// <summary>Замер производительности без участия человека, если он ещё нужен.</summary>
    private async Task MeasureSilentlyAsync()
    {
        if (await ProfileMeasure.RunIfNeededAsync() is { } profile)
        {
            (DataContext as MainViewModel)?.ApplyProfile(profile);
        }
    }

    /// <summary>Готовит открытое окно экспорта к шагу тура: подсказка и выбранный формат PNG.</summary>
    public void PrepareExportForTour(string hint)
    {
        if (_exportWindow?.DataContext is not ExportDialogViewModel vm)
        {
            return;
        }
        vm.TourHint = hint;
        foreach (var item in vm.Formats)
        {
            // Exactly one format ends up checked: PNG. All others are unchecked.
            item.IsChecked = item.Format == ExportFormat.Png;
        }
    }

    public void CloseExportWindow() => _exportWindow?.Close();

    private void OnTourClick(object? sender, RoutedEventArgs e) => Tour.Open();

    /// <summary>Escape при открытом туре закрывает тур.</summary>
    private void OnTourEscape(object? sender, KeyEventArgs e)
    {
        // Escape is left alone while typing or while the tour is acting on the sheet.
        if (e.Key != Key.Escape || !Tour.IsOpen || Tour.IsDoingOnSheet || IsTyping(e))
        {
            return;
        }
        Tour.Hide();
        e.Handled = true;
    }
}
