using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// 笔刷图标：光晕 + 彩色虚线笔迹 + 倾斜的画笔 + 两颗闪光。
/// 整体在自己的 Canvas(76×76) 里画，原点在左上。
///   层次：① 光晕（halo）→ ② 笔迹虚彩线（brushTrail）→ ③ 笔本体（旋转 40°，内层 brushSwing 可摆动）→ ④ 两颗闪光（spark、spark2，初始透明）
/// </summary>
public sealed partial class BrushIcon : UserControl
{
    /// <summary>
    /// Loads the paired XAML; without this call none of the icon's layers exist.
    /// </summary>
    public BrushIcon() => InitializeComponent();
}
