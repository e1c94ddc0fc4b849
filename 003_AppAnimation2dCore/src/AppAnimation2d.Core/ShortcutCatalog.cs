/*
 * Holds the editor's fixed command table: the rows in All each pair a command id with a group name
 * and a default gesture text, Groups lists the group names, and Find looks a row up by id. Lookups
 * go through the private ById dictionary, which BuildIndex fills from All once, when the class is
 * first initialized. Static initializers run in the order they are written, so All must stay above
 * ById. If ById moved above All, BuildIndex would read All while it is still null, and the type
 * would fail to initialize. The group of a row is written out per row, not taken from the id's
 * prefix. For example, "agent.pause" is in "edit", "drawing.block" is in "layer" and "workspace.3"
 * is in "panel". A row with an empty default, such as "file.import.sequence", is still indexed, so
 * Find returns it.
 */
namespace AppAnimation2d.Core;

/// <summary>
/// Fixed shortcut table grouped by the editor groups. The order and group spelling are an
/// external compatibility surface.
/// </summary>
public static class ShortcutCatalog
{
    /// <summary>Shortcut lookup by exact id; null for an unknown id.</summary>
    public static ShortcutDef? Find(string id)
    {
        // The dictionary uses the default ordinal, case-sensitive string comparer, so
        // Find("timeline.key") returns the row with default "F6", while Find("Timeline.Key")
        // returns null. A null id reaches Dictionary.TryGetValue, which throws
        // ArgumentNullException instead of returning null. A non-null result can still carry an
        // empty Default, meaning the command has no gesture bound. Callers need to test that
        // Default is empty before they parse it as a gesture.
        return ById.GetValueOrDefault(id);
    }

    /// <summary>The editor group names in catalog order.</summary>
    public static IReadOnlyList<string> Groups { get; } =
    [
        "file", "edit", "view", "playback", "timeline",
        "layer", "tool", "panel", "help"
    ];

    /// <summary>Build the exact-match lookup; a later duplicate id replaces an earlier one.</summary>
    private static Dictionary<string, ShortcutDef> BuildIndex()
    {
        // The capacity is set to the row count so the dictionary does not resize while it is
        // filled. All.Count is read here, which is why All has to be initialized before ById's
        // initializer calls this method. The count is also an upper bound, because duplicate ids
        // would leave fewer keys than rows.
        var index = new Dictionary<string, ShortcutDef>(All.Count);
        // The loop walks the table in its listed order, top to bottom. That order decides which
        // row survives when two rows share an id.
        foreach (ShortcutDef def in All)
        {
            // The indexer is used instead of Add because Add throws on a repeated key. Here that
            // throw would happen during static initialization, so every later use of
            // ShortcutCatalog would fail with a TypeInitializationException. With the indexer, a
            // duplicate id keeps its last row, and the earlier row can only be reached through
            // All.
            index[def.Id] = def;
        }
        // The finished map is stored once in the static ById field. Find is its only reader in
        // this class, and nothing here changes it after this point, so All and ById stay in step
        // for the life of the process.
        return index;
    }

    /// <summary>The full fixed table, rows in help listing order.</summary>
    public static IReadOnlyList<ShortcutDef> All { get; } =
    [
        // app + file
        new ShortcutDef("app.preferences", "file", "Ctrl+,"),
        new ShortcutDef("file.new", "file", "Ctrl+N"),
        new ShortcutDef("file.open", "file", "Ctrl+O"),
        new ShortcutDef("file.save", "file", "Ctrl+S"),
        new ShortcutDef("file.saveas", "file", "Ctrl+Shift+S"),
        new ShortcutDef("file.import.image", "file", "Ctrl+I"),
        new ShortcutDef("file.import.background", "file", "Ctrl+Shift+I"),
        new ShortcutDef("file.import.place", "file", "Ctrl+Alt+I"),
        new ShortcutDef("file.import.sequence", "file", ""),
        new ShortcutDef("file.import.audio", "file", "Ctrl+Shift+A"),
        new ShortcutDef("file.export.gif", "file", "Ctrl+E"),
        new ShortcutDef("file.export.mp4", "file", "Ctrl+Shift+E"),
        new ShortcutDef("file.export.render", "file", "Ctrl+Alt+R"),
        new ShortcutDef("file.export.sequence", "file", "Ctrl+Alt+E"),
        new ShortcutDef("file.export.audio", "file", ""),
        new ShortcutDef("file.export.stems", "file", ""),
        new ShortcutDef("file.exit", "file", "Alt+F4"),
        // edit
        new ShortcutDef("edit.undo", "edit", "Ctrl+Z"),
        new ShortcutDef("edit.redo", "edit", "Ctrl+Y"),
        new ShortcutDef("edit.copy", "edit", "Ctrl+C"),
        new ShortcutDef("edit.paste", "edit", "Ctrl+V"),
        new ShortcutDef("edit.paste.reference", "edit", "Ctrl+Shift+V"),
        new ShortcutDef("edit.paste.background", "edit", "Ctrl+Alt+V"),
        new ShortcutDef("edit.selectall", "edit", "Ctrl+A"),
        new ShortcutDef("edit.clear", "edit", ""),
        new ShortcutDef("edit.clear.cels", "edit", "Shift+Delete"),
        new ShortcutDef("agent.pause", "edit", "Ctrl+Alt+Space"),
        // view
        new ShortcutDef("view.onion", "view", "Ctrl+Shift+O"),
        new ShortcutDef("view.rulers", "view", "Ctrl+R"),
        new ShortcutDef("view.guides", "view", "Ctrl+;"),
        new ShortcutDef("view.snap", "view", "Ctrl+Shift+;"),
        new ShortcutDef("view.fit", "view", "Ctrl+0"),
        new ShortcutDef("view.zoom.in", "view", "Ctrl+="),
        new ShortcutDef("view.zoom.out", "view", "Ctrl+-"),
        new ShortcutDef("view.zoom.reset", "view", "Ctrl+1"),
        new ShortcutDef("view.rotate.left", "view", "Ctrl+["),
        new ShortcutDef("view.rotate.right", "view", "Ctrl+]"),
        new ShortcutDef("view.rotate.reset", "view", "R"),
        new ShortcutDef("view.flip", "view", "H"),
        new ShortcutDef("view.storyboard", "view", "Ctrl+Alt+S"),
        new ShortcutDef("view.storyghost", "view", "Ctrl+Alt+G"),
        new ShortcutDef("view.zoom.selection", "view", "Ctrl+2"),
        new ShortcutDef("view.controls.show", "view", "Shift+F11"),
        new ShortcutDef("view.controls.hide", "view", "Shift+C"),
        new ShortcutDef("view.controls.selected", "view", ""),
        new ShortcutDef("view.manipulator", "view", ""),
        // playback
        new ShortcutDef("playback.play", "playback", "Space"),
        new ShortcutDef("playback.prev", "playback", "Left"),
        new ShortcutDef("playback.next", "playback", "Right"),
        new ShortcutDef("playback.first", "playback", "Home"),
        new ShortcutDef("playback.last", "playback", "End"),
        new ShortcutDef("playback.range.in", "playback", "Shift+I"),
        new ShortcutDef("playback.range.out", "playback", "Shift+O"),
        new ShortcutDef("playback.range.play", "playback", "Shift+P"),
        new ShortcutDef("playback.marker.add", "playback", "Shift+M"),
        new ShortcutDef("playback.record", "playback", "Shift+R"),
        new ShortcutDef("playback.marker.prev", "playback", "Shift+Left"),
        new ShortcutDef("playback.marker.next", "playback", "Shift+Right"),
        new ShortcutDef("playback.shot.prev", "playback", "PageUp"),
        new ShortcutDef("playback.shot.next", "playback", "PageDown"),
        // timeline
        new ShortcutDef("timeline.insert", "timeline", "Insert"),
        new ShortcutDef("timeline.duplicate", "timeline", "Ctrl+D"),
        new ShortcutDef("timeline.extend", "timeline", "F5"),
        new ShortcutDef("timeline.remove.shift", "timeline", "Shift+F5"),
        new ShortcutDef("timeline.key", "timeline", "F6"),
        new ShortcutDef("timeline.breakextend", "timeline", "F7"),
        new ShortcutDef("timeline.remove.key", "timeline", "Shift+F6"),
        new ShortcutDef("timeline.keys.copy", "timeline", "Ctrl+F6"),
        new ShortcutDef("timeline.keys.paste", "timeline", "Ctrl+Shift+F6"),
        new ShortcutDef("timeline.alternate.prev", "timeline", "["),
        new ShortcutDef("timeline.alternate.next", "timeline", "]"),
        new ShortcutDef("timeline.blink", "timeline", "Shift+K"),
        // layer
        new ShortcutDef("layer.visible", "layer", "Ctrl+H"),
        new ShortcutDef("layer.lock", "layer", "Ctrl+L"),
        new ShortcutDef("layer.solo", "layer", "Ctrl+Shift+H"),
        new ShortcutDef("layer.new", "layer", "Ctrl+Shift+N"),
        new ShortcutDef("layer.new.bitmap", "layer", "Ctrl+Shift+B"),
        new ShortcutDef("layer.new.colorcard", "layer", "Ctrl+Shift+K"),
        new ShortcutDef("layer.new.camera", "layer", "Ctrl+Shift+M"),
        new ShortcutDef("layer.new.control", "layer", "Ctrl+Shift+P"),
        new ShortcutDef("layer.joint", "layer", "Ctrl+Shift+R"),
        new ShortcutDef("layer.split.piece", "layer", "Ctrl+Shift+X"),
        new ShortcutDef("layer.patch", "layer", "Ctrl+Alt+P"),
        new ShortcutDef("drawing.block", "layer", "Ctrl+Alt+T"),
        new ShortcutDef("layer.test.bend", "layer", "Ctrl+Alt+B"),
        new ShortcutDef("layer.puppet", "layer", "Ctrl+Alt+A"),
        new ShortcutDef("layer.remove", "layer", ""),
        new ShortcutDef("layer.art.cycle", "layer", "Shift+L"),
        // tool
        new ShortcutDef("tool.brush", "tool", "B"),
        new ShortcutDef("tool.pencil", "tool", "D"),
        new ShortcutDef("tool.eraser", "tool", "E"),
        new ShortcutDef("tool.anchor", "tool", "A"),
        new ShortcutDef("tool.pen", "tool", "P"),
        new ShortcutDef("tool.picker", "tool", "I"),
        new ShortcutDef("tool.bucket", "tool", "G"),
        new ShortcutDef("tool.select", "tool", "V"),
        new ShortcutDef("tool.move", "tool", "M"),
        new ShortcutDef("tool.morph", "tool", "T"),
        new ShortcutDef("tool.knife", "tool", "X"),
        new ShortcutDef("tool.deform", "tool", "F"),
        new ShortcutDef("tool.pivot", "tool", "J"),
        new ShortcutDef("tool.focus", "tool", "Q"),
        new ShortcutDef("tool.width", "tool", "K"),
        new ShortcutDef("tool.shape", "tool", "U"),
        new ShortcutDef("tool.shape.line", "tool", "L"),
        new ShortcutDef("tool.shape.ellipse", "tool", "O"),
        new ShortcutDef("tool.shape.triangle", "tool", "Y"),
        new ShortcutDef("tool.shape.polygon", "tool", "N"),
        new ShortcutDef("tool.shape.star", "tool", "S"),
        new ShortcutDef("tool.shape.polyline", "tool", "W"),
        new ShortcutDef("tool.shape.arc", "tool", "C"),
        // panel + help
        new ShortcutDef("panel.tools", "panel", "Ctrl+Alt+1"),
        new ShortcutDef("panel.timeline", "panel", "Ctrl+Alt+2"),
        new ShortcutDef("panel.color", "panel", "Ctrl+Alt+3"),
        new ShortcutDef("panel.inspector", "panel", "Ctrl+Alt+4"),
        new ShortcutDef("panel.nodes", "panel", "Ctrl+Alt+5"),
        new ShortcutDef("workspace.1", "panel", "Alt+1"),
        new ShortcutDef("workspace.2", "panel", "Alt+2"),
        new ShortcutDef("workspace.3", "panel", "Alt+3"),
        new ShortcutDef("workspace.4", "panel", "Alt+4"),
        new ShortcutDef("workspace.5", "panel", "Alt+5"),
        new ShortcutDef("workspace.6", "panel", "Alt+6"),
        new ShortcutDef("workspace.7", "panel", "Alt+7"),
        new ShortcutDef("workspace.8", "panel", "Alt+8"),
        new ShortcutDef("workspace.9", "panel", "Alt+9"),
        new ShortcutDef("panel.diagnostics", "panel", "Ctrl+Alt+D"),
        new ShortcutDef("help.shortcuts", "help", "F1"),
        new ShortcutDef("help.docs", "help", "Shift+F1")
    ];

    /// <summary>Pre-built id → shortcut index; the table is a compile-time constant.</summary>
    private static readonly Dictionary<string, ShortcutDef> ById = BuildIndex();
}
