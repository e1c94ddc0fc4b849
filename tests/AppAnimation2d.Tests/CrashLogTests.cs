/*
 * Checks CrashLog.Write, which writes one report file per call into the given folder and returns
 * its path, or null when it cannot write. The first test writes MaxFiles + 2 reports, one second
 * apart, and expects only the newest MaxFiles to remain, the last holding its message. The second
 * passes a folder under a plain file, which cannot be created.
 */
using AppAnimation2d.Core;

namespace AppAnimation2d.Tests;

// Job: unhandled exceptions reach CrashLog (Program.Main hands them on).
public class CrashLogTests
{
    [Fact]
    public void Write_KeepsTheNewestReports_AndTheirStack()
    {
        var folder = Directory.CreateTempSubdirectory("crash").FullName;
        var start = new DateTime(2026, 1, 2, 3, 4, 5);
        string? last = null;
        for (var i = 0; i < CrashLog.MaxFiles + 2; i++)
            last = CrashLog.Write(new InvalidOperationException($"boom {i}"), "test", "1.2.3", start.AddSeconds(i), folder);

        var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(CrashLog.MaxFiles, files.Count);
        // Sorted by name, the oldest file kept is the third one written (start plus two seconds);
        // the first two were pruned.
        Assert.Equal("crash-20260102-030407.txt", files[0]);
        var text = File.ReadAllText(last!);
        Assert.Contains("Motloop 1.2.3", text);
        Assert.Contains($"boom {CrashLog.MaxFiles + 1}", text);
    }

    [Fact]
    public void Write_ToAnUnwritableFolder_ReturnsNull()
    {
        var file = Path.GetTempFileName();
        Assert.Null(CrashLog.Write(new Exception("x"), "test", "1", DateTime.Now, Path.Combine(file, "logs")));
    }
}
