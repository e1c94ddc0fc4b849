/*
 * Three ways the timeline can draw cels: blocks, cells or bars.
 */
namespace AppAnimation2d.Core;

public enum TimelineCelStyle
{
    Blocks,
    Cells,
    Bars,
}
