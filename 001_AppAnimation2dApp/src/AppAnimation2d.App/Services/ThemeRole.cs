namespace AppAnimation2d.App.Services;

/// <summary>The colours of the interface a user can theme, in the order the inspector lists them.
/// Each has a stable id (what <see cref="ThemeColors"/> stores) and the string that names it.</summary>
public enum ThemeRole
{
    KeyMotion,
    KeyRig,
    NodeDrawing,
    NodeBitmap,
    NodeImage,
    NodeColorCard,
    NodePeg,
    NodeGroup,
    NodeComposite,
    NodeDisplay,
    NodeDeformer,
    NodeCamera,
    NodeGuide,
    NodeMask,
    NodeEffect,
    CanvasWorkArea,
}

/// <summary>The id and the label of each <see cref="ThemeRole"/>.</summary>
public static class ThemeRoles
{
    extension(ThemeRole role)
    {
        /// <summary>The id the colour is stored and looked up under.</summary>
        public string Id => role switch
        {
            ThemeRole.KeyMotion => "key.motion",
            ThemeRole.KeyRig => "key.rig",
            ThemeRole.NodeDrawing => "node.drawing",
            ThemeRole.NodeBitmap => "node.bitmap",
            ThemeRole.NodeImage => "node.image",
            ThemeRole.NodeColorCard => "node.colorcard",
            ThemeRole.NodePeg => "node.peg",
            ThemeRole.NodeGroup => "node.group",
            ThemeRole.NodeComposite => "node.composite",
            ThemeRole.NodeDisplay => "node.display",
            ThemeRole.NodeDeformer => "node.deformer",
            ThemeRole.NodeCamera => "node.camera",
            ThemeRole.NodeGuide => "node.guide",
            ThemeRole.NodeMask => "node.mask",
            ThemeRole.NodeEffect => "node.effect",
            _ => "canvas.workarea",
        };

        /// <summary>The string-table key of its name: a node role is named as its kind is.</summary>
        public string LabelKey => role switch
        {
            ThemeRole.KeyMotion => "theme.role.key.motion",
            ThemeRole.KeyRig => "theme.role.key.rig",
            ThemeRole.NodeBitmap => "layertype.bitmap",
            ThemeRole.NodeColorCard => "layertype.colorcard",
            ThemeRole.CanvasWorkArea => "theme.role.canvas.workarea",
            _ => "node.kind." + role.Id["node.".Length..],
        };
    }
}
