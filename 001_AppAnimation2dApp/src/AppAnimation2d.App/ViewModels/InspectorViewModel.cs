using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.App.ViewModels;

/// <summary>The side panel editing the node at the playhead.</summary>
public sealed partial class InspectorViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    /// <summary>
    /// Passing an empty property name is the standard INotifyPropertyChanged signal that every
    /// property may have changed, so one cached instance re-reads the whole panel without
    /// allocating on each refresh.
    /// </summary>
    private static readonly PropertyChangedEventArgs AllChanged = new(string.Empty);

    /// <summary>
    /// CardChips and Feel are built here because they need this instance. The other chip lists are
    /// built from static tables at construction.
    /// </summary>
    public InspectorViewModel(MainViewModel parent)
    {
        _main = parent;
        CardChips = CardPresets.Select(c => new CardChip(this, c)).ToArray();
        // Feel opens a history group on the project at the time it asks, so it always uses the
        // project current then, not the one open at construction.
        Feel = new FeelViewModel(() => _main.Project.History.Group(), AppAnimation2d.App.Services.AppStore.Curves);
    }

    AnimationProject Project => _main.Project;
    NodeGraph Graph => Project.Graph;

    /// <summary>The node being inspected.</summary>
    public NodeId Node { get; private set; }

    /// <summary>Whether a node is selected (and still alive).</summary>
    public bool HasNode => !Node.IsNone && Graph.IsAlive(Node);
    public bool IsEmpty => !HasNode;
    public NodeKind Kind => HasNode ? Graph.KindOf(Node) : NodeKind.Display;

    public bool IsDrawing => HasNode && Kind == NodeKind.Drawing;
    public bool IsDeformer => HasNode && Kind == NodeKind.Deformer;

    /// <summary>Whether the rig panel applies to the chosen layer.</summary>
    public bool ShowRig => (IsDrawing && Layer?.Type == LayerType.Vector) || IsDeformer;
    public bool ShowMotion => ShowRig && IsDrawing;
    public bool IsColorCard => IsDrawing && Layer?.Type == LayerType.ColorCard;
    public bool IsBitmap => IsDrawing && Layer?.Type == LayerType.Bitmap;
    public bool IsImage => IsDrawing && Layer?.Type == LayerType.Image;
    public string BitmapSummary => Loc.F("inspector.bitmap.summary", Layer?.CelCount ?? 0);
    public bool ShowOpacity => IsDrawing;
    public bool IsPeg => HasNode && Kind == NodeKind.Controller;
    public bool IsComposite => HasNode && Kind == NodeKind.Composite;
    public bool IsDisplay => HasNode && Kind == NodeKind.Display;
    public bool IsGroup => HasNode && Kind == NodeKind.Group;
    public bool IsGuideNode => HasNode && Kind == NodeKind.Guide;

    [RelayCommand]
    private void OpenGuidePanel() => _main.OpenPerspectivePanelCommand.Execute(null);

    public bool CanHide => HasNode && Kind is NodeKind.Drawing or NodeKind.Controller or NodeKind.Group
        or NodeKind.Deformer or NodeKind.Camera;
    public bool CanLock => HasNode && Kind == NodeKind.Drawing;

    /// <summary>The drawing layer an object node belongs to.</summary>
    Layer? Layer => HasNode ? Project.OwnerLayerOf(Node) : null;

    public event Action? Inspected;

    /// <summary>Show a node, or clear the panel.</summary>
    public void Inspect(NodeId node)
    {
        _main.ClearAudioSelection();
        Node = node;
        // Picking a camera from the list or the stage makes it the camera the project edits and draws.
        if (Kind == NodeKind.Camera) Project.SelectCamera(node);
        Refresh();
        Inspected?.Invoke();
    }

    /// <summary>Re-read the node's state.</summary>
    public void Refresh()
    {
        // A node deleted since it was inspected is dropped, so every property below sees no node
        // rather than a dead id.
        if (!Node.IsNone && !Graph.IsAlive(Node)) Node = NodeId.None;
        RebuildStack();
        if (IsCamera) RebuildCameraTargets();
        foreach (var chip in ColorChips) chip.IsSelected = HasNode && Graph.ColorOf(Node) == chip.Argb;
        RefreshEffectChips();
        // Everything is raised at once before the curve panel is resolved again against the fresh
        // state.
        OnPropertyChanged(AllChanged);
        RefreshFeel();
    }

    // ---- language and theme ----

    public void Bind()
    {
        Loc.Instance.LanguageChanged += RefreshTexts;
        AppTheme.Changed += RefreshTexts;
        AppAppearance.ThemeChanged += RefreshTexts;
    }

    public void Unbind()
    {
        Loc.Instance.LanguageChanged -= RefreshTexts;
        AppTheme.Changed -= RefreshTexts;
        AppAppearance.ThemeChanged -= RefreshTexts;
    }

    private void RefreshTexts()
    {
        foreach (var role in ThemeRoles) role.Refresh();
        // Theme roles are refreshed first so that re-read bindings see the new colours.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>The theme's color roles, each editable.</summary>
    public IReadOnlyList<ThemeRoleViewModel> ThemeRoles { get; } = Enum.GetValues<ThemeRole>()
        .Select(r => new ThemeRoleViewModel(r))
        .ToArray();

    [RelayCommand]
    private void ResetTheme() => AppTheme.Colors.ResetAll();

    // ---- common ----

    /// <summary>The colors a node can be marked with.</summary>
    public IReadOnlyList<ColorChip> ColorChips { get; } = Palette
        .Select(c => new ColorChip(c))
        .ToArray();

    /// <summary>A word for what this node is, shown above the panels.</summary>
    public string KindName => HasNode
        ? NodeNames.KindLabel(Project, Node)
        : "";

    /// <summary>The theme's text color for the node's kind, as the inspector shows it.</summary>
    public IBrush KindBrush => HasNode
        ? AppTheme.TextBrush(NodeNames.ColorRole(Project, Node), AppAppearance.PanelVariant("inspector"))
        : Brushes.Transparent;

    /// <summary>The node's name, editable.</summary>
    public string Name
    {
        get => HasNode ? NodeNames.Of(Project, Node) : "";
        set
        {
            // Blank names and the unchanged name are ignored. The stored name is trimmed.
            if (HasNode && !string.IsNullOrWhiteSpace(value) && value != NodeNames.Of(Project, Node))
                Project.RenameNode(Node, value.Trim());
        }
    }

    /// <summary>Whether the node paints.</summary>
    public bool Visible
    {
        get => HasNode && Project.IsNodeOn(Node);
        set
        {
            if (!HasNode || value == Visible) return;
            // Hiding a group goes through the project, so the layers in it drop out as well.
            if (Kind == NodeKind.Group) Project.SetGroupVisible(Node, value);
            else Project.SetNodeFlag(Node, NodeFlags.Visible, value);
        }
    }

    public bool Locked
    {
        get => HasNode && Graph.HasFlag(Node, NodeFlags.Locked);
        set { if (HasNode && value != Locked) Project.SetNodeFlag(Node, NodeFlags.Locked, value); }
    }

    [RelayCommand]
    private void PickColor(ColorChip? chip)
    {
        if (HasNode && chip is not null) Project.SetNodeColor(Node, chip.Argb);
    }

    /// <summary>The drawing's opacity as a percentage.</summary>
    public double OpacityPercent
    {
        // Opacity is stored as 0 to 1 and shown as a percentage, so 0.5 shows as 50. With no layer
        // it shows 100.
        get => (Layer?.Opacity ?? 1f) * 100f;
        set => Layer?.SetOpacity((float)(value / 100.0));
    }

    // ---- a color card ----

    /// <summary>The preset colors for a card, in their own order.</summary>
    public IReadOnlyList<CardChip> CardChips { get; }

    /// <summary>
    /// A card colour of 0 is shown as opaque white.
    /// </summary>
    public IBrush CardBrush => new SolidColorBrush(Avalonia.Media.Color.FromUInt32(
        Layer?.Card is { } card and not 0 ? card : 0xFFFFFFFF));

    /// <summary>The card's color as #RRGGBB. Editing it recolors the card, undoably; an
    /// unparseable text puts the field back to the card's color.</summary>
    public string CardHex
    {
        get => ThemeColors.ToHex(Layer?.Card ?? 0);
        set
        {
            var layer = Layer;
            if (layer is not null && layer.IsColorCard && !layer.IsLocked
                && ThemeColors.TryParseHex(value, out var argb)) layer.SetCard(argb);
            else OnPropertyChanged(nameof(CardHex));
        }
    }

    internal void SetCard(uint argb)
    {
        var layer = Layer;
        if (layer is not null && layer.IsColorCard && !layer.IsLocked) layer.SetCard(argb);
    }

    // ---- a bitmap layer ----

    /// <summary>Whether an image layer also writes its pictures out as files of their own.</summary>
    public bool ExportImage
    {
        get => Layer?.ExportImage ?? false;
        set
        {
            var layer = Layer;
            if (layer is not null && !layer.IsLocked && layer.Image is not null) layer.SetExportImage(value);
        }
    }

    [RelayCommand]
    private void FitBitmap()
    {
        var layer = Layer;
        if (layer is null || layer.IsLocked || layer.Image is not { } image) return;
        var canvas = Project.Canvas;
        // Fits the whole picture inside the canvas and centres it. A 960×1080 image on a 1920×1080
        // canvas gets zoom min(2, 1) = 1 and is placed at (480, 0).
        var zoom = (float)Math.Min(canvas.Width / (double)image.Width, canvas.Height / (double)image.Height);
        layer.PlaceImage((canvas.Width - image.Width * zoom) / 2f,
            (canvas.Height - image.Height * zoom) / 2f, zoom, 0f);
    }

    // ---- a drawing layer's rig ----

    /// <summary>Whether the drawing layer has a rig.</summary>
    public bool HasRig => Layer?.HasRig ?? false;

    public bool ShowDeformers
    {
        get => Layer?.ShowDeformers ?? false;
        set { var layer = Layer; if (layer is not null && !layer.IsLocked) layer.ShowDeformers = value; }
    }

    /// <summary>What kind of rig the layer has and how many keys it holds, said in words.</summary>
    public string RigSummary
    {
        get
        {
            var rig = Layer?.Rig;
            if (rig is null || rig.IsEmpty) return Loc.T("inspector.rig.none");
            return Loc.F("inspector.rig.summary", Loc.T("deform.mode." + rig.Mode.ToString().ToLowerInvariant()), rig.Keys.Length);
        }
    }

    /// <summary>The drawing's motion keys, said in words.</summary>
    public string MotionSummary => Loc.F("inspector.motion.summary", Layer?.Keys.Count ?? 0);

    /// <summary>Whether the drawing holds motion to clear.</summary>
    public bool HasMotion => Layer?.HasMotion ?? false;

    [RelayCommand]
    private void RemoveRig()
    {
        var layer = Layer;
        if (layer is not null && !layer.IsLocked) layer.SetRig(null);
    }

    /// <summary>Bakes the rig over the whole length of the project.</summary>
    [RelayCommand]
    private void BakeRig()
    {
        var layer = Layer;
        // Frames run from 0, so this covers every frame, from the first through FrameCount - 1.
        if (layer is not null && !layer.IsLocked) layer.BakeRig(0, Project.FrameCount - 1);
    }

    [RelayCommand]
    private void ClearMotion()
    {
        var layer = Layer;
        if (layer is not null && !layer.IsLocked) layer.ClearMotion();
    }

    // ---- a composite node ----

    /// <summary>The layers laid over each other, top first.</summary>
    public ObservableCollection<StackItem> Stack { get; } = new();

    private void RebuildStack()
    {
        Stack.Clear();
        if (!IsComposite) return;
        var layers = Project.Layers;
        // Walked from the end so the top layer comes first. Each item keeps its index in
        // Project.Layers, not its row in the list.
        for (int i = layers.Count - 1; i >= 0; i--)
            Stack.Add(new StackItem(Project, layers[i], i, layers.Count));
    }

    public string StackSummary => Loc.F("node.sub.composite", Stack.Count);

    // ---- a controller ----

    /// <summary>How many nodes ride on it.</summary>
    public string PegSummary
    {
        get
        {
            if (!IsPeg) return "";
            // The buffer has room for every node in the graph. The returned count is capped at its
            // length so it never claims more than the buffer holds.
            Span<NodeId> buffer = new NodeId[Graph.NodeCount];
            var n = Math.Min(Graph.OutputsOf(Node, buffer), buffer.Length);
            return Loc.F("inspector.peg.children", n);
        }
    }

    // ---- a group ----

    /// <summary>How many nodes the group holds.</summary>
    public int GroupChildCount
    {
        get
        {
            if (!IsGroup) return 0;
            Span<NodeId> buffer = new NodeId[Graph.NodeCount];
            return Math.Min(Graph.ChildrenOf(Node, buffer), buffer.Length);
        }
    }

    public string GroupSummary => Loc.F("node.sub.groupn", GroupChildCount);

    /// <summary>Whether the group is collapsed.</summary>
    public bool GroupCollapsed
    {
        get => IsGroup && Graph.HasFlag(Node, NodeFlags.Collapsed);
        set { if (IsGroup && value != GroupCollapsed) Project.SetGroupCollapsed(Node, value); }
    }

    [RelayCommand]
    private void Ungroup()
    {
        if (IsGroup) Project.UngroupNode(Node);
    }

    // ---- a camera ----

    public bool CameraDepthOn
    {
        get => Settings?.DepthOn ?? false;
        set { if (Settings is { } s && s.DepthOn != value) Project.SetCameraSettings(s with { DepthOn = value }); }
    }

    public decimal? CameraFocal
    {
        // With no camera inspected the field shows a focal of 100.
        get => (decimal?)(Settings?.Focal ?? 100f);
        set { if (value is { } v && Settings is { } s) Project.SetCameraSettings(s with { Focal = (float)v }); }
    }

    /// <summary>The camera's depth right now.</summary>
    public decimal? CameraZ
    {
        get => IsCamera && Project.CameraData is { } data
            ? (decimal)Math.Round(CameraMath.DepthAt(data.Keys, _main.CurrentFrame), 1)
            : 0m;
        // The depth is keyed at the playhead. The getter rounds it to one decimal.
        set { if (value is { } v && IsCamera) Project.SetCameraZ(_main.CurrentFrame, (float)v); }
    }

    [RelayCommand]
    private void OpenDepthPanel() => _main.OpenDepthPanelCommand.Execute(null);

    /// <summary>The drawing's place in depth.</summary>
    public double LayerDistance
    {
        get => Layer?.Distance ?? 0f;
        set => Layer?.SetDistance((float)value);
    }

    // ---- focus ----

    /// <summary>Where the camera focuses and how deep it blurs at the playhead.</summary>
    private (float Focus, float Aperture) FocusNow => IsCamera && Project.CameraData is { } data
        ? CameraMath.FocusAt(data.Keys, _main.CurrentFrame)
        : (0f, 0f);

    public decimal? CameraFocusDistance
    {
        get => (decimal?)Math.Round(FocusNow.Focus, 1);
        // The other half of the focus pair is passed through unchanged, so only one of the two
        // values changes.
        set { if (value is { } v && IsCamera) Project.SetCameraFocus(_main.CurrentFrame, (float)v, FocusNow.Aperture); }
    }

    public decimal? CameraAperture
    {
        get => (decimal?)Math.Round(FocusNow.Aperture, 1);
        set { if (value is { } v && IsCamera) Project.SetCameraFocus(_main.CurrentFrame, FocusNow.Focus, (float)v); }
    }

    /// <summary>The focus buttons: one per drawing layer, top layer first.</summary>
    public IReadOnlyList<FocusChip> FocusChips => IsCamera
        ? Project.Layers.Reverse().Select(l => new FocusChip(this, l)).ToArray()
        : [];

    /// <summary>Focuses on one drawing: over the selection if there is one, else at the playhead.</summary>
    private void FocusOn(Layer layer)
    {
        if (!IsCamera) return;
        // A selection counts only when its end is past its start. Otherwise focus is set at the
        // playhead alone.
        if (_main.SelectionEnd > _main.SelectionStart)
            Project.FocusOn(layer, _main.SelectionStart, _main.SelectionEnd);
        else Project.FocusOn(layer, _main.CurrentFrame, _main.CurrentFrame);
    }

    // ---- an effect node ----

    public IReadOnlyList<ColorChip> EffectColorChips { get; } = EffectPalette
        .Select(c => new ColorChip(c))
        .ToArray();

    public bool IsEffect => HasNode && Kind == NodeKind.Effect;

    // ---- bypass ----

    /// <summary>Whether the node can be switched off without cutting it out of the picture.</summary>
    public bool CanBypass => HasNode && Project.CanBypass(Node);

    /// <summary>Switched off, the node passes its input through unchanged, and the links around it
    /// are untouched. One undoable switch.</summary>
    public bool Bypassed
    {
        get => CanBypass && Project.IsBypassed(Node);
        set
        {
            if (!CanBypass || value == Bypassed) return;
            Project.SetBypass(Node, value);
            // The raise covers the case where a binding has the value cached.
            OnPropertyChanged();
        }
    }

    private EffectSettings Effect => Project.EffectAt(Node, Frame);
    private EffectKind EffectKind => IsEffect ? Effect.Kind : EffectKind.Blur;

    private (string Language, IReadOnlyList<string> Names)? _effectKindNames;

    public IReadOnlyList<string> EffectKindNames
    {
        get
        {
            // The names are kept against the language they were read for.
            var language = Loc.Instance.ActiveLanguage;
            if (_effectKindNames is not { } cached || cached.Language != language)
            {
                // Distinct drops enum names that share a value, so each list position stays one
                // kind.
                cached = (language, Enum.GetValues<EffectKind>().Distinct().Select(KindText).ToArray());
                _effectKindNames = cached;
            }
            return cached.Names;
        }
    }

    /// <summary>An effect kind's name for the inspector and the picker.</summary>
    public static string KindText(EffectKind kind) => Loc.T("effect.kind." + kind.ToString().ToLowerInvariant());

    /// <summary>What a stored effect is, including just which blur it is among the blurs.</summary>
    public static string EffectText(EffectSettings settings)
        => settings.Kind == EffectKind.Blur ? BlurText(settings.Mode) : KindText(settings.Kind);

    /// <summary>A blur's way of blurring, worded.</summary>
    public static string BlurText(BlurMode mode) => Loc.T("blur.mode." + mode.ToString().ToLowerInvariant());

    public string EffectHelp => EffectIsBlur
        ? Loc.T("effect.help.blur." + Effect.Mode.ToString().ToLowerInvariant())
        : Loc.T("effect.help." + EffectKind.ToString().ToLowerInvariant());

    /// <summary>
    /// The picker index is the enum's numeric value, so EffectKindNames must list the kinds in enum
    /// order with values 0, 1, 2 and so on.
    /// </summary>
    public int EffectKindIndex
    {
        get => (int)EffectKind;
        set
        {
            // -1 arrives when the picker has no selection and is ignored. Choosing the kind
            // already set does nothing, so the effect is not reset to defaults.
            if (!IsEffect || value < 0 || value == (int)EffectKind) return;
            // A fresh kind starts from its own defaults rather than carrying over another kind's
            // settings at values that mean something else.
            Project.ResetEffect(Node, EffectSettings.Default((EffectKind)value));
            NotifyEffect();
        }
    }

    public bool EffectUsesRadius => EffectKind is EffectKind.Glow or EffectKind.Drop or EffectKind.Shade
                                    || (EffectKind == EffectKind.Blur && Effect.Mode
                                        is BlurMode.Radial or BlurMode.Directional or BlurMode.Focus);
    public bool EffectUsesStrength => EffectKind is EffectKind.Glow or EffectKind.Drop or EffectKind.Shade;
    public bool EffectUsesOffset => EffectKind == EffectKind.Drop;
    public bool EffectUsesColor => EffectKind is EffectKind.Glow or EffectKind.Drop or EffectKind.Shade;
    public bool EffectIsColor => EffectKind == EffectKind.Color;
    public bool EffectIsFade => EffectKind == EffectKind.Fade;

    public double EffectRadius { get => Effect.Radius; set => Edit(Effect with { Radius = (float)value }, "radius"); }
    public double EffectStrength { get => Effect.Strength * 100f; set => Edit(Effect with { Strength = (float)value / 100f }, "strength"); }
    public double EffectOffsetX { get => Effect.OffsetX; set => Edit(Effect with { OffsetX = (float)value }, "x"); }
    public double EffectOffsetY { get => Effect.OffsetY; set => Edit(Effect with { OffsetY = (float)value }, "y"); }
    public double EffectBrightness { get => Effect.Brightness * 100f; set => Edit(Effect with { Brightness = (float)value / 100f }, "brightness"); }
    public double EffectContrast { get => Effect.Contrast * 100f; set => Edit(Effect with { Contrast = (float)value / 100f }, "contrast"); }
    public double EffectSaturation { get => Effect.Saturation * 100f; set => Edit(Effect with { Saturation = (float)value / 100f }, "saturation"); }
    public double EffectOpacity { get => Effect.Opacity * 100f; set => Edit(Effect with { Opacity = (float)value / 100f }, "opacity"); }

    /// <summary>Sets the effect's color, from a swatch in this panel or a tile on the desk.</summary>
    public void SetEffectColor(uint argb)
    {
        Edit(Effect with { Color = argb });
        RefreshEffectChips();
    }

    private void Edit(EffectSettings next, string? slider = null)
    {
        if (!IsEffect || next == Effect) return;
        // A slider name goes with the edit, under an "effect." prefix. Edits without one, such as
        // a change of mode or colour, pass null.
        Project.EditEffect(Node, Frame, next, slider is null ? null : "effect." + slider);
        NotifyEffect();
    }

    private void NotifyEffect()
    {
        foreach (var name in EffectProperties) OnPropertyChanged(name);
        NotifyBlur();
        NotifyShade();
        RefreshEffectChips();
    }

    private void RefreshEffectChips()
    {
        // With no effect inspected the colour is 0. No swatch in EffectPalette is 0, so none is
        // selected.
        var color = IsEffect ? Effect.Color : 0;
        foreach (var chip in EffectColorChips) chip.IsSelected = chip.Argb == color;
    }

    static readonly uint[] EffectPalette =
    {
        0xFF000000, 0xFFFFFFFF, 0xFFFFE27A, 0xFFFF8A3D, 0xFF7CC4FF, 0xFFFF6FB5, 0xFF34D399,
    };

    static readonly string[] EffectProperties =
    {
        nameof(EffectKindIndex), nameof(EffectUsesRadius), nameof(EffectUsesStrength), nameof(EffectUsesOffset),
        nameof(EffectUsesColor), nameof(EffectIsColor), nameof(EffectIsFade), nameof(EffectRadius), nameof(EffectStrength),
        nameof(EffectOffsetX), nameof(EffectOffsetY), nameof(EffectBrightness), nameof(EffectContrast),
        nameof(EffectSaturation), nameof(EffectOpacity), nameof(EffectHelp), nameof(HasEffectKey), nameof(HasEffectKeys),
        nameof(EffectKeysSummary),
    };

    // ---- animation of what an effect does, read off the playhead ----

    public bool HasEffectKey => IsEffect && Project.EffectKeyAt(Node, Frame) is not null;
    public bool HasEffectKeys => IsEffect && Project.HasEffectKeys(Node);

    public string EffectKeysSummary => HasEffectKeys
        ? Loc.F("inspector.effect.keys", Project.EffectKeys(Node).Count)
        : Loc.T("inspector.effect.nokeys");

    private void EffectFrameChanged()
    {
        if (!IsEffect) return;
        NotifyEffect();
        OnPropertyChanged(nameof(HasEffectKey));
    }

    [RelayCommand]
    private void AddEffectKey()
    {
        if (IsEffect) Project.SetEffectKey(Node, Frame, Effect);
    }

    [RelayCommand]
    private void RemoveEffectKey()
    {
        if (IsEffect) Project.RemoveEffectKey(Node, Frame);
    }

    [RelayCommand]
    private void ClearEffectKeys()
    {
        if (IsEffect) Project.ClearEffectKeys(Node, Frame);
    }

    // ---- effect recipes ----
    //
    // A recipe keys the effect over the selection, or over a short span from the playhead.

    [RelayCommand] private void EffectRecipeIn() => ApplyRecipe(EffectRecipe.In);
    [RelayCommand] private void EffectRecipeOut() => ApplyRecipe(EffectRecipe.Out);
    [RelayCommand] private void EffectRecipeImpact() => ApplyRecipe(EffectRecipe.Impact);

    /// <summary>A recipe's length when the timeline has no selection, in frames.</summary>
    const int RecipeFrames = 12;

    private void ApplyRecipe(EffectRecipe recipe)
    {
        if (!IsEffect) return;
        int start, end;
        // The selection is used only when its end is past its start. Otherwise the span starts at
        // the playhead, so a playhead at 30 keys frames 30 to 42.
        if (_main.SelectionEnd > _main.SelectionStart)
        {
            start = _main.SelectionStart;
            end = _main.SelectionEnd;
        }
        else
        {
            start = Frame;
            end = Frame + RecipeFrames;
        }
        Project.ApplyEffectRecipe(Node, recipe, start, end);
    }

    // ---- effect presets: the series' own, and the ones saved on this computer ----

    private IReadOnlyList<EffectPresetChip>? _presetChips;
    private string? _presetsLanguage;

    public IReadOnlyList<EffectPresetChip> EffectPresetChips
    {
        get
        {
            // Rebuilt on first read and whenever the language changes, because the series' preset
            // names are localized.
            if (_presetChips is null || _presetsLanguage != Loc.Instance.ActiveLanguage) LoadPresetChips();
            return _presetChips!;
        }
    }

    private void LoadPresetChips()
    {
        var chips = new List<EffectPresetChip>();
        foreach (var preset in EffectPresets.Series)
            chips.Add(new EffectPresetChip(this, Loc.T("effect.preset." + preset.Id), preset.Settings));
        foreach (var saved in AppStore.Effects.List())
            chips.Add(new EffectPresetChip(this, saved.Name, saved.Settings, saved.Key));
        _presetChips = chips;
        _presetsLanguage = Loc.Instance.ActiveLanguage;
    }

    private void ApplyPreset(EffectSettings settings)
    {
        if (!IsEffect) return;
        Project.EditEffect(Node, Frame, settings);
        NotifyEffect();
    }

    [ObservableProperty]
    private string newPresetName = "";

    [RelayCommand]
    private void SaveEffectPreset()
    {
        // The effect's settings at the playhead.
        if (!IsEffect || AppStore.Effects.Save(NewPresetName, Effect) is null) return;
        NewPresetName = "";
        ReloadPresets();
    }

    private void RemovePreset(string key)
    {
        AppStore.Effects.Remove(key);
        ReloadPresets();
    }

    private void ReloadPresets()
    {
        // Dropping the cache makes the next read rebuild from the store.
        _presetChips = null;
        OnPropertyChanged(nameof(EffectPresetChips));
    }

    /// <summary>The curve of the motion being edited at the playhead; follows every change of the
    /// playhead, the selection and the node itself.</summary>
    public FeelViewModel Feel { get; }

    /// <summary>Which channel the curve belongs to: the chosen one when it exists there, the
    /// first otherwise.</summary>
    private int ChannelIndex(int count) => Feel.Channel < count ? Feel.Channel : 0;

    // The channel names next to the picker, set where the feel is resolved.
    private string[] _feelChannels = Array.Empty<string>();

    /// <summary>
    /// The channel list is cleared before resolving because ResolveFeelTarget fills it only in the
    /// branches that have channels. The rig branch and the branches that find no key leave it
    /// empty, so no names are left over from the node inspected before.
    /// </summary>
    private void RefreshFeel()
    {
        _feelChannels = Array.Empty<string>();
        var target = ResolveFeelTarget();
        Feel.SetChannels(target is null ? Array.Empty<string>() : _feelChannels);
        Feel.SetTarget(target);
    }

    // The camera's three channels, in the stage's order: moving along, zooming in, and turning.
    static readonly string[] CameraChannels =
    {
        "feel.channel.move", "tip.feel.channel.move",
        "feel.channel.zoom", "tip.feel.channel.zoom",
        "feel.channel.rotation", "tip.feel.channel.rotation",
    };

    // A drawing's motion: where it is.
    static readonly string[] LayerChannels =
    {
        "feel.channel.x", "tip.feel.channel.x",
        "feel.channel.y", "tip.feel.channel.y",
    };

    // A controller's channels: where it is, where it points, how big it sits.
    static readonly string[] PegChannels =
    [
        .. LayerChannels,
        "feel.channel.rotation", "tip.feel.channel.rotation",
        "feel.channel.scale", "tip.feel.channel.scale",
    ];

    // The curve of the rig key that the playhead's span starts from.
    static FeelTarget? ResolveRigTarget(Layer layer, int frame)
    {
        if (layer.Rig?.SegmentStart(frame) is not { } at) return null;
        // Inside a span of the layer's motion, that motion's curve is shown instead, unless the rig
        // has a key at this very frame.
        if (layer.HasMotion && layer.Segment(frame) is not null && !layer.HasRigKey(frame)) return null;
        return new FeelTarget(() => FindRigKey(layer, at), curve => layer.SetRigCurve(at, curve));
    }

    static EaseCurve? FindRigKey(Layer layer, int frame)
    {
        if (layer.Rig is not { } rig) return null;
        foreach (var key in rig.Keys)
            if (key.Frame == frame) return key.Curve;
        return null;
    }

    /// <summary>
    /// Each target captures the frame or key frame it was resolved at, not the live playhead.
    /// FrameChangedAll and Refresh call RefreshFeel again, so a stale target is replaced whenever
    /// the playhead or the node changes.
    /// </summary>
    private FeelTarget? ResolveFeelTarget()
    {
        if (!HasNode) return null;
        var frame = Frame;

        if (IsCamera)
        {
            if (Project.CameraKeyAt(frame) is null) return null; // Between keys: nothing keyed to shape.
            _feelChannels = Project.UsesDepth
                ? [.. CameraChannels, "feel.channel.depth", "tip.feel.channel.depth"]
                : CameraChannels;
            // _feelChannels holds name and tip keys in pairs, so half its length is the channel
            // count. With depth a camera has 8 entries, so 4 channels.
            var channel = (CameraChannel)ChannelIndex(_feelChannels.Length / 2);
            return new FeelTarget(
                () => Project.CameraKeyAt(frame)?.CurveOf(channel),
                curve => Project.SetCameraChannelCurve(frame, channel, curve));
        }

        if (IsEffect)
        {
            var node = Node;
            if (Project.EffectSegmentStart(node, frame) is not { } key) return null; // The held value: nothing to shape.
            var at = key.Frame;
            return new FeelTarget(
                () => Project.EffectKeyAt(node, at)?.CurveOrDefault,
                curve => Project.SetEffectKeyCurve(node, at, curve));
        }

        if (IsPeg)
        {
            var node = Node;
            var motion = Project.ControllerMotion(node);
            // On a key the key itself is shaped. Between keys, the key that starts the span is
            // shaped. With neither, nothing is shaped.
            if ((motion.KeyAt(frame) ?? motion.Segment(frame)?.Item1) is not { } key) return null;
            var at = key.Frame;
            _feelChannels = Project.UsesDepth ? [.. PegChannels, "feel.channel.depth", "tip.feel.channel.depth"] : PegChannels;
            var channel = (MotionChannel)ChannelIndex(_feelChannels.Length / 2);
            return new FeelTarget(
                () => Project.ControllerMotion(node).KeyAt(at)?.CurveOf(channel),
                curve => Project.SetControllerChannelCurve(node, at, channel, curve));
        }

        // The rig's curve is shaped only when the layer has no motion key at this frame. Otherwise
        // the layer's own motion branch below takes over.
        if (Layer is { HasRig: true } rigged
            && (!rigged.HasMotion || rigged.KeyAt(frame) is null)
            && ResolveRigTarget(rigged, frame) is { } rigTarget) return rigTarget;

        if (Layer is { HasMotion: true } layer)
        {
            if ((layer.KeyAt(frame) ?? layer.Segment(frame)?.Item1) is not { } key) return null;
            _feelChannels = Project.UsesDepth ? [.. LayerChannels, "feel.channel.depth", "tip.feel.channel.depth"] : LayerChannels;
            var index = ChannelIndex(_feelChannels.Length / 2);
            // A drawing's third channel is its depth.
            var channel = index == 2 ? MotionChannel.Z : (MotionChannel)index;
            return new FeelTarget(
                () => layer.KeyAt(key.Frame)?.CurveOf(channel),
                curve => { if (layer.KeyAt(key.Frame) is { } k) layer.SetChannelCurve(k, channel, curve); });
        }

        return null;
    }

    // ---- mask nodes ----

    public bool IsMask => HasNode && Kind == NodeKind.Mask;

    /// <summary>
    /// The first mask link whose mask is this node. It is null for other kinds or for an unlinked
    /// mask.
    /// </summary>
    private MaskLink? MaskLink => IsMask ? Project.MaskLinks().FirstOrDefault(l => l.Mask == Node) : null;

    public string MaskContentText => Loc.F("inspector.mask.content", Names(MaskLink?.Content));
    public string MaskShapeText => Loc.F("inspector.mask.shape", Names(MaskLink?.Matte));

    /// <summary>Whether the mask is inverted.</summary>
    public bool MaskInverted
    {
        get => IsMask && Graph.HasFlag(Node, NodeFlags.Inverted);
        set { if (IsMask && value != MaskInverted) { Project.SetMaskInverted(Node, value); OnPropertyChanged(); } }
    }

    /// <summary>Whether a drawing in the shape is shown together with what it cuts. An undoable switch of the
    /// mask node.</summary>
    public bool MaskShapeShown
    {
        get => MaskLink?.MatteShown ?? false;
        set { if (IsMask && value != MaskShapeShown) { Project.SetMatteShown(Node, value); OnPropertyChanged(); } }
    }

    /// <summary>Whether the shape link holds a drawing the switch could reveal.</summary>
    public bool HasMaskShape => MaskLink?.Matte is { Count: > 0 };

    private static string Names(IReadOnlyList<Layer>? layers)
        => layers is null or { Count: 0 } ? Loc.T("inspector.mask.nothing") : string.Join(", ", layers.Select(l => l.Name));

    // ---- orchestrator ----

    public bool IsOrchestrator => HasNode && Kind == NodeKind.Composite;

    private OrchestratorSettings OrchestratorSettings => Project.OrchestratorOf(Node);

    public string OrchestratorChildrenText => IsOrchestrator
        ? Loc.F("inspector.orch.children", Project.ChildLayers(Node).Count)
        : "";

    public double OrchestratorOpacity
    {
        get => IsOrchestrator ? OrchestratorSettings.Opacity * 100.0 : 100.0;
        set => EditOrchestrator(OrchestratorSettings with { Opacity = (float)(value / 100.0) }, "orch.opacity");
    }

    public bool OrchestratorMirror
    {
        get => IsOrchestrator && OrchestratorSettings.Mirror;
        set => EditOrchestrator(OrchestratorSettings with { Mirror = value });
    }

    public decimal OrchestratorX
    {
        get => IsOrchestrator ? (decimal)OrchestratorSettings.X : 0;
        set => EditOrchestrator(OrchestratorSettings with { X = (float)value }, "orch.x");
    }

    public decimal OrchestratorY
    {
        get => IsOrchestrator ? (decimal)OrchestratorSettings.Y : 0;
        set => EditOrchestrator(OrchestratorSettings with { Y = (float)value }, "orch.y");
    }

    public double OrchestratorAngle
    {
        get => IsOrchestrator ? OrchestratorSettings.Angle : 0;
        set => EditOrchestrator(OrchestratorSettings with { Angle = (float)value }, "orch.angle");
    }

    public double OrchestratorScale
    {
        get => IsOrchestrator ? OrchestratorSettings.Scale * 100.0 : 100.0;
        set => EditOrchestrator(OrchestratorSettings with { Scale = (float)(value / 100.0) }, "orch.scale");
    }

    /// <summary>When off, dropping a layer in does not attach it; "attach it now" does.</summary>
    public bool OrchestratorAutoAttach
    {
        get => IsOrchestrator && OrchestratorSettings.AutoAttach;
        set => EditOrchestrator(OrchestratorSettings with { AutoAttach = value });
    }

    [RelayCommand]
    private void ResetOrchestrator()
        => EditOrchestrator(OrchestratorSettings.Plain with { AutoAttach = OrchestratorSettings.AutoAttach });

    /// <summary>Attaches the children at the playhead.</summary>
    [RelayCommand]
    private void OrchestratorAttachNow()
    {
        if (!IsOrchestrator) return;
        Project.AttachChildren(Node, _main.CurrentFrame);
        Refresh();
    }

    /// <summary>Applies the rig options that keep the children's shapes.</summary>
    [RelayCommand]
    private void OrchestratorKeepShape()
    {
        if (!IsOrchestrator) return;
        Project.ApplyRigOptions(Node, true, true);
        Refresh();
    }

    private IReadOnlyList<string>? _cascadeOrders;
    private string? _cascadeLanguage;

    // The cascade's orders, in the order of CascadeOrder, worded in the current language.
    public IReadOnlyList<string> CascadeOrders
    {
        get
        {
            if (_cascadeLanguage == Loc.Instance.ActiveLanguage) return _cascadeOrders!;
            _cascadeLanguage = Loc.Instance.ActiveLanguage;
            _cascadeOrders = [Loc.T("inspector.orch.order.stack"), Loc.T("inspector.orch.order.reverse"),
                Loc.T("inspector.orch.order.left"), Loc.T("inspector.orch.order.random")];
            return _cascadeOrders;
        }
    }

    /// <summary>When the cascade begins, as a frame number counted from 1.</summary>
    public decimal OrchestratorStart
    {
        get => IsOrchestrator ? OrchestratorSettings.Start + 1 : 1;
        set => EditOrchestrator(OrchestratorSettings with { Start = (int)value - 1 }, "orch.start");
    }

    /// <summary>Frames between consecutive layers appearing in the cascade.</summary>
    public decimal OrchestratorCascade
    {
        get => IsOrchestrator ? OrchestratorSettings.Cascade : 0;
        set => EditOrchestrator(OrchestratorSettings with { Cascade = (int)value }, "orch.cascade");
    }

    /// <summary>The order the stack is read in.</summary>
    public int OrchestratorOrder
    {
        get => IsOrchestrator ? (int)OrchestratorSettings.Order : 0;
        set { if (value >= 0) EditOrchestrator(OrchestratorSettings with { Order = (CascadeOrder)value }); }
    }

    /// <summary>Whether the order is random, in which case it can be shuffled again.</summary>
    public bool OrchestratorIsRandom => IsOrchestrator && OrchestratorSettings.Order == CascadeOrder.Shuffle;

    /// <summary>How fast the layers appear, percent of normal.</summary>
    public double OrchestratorSpeed
    {
        get => IsOrchestrator ? OrchestratorSettings.Speed * 100.0 : 100.0;
        set => EditOrchestrator(OrchestratorSettings with { Speed = (float)(value / 100.0) }, "orch.speed");
    }

    /// <summary>The cascade's loop, in frames.</summary>
    public decimal OrchestratorLoop
    {
        get => IsOrchestrator ? OrchestratorSettings.Loop : 0;
        set => EditOrchestrator(OrchestratorSettings with { Loop = (int)value }, "orch.loop");
    }

    public bool OrchestratorHideBeforeStart
    {
        get => IsOrchestrator && OrchestratorSettings.HideBeforeStart;
        set => EditOrchestrator(OrchestratorSettings with { HideBeforeStart = value });
    }

    [RelayCommand]
    private void ShuffleCascade() => EditOrchestrator(OrchestratorSettings with { Seed = OrchestratorSettings.Seed + 1 });

    [RelayCommand]
    private void ResetOrchestratorTime()
        => EditOrchestrator(OrchestratorSettings with { Start = 0, Cascade = 0, Speed = 1f, Loop = 0, Order = CascadeOrder.Stack, HideBeforeStart = false });

    private void EditOrchestrator(OrchestratorSettings next, string? coalesce = null)
    {
        if (!IsOrchestrator || next == OrchestratorSettings) return;
        Project.SetOrchestrator(Node, next, coalesce);
        // Several displayed fields derive from the settings, so every property is raised.
        OnPropertyChanged(AllChanged);
    }

    // ---- rig options ----

    public bool RigIsCurve => Layer?.Rig is { Mode: DeformMode.Curve };
    public bool RigIsBones => Layer?.Rig is { Mode: DeformMode.Bones } rig && !rig.IsEmpty;

    /// <summary>How rigid the rig's tip is, percent.</summary>
    public double RigRigidTip
    {
        get => (Layer?.Rig?.Options.RigidTip ?? 0f) * 100.0;
        set => EditRigOptions(o => o with { RigidTip = (float)(value / 100.0) });
    }

    /// <summary>How many hanging pieces the rig has to attach.</summary>
    public int RigHangingCount
    {
        get
        {
            var layer = Layer;
            // Counted only for a rigged layer. Otherwise it is 0, which also hides the attach
            // button.
            return layer?.HasRig != true ? 0 : Project.HangingFrom(layer).Count;
        }
    }

    public bool HasRigHanging => RigHangingCount > 0;

    public string RigHangingText => Loc.F("inspector.rig.attachhanging", RigHangingCount);

    [RelayCommand]
    private void AttachHanging()
    {
        var layer = Layer;
        if (layer?.HasRig != true) return;
        Project.AttachHanging(layer, _main.CurrentFrame);
        Refresh();
    }

    public bool RigKeepLength
    {
        get => Layer?.Rig?.Options.KeepLength == true;
        set => EditRigOptions(o => o with { KeepLength = value });
    }

    public bool RigKeepVolume
    {
        get => Layer?.Rig?.Options.KeepVolume == true;
        set => EditRigOptions(o => o with { KeepVolume = value });
    }

    private void EditRigOptions(Func<RigOptions, RigOptions> change)
    {
        var layer = Layer;
        if (layer is null || layer.Rig is not { } rig) return;
        // Options are normalized before the comparison, so an edit that normalizes back to the
        // current options counts as no change and adds no undo step.
        var options = change(rig.Options).Normalized();
        if (options == rig.Options) return;
        layer.SetRig(rig.WithOptions(options));
        OnPropertyChanged(nameof(RigRigidTip));
        OnPropertyChanged(nameof(RigKeepVolume));
        OnPropertyChanged(nameof(RigKeepLength));
    }

    // ---- shade ----

    /// <summary>Whether the node makes a shade.</summary>
    public bool EffectIsShade => EffectKind == EffectKind.Shade;

    /// <summary>Which way the light comes from.</summary>
    public double ShadeAngle { get => Effect.Angle; set => Edit(Effect with { Angle = (float)value }, "angle"); }

    /// <summary>How far the shade sits from the drawing.</summary>
    public double ShadeDistance { get => Effect.Distance; set => Edit(Effect with { Distance = (float)value }, "distance"); }

    /// <summary>How bright the light is, percent.</summary>
    public double ShadeLight { get => Effect.Light * 100f; set => Edit(Effect with { Light = (float)value / 100f }, "light"); }

    private void NotifyShade() { foreach (var name in ShadeProperties) OnPropertyChanged(name); }

    static readonly string[] ShadeProperties = { nameof(EffectIsShade), nameof(ShadeAngle), nameof(ShadeDistance), nameof(ShadeLight) };

    // ---- attach ----

    /// <summary>Whether the node is an attach node.</summary>
    public bool IsAttach => HasNode && Kind == NodeKind.Attachment;

    private AttachSettings AttachSettings => Project.AttachOf(Node);

    /// <summary>Whose dot is followed and whose drawing is moved, said in words. The dot is the
    /// first input.</summary>
    public string AttachLinkText
    {
        get
        {
            if (!IsAttach) return "";
            // Room for one input only: the followed dot is taken from the first input alone.
            Span<NodeId> buffer = new NodeId[1];
            var followed = Graph.InputsOf(Node, 0, buffer) > 0 ? Project.OwnerLayerOf(buffer[0])?.Name : null;
            var moved = NodeNames.AttachedLayer(Project, Node)?.Name;
            return Loc.F("inspector.attach.link", moved ?? "—", followed ?? "—");
        }
    }

    /// <summary>How much the drawing turns along with the dot, percent.</summary>
    public double AttachRotation
    {
        get => IsAttach ? AttachSettings.FollowRotation * 100.0 : 0;
        set => EditAttach(AttachSettings with { FollowRotation = (float)(value / 100.0) }, "attach.rotation");
    }

    /// <summary>How much the drawing scales with the dot, percent.</summary>
    public double AttachScale
    {
        get => IsAttach ? AttachSettings.FollowScale * 100.0 : 0;
        set => EditAttach(AttachSettings with { FollowScale = (float)(value / 100.0) }, "attach.scale");
    }

    /// <summary>Whether the drawing keeps its angle in the world, so it is held level.</summary>
    public bool AttachKeepLevel
    {
        get => IsAttach && AttachSettings.KeepWorldAngle;
        set => EditAttach(AttachSettings with { KeepWorldAngle = value });
    }

    [RelayCommand]
    private void PinAttach()
    {
        if (!IsAttach) return;
        var frame = _main.CurrentFrame;
        // The pin spans at least 1 frame. With the default of 24 at frame 10, it covers 10 to 34.
        Project.PinAttach(Node, frame, frame + Math.Max(1, (int)AttachPinFrames), false);
    }

    [ObservableProperty] private decimal attachPinFrames = 24;

    private void EditAttach(AttachSettings next, string? coalesce = null)
    {
        if (!IsAttach || next == AttachSettings) return;
        Project.SetAttach(Node, next, coalesce);
        OnPropertyChanged(nameof(AttachRotation));
        OnPropertyChanged(nameof(AttachScale));
        OnPropertyChanged(nameof(AttachKeepLevel));
    }

    // ---- blur ----

    /// <summary>Whether the node is a blur.</summary>
    public bool EffectIsBlur => EffectKind == EffectKind.Blur;

    BlurMode Mode => Effect.Mode;
    public IReadOnlyList<string> BlurModeNames => BlurNames().Modes;
    public IReadOnlyList<string> BlurQualityNames => BlurNames().Qualities;

    private (string Language, IReadOnlyList<string> Modes, IReadOnlyList<string> Qualities)? _blurNames;

    private (string Language, IReadOnlyList<string> Modes, IReadOnlyList<string> Qualities) BlurNames()
    {
        // The names are kept against the language they were read for.
        var language = Loc.Instance.ActiveLanguage;
        if (_blurNames is not { } cached || cached.Language != language)
        {
            cached = (language,
                Enum.GetValues<BlurMode>().Distinct().Select(BlurText).ToArray(),
                Enum.GetValues<BlurQuality>().Select(q => Loc.T("blur.quality." + q.ToString().ToLowerInvariant()))
                    .ToArray());
            _blurNames = cached;
        }
        return cached;
    }

    /// <summary>
    /// As with the effect kind, the index is BlurMode's numeric value, so the order of
    /// BlurModeNames must follow the enum.
    /// </summary>
    public int BlurModeIndex
    {
        get => (int)Mode;
        set
        {
            if (!EffectIsBlur || value < 0 || value == (int)Mode) return;
            var mode = (BlurMode)value;
            var defaults = EffectSettings.Blur(mode);
            var next = Effect with { Mode = mode };
            // A mode may need a setting another mode never asked for: fill the gap from the
            // mode's defaults rather than leaving it at 0.
            next = mode switch
            {
                BlurMode.Center when next.Amount <= 0f => next with { Amount = defaults.Amount },
                BlurMode.Rotational when next.Angle == 0f => next with { Angle = defaults.Angle },
                BlurMode.Radial or BlurMode.Directional when next.Radius <= 0f => next with { Radius = defaults.Radius },
                _ => next,
            };
            Edit(next, null); // A change of mode is one undo step.
        }
    }

    public bool BlurUsesAngle => EffectIsBlur && Mode is BlurMode.Directional or BlurMode.Rotational or BlurMode.Focus;
    public bool BlurUsesCenter => EffectIsBlur && Mode is BlurMode.Center or BlurMode.Rotational or BlurMode.Focus;
    public bool BlurUsesBand => EffectIsBlur && Mode == BlurMode.Focus;
    public bool BlurUsesAmount => EffectIsBlur && Mode == BlurMode.Center;
    public bool BlurUsesShutter => EffectIsBlur && Mode == BlurMode.Motion;
    public bool BlurUsesEdges => EffectIsBlur && Mode != BlurMode.Motion;

    /// <summary>The radius slider measures what the mode reaches for: a directional blur's length.</summary>
    public string EffectRadiusLabel => EffectIsBlur && Mode == BlurMode.Directional
        ? Loc.T("blur.length") : Loc.T("effect.radius");

    /// <summary>A rotational blur's angle is its arc; elsewhere it is a direction.</summary>
    public string BlurAngleLabel => Mode == BlurMode.Rotational ? Loc.T("blur.arc") : Loc.T("blur.direction");

    /// <summary>
    /// A rotational blur's arc runs 0 to 180. A direction runs -180 to 180.
    /// </summary>
    public double BlurAngleMin => Mode == BlurMode.Rotational ? 0.0 : -180.0;
    public double BlurAngleMax => 180.0;

    /// <summary>The radius slider reaches further for a directional blur's length.</summary>
    public double EffectRadiusMax => EffectIsBlur && Mode == BlurMode.Directional ? 200.0 : 100.0;
    public double BlurAngle { get => Effect.Angle; set => Edit(Effect with { Angle = (float)value }, "angle"); }
    public double BlurCenterX { get => Effect.CenterX * 100f; set => Edit(Effect with { CenterX = (float)value / 100f }, "centerx"); }
    public double BlurCenterY { get => Effect.CenterY * 100f; set => Edit(Effect with { CenterY = (float)value / 100f }, "centery"); }
    public double BlurAmount { get => Effect.Amount * 100f; set => Edit(Effect with { Amount = (float)value / 100f }, "amount"); }
    public double BlurShutter { get => Effect.Shutter; set => Edit(Effect with { Shutter = (float)value }, "shutter"); }
    public double BlurBandWidth { get => Effect.BandWidth; set => Edit(Effect with { BandWidth = (float)value }, "bandwidth"); }
    public double BlurFeather { get => Effect.Feather; set => Edit(Effect with { Feather = (float)value }, "feather"); }
    /// <summary>
    /// Samples are whole numbers, so the slider's value is rounded.
    /// </summary>
    public double BlurSamples { get => Effect.Samples; set => Edit(Effect with { Samples = (int)Math.Round(value) }, "samples"); }

    public int BlurQualityIndex
    {
        get => (int)Effect.Quality;
        set { if (value >= 0 && value != (int)Effect.Quality) Edit(Effect with { Quality = (BlurQuality)value }); }
    }

    public bool BlurExtend
    {
        get => Effect.Edges == BlurEdges.Extend;
        // Turning this off means transparent edges.
        set => Edit(Effect with { Edges = value ? BlurEdges.Extend : BlurEdges.Transparent });
    }

    public bool BlurClip
    {
        get => Effect.Clip;
        set => Edit(Effect with { Clip = value });
    }

    static readonly string[] BlurProperties =
    {
        nameof(EffectIsBlur), nameof(BlurModeIndex), nameof(BlurUsesAngle), nameof(BlurUsesCenter), nameof(BlurUsesAmount),
        nameof(BlurAngle), nameof(BlurAngleLabel), nameof(BlurAngleMin), nameof(BlurAngleMax), nameof(BlurCenterX), nameof(BlurCenterY), nameof(BlurAmount),
        nameof(BlurQualityIndex), nameof(BlurExtend), nameof(BlurClip), nameof(EffectRadiusLabel), nameof(EffectRadiusMax),
        nameof(BlurUsesShutter), nameof(BlurShutter), nameof(BlurSamples), nameof(BlurUsesEdges),
        nameof(BlurUsesBand), nameof(BlurBandWidth), nameof(BlurFeather),
    };

    private void NotifyBlur() { foreach (var name in BlurProperties) OnPropertyChanged(name); }

    // ---- camera ----

    /// <summary>Whether the node is a camera.</summary>
    public bool IsCamera => HasNode && Kind == NodeKind.Camera;

    /// <summary>The chosen camera's settings; null when no camera is inspected.</summary>
    private CameraSettings? Settings => IsCamera ? Project.CameraData?.Settings : null;

    private CameraView Rest => Project.RestViewAt(_main.CurrentFrame);

    /// <summary>Sets the keyed pose the panel shows, keying one at this frame if there is none yet.</summary>
    private void Edit(Func<CameraKey, CameraKey> change)
    {
        if (!IsCamera) return;
        Project.SetCameraKey(change(Project.KeyFromPose(_main.CurrentFrame)));
    }

    public decimal? ViewX
    {
        // Shows the resting view at the playhead, rounded to one decimal. With no camera it shows
        // 0.
        get => IsCamera ? (decimal)Math.Round(Rest.CenterX, 1) : 0;
        set { if (value is { } v) Edit(k => k with { X = (float)v }); }
    }

    public decimal? ViewY
    {
        get => IsCamera ? (decimal)Math.Round(Rest.CenterY, 1) : 0;
        set { if (value is { } v) Edit(k => k with { Y = (float)v }); }
    }

    public decimal? ViewZoomPercent
    {
        get => IsCamera ? (decimal)Math.Round(Rest.Zoom * 100f, 1) : 100;
        set { if (value is { } v) Edit(k => k with { Zoom = (float)v / 100f }); }
    }

    public decimal? ViewRotation
    {
        get => IsCamera ? (decimal)Math.Round(Rest.Rotation, 1) : 0;
        set { if (value is { } v) Edit(k => k with { Rotation = (float)v }); }
    }

    /// <summary>The amount of shake at the current frame, percent of the node's own strength.</summary>
    public decimal? KeyShakePercent
    {
        // Stored as a fraction and shown as a whole percentage, so 0.75 shows as 75.
        get => IsCamera ? (decimal)Math.Round(Project.KeyFromPose(_main.CurrentFrame).Shake * 100f) : 100;
        set { if (value is { } v) Edit(k => k with { Shake = (float)v / 100f }); }
    }

    public bool HasCameraKey => IsCamera && Project.CameraKeyAt(_main.CurrentFrame) is not null;

    public string CameraKeySummary => IsCamera
        ? Loc.F("inspector.camera.keys", Project.CameraData?.Keys.Length ?? 0,
            HasCameraKey ? Loc.T("inspector.camera.keyhere") : "")
        : "";

    public bool EaseLinear => KeyEasing is Easing.Linear;
    public bool EaseIn => KeyEasing is Easing.In;
    public bool EaseOut => KeyEasing is Easing.Out;
    public bool EaseInOut => KeyEasing is Easing.InOut;

    private Easing? KeyEasing => IsCamera ? Project.CameraKeyAt(_main.CurrentFrame)?.Easing : null;

    [RelayCommand]
    private void AddCameraKey() => Edit(k => k);

    [RelayCommand]
    private void RemoveCameraKey()
    {
        if (IsCamera) Project.RemoveCameraKey(_main.CurrentFrame);
    }

    [RelayCommand]
    private void ClearCameraKeys()
    {
        if (IsCamera) Project.ClearCameraKeys();
    }

    [RelayCommand]
    private void SetCameraEase(string which)
    {
        if (!IsCamera || !HasCameraKey) return;
        // "0" to "2" pick Linear, In and Out. Any other text gives InOut.
        Project.SetCameraEasing(_main.CurrentFrame, which switch
        {
            "0" => Easing.Linear,
            "1" => Easing.In,
            "2" => Easing.Out,
            _ => Easing.InOut,
        });
    }

    [RelayCommand]
    private void FitCameraToSheet()
    {
        if (!IsCamera || Settings is not { } s) return;
        var sheet = Project.Canvas;
        // Fits the sheet into the output. An output of 1920×1080 over a 3840×2160 sheet gives zoom
        // 0.5, and the view is centred on the sheet at (1920, 1080).
        var zoom = (float)Math.Min(s.OutputWidth / (double)sheet.Width, s.OutputHeight / (double)sheet.Height);
        Edit(k => k with { X = sheet.Width / 2f, Y = sheet.Height / 2f, Zoom = zoom, Rotation = 0f });
    }

    /// <summary>The resolutions the output can be, from the canvas catalog.</summary>
    public IReadOnlyList<OutputPreset> OutputPresets { get; } = CanvasPresets.DistinctSizes()
        .Where(p => p.Group != CanvasPresetGroup.Drawing)
        .Select(p => new OutputPreset($"{p.Width} × {p.Height} · {p.Aspect}", p.Width, p.Height))
        .ToArray();

    public sealed record OutputPreset(string Label, int Width, int Height);

    [RelayCommand]
    private void PickOutputPreset(OutputPreset? preset)
    {
        if (preset is not null && Settings is { } s)
            Project.SetCameraSettings(s with { OutputWidth = preset.Width, OutputHeight = preset.Height });
    }

    /// <summary>Makes the output as large as the sheet.</summary>
    [RelayCommand]
    private void OutputLikeSheet()
    {
        if (Settings is { } s) Project.SetCameraSettings(s with { OutputWidth = Project.Canvas.Width, OutputHeight = Project.Canvas.Height });
    }

    private void Change(Func<CameraSettings, CameraSettings> change)
    {
        if (Settings is { } s) Project.SetCameraSettings(change(s));
    }

    public decimal? OutputWidth
    {
        get => Settings?.OutputWidth ?? 0;
        set { if (value is { } v) Change(s => s with { OutputWidth = (int)v }); }
    }

    public decimal? OutputHeight
    {
        get => Settings?.OutputHeight ?? 0;
        set { if (value is { } v) Change(s => s with { OutputHeight = (int)v }); }
    }

    public decimal? ShakeAmount
    {
        get => (decimal)(Settings?.ShakeAmount ?? 0f);
        set { if (value is { } v) Change(s => s with { ShakeAmount = (float)v }); }
    }

    public decimal? ShakeSpeed
    {
        get => (decimal)(Settings?.ShakeSpeed ?? 0f);
        set { if (value is { } v) Change(s => s with { ShakeSpeed = (float)v }); }
    }

    public decimal? ShakeRotation
    {
        get => (decimal)(Settings?.ShakeRotation ?? 0f);
        set { if (value is { } v) Change(s => s with { ShakeRotation = (float)v }); }
    }

    public decimal? ShakeSeed
    {
        get => Settings?.ShakeSeed ?? 0;
        set { if (value is { } v) Change(s => s with { ShakeSeed = (int)v }); }
    }

    // ---- camera targeting ----

    /// <summary>What the camera can follow: nothing, a drawing layer or a controller.</summary>
    public IReadOnlyList<TargetItem> CameraTargets { get; private set; } = Array.Empty<TargetItem>();

    public TargetItem? FollowTarget
    {
        get
        {
            // When the stored target is not in the list, the first item ("none") is shown.
            var current = Settings?.FollowTarget ?? NodeId.None;
            foreach (var item in CameraTargets) if (item.Node == current) return item;
            return CameraTargets.Count > 0 ? CameraTargets[0] : null;
        }
        set { if (value is not null) Change(s => s with { FollowTarget = value.Node }); }
    }

    public decimal? FollowAmountPercent
    {
        get => (decimal?)((Settings?.FollowAmount ?? 0f) * 100);
        set { if (value is { } v) Change(s => s with { FollowAmount = (float)v / 100f }); }
    }

    public decimal? FollowLag
    {
        get => Settings?.FollowLag ?? 0;
        set { if (value is { } v) Change(s => s with { FollowLag = (int)v }); }
    }

    private void RebuildCameraTargets()
    {
        var items = new List<TargetItem> { new(Loc.T("inspector.camera.follow.none"), NodeId.None) };
        foreach (var layer in Project.Layers) items.Add(new TargetItem(layer.Name, layer.Node));
        // Every node is copied out and only controllers are kept. The list is "none" first, then
        // the drawing layers, then the controllers marked with a glyph.
        Span<NodeId> controllers = new NodeId[Graph.NodeCount];
        var count = Math.Min(Graph.CopyNodes(controllers), controllers.Length);
        for (int i = 0; i < count; i++)
            if (Project.IsController(controllers[i]))
                items.Add(new TargetItem("✥ " + Graph.NameOf(controllers[i]), controllers[i]));
        CameraTargets = items;
    }

    /// <summary>One item of a target list: a node, named as the lists show it.</summary>
    public sealed record TargetItem(string Name, NodeId Node);

    // ---- several cameras ----

    public bool HasSeveralCameras => IsCamera && Project.Cameras.Count > 1;
    public bool HasCutHere => IsCamera && Project.CutAt(_main.CurrentFrame) is not null;

    /// <summary>The planned changes of camera, in order, across the timeline.</summary>
    public string CutsSummary
    {
        get
        {
            if (!IsCamera) return "";
            var cuts = Project.CameraCuts;
            if (cuts.Count == 0) return Loc.T("camera.cuts.none");
            var parts = new string[cuts.Count];
            for (int i = 0; i < cuts.Count; i++) parts[i] =
                Loc.F("camera.cuts.item", NodeNames.Of(Project, cuts[i].Camera), cuts[i].Frame + 1);
            return string.Join(" · ", parts);
        }
    }

    [RelayCommand]
    private void CutHere() { if (IsCamera) Project.SetCameraCut(_main.CurrentFrame, Node); }

    [RelayCommand]
    private void RemoveCutHere() { if (IsCamera) Project.RemoveCameraCut(_main.CurrentFrame); }

    [RelayCommand]
    private void AddAnotherCamera() => _main.AddAnotherCameraCommand.Execute(null);

    // ---- camera frame ----

    public bool ShowCameraFrame
    {
        get => Settings?.ShowFrame ?? false;
        set => Change(s => s with { ShowFrame = value });
    }

    public bool ShowCameraThirds
    {
        get => Settings?.ShowThirds ?? false;
        set => Change(s => s with { ShowThirds = value });
    }

    public bool ShowCameraSafeArea
    {
        get => Settings?.ShowSafeArea ?? false;
        set => Change(s => s with { ShowSafeArea = value });
    }

    public bool DimOutsideCamera
    {
        get => Settings?.DimOutside ?? false;
        set => Change(s => s with { DimOutside = value });
    }

    private static readonly string[] CameraProps =
    {
        nameof(ViewX), nameof(ViewY), nameof(ViewZoomPercent), nameof(ViewRotation), nameof(KeyShakePercent),
        nameof(HasCameraKey), nameof(CameraKeySummary), nameof(EaseLinear), nameof(EaseIn), nameof(EaseOut),
        nameof(EaseInOut), nameof(HasCutHere), nameof(CutsSummary), nameof(HasSeveralCameras), nameof(MoveFramesText),
        nameof(ShakeOn), nameof(CameraFocusDistance), nameof(CameraAperture), nameof(CameraDepthOn), nameof(CameraFocal),
        nameof(CameraZ),
    };

    /// <summary>
    /// Built once so each frame change raises these properties without allocating.
    /// </summary>
    private static readonly PropertyChangedEventArgs[] CameraChanged =
        Array.ConvertAll(CameraProps, n => new PropertyChangedEventArgs(n));

    private void CameraFrameChanged()
    {
        if (!IsCamera) return;
        foreach (var args in CameraChanged) OnPropertyChanged(args);
    }

    // ---- camera movements ----

    static readonly double[] MoveSeconds = { 0.5, 1, 2, 4 };
    [ObservableProperty] private int moveSecondsIndex = 1;

    partial void OnMoveSecondsIndexChanged(int value) => OnPropertyChanged(nameof(MoveFramesText));

    /// <summary>
    /// Seconds times the project's frame rate, rounded, and at least 1 frame. At 24 fps the default
    /// index 1 gives 24 frames. At 25 fps, 0.5 s gives 12.5, which Math.Round takes to 12. The
    /// index is clamped so an out-of-range value still reads a valid entry.
    /// </summary>
    private int MoveFrames => Math.Max(1, (int)Math.Round(MoveSeconds[Math.Clamp(MoveSecondsIndex, 0, MoveSeconds.Length - 1)] * Project.AuthorFps));

    /// <summary>How long a movement lasts and where it starts, said in words.</summary>
    public string MoveFramesText => Loc.F("camera.moves.frames", MoveFrames, _main.CurrentFrame + 1);

    public bool ShakeOn
    {
        get => Settings?.ShakeOn ?? false;
        set => Change(s => s with { ShakeOn = value });
    }

    [RelayCommand]
    private void ApplyCameraMove(string? name)
    {
        if (!Enum.TryParse<CameraMove>(name, out var move)) return;
        var from = _main.CurrentFrame;
        if (!Project.ApplyCameraMove(move, from, MoveFrames)) return;
        // name is not null here because TryParse succeeded. Frames are worded from 1, so a move
        // from frame 0 over 24 frames reads "1" to "25".
        _main.ShowNote(Loc.F("camera.moves.done", Loc.T("camera.move." + name!.ToLowerInvariant()), from + 1, from + 1 + MoveFrames));
        Refresh();
    }

    // ---- controller ----

    private int Frame => _main.CurrentFrame;

    /// <summary>Where the controller sits right now, as the panel edits it.</summary>
    private ControllerPose Pose => IsPeg ? Project.ControllerEditPose(Node, Frame) : ControllerPose.Rest;

    /// <summary>Sets the controller's pose at the playhead.</summary>
    private void SetPose(ControllerPose pose)
    {
        if (IsPeg) Project.SetControllerPose(Node, Frame, pose);
    }

    public decimal? ControllerX
    {
        get => (decimal)Pose.X;
        set { if (value is { } v) SetPose(Pose with { X = (float)v }); }
    }

    public decimal? ControllerY
    {
        get => (decimal)Pose.Y;
        set { if (value is { } v) SetPose(Pose with { Y = (float)v }); }
    }

    public decimal? ControllerAngle
    {
        get => (decimal)Pose.Angle;
        set { if (value is { } v) SetPose(Pose with { Angle = (float)v }); }
    }

    public decimal? ControllerScaleX
    {
        get => (decimal)(Pose.ScaleX * 100f);
        // A scale of 0 is refused.
        set { if (value is { } v && v != 0m) SetPose(Pose with { ScaleX = (float)v / 100f }); }
    }

    public decimal? ControllerScaleY
    {
        get => (decimal)(Pose.ScaleY * 100f);
        set { if (value is { } v && v != 0m) SetPose(Pose with { ScaleY = (float)v / 100f }); }
    }

    public bool HasControllerKey => IsPeg && Project.ControllerMotion(Node).KeyAt(Frame) is not null;

    public string ControllerMotionSummary => IsPeg
        ? Loc.F("inspector.controller.keys", Project.ControllerMotion(Node).Keys.Count)
        : "";

    public bool HasControllerMotion => IsPeg && Project.ControllerMotion(Node).HasMotion;

    public void FrameChanged()
    {
        // Pose fields only change with the frame for a controller.
        if (!IsPeg) return;
        foreach (var name in PoseNames) OnPropertyChanged(name);
    }

    /// <summary>Another frame shows another pose of the inspected camera and effect too.</summary>
    public void FrameChangedAll()
    {
        FrameChanged();
        CameraFrameChanged();
        EffectFrameChanged();
        RefreshFeel();
    }

    static readonly string[] PoseNames =
    {
        nameof(ControllerX), nameof(ControllerY), nameof(ControllerAngle),
        nameof(ControllerScaleX), nameof(ControllerScaleY), nameof(HasControllerKey),
    };

    [RelayCommand]
    private void AddControllerKey()
    {
        // Keys the controller at the playhead with the pose it has there.
        SetPose(Pose);
    }

    [RelayCommand]
    private void ResetControllerTurn()
    {
        // Clears the turn and scale only. The position is kept.
        SetPose(Pose with { Angle = 0f, ScaleX = 1f, ScaleY = 1f });
    }

    [RelayCommand]
    private void RemoveControllerKey()
    {
        if (IsPeg) Project.RemoveControllerKey(Node, Frame);
    }

    [RelayCommand]
    private void ClearControllerMotion()
    {
        if (IsPeg) Project.ClearControllerMotion(Node);
    }

    // ---- settings ----

    /// <summary>The colors a node can be marked with.</summary>
    public static readonly uint[] Palette =
    {
        0xFF3D9BFF,
        0xFF34D399,
        0xFFFFD166,
        0xFFFF8A3D,
        0xFFFF5C8A,
        0xFFB07CFF,
        0xFF8A96B8,
    };

    /// <summary>
    /// These name the Palette colours position by position, so both arrays must keep the same order
    /// and length.
    /// </summary>
    public static readonly string[] PaletteNames =
    {
        "color.blue", "color.green", "color.yellow", "color.orange", "color.pink", "color.purple", "color.gray",
    };

    /// <summary>The preset colors for a color card; the whites come first.</summary>
    static readonly uint[] CardPresets =
    {
        0xFFFFFFFF, 0xFFF5F5F5,
        0xFF111111, 0xFF3D9BFF, 0xFF5AB0FF, 0xFF2DD4BF, 0xFF34D399,
        0xFFFFD166, 0xFFFF8A3D, 0xFFE5484D, 0xFFFF5C8A, 0xFFB07CFF,
    };

    /// <summary>One of the preset colors for a color card.</summary>
    public sealed class CardChip
    {
        public CardChip(InspectorViewModel owner, uint argb)
        {
            Brush = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(argb));
            ApplyCommand = new RelayCommand(() => owner.SetCard(argb));
        }

        public IBrush Brush { get; }
        public IRelayCommand ApplyCommand { get; }
    }

    /// <summary>One entry of the stack: a drawing layer the composite puts somewhere.</summary>
    public sealed partial class StackItem : ObservableObject
    {
        private AnimationProject project;
        private Layer layer;
        private int index;
        private int count;
        public StackItem(AnimationProject project, Layer layer, int index, int count)
        { this.project = project; this.layer = layer; this.index = index; this.count = count; }

        public string Name => layer.Name;
        /// <summary>
        /// The top layer, at count - 1, cannot move up, and the bottom one, at 0, cannot move down.
        /// </summary>
        public bool CanMoveUp => index < count - 1;
        public bool CanMoveDown => index > 0;
        public bool IsVisible { get => layer.IsVisible; set => layer.IsVisible = value; }

        [RelayCommand(CanExecute = nameof(CanMoveUp))]
        private void MoveUp() => project.MoveLayer(layer, index + 1);

        [RelayCommand(CanExecute = nameof(CanMoveDown))]
        private void MoveDown() => project.MoveLayer(layer, index - 1);
    }

    // ---- focus target buttons ----

    /// <summary>One focus target: a drawing and where it sits, pressed to focus on it.</summary>
    public sealed class FocusChip
    {
        public FocusChip(InspectorViewModel owner, Layer layer)
        {
            Name = $"{layer.Name} · {layer.Distance:0.#}";
            ApplyCommand = new RelayCommand(() => owner.FocusOn(layer));
        }

        public string Name { get; }
        public IRelayCommand ApplyCommand { get; }
    }

    /// <summary>An effect preset on the desk: the series' own, or one the person saved here.</summary>
    public sealed class EffectPresetChip
    {
        private string? presetKey;

        public EffectPresetChip(InspectorViewModel owner, string name, EffectSettings settings, string? key = null)
        {
            presetKey = key;
            Name = name;
            ApplyCommand = new RelayCommand(() => owner.ApplyPreset(settings));
            // Remove is enabled only for a saved preset, which is why the key is not null when it
            // runs.
            RemoveCommand = new RelayCommand(() => owner.RemovePreset(presetKey!), () => presetKey is not null);
        }

        public string Name { get; }

        /// <summary>Whether this one is the person's own: it can be forgotten with its button.</summary>
        public bool IsUser => presetKey is not null;

        public IRelayCommand ApplyCommand { get; }
        public IRelayCommand RemoveCommand { get; }
    }

    /// <summary>One color of the inspector's palette.</summary>
    public sealed partial class ColorChip : ObservableObject
    {
        public ColorChip(uint argb)
        {
            Argb = argb;
            // 0 is drawn as transparent rather than as black.
            Brush = argb == 0 ? Brushes.Transparent : new SolidColorBrush(Avalonia.Media.Color.FromUInt32(argb));
        }

        /// <summary>All zeroes: no color, shown dashed rather than as a swatch.</summary>
        public bool IsNone => Argb == 0;

        public uint Argb { get; }
        public IBrush Brush { get; }
        [ObservableProperty] private bool isSelected;
    }
}
