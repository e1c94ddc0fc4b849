/*
 * Six alignment targets: left, centre or right, and top, centre or bottom.
 */
namespace AppAnimation2d.Core;

public enum AlignKind { Left, CenterH, Right, Top, CenterV, Bottom }
