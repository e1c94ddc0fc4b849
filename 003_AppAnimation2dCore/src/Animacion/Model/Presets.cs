/*
 * Defines the dockable panel ids, the mutable state of each panel, and the DockLayout that owns
 * every panel plus the four edge-zone sizes. Each DockLayout mutation finds a panel by id, updates
 * its zone, Open flag and Order, then renumbers the affected zones so that open panels in a zone
 * keep consecutive Orders from 0. Changed fires after each effective mutation. FromJson rebuilds a
 * layout from the Default templates, so the panel set is fixed by Default and unknown or broken
 * saved entries fall back to their template.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppAnimation2d.Core;

// Qué paneles son dockables y en qué zona arrancan.
public static class PanelIds
{
    /// <summary>
    /// These strings are the Id values that Default assigns and that FromJson matches saved panels
    /// against.
    /// </summary>
    public const string Tools = "tools", Color = "color", ToolOptions = "toolOptions", Options = "options";
    public const string Context = "context", Timeline = "timeline", Nodes = "nodes", Inspector = "inspector";
    public const string Perspective = "perspective", Depth = "depth", Puppeteer = "puppeteer", Storyboard = "storyboard";
    public const string ShotMonitor = "shotMonitor";
    public const string Drawings = "drawings";

    // Orden del menú Ventana.
    public static readonly string[] All =
    [
        Tools, Color, ToolOptions, Options, Context, Timeline, Nodes, Inspector,
        Perspective, Puppeteer, Storyboard, ShotMonitor, Drawings, Depth,
    ];
}

/// <summary>
/// Zone plus Order place a panel within its zone, but only while Open is true, since InZone and
/// HasPanels ignore closed panels.
/// </summary>
public sealed class PanelState
{
    public string Id { get; set; } = "";
    public bool Open { get; set; } = true;
    public DockZone Zone { get; set; }
    public int Order { get; set; }
    public bool Collapsed { get; set; }
    public bool Fill { get; set; }          // en como mucho un panel por zona
    public PanelState() { }
    /// <summary>
    /// Each setter applies its own floor to W and H: Float only overwrites above 60 by 40, Detach
    /// raises to at least 160 by 100, and SetBounds to at least 120 by 60.
    /// </summary>
    public double W { get; set; } = 240;
    public double H { get; set; } = 280;
    // Posición si está flotando o en ventana propia.
    public double X { get; set; }
    public double Y { get; set; }
    // Altura asignada dentro de una zona apilada (0 = automática).
    public double DockH { get; set; }
}

public sealed class DockLayout
{
    /// <summary>
    /// SetZoneSize and FromJson clamp zone sizes to this range. A saved Version below 2 also gets
    /// its LeftWidth raised to at least 270.
    /// </summary>
    public const double MinZone = 80, MaxZone = 900;
    public const int CurrentVersion = 2;
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public List<PanelState> Panels { get; set; } = [];
    public int Version { get; set; } = CurrentVersion;

    public double LeftWidth { get; set; } = 270;
    public double RightWidth { get; set; } = 256;
    /// <summary>
    /// Both start at 0, which IsAutoSize reads as sizing the slot to its open panels.
    /// </summary>
    public double TopHeight { get; set; }
    public double BottomHeight { get; set; }

    /// <summary>
    /// Not raised by SetBounds with notify false, or by SetOpen when the flag does not change.
    /// </summary>
    public event Action? Changed;

    // ----- presets ------------------------------------------------------
    public static DockLayout Default()
    {
        DockLayout l = new();
        l.Panels =
        [
            new() { Id = PanelIds.Tools,       Zone = DockZone.Left,  Order = 0, W = 270, H = 200 },
            new() { Id = PanelIds.Color,       Zone = DockZone.Left,  Order = 1, W = 270, H = 560 },
            new() { Id = PanelIds.ToolOptions, Zone = DockZone.Right, Order = 0, W = 250, H = 300 },
            new() { Id = PanelIds.Options,     Zone = DockZone.Right, Order = 1, W = 250, H = 280 },
            new() { Id = PanelIds.Context,     Zone = DockZone.Right, Order = 2, Fill = true, W = 250, H = 320 },
            new() { Id = PanelIds.Timeline,    Zone = DockZone.Bottom,Order = 0, Fill = true, W = 780, H = 290 },
            new() { Id = PanelIds.Nodes,       Zone = DockZone.Bottom,Order = 1, Open = false, Fill = true, W = 780, H = 320 },
            new() { Id = PanelIds.Inspector,   Zone = DockZone.Right, Order = 3, Open = false, Fill = true, W = 250, H = 420 },
            new() { Id = PanelIds.Perspective, Zone = DockZone.Right, Order = 4, Open = false, W = 260, H = 520 },
            new() { Id = PanelIds.Puppeteer,   Zone = DockZone.Right, Order = 5, Open = false, W = 260, H = 460 },
            new() { Id = PanelIds.Storyboard,  Zone = DockZone.Bottom,Order = 2, Open = false, Fill = true, W = 780, H = 340 },
            new() { Id = PanelIds.ShotMonitor, Zone = DockZone.Right, Order = 6, Open = false, W = 260, H = 330 },
            new() { Id = PanelIds.Drawings,    Zone = DockZone.Right, Order = 7, Open = false, W = 260, H = 360 },
            new() { Id = PanelIds.Depth,       Zone = DockZone.Right, Order = 8, Open = false, W = 280, H = 480 },
        ];
        return l;
    }

    /// <summary>
    /// First throws when no panel has the id, so every mutation below fails on an unknown id.
    /// </summary>
    public PanelState Get(string id) => Panels.First(p => p.Id == id);

    /// <summary>Paneles abiertos de una zona, en orden.</summary>
    public IReadOnlyList<PanelState> InZone(DockZone zone) =>
        Panels.Where(p => p.Open && p.Zone == zone).OrderBy(p => p.Order).ToList();

    public bool HasPanels(DockZone zone) => Panels.Any(p => p.Open && p.Zone == zone);

    /// <summary>Izquierda/derecha: anchura propia. Arriba/abajo: la ranura
    /// acompaña a los paneles abiertos — 0 en esas zonas es “auto” (mide lo
    /// que hay, y colapsa cuando no hay), no un tamaño por defecto.</summary>
    public bool IsAutoSize(DockZone zone) => zone is DockZone.Top or DockZone.Bottom && ZoneSize(zone) <= 0;

    /// <summary>Si la zona tiene algún panel no colapsado que se reparte el
    /// hueco ('Fill').</summary>
    public bool HasFill(DockZone zone) => InZone(zone).Any(p => p.Fill && !p.Collapsed);

    // ----- queries / mutations -------------------------------------------
    public double ZoneSize(DockZone zone) => zone switch
    {
        DockZone.Left => LeftWidth,
        DockZone.Right => RightWidth,
        DockZone.Top => TopHeight,
        DockZone.Bottom => BottomHeight,
        _ => 0,
    };

    public void SetZoneSize(DockZone zone, double size)
    {
        // The clamp applies to every zone. SetZoneSize(Top, 0) stores 80, so this method cannot
        // put Top or Bottom back into auto size. A value of 1000 stores 900.
        size = Math.Clamp(size, MinZone, MaxZone);
        switch (zone)
        {
            case DockZone.Left: LeftWidth = size; break;
            case DockZone.Right: RightWidth = size; break;
            case DockZone.Top: TopHeight = size; break;
            case DockZone.Bottom: BottomHeight = size; break;
        }
        Changed?.Invoke();
    }

    /// <summary>Acopla un panel en una zona de borde, en la posición dada.</summary>
    public void Dock(string id, DockZone zone, int index)
    {
        // Floating and windowed panels need X and Y, which only Float and Detach set.
        if (zone is DockZone.Float or DockZone.Window)
            throw new ArgumentException("Usa Float o Detach para paneles flotantes o en ventana propia.");
        var p = Get(id);
        var oldZone = p.Zone;
        // The panel is removed before it is inserted, so a move within its own zone is a plain
        // reorder. With three other panels, an index of 10 clamps to 3 and the panel goes last.
        var siblings = InZone(zone).Where(x => x.Id != id).ToList();
        siblings.Insert(Math.Clamp(index, 0, siblings.Count), p);
        // Cambio de zona: el reparto vertical de la anterior no vale aquí.
        if (oldZone != zone) p.DockH = 0;
        p.Zone = zone;
        p.Open = true;
        // Rewrites the target zone's Orders to 0..n-1 in list order.
        for (var i = 0; i < siblings.Count; i++) siblings[i].Order = i;
        // Closes the gap the panel left in its previous zone.
        if (oldZone != zone) Renumber(InZone(oldZone));
        Changed?.Invoke();
    }

    /// <summary>Deja un panel flotando encima del contenido.</summary>
    public void Float(string id, double x, double y, double? width = null, double? height = null)
    {
        var p = Get(id);
        var old = p.Zone;
        p.Zone = DockZone.Float;
        p.Open = true;
        p.X = x; p.Y = y;
        // A null width, or one of 60 or less, keeps the previous W.
        if (width is > 60) p.W = width.Value;
        if (height is > 40) p.H = height.Value;
        // Moving a panel that is already floating skips renumbering. Floating panels keep whatever
        // Order they had.
        if (old != DockZone.Float) Renumber(InZone(old));
        Changed?.Invoke();
    }

    /// <summary>Lo saca a su propia ventana.</summary>
    public void Detach(string id, double x, double y, double width, double height)
    {
        var p = Get(id);
        var old = p.Zone;
        p.Zone = DockZone.Window;
        p.Open = true;
        p.Collapsed = false;
        p.X = x; p.Y = y;
        p.W = Math.Max(160, width); p.H = Math.Max(100, height);
        if (old != DockZone.Window) Renumber(InZone(old));
        Changed?.Invoke();
    }

    /// <summary>Posición/tamaño; el aviso es opcional (drag en curso).</summary>
    public void SetBounds(string id, double x, double y, double width, double height, bool notify = true)
    {
        var p = Get(id);
        // With notify false, a drag can update bounds on every move without waking listeners,
        // which are notified once on release.
        p.X = x; p.Y = y; p.W = Math.Max(120, width); p.H = Math.Max(60, height);
        if (notify) Changed?.Invoke();
    }

    public void SetOpen(string id, bool open)
    {
        var p = Get(id);
        if (p.Open == open) return;
        p.Open = open;
        // int.MaxValue sorts a reopened panel last, and Renumber then gives it n-1. On close,
        // InZone already leaves the panel out, so the remaining panels close ranks while the
        // closed one keeps a stale Order.
        if (open) p.Order = int.MaxValue;
        Renumber(InZone(p.Zone));
        Changed?.Invoke();
    }

    public void SetDockHeights(string first, double firstHeight, string second, double secondHeight)
    {
        // Negative heights become 0, which means automatic height.
        Get(first).DockH = Math.Max(0, firstHeight);
        Get(second).DockH = Math.Max(0, secondHeight);
        Changed?.Invoke();
    }

    public void SetCollapsed(string id, bool collapsed)
    {
        Get(id).Collapsed = collapsed;
        Changed?.Invoke();
    }

    /// <summary>Reemplaza todo el estado (preset aplicado o restaurado de caché).</summary>
    public void Apply(DockLayout other)
    {
        // The list is taken by reference and not validated, so both layouts share the same
        // PanelState objects after this call.
        Panels = other.Panels;
        Version = other.Version;
        LeftWidth = other.LeftWidth; RightWidth = other.RightWidth;
        TopHeight = other.TopHeight; BottomHeight = other.BottomHeight;
        Changed?.Invoke();
    }

    public void Reset()
    {
        var def = Default();
        Panels = def.Panels;
        Version = def.Version;
        LeftWidth = def.LeftWidth; RightWidth = def.RightWidth;
        TopHeight = def.TopHeight; BottomHeight = def.BottomHeight;
        Changed?.Invoke();
    }

    /// <summary>
    /// Sorts by the current Order before numbering, so relative order survives. For example, Orders
    /// 0, 2, 5 become 0, 1, 2.
    /// </summary>
    private static void Renumber(IEnumerable<PanelState> ordered)
    {
        var i = 0;
        foreach (var p in ordered.OrderBy(p => p.Order)) p.Order = i++;
    }

    // ----- serialización -------------------------------------------------
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>Deserializa, combinando con los defaults y validando valores vivos.</summary>
    public static DockLayout FromJson(string json)
    {
        // The fallback is built first, so empty input, null, and any exception all return a
        // complete default layout.
        var fallback = Default();
        if (string.IsNullOrWhiteSpace(json)) return fallback;
        try
        {
            var saved = System.Text.Json.JsonSerializer.Deserialize<DockLayout>(json, Json);
            if (saved == null) return fallback;
            // Paneles que faltan o con zona desconocida: se usa su plantilla por defecto.
            var panels = new List<PanelState>();
            // The result always has exactly the Default panels in Default order. Saved panels with
            // unknown ids are dropped, and for duplicates the first match wins.
            foreach (var template in fallback.Panels)
            {
                var s = saved.Panels?.FirstOrDefault(p => p.Id == template.Id);
                // Repairs DockH on the saved panel before it is chosen; a repaired panel is still
                // discarded if its zone is invalid.
                if (s != null && (!double.IsFinite(s.DockH) || s.DockH < 0)) s.DockH = 0;
                // Enum.IsDefined rejects numeric zones that name no DockZone member, so such a
                // panel goes back to its default zone and size.
                panels.Add(s != null && Enum.IsDefined(s.Zone) ? s : template);
            }
            // Version 1 with LeftWidth 200 loads as 270, while Version 2 keeps 200. A Top or
            // Bottom height of 0 or less stays 0 (auto), and 50 becomes 80. The result is stamped
            // with CurrentVersion.
            return new DockLayout
            {
                Panels = panels,
                Version = CurrentVersion,
                LeftWidth = saved.Version < 2
                    ? Math.Max(270, Math.Clamp(saved.LeftWidth, MinZone, MaxZone))
                    : Math.Clamp(saved.LeftWidth, MinZone, MaxZone),
                RightWidth = Math.Clamp(saved.RightWidth, MinZone, MaxZone),
                TopHeight = saved.TopHeight <= 0 ? 0 : Math.Clamp(saved.TopHeight, MinZone, MaxZone),
                BottomHeight = saved.BottomHeight <= 0 ? 0 : Math.Clamp(saved.BottomHeight, MinZone, MaxZone),
            };
        }
        catch { return fallback; }
    }
}
