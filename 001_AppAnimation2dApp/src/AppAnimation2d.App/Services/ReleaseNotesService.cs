/*
 * Parses the bundled release-notes asset on first access of Notes and caches the result in a
 * static field. ForCurrent picks the entry for the running build's version and its lines in the
 * active language, returning an empty list when either lookup yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Platform;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core.Update;

namespace AppAnimation2d.App.Services;

// Reads the in-app bulletin bundled as a compiled Avalonia asset, so the
// build is never modified by the release workflow.
public static class ReleaseNotesService
{
    private static readonly Uri Asset =
        new("avares://AppAnimation2d.App/Assets/ReleaseNotes/release-notes.json");

    private static ReleaseNotes? _notes;

    public static ReleaseNotes Notes => _notes ??= Load();

    public static IReadOnlyList<string> ForCurrent()
        => Notes.Find(AppBuild.Version)?.For(Loc.Instance.ActiveLanguage)
            ?? System.Array.Empty<string>();

    private static ReleaseNotes Load()
    {
        try
        {
            using var stream = AssetLoader.Open(Asset);
            using var reader = new StreamReader(stream);
            return ReleaseNotes.Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is IOException
            or InvalidOperationException)
        {
            // Only IO and invalid-operation failures fall back to empty notes, which are cached as
            // well, so the asset is not reopened.
            return ReleaseNotes.Empty;
        }
    }
}
