using System.Text;
using Avalonia.Headless.XUnit;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core.Import;
using AppAnimation2d.Rendering;
using SkiaSharp;

namespace AppAnimation2d.Tests;

// Rig follow-up: join pieces picked together on the timeline; a PDF (or AI) page imported as vectors;
// a 360° turnaround sheet built into pieces.
public class RigFollowUpTests
{
    [AvaloniaFact]
    public void JoinSelected_WakesUpWhenASecondRowIsPicked_AndPatchesTheUpperPiece()
    {
        var vm = new MainViewModel();
        var bottom = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var top = vm.ActiveLayer;
        var woken = false;
        vm.JoinSelectedCommand.CanExecuteChanged += (_, _) => woken = true;
        Assert.False(vm.JoinSelectedCommand.CanExecute(null));

        // The top layer is already active, so toggling the bottom row makes two picked rows.
        vm.ToggleLayerSelection(vm.Rows.First(r => r.IsLayerRow && ReferenceEquals(r.Layer, bottom)));

        Assert.True(woken); // the button and the Edit menu item read CanExecute again
        Assert.True(vm.JoinSelectedCommand.CanExecute(null));
        vm.JoinSelectedCommand.Execute(null);
        Assert.True(vm.Project.IsJoinedBelow(top));
        Assert.False(vm.Project.IsJoinedBelow(bottom));
        vm.Dispose();
    }

    /// <summary>A one-page PDF whose content is <paramref name="content"/>, with a correct xref.</summary>
    private static byte[] Pdf(string content)
    {
        // Objects are numbered 1 to 4 by position, and the "2 0 R", "3 0 R" and "4 0 R" references
        // rely on this order. /Length counts characters, which equals bytes only for ASCII
        // content.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each offset is taken before its object is written, so the xref points at the start
            // of "N 0 obj". StringBuilder length equals the byte offset only because every
            // character is ASCII.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free-list head with generation 65535, so four objects give a count of 5.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is a 10-digit offset, generation 00000 and "n". The first object follows the
        // 9 characters of "%PDF-1.4\n", so its entry is "0000000009 00000 n ".
        foreach (var at in offsets) pdf.Append($"{at:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [AvaloniaFact]
    public void PdfImport_KeepsAFilledBoxFilled_AndAStrokedRingAnOutline()
    {
        var vm = new MainViewModel();
        // A red rectangle filled with f, then a closed square in blue, 4 wide, stroked with S.
        var pdf = Pdf("1 0 0 rg 40 40 120 100 re f\n0 0 1 RG 4 w 200 100 m 300 100 l 300 200 l 200 200 l h S");

        var doc = VectorImport.Read(pdf); // an .ai from modern Illustrator is these same bytes
        var result = VectorLayers.Import(vm.Project, doc, 0, (name, i) => name ?? Loc.F("vector.layer", i));

        var strokes = result.Layers.Single().Cel(0).Strokes;
        Assert.Equal(2, strokes.Count);
        Assert.True(strokes[0].Fill);
        Assert.False(strokes[1].Fill); // drawn with S: a line, not a blue plate
        Assert.True(strokes[1].Outline);
        Assert.Equal(0xFF0000FFu, strokes[1].Color);
        vm.Dispose();
    }

    /// <summary>Four views side by side: a skin head over a blue body, the eye or nose turning away, the back's hair.</summary>
    private const string TurnSheet = """
        <svg xmlns="http://www.w3.org/2000/svg" width="800" height="300" viewBox="0 0 800 300">
          <g><ellipse cx="100" cy="190" rx="50" ry="80" fill="#3366cc"/><circle cx="100" cy="80" r="40" fill="#f0c090"/><circle cx="85" cy="75" r="6" fill="#000"/></g>
          <g><ellipse cx="300" cy="190" rx="42" ry="80" fill="#3366cc"/><circle cx="300" cy="80" r="40" fill="#f0c090"/><circle cx="280" cy="75" r="6" fill="#000"/></g>
          <g><ellipse cx="500" cy="190" rx="30" ry="80" fill="#3366cc"/><circle cx="500" cy="80" r="40" fill="#f0c090"/><path d="M 460 80 L 440 90 L 460 95 Z" fill="#c33"/></g>
          <g><ellipse cx="700" cy="190" rx="50" ry="80" fill="#3366cc"/><circle cx="700" cy="80" r="40" fill="#604020"/></g>
        </svg>
        """;

    [AvaloniaFact]
    public async Task Turnaround_TheFrontViewsMatchedPieces_ShowInTheGif()
    {
        var vm = new MainViewModel();
        var wizard = vm.OpenImport360With(new ImageFileData("turn.svg", Encoding.UTF8.GetBytes(TurnSheet)), 0);
        await wizard.PickCommand.ExecuteAsync(null);
        for (var step = 1; step < Import360ViewModel.LastStep; step++) await wizard.NextCommand.ExecuteAsync(null);
        wizard.BuildCommand.Execute(null);

        // Frames 0 to 0 make a one-frame GIF, so decoding gives that frame.
        var gif = await GifExporter.ExportTimelineAsync(vm.Project, 0, 0, 480, 270);
        // Skin #f0c090 is (240, 192, 144); the bounds leave room for the colours a GIF palette can
        // hold.
        using var frame = SKBitmap.Decode(gif);
        // The head is matched in the front view (only the back's is another colour): its skin shows.
        Assert.Contains(frame.Pixels, p => p.Red > 220 && p.Green is > 170 and < 210 && p.Blue is > 120 and < 165);
        wizard.Dispose();
        vm.Dispose();
    }
}
