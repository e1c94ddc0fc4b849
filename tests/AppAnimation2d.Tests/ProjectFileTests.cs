/*
 * Runs the .a2d file end to end. A project with vector and raster layers, audio with a variant,
 * storyboard panels and a node graph goes through ProjectFile.SaveAsync and LoadAsync, and each
 * part is compared after loading. Further tests damage a saved zip in several ways, cancel a save,
 * and drive AutosavePath, RecoveryScan and RecoveryLoader against fresh temp folders. The last
 * test imports a saved character into a scene, moves the folder, and checks the link's state
 * before and after an update that adds a layer.
 */
using System.IO.Compression;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Autosave;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Tests;

// Job: the .a2d file (ProjectFile) carries the whole project through save and open, autosave and
// recovery, and character import (ProjectService, MainViewModel call it).
public class ProjectFileTests
{
    /// <summary>
    /// Every call makes a new temp subdirectory, so tests never see each other's files; nothing
    /// here removes it.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("a2d").FullName;

    private static Stroke Line(float x0, float y0, float x1, float y1)
    {
        var stroke = new Stroke(0xFF102030, 4f, false);
        // Only the first point gets pressure 0.5; the save-and-load test reads that value back
        // from frame 0's stroke.
        stroke.Add(new StrokePoint(x0, y0, 0.5f));
        stroke.Add(new StrokePoint(x1, y1));
        stroke.Seal();
        return stroke;
    }

    /// <summary>
    /// A one-layer project named by the caller, with one stroke on frame 0; it is used as a plain
    /// save target and as a character file.
    /// </summary>
    private static AnimationProject Character(string layer)
    {
        var project = new AnimationProject();
        project.Layers[0].Name = layer;
        project.Layers[0].Cel(0).Add(Line(1, 2, 3, 4));
        return project;
    }

    [Fact]
    public async Task SaveThenLoad_GivesBackLayersAudioStoryboardAndGraph()
    {
        var path = Path.Combine(Folder(), "scene.a2d");
        var project = new AnimationProject { Name = "scene" };
        // Twelve frames at 12 fps, read back as the pair (12, 12).
        project.SetFrameCount(12);
        project.AuthorFps = 12;
        var ink = project.Layers[0];
        ink.Name = "ink";
        ink.Cel(0).Add(Line(10, 20, 30, 40));
        // Holding frame 0 through 2 gives cels at 0, 1 and 2; with the drawing at 5 the loaded
        // layer lists [0, 1, 2, 5], and frame 2 continues the drawing.
        ink.Hold(0, 2);
        ink.Cel(5).Add(Line(50, 60, 70, 80));
        // A key at frame 4 with offset (15, −3); KeyAt(4) must give these values after loading.
        ink.SetKey(4, 15f, -3f);
        ink.LinkPalette(project.Palettes.Create("skin", [0xFFAA0000, 0xFF00AA00]).Id);
        ink.SetImage(new ReferenceImage("ref.png", [1, 2, 3, 4, 5], 2, 3, 7f, 8f, 1.5f));

        var paint = project.AddRasterLayer("paint");
        var edit = paint.BeginRasterEdit(3);
        // Two RGBA pixels at (4,5) and (5,5), red then blue; after loading PixelAt reads them as
        // 0xFFFF0000 and 0xFF0000FF, so byte order R,G,B,A comes back as a packed ARGB value.
        edit.DrawPixels(4, 5, 2, 1, [255, 0, 0, 255, 0, 0, 255, 255]);
        edit.Commit();
        // Holding raster frame 3 through 4 is what makes ContinuesDrawing(4) true on the loaded
        // raster layer.
        paint.Hold(3, 4);

        // Imported the way MainViewModel.ImportAudioAsync does, the decoder's length set by hand.
        var wav = new MemoryStream();
        WavWriter.WriteHeader(wav, 100, WavFormat.Pcm24);
        wav.Write(new byte[600]);
        var asset = new AudioAsset(Guid.NewGuid(), "voice", ".wav", wav.ToArray());
        // The length is set by hand and must come back as LengthSamples 100.
        asset.SetLength(100);
        project.Audio.AddAsset(asset);
        // Only its slowed variant (ProjectService.CreateVariantAsync) is on the timeline; the origin stays with it.
        var slow = new AudioAsset(Guid.NewGuid(), "voice slow", ".flac", [7, 7, 7]) { Variant = new(asset.Id, 0.5f, 2f) };
        slow.SetLength(200);
        project.Audio.AddAsset(slow);
        // The clip's position and asset go through the file unchanged: the loaded audio holds a
        // single track with a single clip equal to this one.
        var clip = AudioImport.Place(project.Audio, slow, "voice", 48);

        var panel = project.Storyboard.Add(30);
        project.Storyboard.SetDialogue(panel, "hola");
        project.Storyboard.DrawingOf(panel).Add(Line(1, 1, 9, 9));
        // Inserted at index 0, the ten-frame blank panel comes before the dialogue panel, so the
        // loaded order is [blank, panel].
        var blank = project.Storyboard.Insert(0, 10);

        var peg = project.AddNode(NodeKind.Peg, "peg", 100, 50);
        // Port 0 of the peg into port 0 of the ink layer's node; Edges renders this as "peg.0 ->
        // ink.0".
        Assert.Equal(ConnectResult.Ok, project.ConnectNodes(peg, 0, ink.Node, 0));

        // Saved as ProjectService.SaveQuietAsync does, with the preview the recent list shows
        // (ThumbnailRenderer is not in the build yet: a few bytes stand for its PNG).
        byte[] preview = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
        // The preview bytes go into the zip and ProjectThumb.ReadAsync must return them byte for
        // byte.
        await ProjectFile.SaveAsync(project, path, default, preview);
        var loaded = await ProjectFile.LoadAsync(path);
        using (var zip = ZipFile.OpenRead(path))
            Assert.Equal(preview, await ProjectThumb.ReadAsync(zip));

        Assert.Equal("scene", loaded.Name);
        Assert.Equal((12, 12), (loaded.FrameCount, loaded.AuthorFps));
        Assert.Equal(["ink", "paint"], loaded.Layers.Select(l => l.Name));
        var inkBack = loaded.Layers[0];
        Assert.Equal([0, 1, 2, 5], inkBack.CelFrames);
        Assert.True(inkBack.ContinuesDrawing(2));
        Assert.Equal((15f, -3f), (inkBack.KeyAt(4)!.X, inkBack.KeyAt(4)!.Y));
        // Stroke points are compared through snapshots, so the test covers both coordinates and
        // their order.
        Assert.Equal(ink.Cel(5).Strokes[0].Snapshot().Points, inkBack.Cel(5).Strokes[0].Snapshot().Points);
        Assert.Equal(0.5f, inkBack.Cel(0).Strokes[0].Snapshot().Points[0].Pressure);
        Assert.Equal([0xFFAA0000, 0xFF00AA00], inkBack.LinkedPalette!.Swatches.Select(w => w.Color));
        Assert.Equal(ink.Image!.Data, inkBack.Image!.Data);
        Assert.Equal((7f, 8f, 1.5f), (inkBack.Image.X, inkBack.Image.Y, inkBack.Image.Scale));

        var paintBack = loaded.Layers[1];
        Assert.True(paintBack.IsRaster);
        Assert.Equal(0xFFFF0000u, paintBack.PeekRaster(3)!.PixelAt(4, 5));
        Assert.Equal(0xFF0000FFu, paintBack.PeekRaster(3)!.PixelAt(5, 5));
        Assert.True(paintBack.ContinuesDrawing(4));

        var assetBack = loaded.Audio.FindAsset(asset.Id)!;
        Assert.Equal(asset.Data, assetBack.Data);
        Assert.Equal(100, assetBack.LengthSamples);
        Assert.Equal(slow.Variant, loaded.Audio.FindAsset(slow.Id)!.Variant);
        Assert.Equal(clip, Assert.Single(Assert.Single(loaded.Audio.Tracks).Clips));

        Assert.Equal([blank, panel], loaded.Storyboard.Panels.Select(p => p.Id));
        var panelBack = loaded.Storyboard.Panels[1];
        Assert.Equal((30, "hola"), (panelBack.DurationFrames, panelBack.Dialogue));
        Assert.Single(loaded.Storyboard.DrawingOf(panel).Strokes);
        Assert.Empty(loaded.Storyboard.DrawingOf(blank).Strokes);

        Assert.Contains("peg.0 -> ink.0", Edges(loaded));
        Assert.Equal(Edges(project), Edges(loaded));
    }

    /// <summary>
    /// Each edge becomes text of node names and ports and the list is sorted, so two graphs compare
    /// equal by name and wiring, whatever order their edges are stored in.
    /// </summary>
    private static string[] Edges(AnimationProject project)
    {
        var graph = project.Graph;
        var edges = new List<string>();
        foreach (var e in graph.Edges)
            edges.Add($"{graph.NameOf(e.From)}.{e.FromPort} -> {graph.NameOf(e.To)}.{e.ToPort}");
        return [.. edges.Order()];
    }

    [Theory]
    [InlineData("not a zip")]
    [InlineData("no document")]
    [InlineData("truncated")]
    [InlineData("document not json")]
    [InlineData("drawing missing")]
    public async Task Load_DamagedFile_ThrowsInvalidData(string damage)
    {
        var folder = Folder();
        var path = Path.Combine(folder, "bad.a2d");
        await ProjectFile.SaveAsync(Character("ink"), path);
        // "not a zip" overwrites the file with text; "truncated" keeps only the first half of the
        // bytes, losing the zip's end; the rest edit entries inside the archive.
        if (damage == "not a zip")
            await File.WriteAllTextAsync(path, "hello, not a project");
        else if (damage == "truncated")
        {
            var bytes = await File.ReadAllBytesAsync(path);
            await File.WriteAllBytesAsync(path, bytes[..(bytes.Length / 2)]);
        }
        else
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
            // "drawing missing" deletes the layers/l0/f0.bin entry; "no document" and "document
            // not json" delete project.json, and the latter writes it back as unterminated JSON.
            var entry = damage == "drawing missing" ? "layers/l0/f0.bin" : "project.json";
            zip.GetEntry(entry)!.Delete();
            if (damage == "document not json")
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write("{ \"Layers\": [ 3");
        }

        // Assert.ThrowsAsync wants exactly InvalidDataException, so every kind of damage must
        // surface as that type and not as a zip or JSON exception.
        await Assert.ThrowsAsync<InvalidDataException>(() => ProjectFile.LoadAsync(path));
    }

    // A save that does not finish leaves the file that was there, and no half-written file beside it.
    [Fact]
    public async Task Save_Cancelled_KeepsThePreviousFile()
    {
        var folder = Folder();
        var path = Path.Combine(folder, "scene.a2d");
        await ProjectFile.SaveAsync(Character("first"), path);
        var before = await File.ReadAllBytesAsync(path);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ProjectFile.SaveAsync(Character("second"), path, new CancellationToken(true)));

        Assert.Equal(before, await File.ReadAllBytesAsync(path));
        // The folder must hold only the original file, so any temporary file written during the
        // save is gone.
        Assert.Equal([path], Directory.GetFiles(folder));
    }

    // Recovery as ProjectService.RecoverAsync runs it: a snapshot that won't load is set aside.
    [Fact]
    public async Task Recovery_DamagedSnapshot_FailsAndIsSetAside()
    {
        var snapshot = AutosavePath.ForUnsaved(Folder(), Guid.NewGuid());
        await File.WriteAllTextAsync(snapshot, "torn");

        // A snapshot that fails to load comes back as a result with IsLoaded false and an Error,
        // not as an exception.
        var result = await RecoveryLoader.LoadAsync(snapshot);
        Assert.False(result.IsLoaded);
        Assert.NotNull(result.Error);
        await AutosavePath.QuarantineAsync(snapshot);

        Assert.False(File.Exists(snapshot));
        // After quarantine the snapshot's name is gone and exactly one file named after it with an
        // added extension remains.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(snapshot)!, Path.GetFileName(snapshot) + ".*"));
    }

    // Autosave: a saved project's snapshot sits beside it and is offered while newer; an unsaved
    // one goes into the store's folder under its identity and the startup scan finds it there.
    [Fact]
    public async Task Autosave_BesideSavedProject_OrInStoreFolder_IsFoundAndLoads()
    {
        var folder = Folder();
        var project = Character("ink");
        var saved = Path.Combine(folder, "drawing.a2d");
        await ProjectFile.SaveAsync(project, saved);
        // The project is backdated five minutes so the snapshots written next are newer than it.
        File.SetLastWriteTimeUtc(saved, DateTime.UtcNow.AddMinutes(-5));

        var unsaved = AutosavePath.UnsavedDirectoryFor(Path.Combine(folder, "store.db"));
        var id = Guid.NewGuid();
        var beside = AutosavePath.For(saved, unsaved, id);
        // With no project path the snapshot goes into the store folder under the document id,
        // which TryGetDocumentId later reads back from the path.
        var loose = AutosavePath.For(null, unsaved, id);
        Assert.Equal(saved + ".autosave", beside);
        // Passing a path that already is the autosave path returns it unchanged, so the suffix is
        // never added twice.
        Assert.Equal(beside, AutosavePath.For(beside, unsaved, id));
        await AutosavePath.WriteAsync(project, beside);
        await AutosavePath.WriteAsync(project, loose);

        var found = await RecoveryScan.CheckAsync(saved);
        Assert.Equal(saved, found!.Value.ProjectPath);
        var scan = Assert.Single(await RecoveryScan.ScanAsync(unsaved));
        // A snapshot found by the folder scan has no saved project, so OriginalMissing is true.
        Assert.True(scan.OriginalMissing);
        Assert.True(AutosavePath.TryGetDocumentId(scan.SnapshotPath, out var owner));
        Assert.Equal(id, owner);
        var recovered = await RecoveryLoader.LoadAsync(scan.SnapshotPath);
        Assert.Equal("ink", recovered.Project!.Layers[0].Name);

        // Saved after the snapshot: the project already holds the work.
        File.SetLastWriteTimeUtc(saved, DateTime.UtcNow.AddMinutes(5));
        // Now the project is newer than its snapshot, so CheckAsync offers nothing.
        Assert.Null(await RecoveryScan.CheckAsync(saved));
    }

    // Character import as MainViewModel.BringCharacterAsync / ApplyCharacterUpdatesAsync do it:
    // the link survives the scene's save, and a changed character file updates the group.
    [Fact]
    public async Task Character_ImportedLinkSurvivesSave_AndUpdateCountsTheNewLayer()
    {
        var folder = Folder();
        var file = Path.Combine(folder, "hero.a2d");
        await ProjectFile.SaveAsync(Character("body"), file);

        var scene = new AnimationProject();
        var import = scene.ImportCharacter(await ProjectFile.LoadAsync(file), "hero", CharacterFit.Center, default,
            CharacterOrigin.Of(file));
        // Exactly one scene layer sits under the import's group node: the character's single
        // "body" layer.
        Assert.Single(scene.Layers, l => scene.Graph.IsAncestor(import.Group, l.Node));
        var scenePath = Path.Combine(folder, "scene.a2d");
        await ProjectFile.SaveAsync(scene, scenePath);

        // The link is kept relative: the scene and its character move together.
        var moved = folder + "-moved";
        // The whole folder moves; the scene must find hero.a2d in the new place, which only works
        // if the link was stored relative to the scene.
        Directory.Move(folder, moved);
        file = Path.Combine(moved, "hero.a2d");
        scene = await ProjectFile.LoadAsync(Path.Combine(moved, "scene.a2d"));
        var link = Assert.Single(scene.LiveCharacterLinks);
        Assert.Equal(file, link.Origin.Path);
        Assert.Equal(CharacterLinkState.Current, AnimationProject.StateOf(link));

        var changed = Character("body");
        changed.AddLayer("arm").Cel(0).Add(Line(5, 5, 6, 6));
        await ProjectFile.SaveAsync(changed, file);
        // The timestamp is pushed a minute ahead so the rewritten file is clearly later than when
        // the link was made.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(CharacterLinkState.Changed, AnimationProject.StateOf(link));

        // The update compares old and new layers: the new "arm" counts as added, "body" is kept,
        // so Added is 1 and Removed 0.
        var update = scene.UpdateCharacter(link, await ProjectFile.LoadAsync(file), CharacterOrigin.Of(file));
        Assert.Equal(1, update.Added);
        Assert.Equal(0, update.Removed);
        // The link is taken afresh from LiveCharacterLinks for the group and state checks after
        // the update.
        var group = scene.LiveCharacterLinks.Single().Group;
        Assert.Equal(2, scene.Layers.Count(l => scene.Graph.IsAncestor(group, l.Node)));
        Assert.Equal(CharacterLinkState.Current, AnimationProject.StateOf(scene.LiveCharacterLinks.Single()));
    }
}
