/*
 * Lets the user draw straight onto the drawing that is currently shown at a layer, which the
 * project may take from another time. BeginRetouch opens one undo group, brings the shown drawing
 * to the layer's frame and snapshots its strokes. EndRetouch passes that snapshot to the project
 * to finish and closes the group. It raises Retouched only when the result has a name or a
 * positive held count.
 */
using AppAnimation2d.Core;
using Avalonia.Input;

namespace AppAnimation2d.App.Controls;

/// <summary>リタッチ — 表示中の絵を そのまま直接描く。</summary>
public sealed partial class DrawingCanvasControl
{
    /// <summary>リタッチがワークフローに申し送った記録。</summary>
    public event Action<RetouchResult>? Retouched;

    /// <summary>道具の説明を知らせる。</summary>
    public event Action<string>? ToolNote;

    /// <summary>リタッチの保持計算に使う、フレームと小数フレームを足した いま。</summary>
    private float RetouchTime => CurrentFrame + (float)CurrentSubFrame;

    /// <summary>このレイヤーで今映っている絵。</summary>
    private DrawingDocument? ShownCel(Layer layer)
    {
        var project = Project;
        return project is null
            ? layer.PeekCel(FrameOf(layer))
            : project.ShownCel(layer, FrameOf(layer), RetouchTime);
    }

    /// <summary>編集のはじまりに一度だけ呼ぶ。</summary>
    private void BeginRetouch(Layer layer)
    {
        // Ending any open retouch first closes its undo group before a new one can be opened.
        EndRetouch();                              // 念のため：残っていれば先に決着をつける
        var project = Project;
        // For raster or locked layers _retouchLayer stays null, so the next EndRetouch returns at
        // once.
        if (project is null || layer.IsRaster || layer.IsLocked) return;
        _retouchGroup = project.History.Group();   // 一本の線が一つの取り消し単位
        _retouchLayer = layer;
        _retouchFrame = FrameOf(layer);
        project.BringShownDrawing(layer, _retouchFrame, RetouchTime);
        _retouchBefore =
            layer.PeekCel(_retouchFrame)?.Strokes.ToArray() ?? Array.Empty<Stroke>();
    }

    /// <summary>リタッチを締めくくり、記録があればワークフローへ知らせる。</summary>
    private void EndRetouch()
    {
        var layer = _retouchLayer;
        if (layer is null) return;
        var result = Project?.FinishRetouch(layer, _retouchFrame, _retouchBefore);
        _retouchLayer = null;
        _retouchBefore = Array.Empty<Stroke>();
        _retouchGroup?.Dispose();
        _retouchGroup = null;
        if (result is { Name: not null } or { Held: > 0 })
            Retouched?.Invoke(result.Value);
    }
}
