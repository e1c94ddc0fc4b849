using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// What a timeline row stands for. The first five match Core's <see cref="FolderRowKind"/> value
/// for value, so a folder row casts straight across; the camera and the deformer rows are the
/// timeline's own.
/// </summary>
public enum RowKind : byte
{
    Group = FolderRowKind.Group,
    Layer = FolderRowKind.Layer,
    Controller = FolderRowKind.Controller,
    Effect = FolderRowKind.Effect,
    Pad = FolderRowKind.Pad,
    Camera,
    Deformer,
}
