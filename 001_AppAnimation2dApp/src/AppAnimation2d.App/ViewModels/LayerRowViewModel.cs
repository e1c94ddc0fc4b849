using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace AppAnimation2d.App.ViewModels;

/// <summary>One expandable layer row — its deformer channels nest beneath.</summary>
public sealed class LayerRowViewModel : ObservableObject
{
    /// <summary>Every property name the column binds to. <see cref="Refresh"/>
    /// raises them all; the table runs it per cell bind instead of invalidating its
    /// elements, so thousands of live cells cost nothing per scroll (P0.1).</summary>
    private static readonly PropertyChangedEventArgs[] Refreshed =
    [
        new(nameof(Name)), new(nameof(KindBrush)), new(nameof(IsSolo)), new(nameof(IsGuide)),
        new(nameof(TagBrush)), new(nameof(TagTint)),
        new(nameof(IsLocked)), new(nameof(LockGlyph)), new(nameof(IsVisible)),
        new(nameof(HasRig)), new(nameof(ShowDeformers)), new(nameof(HasImage)),
        new(nameof(OpacityPercent)),
        new(nameof(IsMasked)), new(nameof(MaskTip)), new(nameof(CanMask)),
        new(nameof(MaskByText)), new(nameof(MaskInverted)), new(nameof(MaskShapeShown)),
        new(nameof(IsJoined)), new(nameof(CanJoin)), new(nameof(JoinTip)),
        new(nameof(IsGroupMasked)),
        new(nameof(TimeShift)), new(nameof(HasTimeShift)),
    ];

    /// <summary>
    /// Index 0 is the no-tag entry. Picking it passes 0 to SetTag, which clears the tag, and
    /// TagChip reports it as IsNone. The order here is the order of the submenu swatches.
    /// </summary>
    private static readonly uint[] TagColors =
    [
        0x00000000, // no tag — clears
        0xFF3D9BFF,
        0xFF34D399,
        0xFFFFD166,
        0xFFFF8A3D,
        0xFFFF5C8A,
        0xFFB07CFF,
        0xFF8A96B8,
    ];

    private readonly AnimationProject _project;
    private readonly NodeId _structureNode;

    /// <summary>
    /// Every node and pad row shares this one placeholder, so Layer is never null. Members that
    /// read Layer without checking IsLayerRow (IsLocked, LockGlyph, OpacityPercent, ShowDeformers)
    /// reach this shared instance on those rows.
    /// </summary>
    private static readonly Layer NoLayer = new(""); // only for the structure ctor

    public LayerRowViewModel(AnimationProject project, Layer layer, int index,
                             RowKind kind = RowKind.Layer)
    {
        // Kind defaults to Layer, so the two-argument form always builds an ordinary layer row.
        _project = project; Layer = layer; Index = index; Kind = kind;
    }

    /// <summary>A nestable row for a node — controller, group, camera, or effect.</summary>
    public LayerRowViewModel(AnimationProject project, NodeId node, int index, RowKind kind)
        : this(project, NoLayer, index, kind) => _structureNode = node;

    /// <summary>A <see cref="RowKind.Pad"/> header over a posing pad's controller children.</summary>
    public LayerRowViewModel(AnimationProject project, PosePad pad, int index)
        : this(project, NoLayer, index, RowKind.Pad) => Pad = pad;

    public PosePad? Pad { get; }

    public Layer Layer { get; }
    public int Index { get; }
    public RowKind Kind { get; }
    public bool IsDeformerRow => Kind == RowKind.Deformer;
    public bool IsLayerRow => Kind == RowKind.Layer;
    public bool IsControllerRow => Kind == RowKind.Controller;
    public bool IsGroupRow => Kind == RowKind.Group;
    public bool IsCameraRow => Kind == RowKind.Camera;
    public bool IsPadRow => Kind == RowKind.Pad;
    public bool IsEffectRow => Kind == RowKind.Effect;
    /// <summary>A nestable row — controller, group, camera, pad, or effect.</summary>
    public bool IsStructureRow => Kind is RowKind.Controller or RowKind.Group
                                       or RowKind.Camera or RowKind.Pad or RowKind.Effect;
    /// <summary>True when the group bakes into one cache — its content is an island.</summary>
    public bool IsGroupMasked => IsGroupRow && _project.IsGroupMasked(_structureNode);
    /// <summary>Whether the layer carries any keys — set by the column for the ◆ mark.</summary>
    public bool HasKeys { get; set; }

    /// <summary>
    /// The node depends on the row kind. Structure rows use the node they were built with. Deformer
    /// rows use the layer's deformer node, and layer rows use the layer's own node.
    /// </summary>
    public NodeId Node => IsStructureRow ? _structureNode
                        : IsDeformerRow ? Layer.DeformerNode : Layer.Node;

    /// <summary>Text brush for the node's kind.</summary>
    public IBrush KindBrush => AppTheme.TextBrush(Kind switch
    {
        RowKind.Group => "node.group",
        RowKind.Camera => "node.camera",
        RowKind.Effect => "node.effect",
        _ => "node.peg",
    }, AppAppearance.PanelVariant("timeline"));

    /// <summary>Compact kind mark for the structure rows.</summary>
    public string Glyph => Kind switch
    {
        RowKind.Group => "▣", RowKind.Camera => "◉", RowKind.Pad => "◎",
        RowKind.Effect => "✦", _ => "✥",
    };

    /// <summary>True for structure rows other than groups.</summary>
    public bool IsStructureRowNotGroup => IsStructureRow && !IsGroupRow;

    /// <summary>Fold arrow — ▸ when the group is folded on the timeline (P4.5).</summary>
    public string FolderGlyph => _project.Graph.IsAlive(_structureNode)
        && _project.Graph.HasFlag(_structureNode, NodeFlags.Folded) ? "▸" : "▾";

    /// <summary>Tree depth — indent levels in the nested row list.</summary>
    public int Depth { get; init; }

    /// <summary>Column indent — nested rows and channels step in (P4.1).</summary>
    public Thickness Indent => new(Depth * 14 + (IsDeformerRow ? 16 : 0), 0, 0, 0);
    public string Name
    {
        // Layer rows name from the layer, pad rows from the pad, and all other rows from the
        // node's name in the project.
        get => IsLayerRow ? Layer.Name
            : Pad is { } pad ? pad.Name : NodeNames.Of(_project, Node);
        set
        {
            // The write goes to the same owner the getter reads from, so a rename round-trips
            // through the project for pads and nodes.
            if (IsLayerRow) Layer.Name = value;
            else if (Pad is { } pad) _project.RenamePad(pad.Id, value);
            else _project.RenameNode(Node, value);
            OnPropertyChanged();
        }
    }

    /// <summary>Non-rigged channels always evaluate (identity without a puppet), so
    /// the eye is off there. Flipping it shows or hides the channel's override.</summary>
    public bool IsVisible
    {
        // A pad header always reads as visible. An effect's eye is the inverse of its bypass flag,
        // so bypassed reads as hidden.
        get => IsLayerRow ? Layer.IsVisible
            : IsPadRow ? true
            : IsEffectRow ? !_project.IsBypassed(Node)
            : _project.IsNodeOn(Node);
        set
        {
            // Returns before notifying, so a pad row never raises IsVisible from this setter.
            if (IsPadRow) return; // pad rows are headers, not part of the eye grammar
            if (IsLayerRow) Layer.IsVisible = value;
            else if (IsGroupRow) _project.SetGroupVisible(Node, value);
            else if (IsEffectRow) _project.SetBypass(Node, !value); // the eye shows the effect
            else _project.SetNodeFlag(Node, NodeFlags.Off, value);
            OnPropertyChanged();
        }
    }

    public bool IsLocked
    {
        get => Layer.IsLocked;
        // LockGlyph is derived from IsLocked, so it has to be raised alongside it. IsGuide is not
        // re-raised here; its setter checks the lock at the moment of the write.
        set { Layer.IsLocked = value; OnPropertyChanged(); OnPropertyChanged(nameof(LockGlyph)); }
    }

    /// <summary>Solo has no graph node yet — the checkbox is honest UI, not
    /// dress: it holds the flag the evaluator doesn't read until node scopes ship.</summary>
    public bool IsSolo
    {
        get => IsLayerRow && Layer.IsSolo;
        // Non-layer rows ignore the value but still notify, so the checkbox re-reads false.
        set { if (IsLayerRow) Layer.IsSolo = value; OnPropertyChanged(); }
    }

    /// <summary>Guide display flag (P6.4) — drawn, not rendered. Locking freezes
    /// the marked set, so the flag can't change while locked.</summary>
    public bool IsGuide
    {
        get => IsLayerRow && Layer.IsGuide;
        // The flag is refused while the layer is locked, but the change is still raised. That
        // makes a bound checkbox re-read the stored value and snap back.
        set { if (IsLayerRow && !Layer.IsLocked) Layer.SetGuide(value); OnPropertyChanged(); }
    }

    /// <summary>The peg's tag as ARGB — 0 = no tag. Layer rows own a peg
    /// (legacy loads have none yet), structure rows have none.</summary>
    public uint TagColor => IsStructureRow
        ? 0
        : _project.Graph.IsAlive(Layer.Node) ? _project.Graph.ColorOf(Layer.Node) : 0;

    /// <summary>Full-width wash under the row's label — transparent when untagged.</summary>
    public IBrush TagTint => TagColor == 0 ? Brushes.Transparent
        : new SolidColorBrush(Color.FromUInt32(TagColor & 0x00FFFFFF | 0x38000000));

    /// <summary>Compact opaque tag mark for the timeline row.</summary>
    public IBrush TagBrush => IsLayerRow && _project.Graph.IsAlive(Node)
        && _project.Graph.ColorOf(Node) is var color && color != 0
        ? new SolidColorBrush(Color.FromUInt32(color)) : Brushes.Transparent;

    /// <summary>Swatch entries for the row context menu's tag submenu.</summary>
    public IReadOnlyList<TagChip> TagChips =>
        TagColors.Select(argb => new TagChip(this, argb)).ToArray();

    /// <summary>Applies the tag through the project — the only mutation path.</summary>
    internal void SetTag(uint argb)
    {
        // Only layer rows store a colour. The brushes are re-raised for every kind, and on other
        // rows they stay transparent.
        if (IsLayerRow) _project.SetNodeColor(Node, argb);
        OnPropertyChanged(nameof(TagBrush));
        OnPropertyChanged(nameof(TagTint));
    }

    /// <summary>One swatch's entry — brush + command, so the menu stamps no closures.</summary>
    public sealed class TagChip
    {
        public TagChip(LayerRowViewModel row, uint argb)
        {
            this.argb = argb;
            Brush = argb == 0 ? Brushes.Transparent : new SolidColorBrush(Color.FromUInt32(argb));
            // The command captures this row and colour, so each chip applies its own tag without
            // the menu building closures.
            ApplyCommand = new RelayCommand(() => row.SetTag(argb));
        }

        private readonly uint argb;
        public bool IsNone => argb == 0;
        public IBrush Brush { get; }
        public IRelayCommand ApplyCommand { get; }
    }

    public string LockGlyph => Layer.IsLocked ? "🔒" : "🔓";

    /// <summary>Thumbnail/measure target — drawn layers only.</summary>
    public bool HasImage => IsLayerRow && Layer.Image is not null;

    /// <summary>Opacity as a percentage for the slider (P6.3).</summary>
    public double OpacityPercent { get => Layer.Opacity * 100f;
        // Converts the slider's 0–100 scale to the layer's 0–1 scale. For example, 50 becomes 0.5f
        // and the getter shows 50 again.
        set { Layer.SetOpacity((float)(value / 100.0)); OnPropertyChanged(); } }

    public bool HasRig => IsDeformerRow && Layer.HasRig;
    /// <summary>
    /// Reads and writes the layer without checking the row kind. HasRig limits the display to
    /// deformer rows.
    /// </summary>
    public bool ShowDeformers { get => Layer.ShowDeformers; set { Layer.ShowDeformers = value; OnPropertyChanged(); } }

    /// <summary>True when the layer's patch exit has crossed the Join wire — its
    /// art is one bounding quad and its over-path pixels die.</summary>
    public bool IsJoined => IsLayerRow && _project.IsPatchOn(Layer);

    /// <summary>Whether the layer can cross the Join wire now — it is joined, or a
    /// drawn piece sits beneath it. Pure attribute read (P11.10).</summary>
    public bool CanJoin => IsLayerRow && (IsJoined || _project.PieceBelow(Layer) is not null);

    /// <summary>The badge tooltip: the piece the join will paint over.</summary>
    public string JoinTip => IsLayerRow && _project.PieceBelow(Layer) is { } below
        ? Loc.F("join.badge.tip", below.Name) : "";

    /// <summary>Whether masking is offered on the row's context menu —
    /// false once the layer carries a mask.</summary>
    public bool CanMask => IsLayerRow && !IsMasked;

    /// <summary>Whether this layer carries a mask — `.cag` MultiplyGroup (P8.3).</summary>
    public bool IsMasked => IsLayerRow && _project.MaskOf(Layer) is not null;

    /// <summary>The ✵ badge tooltip: what it is masked by.</summary>
    public string MaskTip => IsLayerRow && _project.MaskOf(Layer) is { } link
        ? Loc.F("mask.badge.tip", string.Join(", ", link.Matte.Select(m => m.Name))) : "";

    /// <summary>Menu header — what this layer is masked by.</summary>
    public string MaskByText => IsLayerRow && _project.MaskOf(Layer) is { } link
        ? Loc.F("mask.menu.by", string.Join(", ", link.Matte.Select(m => m.Name))) : "";

    /// <summary>Inverse mask — holes show the scene beneath.</summary>
    public bool MaskInverted => IsLayerRow && _project.MaskOf(Layer) is { Inverted: true };

    /// <summary>The ink checkbox — the shape renders as ordinary artwork (P8.11).</summary>
    public bool MaskShapeShown => IsLayerRow && _project.MaskOf(Layer) is { MatteShown: true };

    /// <summary>Rebinds every visible cell at once — the refresh signal is one
    /// value, so the count is fixed rather than tracked.</summary>
    public void Refresh()
    {
        // Reuses the cached event args, so a refresh allocates nothing per cell bind. Height,
        // IsEditingName and NameBackground are not in the list; they notify through SetProperty
        // instead.
        foreach (var args in Refreshed) OnPropertyChanged(args);
    }

    /// <summary>Individual row height for vertical resizing.</summary>
    private double _height = 26;
    private bool _isEditingName;
    private IBrush _nameBackground = Brushes.Transparent;

    public List<CellViewModel> Cells { get; } = [];
    
    public double Height
    {
        get => _height;
        set => SetProperty(ref _height, value);
    }

    public bool IsEditingName
    {
        get => _isEditingName;
        set => SetProperty(ref _isEditingName, value);
    }

    public IBrush NameBackground
    {
        get => _nameBackground;
        set => SetProperty(ref _nameBackground, value);
    }
    /// <summary>The layer's time-shift label — empty when there is none.</summary>
    public string TimeShift => IsLayerRow
        ? AppAnimation2d.App.Services.TimeShiftText.Of(_project, Layer.Node) : "";
    /// <summary>
    /// Rebuilds the time-shift text on each read; it is empty exactly when no shift is shown.
    /// </summary>
    public bool HasTimeShift => TimeShift.Length > 0;

}
