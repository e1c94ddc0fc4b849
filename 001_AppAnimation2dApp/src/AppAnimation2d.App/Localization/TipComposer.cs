using System;
using System.Collections.Generic;
using System.ComponentModel;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace AppAnimation2d.App.Localization;

/// <summary>
/// A tooltip whose command shortcut follows the user's key bindings AND the
/// active language — all three compose via INotifyPropertyChanged. Cached per
/// (key, command), so bindings hold a stable instance.
/// </summary>
public sealed class TipComposer : INotifyPropertyChanged
{
    /// <summary>
    /// Entries are never removed, and each instance subscribes to two long-lived events, so caching
    /// caps this at one subscriber pair per (key, command).
    /// </summary>
    private static readonly Dictionary<(string Key, string CommandId), TipComposer> Cache = new();

    private readonly string _key;
    private readonly string _commandId;

    private TipComposer(string key, string commandId)
    {
        _key = key;
        _commandId = commandId;
        // Never unsubscribed; the static cache keeps the instance alive anyway.
        Loc.Instance.LanguageChanged += Refresh;
        ShortcutService.Current.Changed += Refresh;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Recomputed on every read, so Refresh only needs to raise the notification.
    /// </summary>
    public string Text =>
        TooltipText.WithShortcut(Loc.T(_key), ShortcutService.Current.TextFor(_commandId));

    public static TipComposer For(string key, string commandId)
    {
        if (!Cache.TryGetValue((key, commandId), out TipComposer? tip))
        {
            tip = new TipComposer(key, commandId);
            Cache[(key, commandId)] = tip;
        }
        return tip;
    }

    /// <summary>
    /// One shared args instance suffices because Text is the only property ever raised.
    /// </summary>
    private static readonly PropertyChangedEventArgs TextChanged = new(nameof(Text));
    private void Refresh() => PropertyChanged?.Invoke(this, TextChanged);
}

/// <summary>XAML markup: a live-updating, shortcut-aware ToolTip.Tip value.</summary>
public sealed class TipExtension : MarkupExtension
{
    public TipExtension(string key, string commandId)
    {
        Key = key;
        CommandId = commandId;
    }

    public string Key { get; set; }

    public string CommandId { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(TipComposer.Text)) { Source = TipComposer.For(Key, CommandId), Mode = BindingMode.OneWay };
}
