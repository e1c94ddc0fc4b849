namespace AppAnimation2d.App.Services;

using System;
using Avalonia;
using AppAnimation2d.Core;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;

/// <summary>Colores de la interfaz por rol y los pinceles que se derivan de ellos.</summary>
public static class AppTheme
{
    /// <summary>Colores de la interfaz.</summary>
    public static ThemeColors Colors { get; } = new();

    /// <summary>Se lanza cuando cambian los colores.</summary>
    public static event Action? Changed;

    /// <summary>Carga los colores guardados y los aplica a la interfaz.</summary>
    public static void Initialize()
    {
        // Restore runs before the handler below is attached, so loading saved colors does not
        // write them back to settings.
        Colors.Restore(SettingsService.Current.ThemeColors);
        Apply();
        // On every change the brushes are reapplied, listeners are told, and then a captured copy
        // is saved; the save is not awaited.
        Colors.Changed += () =>
        {
            Apply();
            Changed?.Invoke();
            SettingsService.UpdateAsync(c => c with { ThemeColors = Colors.Capture() });
        };
    }

    /// <summary>Color asignado a un rol.</summary>
    public static Color Get(string id) =>
        id == "canvas.workarea" && !Colors.IsCustom(id) ? WorkAreaOfTheme() : Color.FromUInt32(Colors.Get(id));

    // Sin color propio, el área de trabajo toma el del tema activo.
    private static Color WorkAreaOfTheme()
    {
        Application? app = Application.Current;
        // If there is no application, no such resource, or it is not a solid brush, the stored
        // default for the work area is used.
        return app is not null && app.TryGetResource("AppWorkAreaBrush", app.ActualThemeVariant, out object? value) &&
               value is ISolidColorBrush brush
            ? brush.Color
            : Color.FromUInt32(ThemeColors.DefaultOf("canvas.workarea"));
    }

    /// <summary>Pincel de un rol.</summary>
    public static IBrush Brush(string id) => new SolidColorBrush(Get(id));

    private static Color ReadableOn(string id, ThemeVariant variant)
    {
        // El tono del rol se ajusta para que se lea sobre el panel en el que aparece.
        ISolidColorBrush? back = Application.Current?.TryGetResource("AppPanelRaisedAltBrush", variant, out object? backValue)
                       == true
            ? backValue as ISolidColorBrush
            : null;
        // Without the panel brush, contrast is measured against black.
        Color behind = back?.Color ?? Avalonia.Media.Colors.Black;
        // This adjusts the stored role color, not Get's theme fallback for the work area.
        return Color.FromUInt32(ThemeContrast.Readable(Colors.Get(id), behind.ToUInt32(), 4.5));
    }

    /// <summary>Texto pintado con el tono de un rol, legible sea cual sea el tema.</summary>
    public static IBrush TextBrush(string id, ThemeVariant? variant = null)
    {
        // Se resuelve contra el fondo real: las insignias se pintan sobre el panel en el que aparecen.
        return new SolidColorBrush(ReadableOn(id, variant ?? Application.Current?.ActualThemeVariant ?? ThemeVariant.Dark));
    }

    // Escribe los colores del usuario sobre los roles del tema, en las dos variantes.
    private static void Apply()
    {
        Application? app = Application.Current;
        // Without an Application nothing is written; the next color change applies the brushes
        // again.
        if (app is null) { return; }
        // Both variants are rebuilt so a later theme switch needs no reapply. Each entry is
        // replaced whole, so any other keys in that variant's dictionary are dropped.
        app.Resources.ThemeDictionaries[ThemeVariant.Dark] = RoleBrushes(ThemeVariant.Dark);
        app.Resources.ThemeDictionaries[ThemeVariant.Light] = RoleBrushes(ThemeVariant.Light);
    }

    // Pinceles de rol de una variante, ajustados para leerse sobre el panel.
    private static ResourceDictionary RoleBrushes(ThemeVariant variant) => new()
    {
        ["KeyMotionBrush"] = new SolidColorBrush(ReadableOn("key.motion", variant)),
        ["KeyDeformerBrush"] = new SolidColorBrush(ReadableOn("key.rig", variant)),
        ["DeformerBrush"] = new SolidColorBrush(ReadableOn("node.deformer", variant)),
        ["MaskBrush"] = new SolidColorBrush(ReadableOn("node.mask", variant)),
        ["CameraBrush"] = new SolidColorBrush(ReadableOn("node.camera", variant))
    };
}
