/*
 * Exports the storyboard as an MP4 animatic or as printable sheets. Both exports return at once
 * for an empty storyboard, ask for a save path and add the expected extension. They report
 * file-system failures in a message and do not throw them. The animatic needs ffmpeg from
 * EnsureFfmpegAsync, builds a separate project with AnimaticBuilder on a worker thread, and
 * encodes it through EncodeAsync with sound from the original project. Sheets are written either
 * as one PDF or as PNG pages rendered one after another.
 */
using System.IO;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Story;
using AppAnimation2d.App.Views;
using AppAnimation2d.Rendering;
using AppAnimation2d.Core.Video;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace AppAnimation2d.App.Services;

public sealed partial class ProjectService
{
    private const string PngExtension = ".png";
    private const string PdfExtension = ".pdf";

    /// <summary>The storyboard as an MP4 animatic; the sound comes from the project itself.</summary>
    public async Task ExportAnimaticAsync(AnimationProject project, bool numbers)
    {
        // An empty storyboard has nothing to export, and no dialog is shown.
        if (project.Storyboard.Count == 0)
        {
            return;
        }
        try
        {
            // Null means ffmpeg could not be found or installed and the user has already been
            // told, so the export just stops.
            string? ffmpeg = await EnsureFfmpegAsync();
            if (ffmpeg is null)
            {
                return;
            }
            var type = new FilePickerFileType(Loc.T("file.type.mp4")) { Patterns = ["*.mp4"] };
            string? picked = await PickSavePathAsync("file.dialog.animatic", type, project.Name + Loc.T("story.animatic.suffix"), Mp4Extension);
            if (picked is null)
            {
                return;
            }
            // For example, "board" becomes "board.mp4", while "BOARD.MP4" is kept as it is because
            // the check ignores case.
            string path = picked.EndsWith(Mp4Extension, StringComparison.OrdinalIgnoreCase) ? picked : picked + Mp4Extension;
            AnimationProject animatic = await Task.Run(() => AnimaticBuilder.Build(project, numbers));
            // The original project is passed as the audio source, so the mix comes from it and not
            // from the built animatic.
            await EncodeAsync(animatic, ffmpeg, path, project);
        }
        catch (FfmpegException ex)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), FfmpegMessage(ex));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("file.error.export.mp4", ex.Message));
        }
    }

    /// <summary>The storyboard as sheets: PNG, one file or one per page numbered after the chosen name;
    /// or, when a .pdf name is chosen, one A4 PDF with every page.</summary>
    public async Task ExportStorySheetAsync(AnimationProject project)
    {
        if (project.Storyboard.Count == 0)
        {
            return;
        }
        try
        {
            var type = new FilePickerFileType(Loc.T("file.type.png")) { Patterns = ["*.png"] };
            // Both PNG and PDF types are offered, and the name defaults to the PNG extension.
            string? picked = await PickSavePathAsync("file.dialog.storysheet", [type, FilePickerFileTypes.Pdf],
                project.Name + Loc.T("story.sheet.suffix"), PngExtension);
            if (picked is null)
            {
                return;
            }
            var text = new StorySheetText(project.Name, Loc.T("story.action"), Loc.T("story.dialogue"), Loc.T("story.notes"),
                Loc.T("story.sheet.page"), Loc.T("story.sheet.seconds"));
            // The page count is taken before the format is chosen, so the closing message reports
            // it for the PDF as well.
            int pages = StorySheetRenderer.PageCount(project);
            string path;
            // A name ending in .pdf, in any case, selects the single PDF; any other name is
            // treated as PNG.
            if (picked.EndsWith(PdfExtension, StringComparison.OrdinalIgnoreCase))
            {
                path = picked;
                // The PDF is written on a worker thread, and the using declaration closes the file
                // whether Write returns or throws.
                await Task.Run(() =>
                {
                    using var output = File.Create(path);
                    StorySheetPdf.Write(project, text, output);
                });
            }
            else
            {
                path = picked.EndsWith(PngExtension, StringComparison.OrdinalIgnoreCase) ? picked : picked + PngExtension;
                for (int page = 0; page < pages; page++)
                {
                    // With three pages and "board.png", the files are board-1.png, board-2.png and
                    // board-3.png; with one page the chosen name is used as it is.
                    string target = pages == 1 ? path : Path.ChangeExtension(path, null) + $"-{page + 1}{PngExtension}";
                    // Each page is rendered on a worker thread and written before the next page
                    // starts, so only one page's bytes are held at a time.
                    byte[] png = await Task.Run(() => StorySheetRenderer.RenderPng(project, page, text));
                    await File.WriteAllBytesAsync(target, png);
                }
            }
            // For PNG output the reported path is the base name, not the numbered files.
            await ShowMessageAsync(Loc.T("story.sheet.exported.title"), Loc.F("story.sheet.exported.body", pages, path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("story.sheet.error", ex.Message));
        }
    }
}
