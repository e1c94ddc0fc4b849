using System.Collections.Generic;
using System.Linq;
using AppAnimation2d.Core;

namespace AppAnimation2d.Core;

/// <summary>
/// Factory defaults and stock presets. The stock defaults double as the
/// factory-reset target.
///
/// Each preset is built imperatively on top of <see cref="DockLayout.Default"/>;
/// <see cref="Place"/> is the single seam where a default becomes a placement.
/// </summary>
public static class WorkspacePresets
{
    /// <summary>
    /// These ids are also matched in PresetView and PresetOrder, so renaming one means changing
    /// every switch that names it.
    /// </summary>
    public const string DrawingId = "builtin.drawing";
    public const string StoryboardId = "builtin.storyboard";

    /// <summary>
    /// Unlike ExportPreset.Find, an unknown id yields null rather than a fallback row.
    /// </summary>
    public static Workspace? Find(string id) => All.FirstOrDefault(w => w.Id == id);

    /// <summary>
    /// How much of a preset the shipped values own — separate from the geometry owned
    /// by the layout revision.
    /// </summary>
    public static int Revision(string id) => id switch
    {
        "builtin.animation" => 3,
        "builtin.scenes" => 2,
        "builtin.deform" => 2,
        _ => 1,
    };

    private static Workspace Make(string id, string key, string tool, System.Action<DockLayout> shape)
    {
        // Default is the starting point for every preset. Drawing changes nothing, so the drawing
        // workspace is exactly this layout.
        var layout = DockLayout.Default();
        // The shape must run before ToJson, since only edits made inside it reach the stored
        // layout. A shape lists only the panels it moves; every other panel keeps its placement
        // from Default.
        shape(layout);
        // The view values travel beside the layout JSON, not inside it.
        return new Workspace(id, key, "", layout.ToJson(), tool, PresetOrder(id),
            true, key, key + ".tip", 0, PresetView(id));
    }

    /// <summary>
    /// Each workspace's signature view values, owned by the record rather than the
    /// layout JSON. Workspaces without a claim get no view.
    /// </summary>
    /// <param name="id">Workspace id.</param>
    private static WorkspaceView? PresetView(string id) => id switch
    {
        // Onion skin on, through-camera off.
        DrawingId or "builtin.animation" or "builtin.character" => new WorkspaceView(true, false),
        // Onion skin and through-camera off.
        "builtin.coloring" or "builtin.painting" => new WorkspaceView(false, false),
        // Onion skin on and the safe zone shown.
        "builtin.social" => new WorkspaceView(true, ShowSafeZone: true),
        // Onion skin and the safe zone off.
        "builtin.focus" => new WorkspaceView(false, ShowSafeZone: false),
        // Onion skin and through-camera off.
        StoryboardId => new WorkspaceView(false, false),
        _ => null,
    };

    /// <summary>
    /// The shipped order among workspaces.
    /// </summary>
    private static int PresetOrder(string id) => id switch
    {
        DrawingId => 0,
        "builtin.coloring" => 1,
        "builtin.painting" => 2,
        "builtin.character" => 3,
        "builtin.scenes" => 4,
        "builtin.animation" => 5,
        "builtin.deform" => 6,
        "builtin.puppeteer" => 7,
        "builtin.sound" => 8,
        "builtin.nodes" => 9,
        "builtin.social" => 10,
        StoryboardId => 12,
        // Specialized workbenches, appended after the production path.
        _ => 11,
    };

    /// <summary>
    /// Every call sets Open and clears Collapsed, whatever Default left. A width or height of 0
    /// keeps the existing size, so a preset cannot set a size to 0.
    /// </summary>
    private static void Place(DockLayout l, string id,
        DockZone zone, int order, double w = 0, double h = 0, bool fill = false, bool closed = false)
    {
        var p = l.Get(id);
        p.Zone = zone;
        p.Order = order;
        p.Open = !closed;
        p.Collapsed = false;
        p.Fill = fill;
        if (w > 0) p.W = w;
        if (h > 0) p.H = h;
    }

    /// <summary>
    /// The baseline: the default layout exactly as it stands.
    /// </summary>
    private static void Drawing(DockLayout l)
    {
    }

    /// <summary>
    /// Colouring — colour panel dominant on the left, tool options on the right.
    /// </summary>
    private static void Coloring(DockLayout l)
    {
        // The left-zone panels below ask for the same 340 width as the dock.
        l.LeftWidth = 340;
        l.RightWidth = 250;
        Place(l, "color",       DockZone.Left,  0, 340, 700, fill: true);
        Place(l, "tools",       DockZone.Left,  1, 340, 110, fill: false);
        Place(l, "toolOptions", DockZone.Right, 0, 0, 400, fill: true);
        // Closed panels are passed no sizes, so they keep Default's width and height if reopened.
        Place(l, "context",     DockZone.Right, 1, 0, 0, closed: true);
        Place(l, "options",     DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "timeline",    DockZone.Bottom, 0, 0, 0, closed: true);
    }

    /// <summary>
    /// Painting — finished digital colour; brush and colour controls stay at hand.
    /// </summary>
    private static void Painting(DockLayout l)
    {
        l.LeftWidth = 290;
        l.RightWidth = 250;
        Place(l, "color",       DockZone.Left,  0, 290, 620, fill: true);
        Place(l, "tools",       DockZone.Left,  1, 290, 120, fill: false);
        Place(l, "toolOptions", DockZone.Right, 0, 0, 360, fill: true);
        Place(l, "context",     DockZone.Right, 1, 0, 0, closed: true);
        Place(l, "options",     DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "timeline",    DockZone.Bottom, 0, 0, 0, closed: true);
    }

    /// <summary>
    /// Character — skeleton authoring and outfit painting.
    /// </summary>
    private static void Character(DockLayout l)
    {
        l.LeftWidth = 280;
        l.RightWidth = 290;
        Place(l, "tools",   DockZone.Left, 0, 280, 150);
        Place(l, "color",   DockZone.Left, 1, 280, 620, fill: true);
        Place(l, "toolOptions", DockZone.Right, 0, 0, 360);
        Place(l, "context",     DockZone.Right, 1, 0, 320, fill: true);
        Place(l, "options",     DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "timeline",  DockZone.Bottom, 0, 0, 0, closed: true);
    }

    /// <summary>
    /// Scenes — perspective and depth panels on the right, timeline below.
    /// </summary>
    private static void Scenes(DockLayout l)
    {
        l.LeftWidth = 250;
        l.RightWidth = 300;
        Place(l, "tools", DockZone.Left, 0, 250, 170);
        Place(l, "color", DockZone.Left, 1, 250, 560, fill: true);
        Place(l, "perspective", DockZone.Right, 0, 300, 440, fill: true);
        Place(l, "depth",       DockZone.Right, 1, 300, 380);
        // Stacking follows Order, not call order. Context is placed third but sits last at 4,
        // below toolOptions at 2 and options at 3.
        Place(l, "context",     DockZone.Right, 4, 0, 300);
        Place(l, "toolOptions", DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "options",     DockZone.Right, 3, 0, 0, closed: true);
        // In each shape with an open bottom panel, BottomHeight is set to that panel's height,
        // here 200, so the dock and the panel agree.
        Place(l, "timeline",    DockZone.Bottom, 0, 0, 200, fill: true);
        l.BottomHeight = 200;
    }

    /// <summary>
    /// Animation — shot monitor and inspector on the right, a large timeline below.
    /// </summary>
    private static void Animation(DockLayout l)
    {
        // This is the same left dock as Deform, Puppeteer, Sound, Nodes and Focus: tools at 150
        // wide and color closed.
        l.LeftWidth = 150;
        l.RightWidth = 300;
        Place(l, "tools", DockZone.Left, 0, 150, 260);
        Place(l, "color", DockZone.Left, 1, closed: true);
        Place(l, "toolOptions", DockZone.Right, 0, 0, 200);
        Place(l, "shotMonitor", DockZone.Right, 1, 300, 300);
        Place(l, "inspector", DockZone.Right, 2, 300, 460, fill: true);
        Place(l, "options", DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "context", DockZone.Right, 3, 0, 0, closed: true);
        Place(l, "timeline", DockZone.Bottom, 0, 0, 400, fill: true);
        l.BottomHeight = 400;
    }

    /// <summary>The deformation loop gets its own workspace.</summary>
    private static void Deform(DockLayout l)
    {
        l.LeftWidth = 150;
        l.RightWidth = 330;
        Place(l, "tools", DockZone.Left, 0, 150, 260);
        Place(l, "color", DockZone.Left, 1, closed: true);
        Place(l, "toolOptions", DockZone.Right, 0, 0, 420, fill: true);
        Place(l, "inspector", DockZone.Right, 1, 330, 300);
        Place(l, "context", DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "options", DockZone.Right, 3, 0, 0, closed: true);
        Place(l, "timeline", DockZone.Bottom, 0, 0, 240, fill: true);
        l.BottomHeight = 240;
    }

    /// <summary>Puppeteer panel and inspector on the right.</summary>
    private static void Puppeteer(DockLayout l)
    {
        l.LeftWidth = 150;
        l.RightWidth = 320;
        Place(l, "tools", DockZone.Left, 0, 150, 260);
        Place(l, "color", DockZone.Left, 1, closed: true);
        Place(l, "puppeteer", DockZone.Right, 0, 320, 520, fill: true);
        Place(l, "inspector", DockZone.Right, 1, 320, 260);
        Place(l, "toolOptions", DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "context", DockZone.Right, 3, 0, 0, closed: true);
        Place(l, "options", DockZone.Right, 4, 0, 0, closed: true);
        Place(l, "timeline", DockZone.Bottom, 0, 0, 280, fill: true);
        l.BottomHeight = 280;
    }

    /// <summary>Sound — inspector, puppeteer and drawings on the right, a tall timeline below.</summary>
    private static void Sound(DockLayout l)
    {
        l.LeftWidth = 150;
        l.RightWidth = 320;
        Place(l, "tools", DockZone.Left, 0, 150, 260);
        Place(l, "color", DockZone.Left, 1, closed: true);
        Place(l, "inspector", DockZone.Right, 0, 320, 420, fill: true);
        Place(l, "puppeteer", DockZone.Right, 1, 320, 320);
        Place(l, "drawings", DockZone.Right, 2, 320, 300);
        Place(l, "toolOptions", DockZone.Right, 3, 0, 0, closed: true);
        Place(l, "context", DockZone.Right, 4, 0, 0, closed: true);
        Place(l, "options", DockZone.Right, 5, 0, 0, closed: true);
        Place(l, "timeline", DockZone.Bottom, 0, 0, 440, fill: true);
        l.BottomHeight = 440;
    }

    /// <summary>Node graph — inspector right, the graph in the bottom dock in place of
    /// the timeline.</summary>
    private static void Nodes(DockLayout l)
    {
        l.LeftWidth = 150;
        l.RightWidth = 300;
        // The dock height is set ahead of the placements but matches the 460 the nodes panel asks
        // for below.
        l.BottomHeight = 460;
        Place(l, "tools", DockZone.Left, 0, 150, 260);
        Place(l, "color", DockZone.Left, 1, closed: true);
        Place(l, "inspector", DockZone.Right, 0, 300, 520, fill: true);
        Place(l, "toolOptions", DockZone.Right, 1, 0, 0, closed: true);
        Place(l, "context", DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "options", DockZone.Right, 3, 0, 0, closed: true);
        // Nodes takes order 0 in the bottom dock while the timeline moves to 1 and closes, so the
        // graph occupies the timeline's slot.
        Place(l, "nodes", DockZone.Bottom, 0, 0, 460, fill: true);
        Place(l, "timeline", DockZone.Bottom, 1, 0, 0, closed: true);
    }

    private static void Social(DockLayout l)
    {
        l.LeftWidth = 290;
        l.RightWidth = 290;
        // The safe zone this workspace shows comes from PresetView, not from this layout.
        Place(l, "tools",       DockZone.Left,  0, 290, 200);
        Place(l, "color",       DockZone.Left,  1, 290, 560, fill: true);
        Place(l, "toolOptions", DockZone.Right, 0, 0, 360);
        Place(l, "context",     DockZone.Right, 1, 0, 360, fill: true);
        Place(l, "options",     DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "timeline",    DockZone.Bottom, 0, 0, 170, fill: true);
        l.BottomHeight = 170;
    }

    /// <summary>
    /// The spartan workspace: just tools and the settings they carry.
    /// </summary>
    private static void Focus(DockLayout l)
    {
        l.LeftWidth = 150;
        l.RightWidth = 260;
        Place(l, "tools", DockZone.Left, 0, 150, 300);
        Place(l, "color", DockZone.Left, 1, closed: true);
        Place(l, "toolOptions", DockZone.Right, 0, 0, 400, fill: true);
        Place(l, "context", DockZone.Right, 1, 0, 0, closed: true);
        Place(l, "options", DockZone.Right, 2, 0, 0, closed: true);
        Place(l, "timeline", DockZone.Bottom, 0, 0, 0, closed: true);
    }

    /// <summary>
    /// Storyboard — the storyboard panel fills the bottom dock; the timeline and
    /// context panel are closed.
    /// </summary>
    private static void Storyboard(DockLayout l)
    {
        // No dock widths or heights are set here, so they stay at Default's values.
        Place(l, "timeline", DockZone.Bottom, 0, 0, 0, closed: true);
        Place(l, "storyboard", DockZone.Bottom, 1, 0, 340, fill: true);
        // Place sets Fill on every call, so fill: false here only restates its default.
        Place(l, "context", DockZone.Right, 2, 0, 0, fill: false, closed: true);
    }

    /// <summary>
    /// The stock set. Revising a shape means adding a new id, never editing one that has
    /// already been handed out — a saved workspace pins itself to its source id.
    /// </summary>
    public static IReadOnlyList<Workspace> All { get; } =
    [
        Make(DrawingId, "ws.drawing", "Brush", Drawing),
        Make("builtin.coloring", "ws.coloring", "Bucket", Coloring),
        Make("builtin.painting", "ws.painting", "Brush", Painting),
        Make("builtin.character", "ws.character", "Pen", Character),
        Make("builtin.scenes", "ws.scenes", "Select", Scenes),
        Make("builtin.animation", "ws.animation", "Move", Animation),
        Make("builtin.deform", "ws.deform", "Deform", Deform),
        Make("builtin.puppeteer", "ws.puppeteer", "Move", Puppeteer),
        Make("builtin.sound", "ws.sound", "Move", Sound),
        Make("builtin.nodes", "ws.nodes", "Move", Nodes),
        Make("builtin.social", "ws.social", "Brush", Social),
        Make("builtin.focus", "ws.focus", "Brush", Focus),
        Make(StoryboardId, "ws.storyboard", "Brush", Storyboard),
    ];
}
