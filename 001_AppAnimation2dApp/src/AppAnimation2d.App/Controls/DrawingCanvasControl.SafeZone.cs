/*
 * Draws composition guides over the sheet, but not during playback. Rule-of-thirds lines appear
 * when enabled. When a safe zone is set, the page outside it gets a tint and the zone gets an
 * outline. Sizes are worked out in sheet units and mapped to the screen with SheetToScreen.
 */
using AppAnimation2d.Core;
using Avalonia;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl
{
    // ===== 三分割線／セーフゾーン =====

    /// <summary>セーフゾーンの外側を薄く覆い、枠を引く（再生中は見せない）。</summary>
    private void DrawSafeZone(DrawingContext context)
    {
        // The thirds are drawn before the safe-zone checks, so they still appear when the safe
        // zone is off or set to none.
        DrawThirds(context);
        if (Settings is not { ShowSafeZone: true, SafeZone: not { IsNone: true } } settings || IsPlaying) return;
        var (x, y, w, h) = settings.SafeZone.Rect(settings.Width, settings.Height);
        var pageRect = new Rect(SheetToScreen(0, 0), SheetToScreen(settings.Width, settings.Height));
        var safeRect = new Rect(SheetToScreen(x, y), SheetToScreen(x + w, y + h));
        // Four bands tint the outside. Full-width strips go above and below the zone, and the left
        // and right strips only span the zone's height, so no corner is tinted twice.
        context.DrawRectangle(UnsafeBrush, null,
            new Rect(pageRect.Left, pageRect.Top, pageRect.Width, safeRect.Top - pageRect.Top));
        context.DrawRectangle(UnsafeBrush, null,
            new Rect(pageRect.Left, safeRect.Bottom, pageRect.Width, pageRect.Bottom - safeRect.Bottom));
        context.DrawRectangle(UnsafeBrush, null,
            new Rect(pageRect.Left, safeRect.Top, safeRect.Left - pageRect.Left, safeRect.Height));
        context.DrawRectangle(UnsafeBrush, null,
            new Rect(safeRect.Right, safeRect.Top, pageRect.Right - safeRect.Right, safeRect.Height));
        context.DrawRectangle(null, SafePen, safeRect);
    }

    /// <summary>作品設定の「三分割線」を敷く。再生中は出さない。</summary>
    private void DrawThirds(DrawingContext context)
    {
        if (Settings is not { ShowThirds: true } settings || IsPlaying) return;
        for (int i = 1; i <= 2; i++)
        {
            // The guides sit at one and two thirds of the page: a width of 1920 gives x = 640 and
            // x = 1280.
            float x = settings.Width * i / 3f;
            float y = settings.Height * i / 3f;
            // Each guide is drawn with the shadow pen first, so the main pen lies on top of it.
            foreach (var pen in new[] { ThirdsShadow, ThirdsPen })
            {
                context.DrawLine(pen, SheetToScreen(x, 0), SheetToScreen(x, settings.Height));
                context.DrawLine(pen, SheetToScreen(0, y), SheetToScreen(settings.Width, y));
            }
        }
    }
}
