using Avalonia.Media;

using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// One themable colour: its name, what it looks like, and the values you can
/// put there without typing them out: nudging a blue that is a touch too dark
/// is painful by hand.
/// </summary>
public sealed partial class ThemeRoleViewModel : ObservableObject
{
    private readonly ThemeRole _role;

    public ThemeRoleViewModel(ThemeRole role)
    {
        _role = role;
        // Every role gets its own chips over the same shared presets, each chip bound to this
        // role.
        Chips = Presets.Select(argb => new ThemeChip(this, argb)).ToArray();
    }

    /// <summary>The presets, as swatches that apply themselves to this colour.</summary>
    public IReadOnlyList<ThemeChip> Chips { get; }

    /// <summary>What this colour is for.</summary>
    public string Label => Loc.T(_role.LabelKey);

    /// <summary>What it currently looks like, so you can see it without reading the hex.</summary>
    public IBrush Brush => new SolidColorBrush(AppTheme.Get(_role.Id));

    /// <summary>Whether it has left the colours the app ships with.</summary>
    public bool IsCustom => AppTheme.Colors.IsCustom(_role.Id);

    /// <summary>The same colour in the notation it is written in.</summary>
    public string Hex
    {
        // This is read from the live theme each time and not stored, so it follows changes made
        // elsewhere.
        get => ThemeColors.ToHex(AppTheme.Get(_role.Id).ToUInt32());
        set
        {
            // Only text that parses reaches the theme. Anything else leaves the colour as it was.
            if (ThemeColors.TryParseHex(value, out var argb)) Set(argb);
            else OnPropertyChanged(nameof(Hex)); // put the field back
        }
    }

    /// <summary>
    /// This writes to the shared theme colours and raises no change here. The view picks it up
    /// through Refresh.
    /// </summary>
    internal void Set(uint argb) => AppTheme.Colors.Set(_role.Id, argb);

    [RelayCommand]
    private void Reset() => AppTheme.Colors.Reset(_role.Id);

    /// <summary>Anything may have changed: another role this one borrowed from, an import.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>The swatches you can start from, without having to know any values.</summary>
    private static readonly uint[] Presets =
    [
        0xFF3D9BFF, 0xFF5AB0FF, 0xFF2DD4BF, 0xFF34D399, // blues and greens
        0xFFFFD166, 0xFFFF8A3D, 0xFFE5484D, 0xFFFF5C8A, // warm tones
        0xFFB07CFF, 0xFFFFFFFF, 0xFF8A96B8, 0xFF111111, // purple and neutrals
    ];
}

/// <summary>One preset you can drop a colour role onto.</summary>
public sealed class ThemeChip(ThemeRoleViewModel role, uint argb)
{
    /// <summary>
    /// The swatch's colour is fixed when the chip is built.
    /// </summary>
    public IBrush Brush { get; } = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(argb));

    /// <summary>
    /// A preset takes the same path as typed hex, through Set.
    /// </summary>
    public IRelayCommand ApplyCommand { get; } = new RelayCommand(() => role.Set(argb));
}
