using System.Collections.ObjectModel;
using System.Numerics;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Perspective;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Inspector card for the perspective guide of the open document.
///
/// It never holds geometry of its own: every control edits the <see cref="PerspectiveGuide"/>
/// of the open surface through its <see cref="IPerspectiveHost"/>.
/// </summary>
public sealed partial class PerspectivePanelViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Set only while Refresh re-raises every property, so that values coming back through two-way
    /// bindings are not written to the host as edits.
    /// </summary>
    private bool _syncing;

    public PerspectivePanelViewModel(MainViewModel main)
    {
        _main = main;
        // Enum.GetValues lists aliased members once per name, so Distinct keeps it to one tile per
        // underlying value.
        Kinds = Enum.GetValues<PerspectiveKind>().Distinct().Select(k => new KindTile(this, k)).ToArray();
        RefreshPresets();
    }

    private CanvasSettings Canvas => _main.Project.Canvas;

    /// <summary>The surface being edited.</summary>
    private IPerspectiveHost Host => _main.PerspectiveHost;

    /// <summary>Which surface the panel is drawing for, so the card can say what it is.</summary>
    public string Owner => _main.PerspectiveOwner;

    private PerspectiveGuide? Guide => Host.Perspective;

    /// <summary>Read straight from the host.</summary>
    private PerspectiveLook Look => Host.PerspectiveLook;

    public IReadOnlyList<KindTile> Kinds { get; }

    public bool HasGuide => Guide is not null;
    public bool IsFisheye => Guide?.Kind is PerspectiveKind.FisheyeSpherical or PerspectiveKind.Fisheye4;
    public bool IsIsometric => Guide?.Kind is PerspectiveKind.Isometric;
    /// <summary>
    /// Only infinite guides take extra points, and no more than 16 of them.
    /// </summary>
    public bool CanAddPoint => Guide is { Kind: PerspectiveKind.Infinite } g && g.Points.Length < 16;

    public string Summary => Guide is { } g
        ? Loc.F("persp.panel.summary", Loc.T("persp.kind." + g.Kind.ToString().ToLowerInvariant()), g.Families().Length)
        : Loc.T("persp.panel.empty");

    // -------------------------------------------------------------------- the look (host-owned)

    /// <summary>Writes one aspect of the look on the host, where it lands in whatever document is open.</summary>
    private void SetLook(Func<PerspectiveLook, PerspectiveLook> change)
    {
        // Ignored while Refresh is pushing host values back to the controls.
        if (_syncing) return;
        Host.SetPerspectiveLook(change(Look));
    }

    public bool Visible { get => Look.Visible; set => SetLook(l => l with { Visible = value }); }
    public bool Snap { get => Look.Snap; set => SetLook(l => l with { Snap = value }); }
    public bool PressureFrees { get => Look.PressureFrees; set => SetLook(l => l with { PressureFrees = value }); }

    public double StrengthPercent
    {
        // The look stores strength as a fraction and the slider shows a percentage, so 0.35 reads
        // as 35 and a slider value of 35 is written back as 0.35f.
        get => Math.Round(Look.Strength * 100);
        set => SetLook(l => l with { Strength = (float)(value / 100) });
    }

    public double OpacityPercent
    {
        get => Math.Round(Look.Opacity * 100);
        set => SetLook(l => l with { Opacity = (float)(value / 100) });
    }

    public double Density
    {
        get => Look.Density;
        // The look keeps density as a whole number, so 4.6 is stored as 5.
        set => SetLook(l => l with { Density = (int)Math.Round(value) });
    }

    public static IReadOnlyList<uint> Colors { get; } =
    [
        0xFF3D9BFF, 0xFF34D399, 0xFFFF8A3D, 0xFFFF5C8A,
        0xFFB07CFF, 0xFFFFD166, 0xFF8A96B8, 0xFF111827,
    ];

    /// <summary>
    /// Builds new chips on every read.
    /// </summary>
    public IReadOnlyList<ColorChip> ColorChips => Colors.Select(c => new ColorChip(this, c)).ToArray();

    /// <summary>One guide colour for every line of the set.</summary>
    internal void UseColor(uint argb)
    {
        SetLook(l => l with { Color = argb });
    }

    // -------------------------------------------------------------------- the geometry (shared)

    public double Horizon
    {
        get => Math.Round(Guide?.Horizon ?? 0f, 1);
        // Stored clamped to -180..180 and shown rounded to one decimal.
        set => Host.EditPerspective(g => g with { Horizon = (float)Math.Clamp(value, -180, 180) });
    }

    public double Radius
    {
        get => Math.Round(Guide?.Radius ?? 0f);
        // The radius never goes below 8, however far the slider or field is pulled down.
        set => Host.EditPerspective(g => g with { Radius = (float)Math.Max(8, value) });
    }

    /// <summary>How far the radius slider reaches: well past the frame.</summary>
    public double RadiusMax => Math.Max(Canvas.Width, Canvas.Height) * 2;

    public double IsoAngle
    {
        get => Math.Round(Guide?.IsoAngle ?? 30f, 1);
        // Clamped to 5..85 degrees. With no guide the control shows 30.
        set => Host.EditPerspective(g => g with { IsoAngle = (float)Math.Clamp(value, 5, 85) });
    }

    // ------------------------------------------------------------------- the perspective box

    /// <summary>The current box, if the set has one — it lives on the guide like everything else.</summary>
    private PerspectiveBox? Box => Guide?.Box;

    public bool HasBox => Box is not null;

    [RelayCommand]
    private void CreateBox()
    {
        // Replaces the whole guide with one built from a default box sized to the canvas, and
        // makes it visible so the new box is seen at once.
        Host.SetPerspective(PerspectiveBox.Default(Canvas.Width, Canvas.Height).Normalized().ToGuide());
        SetLook(l => l with { Visible = true });
        _main.ShowNote(Loc.T("persp.box.created"));
    }

    [RelayCommand]
    private void ReleaseBox()
    {
        Host.EditPerspective(g => g with { Box = null });
    }

    private void EditBox(Func<PerspectiveBox, PerspectiveBox> change)
    {
        // Same guard as SetLook, because box sliders are refreshed the same way.
        if (_syncing) return;
        Host.EditPerspective(g =>
        {
            var current = g.Box;
            // With no box on the guide, the edit is dropped and the guide stays as it was.
            // Otherwise the changed box is normalized and the guide is rebuilt from it rather than
            // edited in place.
            return current is null ? g : change(current).Normalized().ToGuide();
        });
    }

    public double BoxYaw
    {
        get => Math.Round(Box?.Yaw ?? 0);
        set => EditBox(b => b with { Yaw = (float)value });
    }

    public double BoxPitch
    {
        get => Math.Round(Box?.Pitch ?? 0);
        set => EditBox(b => b with { Pitch = (float)value });
    }

    public double BoxRoll
    {
        get => Math.Round(Box?.Roll ?? 0);
        set => EditBox(b => b with { Roll = (float)value });
    }

    public double BoxSize
    {
        get => Math.Round(Box?.Size ?? 0);
        set => EditBox(b => b with { Size = (float)value });
    }

    /// <summary>
    /// For example, a 1920×1080 canvas gives a largest box size of 1536.
    /// </summary>
    public double BoxSizeMax => Math.Max(Canvas.Width, Canvas.Height) * 0.8;

    public bool BoxFollowsCamera
    {
        get => Box?.FollowsCamera ?? false;
        set => EditBox(b => b with { FollowsCamera = value });
    }

    public bool BoxFisheye
    {
        get => Box?.Fisheye ?? false;
        set => EditBox(b => b with { Fisheye = value });
    }

    /// <summary>
    /// The box's focal length, in millimetres. <see cref="PerspectiveBox.Focal"/> is in canvas
    /// pixels; this converts through the 36 mm sensor width of 35 mm photography, which is what
    /// makes the number mean something to anyone who has ever held a camera.
    /// </summary>
    public double BoxLensMm
    {
        // Pixels to millimetres against the canvas width, read as a 36 mm sensor. A focal of 1920
        // px on a 1920-wide canvas reads as 36 mm. Max(1, …) keeps a zero width from dividing by
        // zero.
        get => Box is not { } b ? 50 : Math.Round(b.Focal / Math.Max(1, Canvas.Width) * 36);
        // The inverse: 50 mm on a 1920-wide canvas becomes 50 / 36 × 1920 ≈ 2666.7 px.
        set => EditBox(b => b with { Focal = (float)(value / 36d * Math.Max(1, Canvas.Width)) });
    }

    public string BoxLensText
        => BoxLensMm switch
        {
            < 28 => Loc.F("persp.box.lens.wide", BoxLensMm),
            > 70 => Loc.F("persp.box.lens.tele", BoxLensMm),
            _ => Loc.F("persp.box.lens.normal", BoxLensMm),
        };

    /// <summary>Reminds the artist what the guide box is going to <i>do</i>, in the plain words it works by.</summary>
    public string BoxKindText
        => Guide is { Box: not null } g ? Loc.F("persp.box.gives", Loc.T("persp.kind." + g.Kind.ToString().ToLowerInvariant())) : "";

    /// <summary>The guide's points, one row each, in order.</summary>
    public ObservableCollection<PointRow> Points { get; } = [];

    [RelayCommand] private void UseKind(PerspectiveKind kind)
    {
        Host.UsePerspective(kind);
        SetLook(l => l with { Visible = true });
        _main.ShowNote(Loc.F("persp.note.placed", Loc.T("persp.kind." + kind.ToString().ToLowerInvariant())));
    }

    [RelayCommand] private void Clear() => Host.SetPerspective(null);

    [RelayCommand] private void ResetHorizon() => Horizon = 0;

    [RelayCommand] private void AddPoint()
    {
        Host.EditPerspective(g => g.WithPoint(new Vector2(Canvas.Width / 2f, Canvas.Height * 0.45f)));
    }

    internal void RemovePoint(int index) => Host.EditPerspective(g => g.WithoutPoint(index));

    /// <summary>Moves one point by number.</summary>
    internal void MovePoint(int index, float x, float y)
    {
        // Out-of-range indices leave the guide unchanged. The index is also capped to the last
        // handle in case the guide has fewer handles than points.
        Host.EditPerspective(g => index >= 0 && index < g.Points.Length
            ? PerspectiveHandles.Move(g, Math.Min(index, g.Handles().Length - 1), new Vector2(x, y))
            : g);
    }

    // ----------------------------------------------------------------------------- presets

    public ObservableCollection<PresetRow> Presets { get; } = [];

    [ObservableProperty] private string presetName = "";

    /// <summary>
    /// Keeps the whole set — the guide and the look together — under a name, so it can be
    /// brought back on any file.
    /// </summary>
    [RelayCommand]
    private void SavePreset()
    {
        var g = Guide;
        if (g is null)
            return;

        // A null result means nothing was stored. The canvas size is saved with the preset so it
        // can be stretched to another canvas when applied.
        var saved = AppStore.Perspectives.Save(PresetName, g, Look, Canvas.Width, Canvas.Height);
        _main.ShowNote(saved is null ? Loc.T("persp.preset.full") : Loc.F("persp.preset.saved", saved.Name));
        PresetName = "";
        RefreshPresets();
    }

    /// <summary>Brings a saved set back, stretched to the open document's canvas.</summary>
    internal void ApplyPreset(SavedPerspective preset)
    {
        // Null means the preset cannot be turned into a guide for this canvas, and nothing is
        // changed.
        var guide = preset.For(Canvas.Width, Canvas.Height);
        if (guide is null)
            return;

        Host.SetPerspective(guide);
        // A stored look is applied but always made visible. A preset without one keeps the current
        // look.
        if (preset.Guide.Look is { } look)
            Host.SetPerspectiveLook(look with { Visible = true });
        _main.ShowNote(Loc.F("persp.preset.applied", preset.Name));
    }

    internal void RemovePreset(SavedPerspective preset)
    {
        AppStore.Perspectives.Remove(preset.Key);
        RefreshPresets();
    }

    private void RefreshPresets()
    {
        Presets.Clear();
        foreach (var p in AppStore.Perspectives.List())
            Presets.Add(new PresetRow(this, p));
    }

    /// <summary>Reflects the open document.</summary>
    public void Refresh()
    {
        // The flag is cleared in finally, so an exception during refresh cannot leave every edit
        // ignored.
        _syncing = true;
        try
        {
            RebuildPoints();
            foreach (var t in Kinds) t.Refresh(Guide?.Kind);
            // An empty name tells bindings that every property changed.
            OnPropertyChanged(string.Empty);
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>Keeps the point rows in step, reusing them so a focused field is not ripped out from under the caret.</summary>
    private void RebuildPoints()
    {
        // Isometric guides show no point rows.
        var points = Guide is { Kind: not PerspectiveKind.Isometric } g ? g.Points : [];
        // Same count: rows are updated in place so a field being typed in keeps its focus.
        if (Points.Count == points.Length)
        {
            for (var i = 0; i < points.Length; i++) Points[i].Update(points[i]);
            return;
        }
        // Count changed: rows are rebuilt so each row's fixed index matches its point again.
        Points.Clear();
        for (var i = 0; i < points.Length; i++) Points.Add(new PointRow(this, i, points[i]));
    }

    // -------------------------------------------------------------------------- rows

    /// <summary>One type of guide, with the picture of it as its icon.</summary>
    public sealed partial class KindTile(PerspectivePanelViewModel owner, PerspectiveKind kind) : ObservableObject
    {
        public PerspectiveKind Kind => kind;
        public string Label => Loc.T("persp.kind." + kind.ToString().ToLowerInvariant());
        public string Tip => Loc.T("tip.persp.kind." + kind.ToString().ToLowerInvariant());
        public Geometry Icon => PerspectiveIcons.For(kind);

        [ObservableProperty] private bool isCurrent;

        [RelayCommand] private void Use() => owner.UseKindCommand.Execute(kind);

        public void Refresh(PerspectiveKind? current)
        {
            IsCurrent = current == kind;
            // Re-raised so bindings re-read the localised text, which is looked up on every read.
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(Tip));
        }
    }

    public sealed partial class PointRow(PerspectivePanelViewModel owner, int index, Vector2 at) : ObservableObject
    {
        private Vector2 _at = at;

        public string Label => Loc.F("persp.point", index + 1);
        public bool CanRemove => owner.CanAddPoint || (owner.Guide is { Kind: PerspectiveKind.Infinite, Points: { } points } && points.Length > 1);

        public decimal? X
        {
            get => (decimal)Math.Round(_at.X);
            // A cleared field (null) moves nothing. The other coordinate keeps the row's last
            // known value.
            set { if (value is { } v) owner.MovePoint(index, (float)v, _at.Y); }
        }

        public decimal? Y
        {
            get => (decimal)Math.Round(_at.Y);
            set { if (value is { } v) owner.MovePoint(index, _at.X, (float)v); }
        }

        [RelayCommand] private void Remove() => owner.RemovePoint(index);

        public void Update(Vector2 at)
        {
            _at = at;
            OnPropertyChanged(nameof(X));
            OnPropertyChanged(nameof(Y));
            OnPropertyChanged(nameof(CanRemove));
        }
    }

    public sealed partial class PresetRow(PerspectivePanelViewModel owner, SavedPerspective preset) : ObservableObject
    {
        public string Name => preset.Name;
        public string Kind => Loc.T("persp.kind." + preset.Guide.Kind.ToString().ToLowerInvariant());

        [RelayCommand] private void Apply() => owner.ApplyPreset(preset);
        [RelayCommand] private void Remove() => owner.RemovePreset(preset);
    }

    public sealed class ColorChip(PerspectivePanelViewModel owner, uint argb)
    {
        public IBrush Brush { get; } = new SolidColorBrush(Color.FromUInt32(argb));
        public IRelayCommand ApplyCommand { get; } = new RelayCommand(() => owner.UseColor(argb));
    }
}
