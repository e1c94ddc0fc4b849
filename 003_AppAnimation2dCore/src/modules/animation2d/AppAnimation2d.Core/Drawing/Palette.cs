/*
 * Palette data. Immutable records capture palettes, folders and whole libraries. A Palette keeps
 * an ordered swatch list and a lookup by id. Every internal edit rebuilds that lookup and raises
 * Version, so a changed Version means the swatches changed. Resolve replaces a stroke's stored
 * colours with those of the swatches it is linked to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AppAnimation2d.Core
{
    public sealed record ColorSwatch(int Id, string Name, uint Color);

    public sealed record PaletteState(
        Guid Id,
        Guid Family,
        string Name,
        ColorSwatch[] Swatches,
        Guid? Folder = null);

    public sealed record PaletteFolder(Guid Id, string Name);

    public sealed record LibraryState(PaletteState[] Palettes, PaletteFolder[] Folders);

    public sealed class Palette
    {
        private readonly List<ColorSwatch> _swatches = [];
        /// <summary>
        /// Rebuilt on every edit. ToDictionary throws on duplicate ids, after the list has already
        /// changed.
        /// </summary>
        private Dictionary<int, ColorSwatch> _byId = [];

        internal Palette(Guid id, Guid family, string name)
        {
            Id = id;
            Family = family;
            Name = name;
        }

        public Guid Id { get; }
        public Guid Family { get; internal set; }
        public string Name { get; internal set; }
        public Guid? FolderId { get; internal set; }
        public IReadOnlyList<ColorSwatch> Swatches => _swatches;
        public int Version { get; private set; }

        public ColorSwatch? Find(int id) => _byId.GetValueOrDefault(id);

        public StrokeSnapshot Resolve(StrokeSnapshot s)
        {
            // A swatch id of 0 means the colour is not linked. A link to a missing swatch falls
            // back to the stored colour.
            uint color = s.SwatchId == 0 ? s.Color : Find(s.SwatchId)?.Color ?? s.Color;
            uint fill = s.FillSwatchId == 0 ? s.FillColor : Find(s.FillSwatchId)?.Color ?? s.FillColor;
            // Returns the same snapshot when neither colour changes; otherwise a copy holding both
            // colours.
            return color == s.Color && fill == s.FillColor ? s : s with { Color = color, FillColor = fill };
        }

        internal void Set(IEnumerable<ColorSwatch> swatches)
        {
            _swatches.Clear();
            _swatches.AddRange(swatches);
            Reindex();
        }

        internal void Replace(int index, ColorSwatch swatch)
        {
            _swatches[index] = swatch;
            Reindex();
        }

        internal void Add(ColorSwatch swatch)
        {
            _swatches.Add(swatch);
            Reindex();
        }

        internal void RemoveId(int id)
        {
            _swatches.RemoveAll(s => s.Id == id);
            Reindex();
        }

        private void Reindex()
        {
            _byId = _swatches.ToDictionary(s => s.Id);
            Version++;
        }

        /// <summary>
        /// Copies the swatches into a new array, so later edits do not reach the captured state.
        /// </summary>
        public PaletteState Capture() => new(Id, Family, Name, [.. _swatches], FolderId);
    }
}
