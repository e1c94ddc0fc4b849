/*
 * One project-tree row: its kind, node, layer, pose pad and nesting depth.
 */
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

using Nodes;

public readonly record struct FolderRow(FolderRowKind Kind, NodeId Node, Layer Layer, PosePad Pad, int Depth)
{
    public bool IsGroup => Kind == FolderRowKind.Group;
}
