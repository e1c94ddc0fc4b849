using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Icono animado para movimiento.
/// Composición (viewBox 0 0 76 76, cnv=38):
///   halo      = 6..70   → r=32, 64px
///   path flechas: M38,5 L49,18 H42.5 V29 H33.5 V18 H27 → ancho=22 (27..49), alto=24 (5..29)
///   centro    = 29..47  → half=9, 18px
///   stroke: paths, #C2481A, StrokeThickness=0.8
///   center: degradado radial blanco → #FFB35C, stroke #C2481A
/// </summary>
public sealed partial class MoveIcon : UserControl
{
    public MoveIcon()
    {
        // InitializeComponent loads the paired XAML markup; without this call the icon's halo,
        // arrows and center never appear.
        InitializeComponent();
    }
}
