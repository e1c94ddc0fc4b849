/*
 * Serializes one sprite sheet page as an indented JSON object with a "frames" array followed by a
 * "meta" object. Write walks the page's frame indices, asks SpriteSheetLayout.Origin for each
 * cell's top-left corner, and emits one entry per frame through WriteFrame. WriteMeta then records
 * the image name, the page size and the grid. Rect and Size write the nested {x,y,w,h} and {w,h}
 * objects. Disposing the writer when Write returns flushes the JSON into output.
 */
using System.Text.Json;

namespace AppAnimation2d.Core.Export;

/// <summary>
/// Writes, in Aseprite's layout, where each frame of a page sits, with <c>frameTags</c>
/// always empty.
/// </summary>
public static class SpriteSheetJson
{
    public static void Write(
        Stream output,
        SpriteSheetPage page,
        string imageName,
        string baseName,
        int cellWidth,
        int cellHeight,
        IReadOnlyList<int> durations)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(durations);

        using var json = new Utf8JsonWriter(
            output,
            new JsonWriterOptions { Indented = true });

        json.WriteStartObject();

        json.WriteStartArray("frames");
        // Indices are sheet-wide, not page-local, so the filenames and the durations lookup use
        // them directly: for a page with First 12 and Count 6, this writes "name 12" through "name
        // 17" and reads durations[12] to durations[17], so durations must hold at least First +
        // Count entries.
        for (var index = page.First; index < page.First + page.Count; index++)
        {
            // Origin subtracts page.First, so positions are relative to this page's image: with 4
            // columns, index 14 on a page starting at 12 is local 2, at x = 2 * cellWidth, y = 0.
            var (x, y) = SpriteSheetLayout.Origin(page, index, cellWidth, cellHeight);
            WriteFrame(
                json,
                name: $"{baseName} {index}",
                x,
                y,
                cellWidth,
                cellHeight,
                durations[index]);
        }
        json.WriteEndArray();

        WriteMeta(json, page, imageName, cellWidth, cellHeight);
        json.WriteEndObject();
    }

    /// <summary>
    /// Every frame keeps the full size of its cell: <c>trimmed</c> is <c>false</c> and the
    /// source does not move within its cell.
    /// </summary>
    static void WriteFrame(
        Utf8JsonWriter json,
        string name,
        int x,
        int y,
        int width,
        int height,
        int duration)
    {
        json.WriteStartObject();

        json.WriteString("filename", name);
        Rect(json, "frame", x, y, width, height);
        json.WriteBoolean("rotated", false);
        json.WriteBoolean("trimmed", false);
        // Because nothing is trimmed, the source rectangle is the whole cell at 0,0.
        Rect(json, "spriteSourceSize", 0, 0, width, height);
        Size(json, "sourceSize", width, height);

        json.WriteNumber("duration", duration);

        json.WriteEndObject();
    }

    static void WriteMeta(
        Utf8JsonWriter json,
        SpriteSheetPage page,
        string imageName,
        int cellWidth,
        int cellHeight)
    {
        json.WriteStartObject("meta");

        json.WriteString("app", "Motloop");

        json.WriteString("version", "1");

        json.WriteString("image", imageName);
        json.WriteString("format", "RGBA8888");
        // Plan sets these to columns * cellWidth and rows * cellHeight, so a partly filled last
        // page is smaller than a full one.
        Size(json, "size", page.Width, page.Height);
        json.WriteString("scale", "1");

        json.WriteStartArray("frameTags");
        json.WriteEndArray();

        // Not part of the Aseprite schema, so it sits under meta where readers that only
        // look for the keys they know are unaffected.
        json.WriteStartObject("grid");
        json.WriteNumber("columns", page.Columns);
        json.WriteNumber("rows", page.Rows);
        json.WriteNumber("cellWidth", cellWidth);
        json.WriteNumber("cellHeight", cellHeight);
        json.WriteEndObject();

        json.WriteEndObject();
    }

    static void Rect(Utf8JsonWriter json, string name, int x, int y, int width, int height)
    {
        json.WriteStartObject(name);
        json.WriteNumber("x", x);
        json.WriteNumber("y", y);
        json.WriteNumber("w", width);
        json.WriteNumber("h", height);
        json.WriteEndObject();
    }

    static void Size(Utf8JsonWriter json, string name, int width, int height)
    {
        json.WriteStartObject(name);
        json.WriteNumber("w", width);
        json.WriteNumber("h", height);
        json.WriteEndObject();
    }
}
