/*
 * Parses a PDF held entirely in memory into numbered objects and a list of pages. Open checks for
 * the header, then follows startxref and its Prev chain to fill two maps: byte offsets for objects
 * stored directly, and the containing stream for packed objects. If that finds nothing or no
 * /Root, Rebuild scans the raw bytes for object headers instead. Get reads objects lazily through
 * those maps and caches them, and a loading set stops reference cycles. Pages walks the page tree
 * from the catalog, inheriting resources and boxes, and joins each page's decoded content streams
 * through PdfFilters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AppAnimation2d.Core.Import.Pdf;

/// <summary>
/// Documento PDF: tabla de referencias cruzadas, objetos y páginas.
/// </summary>
public sealed class PdfFile
{
    /// <summary>
    /// Caps both how many offsets Rebuild records and which object numbers it accepts.
    /// </summary>
    private const int MaxObjects = 1_000_000;
    /// <summary>
    /// Limits how many xref sections TryReadXref follows through Prev links.
    /// </summary>
    private const int MaxPrevChain = 64;
    private readonly byte[] _data;
    /// <summary>
    /// Maps an object number to the offset of its "N G obj" header. Existing keys are never
    /// overwritten while reading xref data, so the newest section, which is read first, takes
    /// precedence over older Prev sections.
    /// </summary>
    private readonly Dictionary<int, long> _offsets = new();
    /// <summary>
    /// Maps an object number to the number of the object stream that holds it.
    /// </summary>
    private readonly Dictionary<int, int> _packed = new();
    /// <summary>
    /// ReadPacked fills this for every member of a stream at once, not only the one requested.
    /// </summary>
    private readonly Dictionary<int, PdfObject?> _cache = new();
    /// <summary>
    /// Holds the numbers being read right now, so a reference chain that loops back gets null
    /// instead of recursing without end.
    /// </summary>
    private readonly HashSet<int> _loading = new();

    /// <summary>True cuando el PDF va cifrado.</summary>
    public bool IsEncrypted => Trailer["Encrypt"] is not null;

    private PdfFile(byte[] data) => _data = data;

    /// <summary>
    /// Starts as an empty dictionary so it is never null, even before any trailer has been read.
    /// </summary>
    public PdfDict Trailer { get; private set; } = new(new Dictionary<string, PdfObject>());

    /// <summary>
    /// Accepts the "%PDF-" marker anywhere in the first 1024 bytes, so bytes placed before the
    /// header are tolerated.
    /// </summary>
    public static bool LooksLikePdf(ReadOnlySpan<byte> head)
    {
        var i = head.IndexOf("%PDF-"u8);
        return i >= 0 && i < 1024;
    }

    public static PdfFile Open(byte[] data)
    {
        if (!LooksLikePdf(data.AsSpan(0, Math.Min(data.Length, 1024))))
            throw new PdfFormatException("no es un PDF");
        var pdf = new PdfFile(data);
        // A failed xref read, or one that yields no entries, falls back to scanning the file.
        if (!pdf.TryReadXref())
            pdf.Rebuild();
        // An xref can parse cleanly yet give a trailer with no /Root, so a scan gets a second
        // chance to find the catalog.
        if (pdf.Trailer["Root"] is null)
            pdf.Rebuild();
        if (pdf.Trailer["Root"] is null)
            throw new PdfFormatException("falta el catálogo");
        return pdf;
    }

    /// <summary>Resuelve referencias indirectas.</summary>
    public PdfObject? Resolve(PdfObject? obj) => obj is PdfRef r ? Get(r.Number) : obj;

    /// <summary>
    /// Resolves references and returns a stream's dictionary as well, so callers can read keys from
    /// either kind.
    /// </summary>
    public PdfDict? Dict(PdfObject? obj) => (Resolve(obj)) switch
    {
        PdfDict d => d,
        PdfStream s => s.Dict,
        _ => null,
    };

    /// <summary>
    /// Passing Resolve lets filter names and parameters given as indirect references be followed.
    /// </summary>
    public byte[] Bytes(PdfStream stream) => PdfFilters.Decode(stream, Resolve);

    /// <summary>Objeto por número, con caché; null si no se puede leer.</summary>
    public PdfObject? Get(int number)
    {
        // Only non-null results are stored, so a failed read is tried again on the next call.
        if (_cache.TryGetValue(number, out var cached)) return cached;
        // Add fails when this number is already being loaded further up the call stack.
        if (!_loading.Add(number)) return null;
        try
        {
            PdfObject? obj = null;
            // Packed entries are checked before plain offsets.
            if (_packed.TryGetValue(number, out var owner))
                obj = ReadPacked(owner, number);
            else if (_offsets.TryGetValue(number, out var offset))
                obj = ReadAt(offset);
            if (obj is not null) _cache[number] = obj;
            return obj;
        }
        finally { _loading.Remove(number); }
    }

    /// <summary>Lee "N G obj ...": número, generación, objeto y, si sigue, flujo.</summary>
    private PdfObject? ReadAt(long offset)
    {
        // Offsets from damaged xref data may fall outside the buffer, and these give null rather
        // than a lexer error.
        if (offset < 0 || offset >= _data.Length) return null;
        var lexer = new PdfLexer(_data, (int)offset);
        // Requires two numbers and the keyword obj. The number and generation found are not
        // compared with the requested object.
        if (lexer.Next() is not PdfNumber || lexer.Next() is not PdfNumber
            || lexer.Next() is not PdfKeyword k || k.Value != "obj")
            return null;
        var obj = lexer.Next();
        // Saved because checking for the stream keyword consumes one more token.
        var afterObject = lexer.Position;
        if (obj is PdfDict dict && lexer.Next() is PdfKeyword s && s.Value == "stream")
            return new PdfStream(dict, StreamBytes(dict, lexer.Position));
        lexer.Position = afterObject;   // sin flujo: el token que cerró el objeto
        return obj;
    }

    /// <summary>Datos del flujo: /Length manda, pero se comprueba con "endstream".</summary>
    private byte[] StreamBytes(PdfDict dict, int afterKeyword)
    {
        // Skips one CR, one LF, or a CRLF after the stream keyword as its end-of-line marker.
        var start = afterKeyword;
        if (start < _data.Length && _data[start] == '\r') start++;
        if (start < _data.Length && _data[start] == '\n') start++;
        // /Length may be indirect and is resolved through Get. If it is missing or not a number,
        // it becomes -1, which forces the scan below.
        var length = Resolve(dict["Length"]) is PdfNumber len ? (long)len.Value : -1L;
        // /Length is used only when it stays inside the buffer and the next token is endstream.
        // For example, with start 100 and Length 50, endstream must be the next token from byte
        // 150.
        if (length >= 0
            && start + length <= _data.Length
            && EndsAt(start + (int)length))
            return _data.AsSpan(start, (int)length).ToArray();
        // The fallback takes everything up to the first "endstream" after start, or up to the end
        // of the file.
        var end = _data.AsSpan(start).IndexOf("endstream"u8) is var e and >= 0 ? start + e : _data.Length;
        while (end > start && _data[end - 1] is (byte)'\n' or (byte)'\r') end--;
        return _data.AsSpan(start, end - start).ToArray();
    }

    private bool EndsAt(int position)
    {
        var lexer = new PdfLexer(_data, position);
        return lexer.Next() is PdfKeyword k && k.Value == "endstream";
    }

    /// <summary>Sobre un flujo de objetos apilados: cabecera y objeto pedido.</summary>
    private PdfObject? ReadPacked(int streamNumber, int wanted)
    {
        // The container is read through Get, so it is cached and protected by the loading guard.
        if (Get(streamNumber) is not PdfStream os) return null;
        var data = Bytes(os);
        // N is the number of header pairs, and First is where object bodies begin in the decoded
        // data.
        var n = Resolve(os.Dict["N"]) is PdfNumber pn ? (int)pn.Value : 0;
        var first = Resolve(os.Dict["First"]) is PdfNumber pf ? (int)pf.Value : 0;
        var lexer = new PdfLexer(data, 0);
        // The header is N pairs of object number and offset relative to First.
        for (var i = 0; i < n; i++)
        {
            if (lexer.Next() is not PdfNumber numberToken) break;
            if (lexer.Next() is not PdfNumber offsetToken) break;
            // A member is cached only if it is not cached yet, its position lies inside the data,
            // and the xref says it belongs to this stream. For example, with First 40 and pair "12
            // 15", object 12 is lexed at byte 55. A token that lexes to null is stored as PdfNull.
            if (!_cache.ContainsKey((int)numberToken.Value) && first + (int)offsetToken.Value < data.Length
                && _packed.GetValueOrDefault((int)numberToken.Value, -1) == streamNumber)
                _cache[(int)numberToken.Value] = new PdfLexer(data, first + (int)offsetToken.Value).Next() ?? PdfNull.Instance;
        }
        // Returns null when the wanted number is not among the members read.
        return _cache.GetValueOrDefault(wanted);
    }

    /// <summary>Páginas en orden, con los atributos heredados del árbol.</summary>
    public List<Page> Pages()
    {
        var pages = new List<Page>();
        if (Dict(Trailer["Root"]) is { } root)
            Walk(Dict(root["Pages"]), null, null, pages, new HashSet<PdfDict>());
        return pages;
    }

    private const int MaxPages = 10_000;

    private void Walk(PdfDict? node, PdfDict? resources, PdfArray? box, List<Page> pages, HashSet<PdfDict> seen)
    {
        // Stops on a null node, a node already visited, or once MaxPages pages are collected.
        if (node is null || !seen.Add(node) || pages.Count >= MaxPages) return;
        // A node's own Resources replace the inherited ones for it and its descendants.
        resources = Dict(node["Resources"]) ?? resources;
        // CropBox is preferred over MediaBox, and if neither is present the inherited box is kept.
        box = (Resolve(node["CropBox"]) as PdfArray) ?? (Resolve(node["MediaBox"]) as PdfArray) ?? box;
        // Any node with Kids is treated as an inner node, whatever its Type, and nodes without
        // Kids become pages.
        if (Resolve(node["Kids"]) is PdfArray kids)
        {
            foreach (var kid in kids.Items)
                Walk(Dict(kid), resources, box, pages, seen);
            return;
        }
        pages.Add(new Page(node, resources, Rect(box), Content(node["Contents"])));
    }

    private (double X0, double Y0, double X1, double Y1) Rect(PdfArray? box)
    {
        // Anything other than a four-element array falls back to a fixed 612 by 792 box.
        if (box is not { Items.Count: 4 }) return (0, 0, 612, 792);
        // Entries that are not numbers count as 0.
        double V(int i) => Resolve(box.Items[i]) is PdfNumber n ? n.Value : 0;
        // Normalizes the corners, so [612 792 0 0] becomes (0, 0, 612, 792).
        return (Math.Min(V(0), V(2)), Math.Min(V(1), V(3)), Math.Max(V(0), V(2)), Math.Max(V(1), V(3)));
    }

    private byte[] Content(PdfObject? contents)
    {
        var resolved = Resolve(contents);
        if (resolved is PdfStream one) return Bytes(one);
        // Missing or unusable contents give an empty byte array.
        if (resolved is not PdfArray array) return [];
        using var buffer = new MemoryStream();
        // Array items that do not resolve to streams are skipped.
        foreach (var item in array.Items)
            if (Resolve(item) is PdfStream s)
            {
                buffer.Write(Bytes(s));
                buffer.WriteByte((byte)' ');   // separan tokens, no fundidos
            }
        return buffer.ToArray();
    }

    /// <summary>Sigue startxref hacia atrás por la cadena Prev del documento.</summary>
    private bool TryReadXref()
    {
        // Walks from the newest section back through older ones.
        var at = FindStartXref();
        var seen = new HashSet<long>();
        PdfDict? trailer = null;
        // Stops at an out-of-range offset, a repeated offset, or after MaxPrevChain sections.
        while (at >= 0 && at < _data.Length && seen.Add(at) && seen.Count <= MaxPrevChain)
        {
            var dict = ReadXrefSection(at);
            // One unreadable section fails the whole attempt, and Rebuild then clears whatever
            // entries were already added.
            if (dict is null) return false;
            // Keeps the first trailer read, which is the newest one.
            trailer ??= dict;
            // In hybrid files, entries from the XRefStm stream are merged in, and its dictionary
            // is ignored.
            if (dict["XRefStm"] is PdfNumber stm) ReadXrefSection((long)stm.Value);
            at = dict["Prev"] is PdfNumber pv ? (long)pv.Value : -1;
        }
        if (trailer is null) return false;
        Trailer = trailer;
        // Succeeds only if at least one object location was found.
        return _offsets.Count + _packed.Count > 0;
    }

    private long FindStartXref()
    {
        // Searches only the last 2048 bytes and uses the last "startxref" there.
        var tail = _data.AsSpan(Math.Max(0, _data.Length - 2048));
        var at = tail.LastIndexOf("startxref"u8);
        if (at < 0) return -1;
        // Converts the match inside the tail back to an absolute position just past the keyword.
        var lexer = new PdfLexer(_data, _data.Length - tail.Length + at + "startxref".Length);
        return lexer.Next() is PdfNumber n ? (long)n.Value : -1;
    }

    /// <summary>Tabla o flujo en un desplazamiento; deja rellenada la tabla.</summary>
    private PdfDict? ReadXrefSection(long at)
    {
        var lexer = new PdfLexer(_data, (int)at);
        // A classic table starts with the xref keyword. Anything else must be a stream object
        // whose Type is XRef.
        if (lexer.Next() is PdfKeyword x && x.Value == "xref")
            return ReadXrefTable(lexer);
        lexer.Position = (int)at;
        if (ReadAt(at) is not PdfStream { Dict: var dict } s
            || dict["Type"] is not PdfName { Value: "XRef" })
            return null;
        return ReadXrefStream(s);
    }

    private PdfDict? ReadXrefTable(PdfLexer lexer)
    {
        // Reads subsections of "start count" followed by count entries of "offset generation
        // state", until the trailer keyword.
        while (true)
        {
            var token = lexer.Next();
            if (token is null) break;
            if (token is PdfKeyword { Value: "trailer" })
                return lexer.Next() as PdfDict;
            if (token is not PdfNumber start || lexer.Next() is not PdfNumber count)
                return null;
            for (var i = 0; i < (int)count.Value; i++)
            {
                if (lexer.Next() is not PdfNumber offset || lexer.Next() is not PdfNumber _
                    || lexer.Next() is not PdfKeyword state)
                    return null;
                var number = (int)start.Value + i;
                // Only in-use "n" entries with a positive offset are recorded, and earlier entries
                // are not overwritten. For example, subsection "10 2" covers objects 10 and 11.
                if (state.Value == "n" && !_offsets.ContainsKey(number)
                    && !_packed.ContainsKey(number) && offset.Value > 0)
                    _offsets[number] = (long)offset.Value;
            }
        }
        // Data that ends before the trailer keyword yields null.
        return null;
    }

    private PdfDict? ReadXrefStream(PdfStream stream)
    {
        var dict = stream.Dict;
        var data = Bytes(stream);
        // Field widths default to [1, 2, 1].
        var widths = dict["W"] is PdfArray w
            ? w.Items.Select(x => x is PdfNumber n ? (int)n.Value : 0).ToArray()
            : [1, 2, 1];
        // Index gives pairs of first number and count. It defaults to one run from 0 of /Size
        // entries.
        var items = dict["Index"] is PdfArray ix
            ? ix.Items.Select(x => x is PdfNumber n ? (int)n.Value : 0).ToArray()
            : [0, Resolve(dict["Size"]) is PdfNumber sz ? (int)sz.Value : 0];
        var entryWidth = widths.Sum();
        // With fewer than three widths or a zero total, no entries are read, but the dictionary is
        // still returned so its Prev can be followed.
        if (widths.Length < 3 || entryWidth <= 0) return dict;
        var entry = 0;
        // The entry counter carries on across runs, because entries are stored back to back.
        for (var seg = 0; seg + 1 < items.Length; seg += 2)
            for (var i = 0; i < items[seg + 1] && (entry + 1) * entryWidth <= data.Length; i++, entry++)
            {
                var at = entry * entryWidth;
                // A zero-width type field means type 1.
                var kind = widths[0] == 0 ? 1L : Field(data, at, widths[0]);
                var f2 = Field(data, at + widths[0], widths[1]);
                var number = items[seg] + i;
                if (_offsets.ContainsKey(number) || _packed.ContainsKey(number)) continue;
                // For type 1, the second field is a byte offset. For type 2, it is the containing
                // stream's number. Other types are ignored, and the third field is never read.
                if (kind == 1 && f2 > 0) _offsets[number] = f2;
                else if (kind == 2) _packed[number] = (int)f2;
            }
        return dict;
    }

    /// <summary>
    /// Reads the field big-endian. For example, with W [1, 2, 1], the bytes 01 00 2A 00 give type 1
    /// at offset 42.
    /// </summary>
    private static long Field(byte[] data, int pos, int width)
    {
        long value = 0;
        for (var i = 0; i < width; i++) value = value << 8 | data[pos + i];
        return value;
    }

    /// <summary>Sin tabla válida: recorre el fichero en busca de "N G obj".</summary>
    private void Rebuild()
    {
        // Discards anything a failed xref read left behind.
        _offsets.Clear();
        _packed.Clear();
        _cache.Clear();
        // Every " obj" occurrence is a candidate header.
        var at = _data.AsSpan().IndexOf(" obj"u8);
        while (at >= 0 && _offsets.Count < MaxObjects)
        {
            var header = HeaderStart(at);
            var lexer = new PdfLexer(_data, header);
            // A later header with the same number overwrites an earlier one.
            if (header >= 0 && lexer.Next() is PdfNumber number && lexer.Next() is PdfNumber)
                if (number.Value >= 0 && number.Value < MaxObjects)
                    _offsets[(int)number.Value] = header;
            // The search resumes just past the four bytes of " obj".
            var next = _data.AsSpan(at + 4).IndexOf(" obj"u8);
            at = next < 0 ? -1 : at + 4 + next;
        }
        // El diccionario cuyo /Root apunte a un catálogo real.
        Trailer = FindTrailer() ?? new PdfDict(new Dictionary<string, PdfObject>());
    }

    /// <summary>Inicio del "N G" que precede a un " obj" encontrado.</summary>
    private int HeaderStart(int objKeyword)
    {
        // Walks back over digits and single spaces until a second field boundary is found. For
        // example, in "5 12 0 obj" it returns the start of "12".
        var i = objKeyword - 1;
        var fields = 0;
        while (i >= 0 && char.IsAsciiDigit((char)_data[i]) || i >= 0 && _data[i] == ' ')
        {
            if (_data[i] == ' ' && (i == 0 || _data[i - 1] != ' ')) fields++;
            if (fields > 1) break;
            i--;
        }
        return i + 1;
    }

    private PdfDict? FindTrailer()
    {
        // Uses the dictionary after the last "trailer" keyword only if it has a /Root.
        var trailerAt = _data.AsSpan().LastIndexOf("trailer"u8);
        if (trailerAt >= 0
            && new PdfLexer(_data, trailerAt + 7).Next() is PdfDict trailer
            && trailer.Entries is { Count: > 0 } && trailer["Root"] is not null)
            return trailer;
        // Otherwise, the highest-numbered object whose Type is Catalog becomes the /Root of a
        // trailer built with that key alone.
        foreach (var n in _offsets.Keys.OrderByDescending(n => n))
            if (Get(n) is PdfDict { Entries: var entries }
                && entries.TryGetValue("Type", out var type)
                && type is PdfName { Value: "Catalog" })
                return new PdfDict(new Dictionary<string, PdfObject> { ["Root"] = new PdfRef(n, 0) });
        return null;
    }

    /// <summary>
    /// Box holds corners already normalized, and Content holds the decoded, joined content streams.
    /// </summary>
    public sealed record Page(PdfDict Dict, PdfDict? Resources, (double X0, double Y0, double X1, double Y1) Box, byte[] Content);
}
