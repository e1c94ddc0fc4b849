using System.IO;
using System.IO.Compression;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Core;

/// <summary>Un fotograma dibujado de una capa y la entrada que guarda sus trazos o sus píxeles.
/// Dos fotogramas que sostienen el mismo dibujo nombran la misma entrada.</summary>
internal sealed record CelData(int Frame, string Entry);

/// <summary>Un dibujo de la biblioteca de la capa: su nombre y la entrada de sus trazos.</summary>
internal sealed record DrawingData(string Name, string Entry);

/// <summary>
/// Una capa como la lleva el archivo: nombre, visibilidad y candado, su aspecto (la imagen de
/// referencia aparte, como <see cref="ImageData"/>), su paleta, sus fotogramas, su movimiento, su
/// rig y su biblioteca de dibujos.
/// </summary>
internal sealed record LayerData(
    string Name,
    bool Visible,
    bool Locked,
    bool Raster,
    float Opacity,
    ImageData? Image,
    bool ExportImage,
    uint Card,
    bool Guide,
    float Distance,
    bool KeepSize,
    bool DistanceAnimated,
    bool FacesCamera,
    DepthPlane Plane,
    Guid? Palette,
    CelData[]? Cels,
    GraphKeyFile[]? Keys,
    RigFile? Rig,
    bool ShowDeformers = true,
    DrawingData[]? Library = null);

/// <summary>
/// Lo que una capa guarda en el archivo y su lectura de vuelta. Los trazos y los píxeles salen
/// como entradas propias (ver <see cref="ProjectStrokes"/>); la imagen de referencia, por
/// <see cref="ProjectImages"/>; el rig, por <see cref="ProjectRigs"/>.
/// </summary>
internal static class ProjectLayers
{
    private const string Damaged = "El archivo del proyecto está dañado: ";

    /// <summary>
    /// Fotografía de la capa número <paramref name="index"/>. Las entradas binarias van a
    /// <paramref name="drawings"/> (trazos y píxeles) y a <paramref name="images"/> (la imagen).
    /// </summary>
    public static LayerData Capture(Layer layer, int index, List<ImageFile> drawings, List<ImageFile> images)
    {
        string folder = $"layers/l{index}/";
        var (image, file) = ProjectImages.Capture(layer, index);
        if (file is not null) images.Add(file);

        var cels = new List<CelData>();
        if (layer.IsRaster)
        {
            RasterCel? held = null;
            string? heldEntry = null;
            foreach (int frame in layer.RasterFrames)
            {
                RasterCel? cel = layer.PeekRaster(frame);
                if (cel is not { HasPixels: true }) continue;
                if (held is null || heldEntry is null || !cel.SharesPixelsWith(held))
                {
                    heldEntry = $"{folder}r{frame}.bin";
                    drawings.Add(new ImageFile(heldEntry, ProjectStrokes.WriteRaster(cel)));
                }
                held = cel;
                cels.Add(new CelData(frame, heldEntry));
            }
        }
        else
        {
            // Todo fotograma que sostiene el mismo dibujo, vecino o no, nombra la misma entrada.
            var written = new List<(IReadOnlyList<Stroke> Strokes, string Entry)>();
            foreach (int frame in layer.CelFrames)
            {
                DrawingDocument? cel = layer.PeekCel(frame);
                if (cel is not { Strokes.Count: > 0 }) continue;
                string? heldEntry = written.FirstOrDefault(w => Layer.SameDrawing(w.Strokes, cel.Strokes)).Entry;
                if (heldEntry is null)
                {
                    heldEntry = $"{folder}f{frame}.bin";
                    drawings.Add(new ImageFile(heldEntry, ProjectStrokes.Write(cel.Snapshot())));
                    written.Add((cel.Strokes, heldEntry));
                }
                cels.Add(new CelData(frame, heldEntry));
            }
        }

        var library = new DrawingData[layer.DrawingLibrary.Count];
        for (int i = 0; i < library.Length; i++)
        {
            LibraryDrawing drawing = layer.DrawingLibrary[i];
            string entry = $"{folder}d{i}.bin";
            drawings.Add(new ImageFile(entry, ProjectStrokes.Write(drawing.Strokes.Select(s => s.Snapshot()).ToArray())));
            library[i] = new DrawingData(drawing.Name, entry);
        }

        LayerLook look = layer.Look;
        return new LayerData(layer.Name, layer.IsVisible, layer.IsLocked, layer.IsRaster, look.Opacity, image,
            look.ExportImage, look.Card, look.Guide, look.Distance, look.KeepSize, look.DistanceAnimated,
            look.FacesCamera, look.Plane, layer.PaletteId, [.. cels],
            layer.HasMotion ? ProjectGraphFile.KeyFiles(layer.Keys) : null,
            ProjectRigs.Capture(layer.Rig), layer.ShowDeformers, library.Length == 0 ? null : library);
    }

    /// <summary>
    /// Vuelve a montar la capa desde el archivo, sin pasos de deshacer propios que valgan: quien
    /// carga limpia la historia al final. Una entrada que falta o no se lee tumba la apertura.
    /// </summary>
    public static async Task RestoreAsync(Layer layer, LayerData data, ZipArchive zip, CancellationToken cancellationToken)
    {
        if (data.Raster) layer.MakeRaster();
        layer.StoreName(data.Name ?? "");
        layer.StoreVisible(data.Visible);
        layer.RestoreLocked(data.Locked);

        await ProjectImages.RestoreAsync(layer, data.Opacity, data.Image, data.ExportImage, data.Card, data.Guide, zip,
            cancellationToken);
        layer.RestoreDistance(data.Distance);
        layer.RestoreKeepSize(data.KeepSize);
        layer.RestoreDistanceAnimated(data.DistanceAnimated);
        layer.RestoreFacesCamera(data.FacesCamera);
        layer.RestoreDepthPlane((int)data.Plane);
        if (data.Palette is { } palette) layer.RestorePaletteLink(palette);

        // Los fotogramas que nombran la misma entrada vuelven a compartir el dibujo.
        var strokesRead = new Dictionary<string, List<Stroke>>();
        var rastersRead = new Dictionary<string, RasterCel>();
        foreach (CelData cel in data.Cels ?? [])
        {
            if (cel is null || cel.Frame < 0 || cel.Frame >= AnimationProject.MaxFrames || cel.Entry is null)
                throw new InvalidDataException(Damaged + "una capa tiene un fotograma fuera de rango.");
            if (data.Raster)
            {
                if (rastersRead.TryGetValue(cel.Entry, out RasterCel? shared))
                {
                    layer.ShareRaster(cel.Frame, shared);
                    continue;
                }
                RasterCel target = layer.Raster(cel.Frame);
                foreach (var (key, pixels) in await ProjectStrokes.ReadRasterAsync(Entry(zip, cel.Entry), cancellationToken))
                    target.SetTile(key, pixels);
                rastersRead[cel.Entry] = target;
            }
            else
            {
                if (!strokesRead.TryGetValue(cel.Entry, out List<Stroke>? strokes))
                    strokesRead[cel.Entry] = strokes = await ProjectStrokes.ReadAsync(Entry(zip, cel.Entry), cancellationToken);
                if (strokes.Count > 0) layer.Cel(cel.Frame).ReplaceWith(strokes);
            }
        }

        if (data.Library is { Length: > 0 } library)
        {
            var items = new LibraryDrawing[library.Length];
            for (int i = 0; i < items.Length; i++)
            {
                DrawingData drawing = library[i]
                    ?? throw new InvalidDataException(Damaged + "la biblioteca de una capa tiene un hueco.");
                List<Stroke> strokes = await ProjectStrokes.ReadAsync(Entry(zip, drawing.Entry), cancellationToken);
                // El dibujo que un fotograma sostiene vuelve a ser el de ese fotograma, como antes de guardar.
                items[i] = new LibraryDrawing(drawing.Name,
                    [.. strokesRead.Values.FirstOrDefault(read => Layer.SameDrawing(read, strokes)) ?? strokes]);
            }
            layer.RestoreDrawingLibrary(items);
        }

        if (data.Keys is { Length: > 0 } stored)
        {
            MotionKey[] keys = ProjectGraphFile.MotionKeys(stored);
            layer.PasteKeys(keys, keys[0].Frame);
        }

        if (data.Rig is null) layer.RestoreRig(null, data.ShowDeformers);
        else ProjectRigs.Restore(layer, data.Rig, data.ShowDeformers);
    }

    private static ZipArchiveEntry Entry(ZipArchive zip, string? name) =>
        (name is null ? null : zip.GetEntry(name))
        ?? throw new InvalidDataException(Damaged + "falta el dibujo de una capa.");
}
