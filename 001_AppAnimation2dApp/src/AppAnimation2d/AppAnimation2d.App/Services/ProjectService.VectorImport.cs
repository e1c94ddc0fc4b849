/*
 * Lets the user pick one SVG, PDF or AI file and returns its name and full contents. The picker
 * filter is built from VectorExtensions. The stream length is checked against a 64 MiB cap before
 * any bytes are copied. Open and read failures are shown as an error and give null.
 */
using System.Linq;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Autosave;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Story;
using AppAnimation2d.App.Localization;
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
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes, compared with the stream length before reading.
    /// </summary>
    private const long MaxVectorBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Picker patterns such as "*.svg" are built from this list, so adding an extension here also
    /// adds it to the filter.
    /// </summary>
    public static readonly string[] VectorExtensions = [".svg", ".pdf", ".ai"];

    /// <summary>One vector file, read whole and named with its extension; null when nothing usable was picked.</summary>
    public async Task<ImageFileData?> PickVectorAsync()
    {
        var provider = StorageProvider();
        // Without a storage provider no dialog can open, so the method returns null.
        if (provider is null)
        {
            return null;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("vector.dialog.open"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("vector.type")) { Patterns = VectorExtensions.Select(e => "*" + e).ToArray() }]
        });
        if (files.Count == 0)
        {
            return null;
        }
        try
        {
            await using Stream stream = await files[0].OpenReadAsync();
            // The length is checked before copying, so an oversized file is rejected without
            // reading its contents.
            if (stream.Length > MaxVectorBytes)
            {
                await ShowErrorAsync(Loc.F("vector.error.big", files[0].Name));
                return null;
            }
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            // The picked name keeps its extension, which is the only hint of the format that goes
            // with the bytes.
            return new ImageFileData(files[0].Name, memory.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ShowErrorAsync(Loc.F("vector.error.open", ex.Message));
            return null;
        }
    }
}
