/*
 * Runs the media jobs through the view models the menus and windows use, handing over picture or
 * SVG bytes where a file picker would. Imports build locked picture layers, image sequences,
 * vector layers or a 360 turn set. Tracing and the puppet assistants work on the active layer. The
 * render dialog fills the export queue, whose jobs run in the background and are polled until they
 * finish. Each test builds its own MainViewModel and disposes it, along with any wizard or
 * assistant it opened.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Import;
using AppAnimation2d.Core.Video;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.Tests;

/// <summary>Imports, tracing, the puppet assistants and the render dialog's queue,
/// driven through the view models the menus, panels and windows drive (the file pickers stand
/// aside: the tests hand over the bytes a picker would).</summary>
public class MediaJobTests
{
    /// <summary>
    /// Wraps the shared test picture's bytes under a given file name, as a picker would hand them
    /// over.
    /// </summary>
    private static ImageFileData Picture(string name) => new(name, MediaTestEnvironment.Picture());

    [AvaloniaTheory]
    [InlineData(MainViewModel.ImageImportMode.Reference, 0.5f, false)]
    [InlineData(MainViewModel.ImageImportMode.Background, 1f, true)]
    public async Task Import_image_makes_a_locked_picture_layer_see_through_and_unexported_only_as_reference(
        MainViewModel.ImageImportMode mode, float opacity, bool exported)
    {
        var vm = new MainViewModel();
        var active = vm.ActiveLayer;

        // Reference mode gives half opacity and keeps the picture out of export; Background gives
        // full opacity and exports it. Both lock the new layer.
        await vm.ImportImagesAsync([Picture("ref")], mode);

        var layer = Assert.Single(vm.Project.Layers, l => l.Image is not null);
        Assert.True(layer.IsLocked);
        Assert.Equal(opacity, layer.Opacity);
        Assert.Equal(exported, layer.ExportImage);
        Assert.Same(active, vm.ActiveLayer);             // the drawing layer stays the one drawn on
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Import_image_takes_twenty_files_at_most_and_skips_one_that_is_not_a_picture()
    {
        var vm = new MainViewModel();
        // There are 22 files, and the fourth is replaced by bytes that are not a picture. Only the
        // first twenty are taken, and the broken one among them is skipped, which leaves 19
        // picture layers.
        var files = Enumerable.Range(0, 22).Select(i => Picture("p" + i)).ToList();
        files[3] = new ImageFileData("broken", "not a png"u8.ToArray());

        await vm.ImportImagesAsync(files, MainViewModel.ImageImportMode.Reference);

        Assert.Equal(19, vm.Project.Layers.Count(l => l.Image is not null));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Image_sequence_is_placed_in_name_order_one_frame_each_and_lengthens_the_project()
    {
        var vm = new MainViewModel();
        var names = new[] { "walk10", "walk2", "walk1" };
        // Natural order compares the digits as numbers, so walk10 follows walk2 instead of coming
        // before it as in plain string order.
        var ordered = BitmapImport.NaturalOrder(names, n => n);
        Assert.Equal(new[] { "walk1", "walk2", "walk10" }, ordered);

        // The middle entry fails to decode but keeps its place in the result.
        var frames = BitmapImport.DecodeAll([MediaTestEnvironment.Picture(), "bad"u8.ToArray(), MediaTestEnvironment.Picture()],
            vm.Project.Canvas.Width, vm.Project.Canvas.Height);
        // The sequence starts two frames before the end, so its three frames run one past it and
        // the frame count grows to start + 3.
        int start = vm.Project.FrameCount - 2;
        var layer = BitmapImport.PlaceSequence(vm.Project, ordered[0], start, frames);

        Assert.Equal(start + 3, vm.Project.FrameCount);
        Assert.True(layer.PeekRaster(start) is { HasPixels: true });
        // The undecodable middle frame leaves a raster with no pixels between two that have them.
        Assert.False(layer.PeekRaster(start + 1) is { HasPixels: true });
        Assert.True(layer.PeekRaster(start + 2) is { HasPixels: true });
        vm.Dispose();
    }

    /// <summary>
    /// Group opacities of 0.5 over three shapes. The red rect inherits them, the blue rect sets its
    /// own fill opacity of 0.25, and the green line is stroked only.
    /// </summary>
    private const string GroupOpacitySvg = """
        <svg xmlns="http://www.w3.org/2000/svg" width="200" height="100" viewBox="0 0 200 100">
          <g fill-opacity="0.5" stroke-opacity="0.5">
            <rect x="10" y="10" width="60" height="60" fill="#ff0000" />
            <rect x="80" y="10" width="60" height="60" fill="#0000ff" fill-opacity="0.25" />
            <path d="M 150 10 L 190 60" fill="none" stroke="#00ff00" stroke-width="4" />
          </g>
        </svg>
        """;

    [AvaloniaFact]
    public void Svg_group_fill_and_stroke_opacity_reach_the_shapes_inside_and_a_shapes_own_replaces_it()
    {
        var doc = VectorImport.Read(Encoding.UTF8.GetBytes(GroupOpacitySvg));

        Assert.Equal(3, doc.Items.Count);
        Assert.Equal(0x80FF0000u, doc.Items[0].Fill);
        // 0.25 gives 0x40: the shape's own opacity replaces the group's instead of multiplying
        // with it, which would give 0x20.
        Assert.Equal(0x400000FFu, doc.Items[1].Fill);
        Assert.Equal(0x8000FF00u, doc.Items[2].Stroke);

        var vm = new MainViewModel();
        int before = vm.Project.Layers.Count;
        // The three items go onto one new layer, whose cel at the current frame holds a stroke
        // with the red half-alpha fill.
        var result = VectorLayers.Import(vm.Project, doc, vm.CurrentFrame, (name, i) => name ?? "Vector " + i);
        Assert.Equal(before + 1, vm.Project.Layers.Count);
        Assert.Contains(result.Layers[0].Cel(vm.CurrentFrame).Strokes, s => s.FillColor == 0x80FF0000u);
        vm.Dispose();
    }

    /// <summary>
    /// Builds an 820x280 sheet of four figures 200 apart (head centres at x 60, 260, 460, 660).
    /// Each is a head circle over a body rect in its own group. The first three get an eye offset
    /// by 20, 10 and -5 from the head's centre; the fourth gets none.
    /// </summary>
    private static string TurnSheet()
    {
        var sb = new StringBuilder("""<svg xmlns="http://www.w3.org/2000/svg" width="820" height="280" viewBox="0 0 820 280">""");
        int[] eyes = [20, 10, -5];
        for (int i = 0; i < 4; i++)
        {
            int x = 60 + i * 200;
            sb.Append($"""<g><circle cx="{x}" cy="80" r="40" fill="#f0c090"/><rect x="{x - 35}" y="125" width="70" height="120" fill="#3060c0"/>""");
            if (i < 3) sb.Append($"""<circle cx="{x + eyes[i]}" cy="70" r="6" fill="#000"/>""");
            sb.Append("</g>");
        }
        return sb.Append("</svg>").ToString();
    }

    [AvaloniaFact]
    public async Task Import_360_wizard_walks_its_four_steps_and_builds_layers_and_a_turn_pad()
    {
        var vm = new MainViewModel();
        Import360ViewModel? shown = null;
        vm.Import360Requested += m => shown = m;
        int before = vm.Project.Layers.Count;

        // Opening with the file raises Import360Requested with the same wizard the call returns.
        var wizard = vm.OpenImport360With(new ImageFileData("turn", Encoding.UTF8.GetBytes(TurnSheet())), 0);
        Assert.Same(wizard, shown);
        // Picking reads the sheet and fills the rows to choose from, which step one needs before
        // Next.
        await wizard.PickCommand.ExecuteAsync(null);
        Assert.NotEmpty(wizard.Rows);

        await wizard.NextCommand.ExecuteAsync(null);      // 1 -> 2: the row
        await wizard.NextCommand.ExecuteAsync(null);      // 2 -> 3: the preview plan
        Assert.NotNull(wizard.Plan);
        await wizard.NextCommand.ExecuteAsync(null);      // 3 -> 4: name and create
        Assert.Equal(4, wizard.Step);
        wizard.BuildCommand.Execute(null);

        Assert.True(wizard.IsBuilt);
        Assert.True(vm.Project.Layers.Count > before);
        Assert.False(string.IsNullOrEmpty(wizard.ResultText));
        wizard.Dispose();
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Import_360_with_a_file_that_is_not_vector_art_says_so_and_stays_on_step_one()
    {
        var vm = new MainViewModel();
        var wizard = vm.OpenImport360With(new ImageFileData("notes", "<html>not svg</html>"u8.ToArray()), 0);

        // HTML does not read as vector art, so Next stays off, the wizard stays on step one, and
        // the file text differs from the no-file message.
        await wizard.PickCommand.ExecuteAsync(null);

        Assert.False(wizard.CanGoNext);
        Assert.Equal(1, wizard.Step);
        Assert.NotEqual(AppAnimation2d.App.Localization.Loc.T("import360.nofile"), wizard.FileText);
        wizard.Dispose();
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Trace_turns_the_layers_picture_into_vector_shapes_on_a_new_layer_over_it()
    {
        var vm = new MainViewModel();
        // A reference import leaves the drawing layer active, so the picture layer is made active
        // by hand before tracing.
        await vm.ImportImagesAsync([Picture("pic")], MainViewModel.ImageImportMode.Reference);
        var picture = vm.Project.Layers.First(l => l.Image is not null);
        vm.ActiveLayer = picture;

        await vm.TraceImageCommand.ExecuteAsync(null);

        // Tracing adds a new layer and makes it the active one.
        var traced = vm.ActiveLayer;
        Assert.NotSame(picture, traced);
        var strokes = traced.Cel(vm.CurrentFrame).Strokes;
        Assert.NotEmpty(strokes);
        // Placed over the picture: every traced point inside its rectangle on the sheet.
        var image = picture.Image!;
        foreach (var p in strokes.SelectMany(s => s.Snapshot().Points))
        {
            // The bounds are the picture's position plus its size times its scale, with one unit
            // of slack on each side.
            Assert.InRange(p.X, image.X - 1, image.X + image.Width * image.Scale + 1);
            Assert.InRange(p.Y, image.Y - 1, image.Y + image.Height * image.Scale + 1);
        }
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Trace_on_a_layer_with_no_picture_says_so_and_adds_nothing()
    {
        var vm = new MainViewModel();
        int before = vm.Project.Layers.Count;

        // The default active layer has no picture, so the trace stops with a note and adds no
        // layer.
        await vm.TraceImageCommand.ExecuteAsync(null);

        Assert.Equal(before, vm.Project.Layers.Count);
        Assert.Equal(AppAnimation2d.App.Localization.Loc.T("trace.note.noimage"), vm.StatusNote);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Puppet_assistant_splits_a_drawing_at_the_marked_joints_into_rigged_pieces()
    {
        var vm = new MainViewModel();
        var cel = vm.ActiveLayer.Cel(vm.CurrentFrame);
        // Three short lines centred at x 200, 600 and 1000, each from (x-50,300) to (x+50,320).
        // The marks at (x,310) fall on their midpoints.
        float[] xs = [200, 600, 1000];
        foreach (float x in xs)
        {
            var s = new Stroke(0xFF000000u, 6f, false);
            s.Add(new StrokePoint(x - 50, 300));
            s.Add(new StrokePoint(x + 50, 320));
            cel.Add(s);
        }
        PuppetAssistantViewModel? shown = null;
        vm.PuppetAssistantRequested += m => shown = m;
        int before = vm.Project.Layers.Count;

        // On a drawing layer, arming raises PuppetAssistantRequested; the first Next switches the
        // canvas to placing marks.
        vm.ArmPuppetCommand.Execute(null);
        Assert.NotNull(shown);
        shown!.NextCommand.Execute(null);
        Assert.True(vm.PuppetMarks.IsActive);             // step 2: clicks on the canvas place marks
        foreach (float x in xs) vm.PuppetMarks.Add(new System.Numerics.Vector2(x, 310));
        // The marks must split the drawing into at least two pieces before the last two steps and
        // Build.
        Assert.True(shown.PieceCount >= 2);
        shown.NextCommand.Execute(null);
        shown.NextCommand.Execute(null);
        shown.BuildCommand.Execute(null);

        Assert.True(shown.IsBuilt);
        Assert.True(vm.Project.Layers.Count > before);
        shown.Dispose();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Puppet_assistant_on_a_bitmap_layer_opens_the_image_assistant_on_its_picture()
    {
        var vm = new MainViewModel();
        var bitmap = RasterImport.Decode(MediaTestEnvironment.Picture(), vm.Project.Canvas.Width, vm.Project.Canvas.Height)!;
        // The picture is decoded against the canvas size and placed on a new layer, which becomes
        // the active one.
        vm.ActiveLayer = BitmapImport.Place(vm.Project, null, "pic", vm.CurrentFrame, bitmap);
        ImagePuppetAssistantViewModel? shown = null;
        PuppetAssistantViewModel? vector = null;
        vm.ImagePuppetAssistantRequested += m => shown = m;
        vm.PuppetAssistantRequested += m => vector = m;

        // On a bitmap layer, arming opens only the image assistant, already holding the layer's
        // picture.
        vm.ArmPuppetCommand.Execute(null);

        Assert.Null(vector);
        Assert.NotNull(shown);
        Assert.True(shown!.Session.HasImage);
        Assert.False(shown.CanTestPose);                 // wave and walk wait for a built rig
        shown.Dispose();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Main_window_hands_its_canvas_the_puppet_marks_and_the_open_image_assistants_regions()
    {
        // Settings are loaded before the window is built, as at start-up.
        SettingsService.Load();
        var vm = new MainViewModel();
        var window = new AppAnimation2d.App.Views.MainWindow { DataContext = vm };
        window.Show();
        window.StartupDialogsClosed();
        var canvas = Avalonia.Controls.ControlExtensions.FindControl<AppAnimation2d.App.Controls.DrawingCanvasControl>(window, "Canvas")!;
        // The canvas holds the model's own mark list, so marks added through the model show on the
        // canvas.
        Assert.Same(vm.PuppetMarks, canvas.PuppetMarks);

        var bitmap = RasterImport.Decode(MediaTestEnvironment.Picture(), vm.Project.Canvas.Width, vm.Project.Canvas.Height)!;
        vm.ActiveLayer = BitmapImport.Place(vm.Project, null, "pic", vm.CurrentFrame, bitmap);
        ImagePuppetAssistantViewModel? shown = null;
        vm.ImagePuppetAssistantRequested += m => shown = m;
        vm.ArmPuppetCommand.Execute(null);

        // While the image assistant is open, its session is the canvas's image rig; closing the
        // window's owned windows clears it.
        Assert.Same(shown!.Session, canvas.ImageRig);
        foreach (var owned in window.OwnedWindows.ToList()) owned.Close();
        Assert.Null(canvas.ImageRig);
        window.Hide();
    }

    [AvaloniaFact]
    public async Task Render_dialog_offers_each_format_once_and_queues_a_png_sequence_and_sprite_sheet()
    {
        var vm = new MainViewModel();
        // With one frame, the PNG sequence writes exactly one file.
        vm.Project.SetFrameCount(1);
        var dialog = new ExportDialogViewModel(vm);

        var formats = dialog.Formats.Select(f => f.Format).ToList();
        Assert.Equal(formats.Distinct().Count(), formats.Count);

        string folder = Directory.CreateTempSubdirectory("a2d-render-").FullName;
        // Because shot_png is taken, the sequence goes to the next free name, shot_png (2), and
        // the old folder stays empty.
        Directory.CreateDirectory(Path.Combine(folder, "shot_png"));      // an earlier export, never overwritten
        dialog.Folder = folder;
        dialog.BaseName = "shot";
        foreach (var f in dialog.Formats)
            f.IsChecked = f.Format is ExportFormat.PngSequence or ExportFormat.SpriteSheet;

        await dialog.StartCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.ExportQueue.Jobs.Count);
        // Polls every 50 ms, for up to 30 seconds, until no job is active.
        for (int i = 0; i < 600 && vm.ExportQueue.Jobs.Any(j => j.IsActive); i++) await Task.Delay(50);

        Assert.All(vm.ExportQueue.Jobs, j => Assert.True(j.IsDone, j.Status));
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "shot_png")));
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "shot_png (2)"), "*.png"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "shot_sprites"), "*.json"));

        // Both jobs are done, so clearing finished jobs empties the queue.
        vm.ExportQueue.ClearFinishedCommand.Execute(null);
        Assert.Empty(vm.ExportQueue.Jobs);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Export_queue_cancels_a_waiting_job_runs_the_rest_and_open_folder_never_throws()
    {
        var vm = new MainViewModel();
        var release = new TaskCompletionSource();
        string folder = Directory.CreateTempSubdirectory("a2d-queue-").FullName;
        // The first job blocks on the release source, so the second is still waiting when it is
        // cancelled.
        var first = new ExportJobViewModel("first", "", folder, async (_, token) => { await release.Task; return folder; });
        var second = new ExportJobViewModel("second", "", folder, (_, _) => Task.FromResult(folder));

        vm.ExportQueue.Enqueue(first);
        vm.ExportQueue.Enqueue(second);
        second.CancelCommand.Execute(null);
        release.SetResult();
        // Polls every 20 ms, for up to two seconds, until the queue stops running.
        for (int i = 0; i < 100 && vm.ExportQueue.IsRunning; i++) await Task.Delay(20);

        Assert.Equal(ExportJobState.Done, first.State);
        // The second job ends Cancelled, while the first, once released, ends Done.
        Assert.Equal(ExportJobState.Cancelled, second.State);
        // With no file manager on the machine the row says so instead of taking the program down.
        Assert.Null(Record.Exception(() => first.OpenFolderCommand.Execute(null)));
        vm.Dispose();
    }
}
