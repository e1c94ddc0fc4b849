/// Modelo de datos de los objetos del lenguaje PDF (ISO 32000), separado del léxico y del analizador.

namespace AppAnimation2d.Core.Import.Pdf;

public abstract class PdfObject { }
/// <summary>
/// A single shared instance stands for every null token, so it can be compared by reference.
/// </summary>
public sealed class PdfNull : PdfObject { public static PdfNull Instance { get; } = new(); }
public sealed class PdfBool(bool value) : PdfObject { public bool Value { get; } = value; }
public sealed class PdfNumber(double value) : PdfObject { public double Value { get; } = value; }
public sealed class PdfName(string value) : PdfObject { public string Value { get; } = value; public override string ToString() => "/" + Value; }

public sealed class PdfString(byte[] bytes) : PdfObject
{
    public byte[]                                                   Bytes { get; } = bytes;

    /// <summary>
    /// A leading byte pair of 254, 255 selects big-endian UTF-16 decoding of the remaining bytes;
    /// otherwise each byte maps to one Latin-1 character.
    /// </summary>
    public string Text
        => Bytes is [254, 255, ..] ? System.Text.Encoding.BigEndianUnicode.GetString(Bytes, 2, Bytes.Length - 2) : System.Text.Encoding.Latin1.GetString(Bytes);
}

public sealed class PdfArray(List<PdfObject> items) : PdfObject
{
    public List<PdfObject>                                               Items { get; } = items;
}

public sealed class PdfDict(Dictionary<string, PdfObject> entries) : PdfObject
{
    public Dictionary<string, PdfObject> Entries { get; } = entries;
    /// <summary>
    /// Missing keys yield null instead of throwing.
    /// </summary>
    public PdfObject this[string key] => Entries.GetValueOrDefault(key);
}

/// <summary>
/// Number and generation identify an indirect object; the lexer builds one from two integers
/// followed by a marker byte.
/// </summary>
public sealed class PdfRef(int number, int generation) : PdfObject
{
    public int Number { get; } = number;
    public int Generation { get; } = generation;
}

public sealed class PdfStream(PdfDict dict, byte[] raw) : PdfObject
{
    public PdfDict                            Dict { get; } = dict;
    public byte[] Raw { get; } = raw;
}

/// <summary>
/// Also carries structural tokens such as closers and braces, which the parsers check by value.
/// </summary>
public sealed class PdfKeyword(string value) : PdfObject { public string Value { get; } = value; }
