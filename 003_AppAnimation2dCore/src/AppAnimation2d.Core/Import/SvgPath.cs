using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// SVG path data (the <c>d</c> of a <c>&lt;path&gt;</c>) as subpaths of lines and cubics, in
/// the element's own units. Quadratics are raised to cubics; arcs go through
/// <see cref="SvgArc"/>. Like a browser, it draws up to the first thing it cannot read and
/// stops there.
/// </summary>
public static class SvgPath
{
    public static List<VectorSubpath> Parse(string data)
    {
        var subpaths = new List<VectorSubpath>();
        var scan = new Scanner(data);
        VectorSubpath? current = null;
        Vector2 p = Vector2.Zero, start = Vector2.Zero;

        // The last control point of a cubic or a quadratic, for the smooth forms that mirror it.
        Vector2 cubicControl = Vector2.Zero, quadControl = Vector2.Zero;
        char command = ' ', previous = ' ';

        while (scan.SkipSeparators())
        {
            if (scan.Command() is char c) command = c;
            // A number with no command before it, or after a close, repeats nothing.
            else if (command is ' ' or 'Z' or 'z') break;

            bool relative = char.IsLower(command);
            Vector2 origin = relative ? p : Vector2.Zero;
            char upper = char.ToUpperInvariant(command);

            switch (upper)
            {
                case 'M':
                {
                    if (!scan.Point(out var to)) return subpaths;
                    p = start = origin + to;
                    current = new VectorSubpath(p);
                    subpaths.Add(current);
                    // Further pairs after a move are lines.
                    command = relative ? 'l' : 'L';
                    break;
                }
                case 'L':
                {
                    if (!scan.Point(out var to)) return subpaths;
                    Line(ref current, ref p, origin + to, subpaths);
                    break;
                }
                case 'H':
                {
                    if (!scan.Number(out var x)) return subpaths;
                    Line(ref current, ref p, new Vector2(relative ? p.X + x : x, p.Y), subpaths);
                    break;
                }
                case 'V':
                {
                    if (!scan.Number(out var y)) return subpaths;
                    Line(ref current, ref p, new Vector2(p.X, relative ? p.Y + y : y), subpaths);
                    break;
                }
                case 'C':
                {
                    if (!scan.Point(out var c1) || !scan.Point(out var c2) || !scan.Point(out var to)) return subpaths;
                    cubicControl = origin + c2;
                    Cubic(ref current, ref p, origin + c1, cubicControl, origin + to, subpaths);
                    break;
                }
                case 'S':
                {
                    if (!scan.Point(out var c2) || !scan.Point(out var to)) return subpaths;
                    // The first control mirrors the previous cubic's last one, or sits on the point.
                    var c1 = previous is 'C' or 'S' ? 2 * p - cubicControl : p;
                    cubicControl = origin + c2;
                    Cubic(ref current, ref p, c1, cubicControl, origin + to, subpaths);
                    break;
                }
                case 'Q':
                {
                    if (!scan.Point(out var q) || !scan.Point(out var to)) return subpaths;
                    quadControl = origin + q;
                    Quadratic(ref current, ref p, quadControl, origin + to, subpaths);
                    break;
                }
                case 'T':
                {
                    if (!scan.Point(out var to)) return subpaths;
                    quadControl = previous is 'Q' or 'T' ? 2 * p - quadControl : p;
                    Quadratic(ref current, ref p, quadControl, origin + to, subpaths);
                    break;
                }
                case 'A':
                {
                    if (!scan.Number(out var rx) || !scan.Number(out var ry) || !scan.Number(out var degrees)
                        || !scan.Flag(out var largeArc) || !scan.Flag(out var sweep) || !scan.Point(out var to))
                        return subpaths;
                    SvgArc.ArcTo(ref current, ref p, rx, ry, degrees, largeArc, sweep, origin + to, subpaths);
                    break;
                }
                case 'Z':
                {
                    if (current is not null) current.Closed = true;
                    // What follows a close starts again where the closed subpath started.
                    p = start;
                    current = null;
                    break;
                }
                default:
                    return subpaths;
            }

            previous = upper;
        }

        return subpaths;
    }

    /// <summary>Starts a subpath at <paramref name="p"/> when none is open: after a close, or
    /// when the data draws before it moves.</summary>
    public static void Ensure(ref VectorSubpath? current, Vector2 p, List<VectorSubpath> subpaths)
    {
        if (current is not null) return;
        current = new VectorSubpath(p);
        subpaths.Add(current);
    }

    /// <summary>A straight edge; like the other readers, its controls sit on its two ends.</summary>
    public static void Line(ref VectorSubpath? current, ref Vector2 p, Vector2 to, List<VectorSubpath> subpaths)
    {
        Ensure(ref current, p, subpaths);
        current!.Segments.Add(new VectorSegment(p, to, to, false));
        p = to;
    }

    private static void Cubic(ref VectorSubpath? current, ref Vector2 p, Vector2 c1, Vector2 c2, Vector2 to,
                              List<VectorSubpath> subpaths)
    {
        Ensure(ref current, p, subpaths);
        current!.Segments.Add(new VectorSegment(c1, c2, to, true));
        p = to;
    }

    /// <summary>A quadratic is the cubic whose controls lie two thirds of the way to its one control.</summary>
    private static void Quadratic(ref VectorSubpath? current, ref Vector2 p, Vector2 q, Vector2 to,
                                  List<VectorSubpath> subpaths)
        => Cubic(ref current, ref p, p + 2f / 3f * (q - p), to + 2f / 3f * (q - to), to, subpaths);

    /// <summary>Path data's own number syntax: separators are optional wherever the next
    /// number could not continue the last (<c>1-2</c>, <c>.5.5</c>), and an arc's flags may be
    /// written without any (<c>a5 5 0 01 10 10</c>).</summary>
    private sealed class Scanner(string text)
    {
        private int _at;

        /// <summary>Skips whitespace and commas; false at the end.</summary>
        public bool SkipSeparators()
        {
            while (_at < text.Length && (char.IsWhiteSpace(text[_at]) || text[_at] == ',')) _at++;
            return _at < text.Length;
        }

        public char? Command()
        {
            char c = text[_at];
            if (!char.IsLetter(c) || c is 'e' or 'E') return null;
            _at++;
            return c;
        }

        public bool Point(out Vector2 point)
        {
            point = default;
            if (!Number(out var x) || !Number(out var y)) return false;
            point = new Vector2(x, y);
            return true;
        }

        public bool Flag(out bool flag)
        {
            flag = false;
            if (!SkipSeparators() || text[_at] is not ('0' or '1')) return false;
            flag = text[_at++] == '1';
            return true;
        }

        public bool Number(out float value)
        {
            value = 0;
            if (!SkipSeparators()) return false;
            int begin = _at, i = _at;
            if (i < text.Length && text[i] is '+' or '-') i++;
            int digits = 0;
            while (i < text.Length && char.IsAsciiDigit(text[i])) { i++; digits++; }
            if (i < text.Length && text[i] == '.')
            {
                i++;
                while (i < text.Length && char.IsAsciiDigit(text[i])) { i++; digits++; }
            }
            if (digits == 0) return false;
            if (i < text.Length && text[i] is 'e' or 'E')
            {
                int e = i + 1;
                if (e < text.Length && text[e] is '+' or '-') e++;
                if (e < text.Length && char.IsAsciiDigit(text[e]))
                {
                    while (e < text.Length && char.IsAsciiDigit(text[e])) e++;
                    i = e;
                }
            }
            if (!float.TryParse(text.AsSpan(begin, i - begin), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || !float.IsFinite(value))
                return false;
            _at = i;
            return true;
        }
    }
}
