/*
 * Turns a PDF shading function object into output values for one input number, so procedural
 * gradients can be sampled into discrete stops. Evaluate resolves the object, reads its
 * FunctionType and dispatches to exponential interpolation, stitching or the calculator. Stitching
 * picks one subfunction and calls Evaluate again one level deeper. The calculator path lexes the
 * stream bytes with PdfLexer and builds a nested list of numbers, operator names and sub-blocks.
 * It then interprets that list on a float stack seeded with the input.
 */
using AppAnimation2d.Core.Import.Pdf;

/// Evaluación numérica de funciones de shading PDF (tipos 2 tipo 3 y 4 calculadora).
/// Permite convertir gradientes axiales/radiales procedurales a stops discretos.

namespace AppAnimation2d.Core.Import.Pdf;

public static class PdfFunction
{
    /// <summary>
    /// Caps nesting: Evaluate returns null past this stitching depth, and ReadBlock reads nothing
    /// more once its block depth reaches it.
    /// </summary>
    private const int                                       MaxDepth = 8;
    /// <summary>
    /// Total instruction budget for one calculator run, shared across nested if/ifelse blocks
    /// through the ref counter in Run.
    /// </summary>
    private const int                                         MaxSteps = 10000;
    /// <summary>
    /// Only the copy operator checks this limit; other pushes are not bounded by it.
    /// </summary>
    private const int                                         MaxStack = 100;

    /// Evaluates the given static input.
    /// <param name="file">PDF file whose cross-reference table belongs to the object.</param>
    /// <param name="function">PDF function object.</param>
    /// <param name="input">Input value used for coordinate, parameter, or encoding evaluation.</param>
    /// <param name="depth">Recursion depth or nesting level. Public entry points usually start at zero.</param>
    public static float[] Evaluate(PdfFile file, PdfObject function, float input, int depth = 0)
    {
        PdfObject o = file.Resolve(function);
        // Returns null when recursion is too deep or the resolved object has no dictionary; depth
        // grows only through Stitching.
        if (depth > MaxDepth || file.Dict(o) is not { } dict) return null;
        // A missing or non-numeric FunctionType, or any type other than 2, 3 or 4, gives null;
        // type 4 also needs the object itself to be a stream, since its program is the stream's
        // bytes.
        return file.Resolve(dict["FunctionType"]) is PdfNumber n ? n.Value switch
        {
            2 => Exponential(file, dict, input),
            3 => Stitching(file, dict, input, depth),
            4 => o is PdfStream s ? Calculator(file.Bytes(s), input) : null,
            _ => null
        } : null;
    }

    /// Devuelve values o el valor indicado.

    private static float[] Numbers(PdfFile file, PdfObject obj, float[] fallback)
        => file.Resolve(obj) is PdfArray a ? [.. a.Items.Select((i) => file.Resolve(i) as PdfNumber is { } n ? (float)n.Value : 0)] : fallback;

    /// Evaluación de Exponential.
    private static float[] Exponential(PdfFile file, PdfDict dict, float x)
    {
        // Missing C0 and C1 default to the single values 0 and 1, so the default output has one
        // component.
        float[] c0 = Numbers(file, dict["C0"], [0]), c1 = Numbers(file, dict["C1"], [1]);
        // The input is clamped to 0..1 before being raised to N, and Domain is not read here.
        // Example: x = 0.5 with N = 2 gives t = 0.25.
        float n = file.Resolve(dict["N"]) is PdfNumber num ? (float)num.Value : 1, t = MathF.Pow(Math.Clamp(x, 0, 1), n);
        // Output length follows the shorter of C0 and C1; with C0 = [0], C1 = [1] and t = 0.25 the
        // result is [0.25].
        float[] r = new float[Math.Min(c0.Length, c1.Length)];
        for (int i = 0; i < r.Length; i++) r[i] = c0[i] + t * (c1[i] - c0[i]);
        return r;
    }

    /// Evaluación de Stitching.
    private static float[] Stitching(PdfFile file, PdfDict dict, float x, int depth)
    {
        // Stitching needs at least one subfunction, otherwise the result is null.
        if (file.Resolve(dict["Functions"]) is not PdfArray funcs || funcs.Items.Count == 0) return null;
        // Non-numeric array items become 0 through Numbers; an absent Bounds means a single
        // interval covering the whole domain.
        float[] domain = Numbers(file, dict["Domain"], [0, 1]), bounds = Numbers(file, dict["Bounds"], []);
        float[] encode = Numbers(file, dict["Encode"], [])
            ;
        // Finds the interval: k counts the bounds not greater than x, so a value exactly on a
        // bound belongs to the upper interval.
        int k = 0;
        while (k < bounds.Length && x >= bounds[k]) k++;
        // Keeps k a valid subfunction index when Bounds has more entries than there are functions.
        k = Math.Min(k, funcs.Items.Count - 1);
        // Interval ends come from Domain at the outer edges and from Bounds inside. Example:
        // Domain [0, 1], Bounds [0.5] and x = 0.75 give k = 1, lo = 0.5, hi = 1.
        float lo = k == 0 ? domain[0] : bounds[k - 1], hi = k < bounds.Length ? bounds[k] : domain[^1];
        // Normalises x within the interval, giving 0.5 in the example; a zero-width interval maps
        // to 0.
        float t = hi > lo ? (x - lo) / (hi - lo) : 0;
        // Missing Encode pairs default to 0..1, so t passes through unchanged.
        float elo = 2 * k < encode.Length ? encode[2 * k] : 0, ehi = 2 * k + 1 < encode.Length ? encode[2 * k + 1] : 1;
        // Recurses with depth + 1 so that nested stitching stops at MaxDepth.
        return Evaluate(file, funcs.Items[k], elo + t * (ehi - elo), depth + 1);
    }

    /// Evalúa la expresion PostScript calculator.
    private static float[] Calculator(byte[] code, float input)
    {
        PdfLexer lx = new(code);
        // The program must start with an opening brace keyword, otherwise the function yields
        // null.
        if (lx.Next() is not PdfKeyword { Value: "{" }) return null;
        List<object> program = ReadBlock(lx, 0);
        // The stack starts with the single input; the program { 2 mul } with input 0.3 leaves
        // [0.6].
        List<float> stack = [input];
        int steps = 0;
        Run(program, stack, ref steps);
        // Every value left on the stack becomes the output, bottom first, so leftover values count
        // as extra components.
        return [.. stack];
    }

    /// Reads a calculator block from the lexer.
    private static List<object> ReadBlock(PdfLexer lexer, int depth)
    {
        List<object> list = [];
        // Reading stops at the matching closing brace or at end of data, and reads nothing once
        // depth reaches MaxDepth.
        while (depth < MaxDepth && lexer.Next() is { } t)
        {
            if (t is PdfKeyword { Value: "}" }) break;
            // Nested braces become a nested list, which Run later uses as the operand of a
            // following if or ifelse.
            if (t is PdfKeyword { Value: "{" }) list.Add(ReadBlock(lexer, depth + 1));
            else if (t is PdfNumber num) list.Add((float)num.Value);
            else if (t is PdfBool b) list.Add(b.Value ? 1f : 0f);
            else if (t is PdfKeyword kw) list.Add(kw.Value);
        }
        return list;
    }

    /// Ejecuta el trabajo indicado.
    /// <param name="program">PostScript calculator program.</param>
    private static void Run(List<object> program, List<float> s, ref int steps)
    {
        // Each executed element, nested ones included, consumes one step; once steps reaches
        // MaxSteps every loop stops.
        for (int i = 0; i < program.Count && steps++ < MaxSteps; i++)
        {
            switch (program[i])
            {
                // Numbers are pushed; nested block lists match no case and are skipped until an
                // operator after them uses them.
                case float f: s.Add(f); continue;
                case string op: switch (op)
                    {
                        // The condition is popped inside the guard. When it is zero the case fails
                        // and default calls Apply with "if", which matches nothing, so the block
                        // is skipped with the condition already consumed.
                        case "if" when i >= 1 && program[i - 1] is List<object> t && Pop(s) != 0: Run(t, s, ref steps); continue;
                        // Uses the two preceding blocks as the true and false branches and runs
                        // one of them on the shared stack.
                        case "ifelse" when i >= 2 && program[i - 2] is List<object> t2 && program[i - 1] is List<object> e2: Run(Pop(s) != 0 ? t2 : e2, s, ref steps); continue;
                        // Operators outside Apply's list are ignored.
                        default: Apply(op, s); continue;
                    }
            }
        }
    }

    /// Extrae un value del almacenamiento.
    private static float Pop(List<float> s) { if (s.Count == 0) return 0f; float v = s[^1]; s.RemoveAt(s.Count - 1); return v; }

    /// Aplica el trabajo indicado.
    /// <param name="op">Operation name or parsed PDF operation.</param>
    private static void Apply(string op, List<float> s)
    {
        switch (op)
        {
            // Binary operators pop the right operand first; Pop on an empty stack returns 0, so
            // underflow gives zeros instead of an error.
            case "add": { float b = Pop(s); s.Add(Pop(s) + b); break; }
            case "sub": { float b = Pop(s); s.Add(Pop(s) - b); break; }
            case "mul": { float b = Pop(s); s.Add(Pop(s) * b); break; }
            // Division by zero pushes 0.
            case "div": { float b = Pop(s), a = Pop(s); s.Add(b == 0 ? 0 : a / b); break; }
            case "neg": s.Add(-Pop(s)); break;
            case "abs": s.Add(MathF.Abs(Pop(s))); break;
            case "exp": { float e = Pop(s); s.Add(MathF.Pow(Pop(s), e)); break; }
            // Negative inputs are clamped to 0 before taking the root.
            case "sqrt": s.Add(MathF.Sqrt(MathF.Max(0, Pop(s)))); break;
            case "cvi": case "truncate": s.Add(MathF.Truncate(Pop(s))); break;
            case "floor": s.Add(MathF.Floor(Pop(s))); break;
            case "ceiling": s.Add(MathF.Ceiling(Pop(s))); break;
            case "round": s.Add(MathF.Round(Pop(s))); break;
            // dup and exch do nothing when the stack is too short, since the failed guard matches
            // no other case.
            case "dup" when s.Count > 0: s.Add(s[^1]); break;
            case "pop": Pop(s); break;
            case "exch" when s.Count >= 2: (s[^1], s[^2]) = (s[^2], s[^1]); break;
            // Duplicates the top n values, e.g. [a, b, c] with 2 gives [a, b, c, b, c]; nothing is
            // added if n is out of range or the result would exceed MaxStack.
            case "copy": { int n = (int)Pop(s); if (n > 0 && n <= s.Count && s.Count + n <= MaxStack) s.AddRange(s.GetRange(s.Count - n, n)); break; }
            // index 0 copies the top value, index 1 the one below it.
            case "index": { int n = (int)Pop(s); if (n < 0 || n >= s.Count) break; s.Add(s[^(1 + n)]); break; }
            case "roll": Roll(s); break;
            case "gt": { float b = Pop(s); s.Add(Pop(s) > b ? 1 : 0); break; }
            case "ge": { float b = Pop(s); s.Add(Pop(s) >= b ? 1 : 0); break; }
            case "lt": { float b = Pop(s); s.Add(Pop(s) < b ? 1 : 0); break; }
            case "le": { float b = Pop(s); s.Add(Pop(s) <= b ? 1 : 0); break; }
            case "eq": { float b = Pop(s); s.Add(Pop(s) == b ? 1 : 0); break; }
            case "ne": { float b = Pop(s); s.Add(Pop(s) != b ? 1 : 0); break; }
            case "min": { float b = Pop(s); s.Add(MathF.Min(Pop(s), b)); break; }
            case "max": { float b = Pop(s); s.Add(MathF.Max(Pop(s), b)); break; }
        }
    }

    /// Represents the Roll operator, which rotates the top stack elements.
    /// The first input is the rotation count (signed), the second is the number of elements to roll.
    private static void Roll(List<float> s)
    {
        // The shift count is on top of the stack and the element count lies below it.
        int n = (int)Pop(s), j = (int)Pop(s);
        // An element count of zero or below, or larger than the stack, leaves the stack unchanged
        // with both operands already removed.
        if (j <= 0 || j > s.Count) return;
        List<float> t = s.GetRange(s.Count - j, j);
        // Normalises negative shifts, e.g. n = -1 with j = 3 becomes 2.
        n = ((n % j) + j) % j;
        // Moves each saved element up by n places with wraparound: [a, b, c] with n = 1 becomes
        // [c, a, b].
        for (int k = 0; k < j; k++) s[s.Count - j + ((k + n) % j)] = t[k];
    }
}
