/// Tokenizador de objetos PDF. Devuelve PdfObject, con posición explícita para poder parsear flujos.

namespace AppAnimation2d.Core.Import.Pdf;

/// <summary>
/// Reads PDF tokens one at a time from a byte array, advancing Position, which starts at the
/// constructor's start offset and may be set by callers.
/// </summary>
public sealed class PdfLexer(byte[] data, int start = 0)
{
    /// <summary>
    /// Bounds the nesting of arrays and dictionaries; Next throws PdfFormatException past this
    /// depth.
    /// </summary>
    private const int                                                         MaxDepth = 64;

    public int Position { get; set; } = start;
    /// <summary>
    /// Reading this skips blanks and comments, so it moves Position.
    /// </summary>
    public bool AtEnd => SkipBlank() >= data.Length;

    public static bool IsWhite(byte b)
        => b is 0 or 9 or 10 or 12 or 13 or 32;

    public static bool IsDelimiter(byte b)
        => b is 37 or 40 or 41 or 47 or 60 or 62 or 91 or 93 or 123 or 125;

    /// <summary>
    /// Skips whitespace bytes and comment runs. A comment ends before the next line-end byte, which
    /// the next iteration then skips as whitespace, and the new Position is returned.
    /// </summary>
    public int SkipBlank()
    {
        while (Position < data.Length)
        {
            byte b = data[Position];
            if (IsWhite(b)) { Position++; continue; }
            if (b != 37) break;
            while (Position < data.Length && data[Position] != 10 && data[Position] != 13) Position++;
        }
        return Position;
    }

    /// Extrae el siguiente value del almacenamiento.
    /// <param name="depth">Recursion depth or nesting level. Public entry points usually start at zero.</param>
    public PdfObject Next(int depth = 0)
    {
        if (depth > MaxDepth) throw new PdfFormatException("anidado demasiado profundo");
        // Null marks end of data; every reading loop here stops on null, so unterminated arrays,
        // dictionaries and calculator blocks end quietly.
        if (SkipBlank() >= data.Length) return null;
        byte b = data[Position];
        switch (b)
        {
            case 47: return ReadName();
            case 40: return ReadLiteral();
            // Array contents are read one level deeper so that the depth check can throw on deep
            // nesting.
            case 91: Position++; return ReadArray(depth);
            case 93: Position++; return new PdfKeyword("]");
            case 60:
                // A doubled opening byte starts a dictionary; a single one starts a hex string.
                if (Peek(1) == 60) { Position += 2; return ReadDictionary(depth); }
                return ReadHex();
            case 62:
                // Only a doubled closing byte is a dictionary end; a single one falls through to
                // ReadKeyword, which takes it as a one-byte keyword.
                if (Peek(1) == 62) { Position += 2; return new PdfKeyword(">>"); }
                break;
            // Braces become one-character keywords, which the calculator parser in PdfFunction
            // looks for.
            case 123: case 125: Position++; return new PdfKeyword(((char)b).ToString());
        }
        // Digits, signs and the decimal point start a number.
        if (IsNumberStart(b)) return ReadNumberOrReference();
        return ReadKeyword();
    }

    /// Peek.
    private int Peek(int offset)
        => Position + offset < data.Length ? data[Position + offset] : -1;

    /// Returns whether number start.
    private static bool IsNumberStart(byte b)
        => b is (>= 48 and <= 57) or 43 or 45 or 46;

    /// Reads array component from saved data.
    private PdfObject ReadArray(int depth)
    {
        List<PdfObject> items = [];
        // Items are collected until the closing keyword; any other keyword, including a dictionary
        // end, is kept as an item.
        while (Next(depth + 1) is { } t)
        {
            if (t is PdfKeyword { Value: "]" }) break;
            items.Add(t);
        }
        return new PdfArray(items);
    }

    /// Reads dictionary component from saved data.
    private PdfObject ReadDictionary(int depth)
    {
        Dictionary<string, PdfObject> dict = [];
        while (Next(depth + 1) is { } key)
        {
            if (key is PdfKeyword { Value: ">>" }) break;
            // Keys that are not names are dropped, and reading goes on with the next token.
            if (key is not PdfName n) continue;
            // A key with no value before end of data or before the dictionary end is dropped; a
            // repeated key keeps its last value.
            if (Next(depth + 1) is not { } v) break;
            if (v is PdfKeyword { Value: ">>" }) break;
            dict[n.Value] = v;
        }
        return new PdfDict(dict);
    }

    /// Reads number or reference component from saved data.
    private PdfObject ReadNumberOrReference()
    {
        // Looks ahead for the reference form: a non-negative integer, an integer, then the marker
        // byte followed by end of data, whitespace or a delimiter. Example: tokens 12 and 0 plus
        // the marker give PdfRef(12, 0).
        PdfNumber first = ReadNumber();
        int save = Position;
        if (first.Value % 1 == 0 && first.Value >= 0 && SkipBlank() < data.Length && IsDigit(data[Position]))
        {
            PdfNumber second = ReadNumber();
            if (second.Value % 1 == 0 && SkipBlank() < data.Length && data[Position] == 82 &&
                (Peek(1) == -1 || IsWhite((byte)Peek(1)) || IsDelimiter((byte)Peek(1))))
            {
                Position++;
                return new PdfRef((int)first.Value, (int)second.Value);
            }
        }
        // Without the marker, Position returns to just after the first number, so the second
        // number is read again as its own token.
        Position = save;
        return first;
    }

    /// Returns whether digit.
    private static bool IsDigit(byte b) => b is >= 48 and <= 57;

    /// Reads number component from saved data.
    private PdfNumber ReadNumber()
    {
        // The scanned span takes number-start bytes and two further accepted bytes, with signs
        // allowed anywhere, so an odd run may fail to parse.
        int s = Position;
        while (Position < data.Length && (IsNumberStart(data[Position]) || data[Position] is 69 or 101)) Position++;
        string raw = System.Text.Encoding.ASCII.GetString(data, s, Position - s);
        // A doubled leading minus is reduced to one before parsing.
        if (raw.StartsWith("--", StringComparison.Ordinal)) raw = raw[1..];
        // Unparsable or infinite text becomes 0 rather than an error.
        return new PdfNumber(double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : 0);
    }

    /// Lee keyword component del almacenamiento.
    private PdfObject ReadKeyword()
    {
        int s = Position;
        while (Position < data.Length && !IsWhite(data[Position]) && !IsDelimiter(data[Position])) Position++;
        // When the current byte is a delimiter nothing matches, so one byte is taken to guarantee
        // progress and avoid an endless loop.
        if (Position == s) Position++;
        string word = System.Text.Encoding.ASCII.GetString(data, s, Position - s);
        // Only these three words get their own object types; any other word becomes a keyword.
        return word switch
        {
            "true" => new PdfBool(true),
            "false" => new PdfBool(false),
            "null" => PdfNull.Instance,
            _ => new PdfKeyword(word)
        };
    }

    /// Reads name component from saved data.
    private PdfName ReadName()
    {
        // Skips the opening byte.
        Position++;
        List<byte> name = [];
        while (Position < data.Length && !IsWhite(data[Position]) && !IsDelimiter(data[Position]))
        {
            byte c = data[Position++];
            // An escape byte followed by two hex digits becomes the byte they encode, e.g. digits
            // 4 and 1 give 65; otherwise the escape byte is kept as is.
            if (c == 35 && Position + 1 < data.Length)
            {
                int h1 = Hexadecimal(data[Position]), h2 = Hexadecimal(data[Position + 1]);
                if (h1 >= 0 && h2 >= 0) { c = (byte)(h1 * 16 + h2); Position += 2; }
            }
            name.Add(c);
        }
        // Collected bytes are decoded as UTF-8, so an empty name gives an empty string.
        return new PdfName(System.Text.Encoding.UTF8.GetString([.. name]));
    }

    /// Lee hex component del almacenamiento.
    private PdfString ReadHex()
    {
        Position++;
        List<byte> bytes = [];
        int high = -1;
        while (Position < data.Length && data[Position] != 62)
        {
            int value = Hexadecimal(data[Position++]);
            // Non-hex bytes, whitespace included, are ignored.
            if (value < 0) continue;
            if (high < 0) high = value;
            else { bytes.Add((byte)(high * 16 + value)); high = -1; }
        }
        // A lone final digit is padded with zero, so a single digit of value 10 yields 160.
        if (high >= 0) bytes.Add((byte)(high * 16));
        // Steps past the closing byte.
        Position++;
        return new PdfString([.. bytes]);
    }

    /// Reads literal component from saved data.
    private PdfString ReadLiteral()
    {
        Position++;
        List<byte> bytes = [];
        // Balanced nested opening and closing bytes stay part of the string; only the closing byte
        // that brings depth to zero ends it, and that byte is not stored.
        int depth = 1;
        while (Position < data.Length)
        {
            byte c = data[Position++];
            if (c == 40) depth++;
            else if (c == 41 && --depth == 0) break;
            else if (c == 92 && Position < data.Length) { bytes.Add(Escape()); continue; }
            bytes.Add(c);
        }
        return new PdfString([.. bytes]);
    }

    /// Escapa el contenido.
    private byte Escape()
    {
        // Named escapes map to control bytes; any other non-octal byte is returned itself, so
        // escaped delimiters and escape bytes keep their literal value.
        byte c = data[Position++];
        switch (c)
        {
            case 110: return 10;
            case 114: return 13;
            case 116: return 9;
            case 98: return 8;
            case 102: return 12;
            default:
                if (c is < 48 or > 55) return c;
                // Reads up to three base-8 digits: digits 1, 0, 1 give 65, and values above 255
                // are truncated by the byte cast, so 511 becomes 255.
                int value = c - 48;
                for (int i = 0; i < 2 && Position < data.Length && data[Position] is >= 48 and <= 55; i++)
                    value = value * 8 + (data[Position++] - 48);
                return (byte)value;
        }
    }

    /// Implementa hexadecimal para el operador PDF.
    /// <param name="b">Byte value consumed from the current stream buffer.</param>
    private static int Hexadecimal(byte b) => b switch
    {
        >= 48 and <= 57 => b - 48,
        >= 65 and <= 70 => b - 65 + 10,
        >= 97 and <= 102 => b - 97 + 10,
        _ => -1
    };
}
