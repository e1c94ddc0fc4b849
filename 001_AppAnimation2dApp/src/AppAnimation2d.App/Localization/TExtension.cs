/*
 * Turns a XAML key into a one-way binding on the shared Loc instance, so the displayed text comes
 * from Loc rather than being fixed.
 */
using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace AppAnimation2d.App.Localization;

/// <summary>XAML markup: <c>{loc:T Start}</c> — live-updating translated text.</summary>
public sealed class TExtension : MarkupExtension
{
    public TExtension(string key) => Key = key;

    public string Key { get; set; }

    /// <summary>
    /// The path targets Loc's indexer; for example, Key "Start" becomes path "[Start]".
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay };
}
