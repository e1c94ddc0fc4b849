using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core.Raster;

// 128-pixel tiles shared copy-on-write between the cel and every undo step that saw them
public sealed class RasterTile
{
    public const int Size = 128;
    public const int Bytes = Size * Size * 4;

    public byte[] Pixels { get; } = new byte[Bytes];
    public int Owners { get; internal set; } = 1;
    public int Version { get; internal set; }

    public bool IsEmpty
    {
        get
        {
            // Only the alpha byte of each pixel is tested. Color left under zero alpha still
            // counts as empty.
            for (int i = 3; i < Bytes; i += 4)
                if (Pixels[i] != 0) return false;
            return true;
        }
    }
}

// A cel's pixels, kept as sparse tiles. Each tile row is one 512-byte slice.
// Version bumps on each change so views can key caches off it.
public sealed class RasterCel
{
    private History _history = new();
    private bool _tilesShared;
    private Dictionary<long, RasterTile> _tiles = new();
    public int Version { get; private set; }
    public event Action? Changed;

    public bool HasPixels => _tiles.Count > 0;
    public int TileCount => _tiles.Count;

    internal void AttachHistory(History history) => _history = history;
    internal History History => _history;

    /// <summary>
    /// The cast to uint keeps a negative X from sign-extending into the Y half. For example, (-1,
    /// 2) becomes 0x00000002_FFFFFFFF, and TileOf recovers -1 by truncating.
    /// </summary>
    public static long KeyOf(int tileX, int tileY) => ((long)tileY << 32) | (uint)tileX;
    public static (int X, int Y) TileOf(long key) => ((int)key, (int)(key >> 32));
    public IEnumerable<KeyValuePair<long, RasterTile>> Tiles => _tiles;
    public RasterTile? TryGet(long key) => _tiles.GetValueOrDefault(key);

    internal RasterTile Writable(long key)
    {
        var tile = WritableTile(key);
        // This bumps on every write access, even when no pixel ends up changing.
        tile.Version++;
        return tile;
    }

    // A tile still shared with others is copied before it is written.
    private RasterTile WritableTile(long key)
    {
        var tiles = OwnTiles();
        if (!tiles.TryGetValue(key, out var tile)) tiles[key] = tile = new RasterTile();
        else if (tile.Owners > 1)
        {
            // The old tile gives up this cel's share, and the fresh copy starts with Owners 1.
            tile.Owners--;
            var copy = new RasterTile();
            Buffer.BlockCopy(tile.Pixels, 0, copy.Pixels, 0, RasterTile.Bytes);
            tiles[key] = tile = copy;
        }
        return tile;
    }

    private Dictionary<long, RasterTile> OwnTiles()
    {
        // A shared map is copied on the first edit after sharing it.
        if (_tilesShared)
        {
            // Only the map is copied here. The tiles in it stay shared until WritableTile copies
            // them.
            _tiles = new Dictionary<long, RasterTile>(_tiles);
            _tilesShared = false;
        }
        return _tiles;
    }

    internal void Bump() => Version++;

    internal void Touch()
    {
        Version++;
        Changed?.Invoke();
    }

    public uint PixelAt(int x, int y)
    {
        // Division and modulo truncate toward zero, so negative coordinates would hit the wrong
        // tile. They read as 0 instead.
        if (x < 0 || y < 0 || _tiles.GetValueOrDefault(KeyOf(x / RasterTile.Size, y / RasterTile.Size)) is not { } tile) return 0;
        int o = ((y % RasterTile.Size * RasterTile.Size) + x % RasterTile.Size) * 4;
        // Tiles store each pixel as R, G, B, A bytes. This repacks them as ARGB.
        return (uint)tile.Pixels[o + 3] << 24 | (uint)tile.Pixels[o] << 16 | (uint)tile.Pixels[o + 1] << 8 | tile.Pixels[o + 2];
    }

    // Bounds at tile granularity; tiles that were erased to nothing still count.
    public (int Left, int Top, int Right, int Bottom)? Bounds()
    {
        if (_tiles.Count == 0) return null;
        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
        foreach (var key in _tiles.Keys)
        {
            var (tx, ty) = TileOf(key);
            left = Math.Min(left, tx * RasterTile.Size);
            top = Math.Min(top, ty * RasterTile.Size);
            // Right and Bottom are exclusive. A lone tile (-1, 0) yields left -128 and right 0.
            right = Math.Max(right, (tx + 1) * RasterTile.Size);
            bottom = Math.Max(bottom, (ty + 1) * RasterTile.Size);
        }
        return (left, top, right, bottom);
    }

    // Share references the same tiles.
    public RasterCel Share() => new() { _history = _history, _tiles = ShareTiles(), _tilesShared = true };

    internal Dictionary<long, RasterTile> ShareTiles()
    {
        _tilesShared = true;
        foreach (var tile in _tiles.Values) tile.Owners++;
        return _tiles;
    }

    // Takes over another cel's tiles. Same sharing rules as Share.
    internal void AdoptTiles(RasterCel source)
    {
        _tiles = source.ShareTiles();
        _tilesShared = true;
    }

    // Replaces the tiles with the source's, or clears them when there is none, as one
    // undo step. Nothing is recorded when both already hold the same tiles.
    public void ReplaceWith(RasterCel? source)
    {
        // This marks the current map as shared, so later edits copy it instead of changing the map
        // the undo step holds.
        var before = ShareTiles();
        // A null source means no tiles. Clearing an already empty cel therefore records nothing.
        var after = source?.ShareTiles() ?? [];
        if (SameTiles(before, after)) return;
        Apply(after);
        _history.Record(new WholeStep(this, before, after));
    }

    public void Clear() => ReplaceWith(null);

    // Hash of the tile set by tile reference, not by pixel content.
    internal int SharedTilesHash()
    {
        int hash = _tiles.Count;
        // XOR ignores order, so the hash does not depend on dictionary enumeration order.
        foreach (var tile in _tiles.Values)
            hash ^= RuntimeHelpers.GetHashCode(tile);
        return hash;
    }

    // True when both cels hold the very same tile objects.
    public bool SharesPixelsWith(RasterCel other) => HasPixels && SameTiles(_tiles, other._tiles);

    private static bool SameTiles(Dictionary<long, RasterTile> a, Dictionary<long, RasterTile> b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        foreach (var (key, tile) in a)
            if (!b.TryGetValue(key, out var other) || !ReferenceEquals(tile, other)) return false;
        return true;
    }

    // Replaces the map wholesale and takes a share of every tile in it.
    // Callers record their own undo around it.
    private void Apply(Dictionary<long, RasterTile> tiles)
    {
        _tiles = tiles;
        _tilesShared = true;
        // Taking a share makes the next write copy each tile instead of changing the copy that
        // undo holds.
        foreach (var tile in _tiles.Values) tile.Owners++;
        Touch();
    }

    // Stores a copy of the given pixels at key. Null removes the tile.
    internal void SetTile(long key, byte[]? pixels)
    {
        var tiles = OwnTiles();
        if (pixels == null) { tiles.Remove(key); return; }
        var tile = new RasterTile();
        Buffer.BlockCopy(pixels, 0, tile.Pixels, 0, RasterTile.Bytes);
        tiles[key] = tile;
    }

    internal void RestoreTiles(Dictionary<long, RasterTile> tiles) => Apply(tiles);

    // Undo step that swaps whole tile maps.
    private sealed class WholeStep(RasterCel cel,
        Dictionary<long, RasterTile> before, Dictionary<long, RasterTile> after) : IUndoStep
    {
        /// <summary>
        /// Each tile entry in either map adds 24.
        /// </summary>
        public long Cost => 64 + ((long)before.Count + after.Count) * 24;
        public void Undo() => cel.Apply(before);
        public void Redo() => cel.Apply(after);
    }
}
