/*
 * Views numbered 0 to 4 from front to back, where ThreeQuarterFront equals ThreeQuarter.
 */
namespace AppAnimation2d.Core.Import;

public enum ViewKind
{
    Front = 0,
    ThreeQuarter = 1,
    Profile = 2,
    ThreeQuarterBack = 3,
    Back = 4,
    ThreeQuarterFront = ThreeQuarter,
}
