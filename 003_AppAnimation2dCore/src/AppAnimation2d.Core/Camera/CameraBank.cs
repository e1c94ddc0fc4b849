using System;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// Holds a project's cameras: every saved camera entry, and the cuts that say which camera is in
/// charge from which frame.
/// </summary>
public sealed record CameraBank(
    CameraEntry[] Entries,
    CameraCut[] Cuts)
{
    /// <summary>
    /// A bank with nothing in it.
    /// </summary>
    public static CameraBank Empty { get; } = new(
        Array.Empty<CameraEntry>(),
        Array.Empty<CameraCut>());
}

/// <summary>
/// What one node's camera is: the settings the animation is framed by, and the keys those settings
/// are animated with.
/// </summary>
public sealed record CameraState(CameraSettings Settings, CameraKey[] Keys);

/// <summary>
/// One row: a node and its saved camera state.
/// </summary>
public sealed record CameraEntry(NodeId Node, CameraState State);

/// <summary>
/// "Starting at frame N, the camera is node C", until the next <see cref="CameraCut"/>.
/// </summary>
public sealed record CameraCut(int Frame, NodeId Camera);
