/*
 * Exercises rebinding through ShortcutSet alone. Each test builds a fresh set from null overrides,
 * rebinds commands with Set or Take, and reads the result back through TextFor, MatchPlain,
 * IsCustomized and ToOverrides. A restart is imitated by feeding ToOverrides into a new
 * ShortcutSet. Export and import are checked by passing Serialize's text through TryDeserialize,
 * which must also refuse bad files and return a null set for them.
 */
using AppAnimation2d.Core;

namespace AppAnimation2d.Tests;

// Job: Preferences > Shortcuts (ShortcutService over ShortcutSet): rebinding with its conflicts, reset,
// export/import of shortcuts.json, and the overrides the settings file keeps across a restart.
public class ShortcutTests
{
    [Fact]
    public void Set_OnAKeyAnotherCommandHolds_ReportsTheHolder_Take_MovesIt_AndARestartKeepsIt()
    {
        // Null overrides start the set on the catalogue defaults the asserts rely on, such as
        // Ctrl+N for file.new and Ctrl+S for file.save.
        var set = new ShortcutSet(null);
        // Counting Changed events shows that a refused Set raises none and a successful Take
        // raises exactly one.
        var changes = 0;
        set.Changed += () => changes++;

        // Set refuses a key another command holds: the status is Conflict, OtherId names the
        // holder, and neither binding moves.
        var refused = set.Set("file.new", "Ctrl+S");
        Assert.Equal((ShortcutChangeStatus.Conflict, "file.save"), (refused.Status, refused.OtherId));
        Assert.Equal(("Ctrl+N", "Ctrl+S", 0), (set.TextFor("file.new"), set.TextFor("file.save"), changes));

        // Take accepts the same key spelled differently and strips it from file.save, which is
        // left with empty text; OtherId still names that previous holder.
        var taken = set.Take("file.new", "control+s");
        Assert.Equal((ShortcutChangeStatus.Ok, "file.save"), (taken.Status, taken.OtherId));
        Assert.Equal(("Ctrl+S", "", 1), (set.TextFor("file.new"), set.TextFor("file.save"), changes));
        // Lookup now resolves the lowercase key with the first modifier flag set to file.new.
        Assert.Equal("file.new", set.MatchPlain("s", true, false, false, false));

        // The rebuilt set gets back both the taken key and file.save's emptied binding, and only
        // those two commands count as customized.
        var restarted = new ShortcutSet(set.ToOverrides());
        Assert.Equal(("Ctrl+S", ""), (restarted.TextFor("file.new"), restarted.TextFor("file.save")));
        Assert.True(restarted.IsCustomized("file.new") && restarted.IsCustomized("file.save"));
        Assert.False(restarted.IsCustomized("file.open"));
    }

    /// <summary>
    /// Only an Ok result leaves the command customized. "ctrl+n" is refused as SameAsPrevious
    /// because it matches file.new's default whatever the case. Empty text is accepted and unbinds.
    /// </summary>
    [Theory]
    [InlineData("file.new", "Ctrl+Nope", ShortcutChangeStatus.InvalidGesture)]
    [InlineData("no.such.command", "Ctrl+K", ShortcutChangeStatus.UnknownCommand)]
    [InlineData("file.new", "ctrl+n", ShortcutChangeStatus.SameAsPrevious)]
    [InlineData("file.new", "", ShortcutChangeStatus.Ok)]
    public void Set_ReadsTheGesture_AndSaysWhyItRefuses(string id, string text, ShortcutChangeStatus status)
    {
        var set = new ShortcutSet(null);
        Assert.Equal(status, set.Set(id, text).Status);
        Assert.Equal(status == ShortcutChangeStatus.Ok, set.IsCustomized(id));
    }

    [Fact]
    public void Reset_One_TakesItsDefaultBack_FromWhoeverHoldsIt_ResetAll_RestoresEveryDefault()
    {
        var set = new ShortcutSet(null);
        set.Take("file.new", "Ctrl+S");
        set.Set("view.flip", "Ctrl+Shift+K");

        // Resetting file.save takes Ctrl+S back from file.new, which stays unbound rather than
        // returning to Ctrl+N.
        set.Reset("file.save");
        Assert.Equal(("Ctrl+S", ""), (set.TextFor("file.save"), set.TextFor("file.new")));
        Assert.Equal("file.save", set.MatchPlain("S", true, false, false, false));

        // After ResetAll no overrides remain. view.flip's default H matches only with no
        // modifiers, so setting the third flag makes it match nothing.
        set.ResetAll();
        Assert.Equal(("Ctrl+N", "H"), (set.TextFor("file.new"), set.TextFor("view.flip")));
        Assert.Empty(set.ToOverrides());
        Assert.Equal("view.flip", set.MatchPlain("h", false, false, false, false));
        Assert.Null(set.MatchPlain("h", false, false, true, false));
    }

    [Fact]
    public void Export_ThenImport_GivesBackTheSameBindings()
    {
        var set = new ShortcutSet(null);
        set.Take("file.new", "Ctrl+S");
        set.Set("view.flip", "Ctrl+Shift+K");
        set.Set("file.open", "");

        // The round trip is compared over every catalogue command and over the override maps
        // ordered by key, including file.open's empty binding.
        Assert.True(ShortcutSet.TryDeserialize(set.Serialize(), out var imported));

        Assert.All(ShortcutCatalog.All, def => Assert.Equal(set.TextFor(def.Id), imported.TextFor(def.Id)));
        Assert.Equal(set.ToOverrides().OrderBy(p => p.Key), imported.ToOverrides().OrderBy(p => p.Key));
    }

    [Theory]
    [InlineData("this is not json")]
    [InlineData("[\"Ctrl+S\"]")]
    [InlineData("{\"file.save\": 5}")]
    [InlineData("{\"file.save\": \"Ctrl+Nope\"}")]
    [InlineData("{\"some.other.app\": \"Ctrl+S\"}")]
    [InlineData("{\"file.new\": \"Ctrl+S\"}")]
    public void Import_OfAFileThatIsNotAShortcutsExport_OrBindsOneKeyTwice_IsRefused(string text)
    {
        // The refused texts are not JSON, a JSON array, a number value, an unparsable gesture, an
        // unknown command id, and Ctrl+S given to file.new while file.save keeps it by default.
        Assert.False(ShortcutSet.TryDeserialize(text, out var set));
        Assert.Null(set);
    }
}
