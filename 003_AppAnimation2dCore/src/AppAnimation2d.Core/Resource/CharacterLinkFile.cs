/*
 * Immutable record grouping numbers, a path and element records; record equality compares the
 * Elements array by reference, not by contents.
 */
namespace AppAnimation2d.Core;

internal sealed record CharacterLinkFile(
    int Group,
    int Master,
    string Path,
    long Length,
    long Ticks,
    ulong Wiring,
    CharacterElementFile[] Elements);
