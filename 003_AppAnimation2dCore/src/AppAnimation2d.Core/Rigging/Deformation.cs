/*
 * A byte-sized result for pad shapes, where Idle is another name for None.
 */
namespace AppAnimation2d.Core;

public enum PadShapeResult : byte { None, Hidden, Shape, Idle = None }
