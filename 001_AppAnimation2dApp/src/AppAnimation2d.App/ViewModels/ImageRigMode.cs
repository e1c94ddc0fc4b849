namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// What an <see cref="ImageRigSession"/> shows on the canvas and what a press there does, step by
/// step through the image puppet assistant. The assistant and the canvas name the same modes
/// from their own side, hence the second names.
/// </summary>
public enum ImageRigMode
{
    /// <summary>Nothing drawn, presses go to the canvas as usual.</summary>
    None,
    Off = None,

    /// <summary>The character views found on the image are outlined; a press picks one.</summary>
    Pan,
    Slice = Pan,
    EditViews = Pan,

    /// <summary>The pieces are painted: the brush gives pixels to the piece picked in the list,
    /// Shift takes them back.</summary>
    Brush,
    PaintRegions = Brush,

    /// <summary>The pixels nobody painted join the piece that reaches them first.</summary>
    Merge,

    /// <summary>The skeleton is drawn over the image; its joints, the pieces' pivots, can be dragged.</summary>
    Pose,
    Characterize = Pose,
    EditJoints = Pose,
}
