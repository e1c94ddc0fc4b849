using AppAnimation2d.Core;

namespace AppAnimation2d.App.Services;

/// <summary>
/// The colour of every theme role (<see cref="ThemeRole"/>): the shipped default unless the user
/// picked another. Only the picked ones are kept, so a later default still reaches every role the
/// user never touched. Colours are packed 0xAARRGGBB.
/// </summary>
public sealed class ThemeColors
{
    // The shipped colours, one per role id. They are mid tones: AppTheme nudges them until they read
    // on the panel behind, dark or light.
    private static readonly Dictionary<string, uint> Defaults = new()
    {
        ["key.motion"] = 0xFF3D9BFF,
        ["key.rig"] = 0xFFB07CFF,
        ["node.drawing"] = 0xFF5AB0FF,
        ["node.bitmap"] = 0xFF4FC3F7,
        ["node.image"] = 0xFF7FB77E,
        ["node.colorcard"] = 0xFFE0A96D,
        ["node.peg"] = 0xFFFF8A3D,
        ["node.group"] = 0xFF8A96B8,
        ["node.composite"] = 0xFF2DD4BF,
        ["node.display"] = 0xFFE5484D,
        ["node.deformer"] = 0xFF9B7BFF,
        ["node.camera"] = 0xFFFF5C8A,
        ["node.guide"] = 0xFF34D399,
        ["node.mask"] = 0xFF22B8CF,
        ["node.effect"] = 0xFFFFD166,
        ["canvas.workarea"] = 0xFF3B3F46,
    };

    // What an id nobody ships a colour for falls back to: a neutral grey.
    private const uint Neutral = 0xFF8A96B8;

    private readonly Dictionary<string, uint> _custom = new();

    /// <summary>A role's colour changed, was reset, or all were.</summary>
    public event Action? Changed;

    /// <summary>The colour a role ships with.</summary>
    public static uint DefaultOf(string id) => Defaults.TryGetValue(id, out var argb) ? argb : Neutral;

    /// <summary>The colour a role has now.</summary>
    public uint Get(string id) => _custom.TryGetValue(id, out var argb) ? argb : DefaultOf(id);

    /// <summary>Whether the user gave this role a colour of their own.</summary>
    public bool IsCustom(string id) => _custom.ContainsKey(id);

    public void Set(string id, uint argb)
    {
        if (_custom.TryGetValue(id, out var old) && old == argb) return;
        _custom[id] = argb;
        Changed?.Invoke();
    }

    /// <summary>Back to the shipped colour.</summary>
    public void Reset(string id)
    {
        if (_custom.Remove(id)) Changed?.Invoke();
    }

    /// <summary>Every role back to the shipped colours.</summary>
    public void ResetAll()
    {
        if (_custom.Count == 0) return;
        _custom.Clear();
        Changed?.Invoke();
    }

    /// <summary>Takes the saved colours without raising <see cref="Changed"/>: the caller applies
    /// them itself. Ids this version no longer themes are dropped.</summary>
    public void Restore(IReadOnlyDictionary<string, uint>? saved)
    {
        _custom.Clear();
        foreach (var (id, argb) in saved ?? new Dictionary<string, uint>())
            if (Defaults.ContainsKey(id)) _custom[id] = argb;
    }

    /// <summary>The user's colours, for the settings file; null when there are none.</summary>
    public Dictionary<string, uint>? Capture() => _custom.Count == 0 ? null : new Dictionary<string, uint>(_custom);

    /// <summary>A colour as it is written: "#RRGGBB", or "#AARRGGBB" when not opaque.</summary>
    public static string ToHex(uint argb) => ColorMath.ToHex(argb);

    /// <summary>Reads a colour typed as "#RGB", "#RRGGBB" or "#AARRGGBB".</summary>
    public static bool TryParseHex(string? text, out uint argb) => ColorMath.TryParseHex(text, out argb);
}
