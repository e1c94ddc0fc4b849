using System.Numerics;
using AppAnimation2d.Core.Camera;

namespace AppAnimation2d.Core.Story;

/// <summary>Puente del boceto al lienzo de la animación.</summary>
/// <remarks>
/// El boceto se dibuja con el marco de su capa, es decir, encuadrado exactamente como
/// saldrá en exportación; esta transformación lo centra y lo lleva al encuadre de la vista.
/// </remarks>
public static class StoryFraming
{
    /// <summary>Del marco del panel (boceto y mini del guion) al lienzo vivo.</summary>
    public static Matrix3x2 PanelToSheet(CameraView view, int sheetWidth, int sheetHeight) =>
        Matrix3x2.CreateTranslation(-sheetWidth / 2f, -sheetHeight / 2f) *
        Matrix3x2.CreateScale(view.ViewWidth / sheetWidth, view.ViewHeight / sheetHeight) *
        Matrix3x2.CreateRotation(view.Rotation * MathF.PI / 180f) *
        Matrix3x2.CreateTranslation(view.CenterX, view.CenterY);

    /// <summary>Del marco del panel al lienzo siguiendo la cámara en el fotograma dado. Con la
    /// cámara apagada se usa la hoja completa; con ella, la vista de la animación
    /// (<see cref="AnimationProject.ViewAt"/>).</summary>
    public static Matrix3x2 At(AnimationProject project, float time)
    {
        int width = project.Canvas.Width;
        int height = project.Canvas.Height;

        // System.Numerics multiplies row vectors, so these steps run left to right: center the
        // panel on the origin, scale it to the view size, rotate by degrees, then move it to the
        // view center.
        return PanelToSheet(
            project.IsCameraOn ? project.ViewAt(time) : CameraView.FullSheet(width, height),
            width, height);
    }
}
