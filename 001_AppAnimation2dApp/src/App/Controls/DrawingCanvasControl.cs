using AppAnimation2d.Core;
using AppAnimation2d.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl
{
    public bool SelectAllLayers
    {
        get => GetValue(SelectAllLayersProperty);
        set => SetValue(SelectAllLayersProperty, value);
    }

    private bool HasMulti => _multi.Count > 0;

    /// <summary>
    /// While SelectAnimates is on, the multi-layer selection stays off even with SelectAllLayers
    /// set.
    /// </summary>
    private bool MultiMode => SelectAllLayers && !SelectAnimates;

    private void ClearMulti()
    {
        // Nothing is raised when there is nothing to clear.
        if (_multi.Count == 0 && _multiPreview is null) return;
        _multi = new();
        _multiPreview = null;
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Carry the active layer's selection across the mode switch: the toolbar flip
    /// should not drop what the user had picked.
    /// </summary>
    private void OnSelectAllLayersChanged()
    {
        // Switching on moves the single-layer selection into the multi set. Switching off clears
        // the multi set without restoring the single selection.
        if (SelectAllLayers && _selectionLayer is { } layer && _selection.Count > 0)
        {
            var strokes = _selection;
            ClearSelection();
            _multi = new() { [layer] = strokes };
        }
        else ClearMulti();
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Every visible, unlocked layer together with the cel it shows at its current frame;
    /// layers without such a cel are skipped.
    /// </summary>
    private IEnumerable<(Layer Layer, DrawingDocument Cel)> PickableLayers()
    {
        // The sequence is lazy, and a missing project yields nothing.
        if (Project is null) yield break;
        foreach (var layer in Project.Layers)
        {
            if (!IsLayerVisible(Project, layer) || layer.IsLocked)
                continue;
            if (layer.PeekCel(FrameOf(layer)) is { } cel)
                yield return (layer, cel);
        }
    }

    /// <summary>Selects every stroke except erasers on every pickable layer at once.</summary>
    private void SelectAllInLayers()
    {
        Tool = ToolKind.Select;
        _multi = new();
        foreach (var (layer, cel) in PickableLayers())
        {
            HashSet<Stroke> strokes = [.. cel.Strokes.Where(s => !s.IsEraser)];
            // Layers with no selected strokes are left out. _multi never holds an empty set, and
            // ToggleInMulti and PruneMulti keep that rule.
            if (strokes.Count > 0) _multi[layer] = strokes;
        }
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Shift-click: take this stroke if it is out, drop it if it is in.</summary>
    private void ToggleInMulti(Layer layer, Stroke stroke)
    {
        if (!_multi.TryGetValue(layer, out var set)) _multi[layer] = set = [];
        if (!set.Remove(stroke)) set.Add(stroke);
        if (set.Count == 0) _multi.Remove(layer);
        SelectionChanged?.Invoke();
    }

    private bool MultiContains(Layer layer, Stroke stroke) =>
        _multi.TryGetValue(layer, out var set) && set.Contains(stroke);

    /// <summary>
    /// A rubber band over the whole stage: pick every stroke it catches, in every
    /// visible unlocked layer. With <paramref name="add"/> the selection is extended.
    /// </summary>
    private void PickInBox(Box sheetBox, bool crossing, bool add)
    {
        // Without add, layers that catch nothing end up deselected.
        if (!add) _multi = new();
        foreach (var (layer, cel) in PickableLayers())
        {
            // The stage box is converted into each layer's local space before testing, because
            // strokes are stored layer-local.
            List<Stroke> hit = SelectionTools.InBox(cel.Strokes, LocalBox(layer, sheetBox),
                crossing);
            if (hit.Count == 0) continue;
            if (!_multi.TryGetValue(layer, out var set)) _multi[layer] = set = [];
            set.UnionWith(hit);
        }
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Drops selected strokes that are no longer in their layer's current cel, and
    /// clears layers that are locked or show no cel. Does nothing during a drag.
    /// </summary>
    private void PruneMulti()
    {
        if (_multi.Count == 0 || _selectDrag != SelectDrag.None) return;
        bool changed = false;
        // This iterates over a copy because entries are removed from _multi inside the loop.
        foreach (var (layer, set) in _multi.ToList())
        {
            var cel = layer.IsLocked ? null : layer.PeekCel(FrameOf(layer));
            // A locked layer, or one with no cel, has its set emptied and dropped.
            HashSet<Stroke>? live = cel is null ? null : [.. cel.Strokes];
            int before = set.Count;
            if (live is null) set.Clear();
            else set.IntersectWith(live);
            if (set.Count == 0) _multi.Remove(layer);
            // Only a real change in count raises SelectionChanged.
            changed |= set.Count != before;
        }
        if (changed) SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Sheet-space bounds over every layer of the selection. A layer contributes its
    /// live preview's bounds while a transform is under way, its selected strokes'
    /// otherwise.
    /// </summary>
    private Box? MultiBox()
    {
        Dictionary<Stroke, Stroke>? preview = null;
        Box? acc = null;
        foreach (var (layer, set) in _multi)
        {
            // TryGetValue writes into the shared preview variable. When there is no preview map at
            // all, the comparison is false and the selected set is used.
            IEnumerable<Stroke> shown = _multiPreview?.TryGetValue(layer, out preview) == true
                ? preview.Values
                : set;
            if (SelectionTools.Bounds(shown) is not { } local) continue;
            Box box = SheetBox(layer, local);
            // The result is the union of per-layer boxes in sheet space. It stays null when no
            // layer has bounds.
            acc = acc is { } a
                ? new(Math.Min(a.Left, box.Left), Math.Min(a.Top, box.Top),
                    Math.Max(a.Right, box.Right), Math.Max(a.Bottom, box.Bottom))
                : box;
        }
        return acc;
    }

    private Box SheetBox(Layer layer, Box local) => BoundsOf(layer, local, toSheet: true);
    private Box LocalBox(Layer layer, Box sheet) => BoundsOf(layer, sheet, toSheet: false);
}
