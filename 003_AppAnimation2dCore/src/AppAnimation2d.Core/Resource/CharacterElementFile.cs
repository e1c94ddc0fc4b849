/*
 * Immutable record whose Palette is nullable, so an element may carry no Guid.
 */
using System;

namespace AppAnimation2d.Core;

internal sealed record CharacterElementFile(string Key, int Node, int Pad,
    Guid? Palette, ulong Design, ulong Motion);
