/*
 * Exercises the colour features through MainViewModel and its Colors and Inspector models:
 * palettes made, extended and saved to the library, palettes pulled from a picture or from stroke
 * colours, and colour cards edited in the inspector. MediaTestEnvironment encodes a small PNG in
 * memory with SkiaSharp, so import and extraction work on a picture with known colour blocks. Each
 * test builds its own view model and disposes it at the end. SettingsService.Current is shared
 * across the process, so the library test counts saved palettes relative to those present when it
 * starts.
 */
using Avalonia.Headless.XUnit;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Tests;

/// <summary>The pictures the colour and media jobs import (settings and the store go to the temp folder
/// SettingsJobTests.cs names for the whole test assembly).</summary>
internal static class MediaTestEnvironment
{
    /// <summary>A small PNG: white, a red block on the left half, a blue block on the right.</summary>
    public static byte[] Picture(int width = 64, int height = 48)
    {
        // The bitmap is drawn with an SKCanvas and encoded at PNG quality 100. With the default
        // 64×48 size, the red block spans x 4–28 and y 4–44, and the blue block spans x 36–60;
        // both are inset from the edges and from the midline. SKCanvas.DrawRect takes x, y, width
        // and height.
        using var bitmap = new SKBitmap(width, height);
        // The inner using block disposes the canvas before the bitmap is encoded.
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var red = new SKPaint { Color = new SKColor(0xD0, 0x30, 0x30) };
            using var blue = new SKPaint { Color = new SKColor(0x30, 0x60, 0xD0) };
            canvas.DrawRect(4, 4, width / 2 - 8, height - 8, red);
            canvas.DrawRect(width / 2 + 4, 4, width / 2 - 8, height - 8, blue);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        // ToArray copies the encoded bytes out, so the returned array outlives the disposed
        // SKData.
        return data.ToArray();
    }
}

/// <summary>The colour panel, palettes pulled from pictures and strokes, colour cards and
/// tag colours, driven through the view models as the Color panel and the inspector drive them.</summary>
public class ColourJobTests
{
    [AvaloniaFact]
    public void Palette_panel_makes_a_palette_adds_harmony_and_a_variant_and_saves_it_to_the_library()
    {
        var vm = new MainViewModel();
        var colors = vm.Colors;
        // Counted before the test runs, since other tests may already have saved palettes; a null
        // library counts as zero.
        int saved = SettingsService.Current.SavedPalettes?.Length ?? 0;

        colors.NewPaletteCommand.Execute(null);
        var palette = Assert.Single(vm.Project.Palettes.Palettes);
        // A new palette is linked to the active layer at once.
        Assert.Equal(palette.Id, vm.ActiveLayer.PaletteId);
        int before = palette.Swatches.Count;

        colors.AddHarmonyCommand.Execute(null);
        // A harmony adds exactly one swatch per colour in HarmonyColors.
        Assert.Equal(before + colors.HarmonyColors.Count, palette.Swatches.Count);

        colors.NewVariantCommand.Execute(null);
        Assert.Equal(2, vm.Project.Palettes.Palettes.Count);

        // The library takes it at once; the file write goes on behind (not awaited: other tests' saves share its lock).
        _ = colors.SaveToLibraryCommand.ExecuteAsync(null);
        // This check runs right after the command starts, so the library entry must be added
        // before the command's first await.
        Assert.Equal(saved + 1, SettingsService.Current.SavedPalettes!.Length);
        Assert.Equal(colors.CurrentPalette!.Swatches.Count, SettingsService.Current.SavedPalettes[^1].Colors.Length);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void AddSwatch_with_no_palette_linked_makes_one_around_the_colour_instead_of_writing_into_another()
    {
        var vm = new MainViewModel();
        // A palette that exists but is not linked to the active layer, holding one swatch.
        var other = vm.Project.Palettes.Create("Other", [0xFF112233u]);

        vm.Colors.AddSwatchCommand.Execute(null);

        Assert.Equal(2, vm.Project.Palettes.Palettes.Count);
        // The unlinked palette is left with its single swatch.
        Assert.Single(other.Swatches);
        Assert.NotEqual(other.Id, vm.ActiveLayer.PaletteId);
        // The new palette is linked to the layer, and its first swatch is the current colour.
        Assert.Equal(vm.Colors.Current.Color.ToUInt32(), vm.ActiveLayer.LinkedPalette!.Swatches[0].Color);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Extract_from_the_layers_reference_picture_links_a_palette_of_its_colours()
    {
        var vm = new MainViewModel();
        await vm.ImportImagesAsync([new ImageFileData("ref", MediaTestEnvironment.Picture())],
            MainViewModel.ImageImportMode.Reference);
        // Picks the layer the reference import created, the one holding an image.
        vm.ActiveLayer = vm.Project.Layers.First(l => l.Image is not null);

        await vm.ExtractLayerPaletteCommand.ExecuteAsync(null);

        var palette = vm.ActiveLayer.LinkedPalette;
        Assert.NotNull(palette);
        // The mask tests that the red channel is above A0 and the blue channel below 60. This
        // matches the picture's red block (D0, 30, 30) while allowing for colours that extraction
        // has shifted.
        Assert.Contains(palette!.Swatches, s => (s.Color & 0xFF0000) > 0xA00000 && (s.Color & 0xFF) < 0x60);   // the red
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Extract_from_a_file_that_is_not_an_image_makes_no_palette()
    {
        var vm = new MainViewModel();

        // The bytes are plain text, so they cannot be read as an image.
        await vm.Colors.ExtractFromBytesAsync("notes", "not an image"u8.ToArray());

        Assert.Empty(vm.Project.Palettes.Palettes);
        Assert.Null(vm.ActiveLayer.PaletteId);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Palette_from_the_layers_strokes_holds_each_stroke_colour_once()
    {
        var vm = new MainViewModel();
        var cel = vm.ActiveLayer.Cel(0);
        // Red appears twice, so the palette must drop the duplicate and keep two swatches.
        foreach (uint c in new[] { 0xFFFF0000u, 0xFF00FF00u, 0xFFFF0000u })
        {
            var s = new Stroke(c, 3f, false);
            s.Add(new StrokePoint(10, 10, 1));
            s.Add(new StrokePoint(40, 30, 1));
            cel.Add(s);
        }

        vm.Colors.PaletteFromLayerCommand.Execute(null);

        var palette = Assert.Single(vm.Project.Palettes.Palettes);
        Assert.Equal(2, palette.Swatches.Count);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Colour_card_takes_a_typed_colour_and_a_tag_and_a_bad_hex_leaves_it_as_it_was()
    {
        var vm = new MainViewModel();
        vm.AddColorCardCommand.Execute(null);
        var card = vm.ActiveLayer;
        Assert.True(card.IsColorCard);
        var inspector = vm.Inspector;
        inspector.Inspect(card.Node);                     // as a click on its timeline row does

        inspector.CardHex = "#FFE0A0";
        // A six-digit hex is taken with a full alpha byte added: #FFE0A0 becomes 0xFFFFE0A0.
        Assert.Equal(0xFFFFE0A0u, card.Card);

        inspector.CardHex = "not a colour";
        // The bad text is ignored and the last good colour stays.
        Assert.Equal(0xFFFFE0A0u, card.Card);

        // Index 3 needs at least four chips. A picked chip sets the node's colour in the project
        // graph.
        var chip = inspector.ColorChips[3];
        inspector.PickColorCommand.Execute(chip);
        Assert.Equal(chip.Argb, vm.Project.Graph.ColorOf(card.Node));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_locked_colour_card_keeps_its_colour()
    {
        var vm = new MainViewModel();
        vm.AddColorCardCommand.Execute(null);
        var card = vm.ActiveLayer;
        uint was = card.Card;
        card.IsLocked = true;
        vm.Inspector.Inspect(card.Node);

        // The hex is refused because the card is locked.
        vm.Inspector.CardHex = "#102030";

        Assert.Equal(was, card.Card);
        vm.Dispose();
    }
}
