/*
 * Stroke selection on vector layers. The selection is the set _selection of strokes on
 * _selectionLayer. A press either grabs a handle to scale or rotate, picks a stroke on any
 * pickable layer (switching to that layer), starts a move inside the box, or starts a marquee.
 * Pointer moves then act on _selectDrag: transforms only build the transformed copies in _preview
 * and leave the document alone. With SelectAnimates, dragging instead pulls the selected strokes
 * into a new layer and moves that layer's offset. PruneSelection drops strokes that have left the
 * cel, and multi-layer mode hands input to its own handlers.
 */
using System.Collections.Generic;
using System.Linq;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Raster;
using AppAnimation2d.Rendering;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl
{
    // ===== 選択（なげなわ） =====

    /// <summary>選んだ線をドラッグしたとき、新しいレイヤーへ取り出してそのレイヤーごと動かす。</summary>
    public bool SelectAnimates
    {
        get => GetValue(SelectAnimatesProperty);
        set => SetValue(SelectAnimatesProperty, value);
    }

    /// <summary>いま選ばれている線が一本でもあるか。</summary>
    public bool HasSelection => _selection.Count > 0;

    /// <summary>切り取った線があるか（Ctrl+C 後の Ctrl+V で戻すのに）。</summary>
    public bool HasClipboard =>
        _strokeClipboard is { Length: > 0 } || HasMultiClipboard;

    /// <summary>選ばれている線が変わった。</summary>
    public event Action? SelectionChanged;

    public void ClearSelection()
    {
        // ClearMulti runs before the early return, so the multi-layer selection is cleared even
        // when this one is already empty.
        ClearMulti();
        if (_selection.Count == 0 && _preview is null) return;
        _selection = new HashSet<Stroke>();
        _selectionLayer = null;
        _preview = null;
        _selectDrag = SelectDrag.None;
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    private void SetSelection(Layer layer, IEnumerable<Stroke> strokes)
    {
        var set = new HashSet<Stroke>();
        // Copying into a new set removes duplicates and reads a lazy sequence, such as the Where
        // in SelectAll, exactly once.
        foreach (var s in strokes) set.Add(s);
        _selection = set;
        _selectionLayer = layer;
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>アクティブなレイヤーの線をぜんぶ選ぶ（選択ツールに切り替える）。</summary>
    public void SelectAll()
    {
        if (MultiMode)
        {
            SelectAllInLayers();
            return;
        }
        var layer = ActiveLayer;
        if (layer is null || layer.IsLocked) return;
        var document = layer.PeekCel(FrameOf(layer));
        if (document is null) return;
        Tool = ToolKind.Select;
        // Eraser strokes are left out, so Select All takes only the strokes that are not erasers.
        // The tool switches to Select first.
        SetSelection(layer, document.Strokes.Where(s => !s.IsEraser));
    }

    /// <summary>
    /// 選んでいた線がそのコマからいなくなった（別の操作で消えた・取り消した）なら、
    /// 選択から外す — そのままだと、見えていない線が動く・なくなるままになる。
    /// ドラッグの最中と取り出しの最中は除く。
    /// </summary>
    private void PruneSelection()
    {
        // During a drag or an extraction the strokes are meant to be out of the cel for a while,
        // so pruning is skipped then.
        if (_selection.Count == 0 || _selectDrag != SelectDrag.None || _suppressPrune) return;
        var cel = _selectionLayer?.PeekCel(FrameOf(_selectionLayer));
        var current = cel?.Strokes.ToHashSet();
        // A null cel, meaning there is no selection layer or no cel at its frame, clears the whole
        // selection.
        if (current is null) { ClearSelection(); return; }     // レイヤーが消えた等
        // When nothing is missing the set is kept and SelectionChanged is not raised.
        if (_selection.All(current.Contains)) return;
        var kept = new HashSet<Stroke>();
        // For example, a selection of {a, b, c} against a cel holding {a, c, d} keeps {a, c}.
        foreach (var stroke in _selection.Where(current.Contains)) kept.Add(stroke);
        _selection = kept;
        SelectionChanged?.Invoke();
    }

    private DrawingDocument? SelectionCel =>
        _selectionLayer?.PeekCel(FrameOf(_selectionLayer));

    /// <summary>見えている選択の外枠（移動・倍率・回転中の仮の絵を含む）。</summary>
    private Box? CurrentBox()
    {
        // While dragging, the box is taken from the transformed preview, so the handles follow the
        // live shape. The result is null when Bounds returns null.
        IEnumerable<Stroke> strokes = _preview?.Values ?? (IEnumerable<Stroke>)_selection;
        return SelectionTools.Bounds(strokes);
    }

    /// <summary>選択しているレイヤーの座標 → 画面 DIP。</summary>
    private Point LocalToScreen(Point local) =>
        LayerToScreen(_selectionLayer ?? ActiveLayer, local);

    /// <summary>つまみの番号(0〜7)＝外枠の角・辺の中央のローカル位置。</summary>
    private static Point HandleLocal(Box b, int index) => index switch
    {
        0 => new Point(b.Left, b.Top),
        1 => new Point(b.CenterX, b.Top),
        2 => new Point(b.Right, b.Top),
        3 => new Point(b.Right, b.CenterY),
        4 => new Point(b.Right, b.Bottom),
        5 => new Point(b.CenterX, b.Bottom),
        6 => new Point(b.Left, b.Bottom),
        _ => new Point(b.Left, b.CenterY),
    };

    /// <summary>回転用つまみの画面位置（上のつまみから上へ 30 DIP）。</summary>
    private Point RotateHandleScreen(Box b)
    {
        var top = LocalToScreen(HandleLocal(b, 1));
        // The 30 DIP offset is applied after mapping to the screen, so the gap looks the same at
        // any zoom. Screen Y grows downward, so subtracting moves the handle up.
        return new Point(top.X, top.Y - 30);
    }

    /// <summary>画面の点が選択のつまみのどれかに当たっていれば番号（0〜7＝外枠 ／8＝回転用つまみ）、なければ -1。</summary>
    private int HandleAt(Point screen)
    {
        if (CurrentBox() is not { } b) return -1;
        // The rotate handle is tested before the box handles, so it wins where they overlap. The
        // box handles go clockwise from top-left (0 top-left, 1 top centre, 2 top-right, 3 right
        // middle, 4 bottom-right, 5 bottom centre, 6 bottom-left, 7 left middle), and the lowest
        // index wins when they crowd together. The hit radius is 9 DIP.
        if (Distance(RotateHandleScreen(b), screen) <= 9) return 8;
        for (int i = 0; i < 8; i++)
            if (Distance(LocalToScreen(HandleLocal(b, i)), screen) <= 9) return i;
        return -1;
    }

    /// <summary>画面の点が選択の外枠の内側か。</summary>
    private bool InsideSelection(Point screen)
    {
        if (CurrentBox() is not { } b) return false;
        var min = LocalToScreen(new Point(b.Left, b.Top));
        var max = LocalToScreen(new Point(b.Right, b.Bottom));
        // Each corner is mapped on its own and then ordered with min/max, so the test still works
        // when the layer transform flips an axis. The test area is the screen-aligned box those
        // two corners span.
        return screen.X >= Math.Min(min.X, max.X) && screen.X <= Math.Max(min.X, max.X)
            && screen.Y >= Math.Min(min.Y, max.Y) && screen.Y <= Math.Max(min.Y, max.Y);
    }

    /// <summary>
    /// クリックした点の下にある線を、選べるレイヤーの順に探す。
    /// </summary>
    private (Layer Layer, Stroke Stroke)? HitAnyLayer(Point screen)
    {
        if (Project is null) return null;
        var sheet = ToSheet(screen);
        // The hit radius is 6 screen DIP turned into sheet units: at zoom 2 it is 3 units, so the
        // hit area looks the same size at any zoom.
        float radius = (float)(6 / Zoom);
        // Layers are tried in the order LayersToPick gives, and the first stroke hit wins.
        foreach (var layer in Project.LayersToPick(CurrentFrame + (float)CurrentSubFrame))
        {
            var document = ShownCel(layer);
            if (document is null) continue;
            // その絵の このシート上の場所
            var local = SheetToLayer(layer, sheet);
            var hit = SelectionTools.HitTest(document.Strokes, (float)local.X, (float)local.Y, radius);
            if (hit is not null) return (layer, hit);
        }
        return null;
    }

    private void SelectPressed(PointerPressedEventArgs e, Layer layer)
    {
        if (MultiMode) { MultiPressed(e); return; }
        var screen = e.GetPosition(this);
        var local = ToLocal(screen, constrain: false);
        var keys = e.KeyModifiers;
        bool extend = keys.HasFlag(KeyModifiers.Shift);

        // いま選んでいる線のつまみを押したら、倍率・回転（ドラッグで効きはじめる）
        if (HasSelection && _selectionLayer == layer && HandleAt(screen) is var handle and >= 0)
        {
            // Handles only count when the selection is on the pressed layer. Capturing the pointer
            // sends the later moves and the release to this control even outside its bounds.
            BeginTransform(handle, local, keys);
            e.Pointer.Capture(this);
            return;
        }

        var picked = HitAnyLayer(screen);
        if (picked is { Layer: var pickedLayer, Stroke: var clicked })
        {
            if (!ReferenceEquals(pickedLayer, layer))
            {
                // 別レイヤーの線 → そのレイヤーへ切り替えてから選ぶ
                SwitchLayer(pickedLayer);
                layer = pickedLayer;
                BeginRetouch(layer);     // 切り替えた先のレイヤーでリタッチを始める
                // local is worked out again after the switch, because the switch can change what
                // ToLocal maps to.
                local = ToLocal(screen, constrain: false);
            }
            if (extend && _selectionLayer == layer)
            {
                // Shift toggles the stroke: Remove returns false when the stroke was not selected,
                // and then it is added.
                if (!_selection.Remove(clicked)) _selection.Add(clicked);
                SelectionChanged?.Invoke();
            }
            else if (!_selection.Contains(clicked)) SetSelection(layer, [clicked]);
            // If Shift just removed the stroke, no move begins, but the pointer is still captured.
            if (_selection.Contains(clicked)) BeginMove(screen, local, keys, layer);
            e.Pointer.Capture(this);
            return;
        }
        // 選択の外枠の内側 → 選んでいる線を動かす
        if (HasSelection && _selectionLayer == layer && InsideSelection(screen))
        {
            BeginMove(screen, local, keys, layer);
            e.Pointer.Capture(this);
            return;
        }
        // Shift keeps the current selection, so the marquee adds to it. Both marquee corners start
        // at the press point in local coordinates.
        if (!extend) ClearSelection();
        _selectDrag = SelectDrag.Marquee;
        _marqueeStart = _marqueeEnd = local;
        e.Pointer.Capture(this);
    }

    /// <summary>線に当たった → その線のレイヤーに切り替える。</summary>
    private void SwitchLayer(Layer layer)
    {
        _keepSelection = true;
        ActiveLayer = layer;
        _keepSelection = false;
        // The selection is cleared after the switch, so the caller then selects within the new
        // layer.
        ClearSelection();
    }

    private void BeginMove(Point screen, Point local, KeyModifiers keys, Layer layer)
    {
        // The box is fixed at the press and serves as the reference for the whole drag. It falls
        // back to default when there are no bounds.
        _dragBox = SelectionTools.Bounds(_selection) ?? default;
        _dragStartLocal = local;
        if (SelectAnimates)
        {
            // 押しただけでは動かさない — ドラッグが始まったら線を取り出して動かす
            // （クリックで選ぶ振る舞いはそのまま）
            _pressScreen = screen;
            // Nothing changes until the pointer moves more than 4 DIP (see SelectMoved), so a
            // plain click still only selects.
            _selectDrag = SelectDrag.AnimatePending;
        }
        else
        {
            if (keys.HasFlag(KeyModifiers.Alt))
                if (SelectionCel is { } document)
                {
                    // With Alt, derived strokes are added to the cel and become the selection, so
                    // the drag moves them and the originals stay in place.
                    var copies = _selection.Select(s => s.Derive()).ToList();
                    document.AddRange(copies);
                    SetSelection(layer, copies);
                }
            BeginGroup();
            _selectDrag = SelectDrag.Move;
        }
    }

    private void BeginAnimatedMove(Point screen, Layer layer)
    {
        // 選んだ線だけを新しいレイヤーへ取り出す。
        // 線が全部のときは取り出さず、そのレイヤーごと動かす。
        int total = layer.PeekCel(FrameOf(layer))?.Strokes.Count(s => !s.IsEraser) ?? 0;
        BeginGroup();
        if (Project is not null && _selection.Count < total)
        {
            _suppressPrune = true;     // 線は元のレイヤーから消えるが、選択は取り出したレイヤーで残す
            var newLayer = Project.ExtractStrokes(layer, _selection);
            _keepSelection = true;
            ActiveLayer = newLayer;
            _keepSelection = false;
            _selectionLayer = newLayer;
            _suppressPrune = false;
            layer = newLayer;          // 以降は取り出したレイヤーを動かす
        }
        // From here the move is a layer-offset move: _moveStart holds the press point in the
        // layer's parent space and _moveBase holds the layer's offset at its frame.
        _moveMode = MoveMode.Content;
        // The original press point is used, not the current one, so the distance dragged before
        // the threshold still counts.
        _moveStart = SheetToParent(layer, ToSheet(screen));
        _moveBase = layer.OffsetAt(FrameOf(layer));
    }

    private void BeginTransform(int handle, Point local, KeyModifiers keys)
    {
        _dragBox = SelectionTools.Bounds(_selection) ?? default;
        _dragStartLocal = local;
        _handle = handle;
        // Index 8 is the rotate handle; 0 to 7 scale from the box.
        _selectDrag = handle == 8 ? SelectDrag.Rotate : SelectDrag.Scale;
    }

    private void SelectMoved(PointerEventArgs e)
    {
        if (MultiMode) { MultiMoved(e); return; }
        var screen = e.GetPosition(this);
        var local = ToLocal(screen, constrain: false);
        var keys = e.KeyModifiers;

        // The 4 DIP threshold tells a click from a drag.
        if (_selectDrag == SelectDrag.AnimatePending && Distance(screen, _pressScreen) > 4)
        {
            if (ActiveLayer is { } layer)
            {
                BeginAnimatedMove(_pressScreen, layer);
                _selectDrag = SelectDrag.None;
                // Applying the current position straight away puts the layer under the pointer
                // without waiting for the next event. The drag state was reset first, so later
                // events do not extract again.
                if (_moveMode != MoveMode.None && ActiveLayer is { } moveLayer)
                    ContinueMove(ToSheet(screen), moveLayer);
                InvalidateVisual();
                return;
            }
        }

        switch (_selectDrag)
        {
            case SelectDrag.Marquee:
                _marqueeEnd = local;
                break;
            case SelectDrag.Move:
            {
                float dx = (float)(local.X - _dragStartLocal.X);
                float dy = (float)(local.Y - _dragStartLocal.Y);
                if (keys.HasFlag(KeyModifiers.Shift))
                {
                    // Shift keeps only the larger axis: (10, -3) becomes (10, 0). On a tie dx is
                    // zeroed, so the move is vertical.
                    if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0;
                }
                // Only the preview changes here; the selected strokes and the cel stay as they
                // were.
                _preview = SelectionTools.Apply(_selection, SelectionTools.Translate(dx, dy));
                break;
            }
            case SelectDrag.Scale:
                _preview = SelectionTools.Apply(_selection, ScaleMatrix(local, keys));
                break;
            case SelectDrag.Rotate:
                _preview = SelectionTools.Apply(_selection, RotateMatrix(local, keys));
                break;
            default:
                // This covers None, plus AnimatePending while still under the threshold or when
                // there is no active layer.
                UpdateHoverCursor(screen);   // 掴める所では手形を出す
                break;
        }
        InvalidateVisual();
    }
}
