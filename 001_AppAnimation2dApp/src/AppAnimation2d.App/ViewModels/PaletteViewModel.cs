/*
 * Backs the Palette tab, linking the active layer to a project palette and editing that palette's
 * folders, swatches and names through the project's palette store, plus a harmony wheel that feeds
 * the main brush colour. Refresh hashes the project, the active layer, its palette id and the
 * store's revision, and runs Rebuild only when that hash changes; Rebuild fills every list while
 * _syncing is set, so the change handlers at the end do not write back into the project. Wheel
 * edits go through Recompute, which regenerates Points and HarmonyColors, and then Commit, which
 * pushes the selected colour into the brush. Recent colours and saved palettes are read from and
 * written to SettingsService.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;
using Avalonia.Media;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The Palette tab. All edits go through the models; colour picking is direct manipulation on
/// the harmony wheel, with numeric fields mirroring the model.
/// </summary>
public sealed partial class PaletteViewModel : ObservableObject
{
    /// <summary>
    /// Cap on how many swatch brushes a chooser entry shows; later swatches are left out of the
    /// strip.
    /// </summary>
    private const int PreviewCount = 12;

    private readonly MainViewModel _main;
    /// <summary>
    /// Set while Hue, Saturation or Brightness are written from code; OnBrightnessChanged checks it
    /// so such writes do not Commit into the brush.
    /// </summary>
    private bool _loading;

    /// <summary>An option in the layer's palette chooser.</summary>
    public sealed class PaletteItem
    {
        public PaletteItem(Palette? palette, bool isActive = false)
        {
            Palette = palette;
            IsActive = isActive;
            Preview = MakePreview(palette);
        }

        public Palette? Palette { get; }
        public bool IsActive { get; }

        public string Name => Palette?.Name ?? Loc.T("palette.none");
        public bool HasColors => Palette?.Swatches is { Count: > 0 };
        public string CountText => Palette is null ? "" : Loc.F("palette.count", Palette.Swatches.Count);
        public IReadOnlyList<IBrush> Preview { get; }

        private static IReadOnlyList<IBrush> MakePreview(Palette? palette)
        {
            var list = new List<IBrush>();
            if (palette is null) return list;
            foreach (var sw in palette.Swatches)
            {
                // Stops once twelve brushes are collected, so a large palette costs no more than a
                // small one here.
                if (list.Count == PreviewCount) break;
                list.Add(new SolidColorBrush(Color.FromUInt32(sw.Color)));
            }
            return list;
        }
    }

    /// <summary>
    /// The chooser always starts with the "none" entry, so more than one item means at least one
    /// real palette exists.
    /// </summary>
    public bool HasAnyPalette => AllPalettes.Count > 1;

    /// <summary>
    /// Folders always holds the All and None entries, so a count above two means at least one user
    /// folder.
    /// </summary>
    public bool HasFolders => Folders.Count > 2;
    public bool CanMoveFolder => HasPalette && HasFolders;

    /// <summary>
    /// Runs inside Rebuild while _syncing is set, so assigning LinkedPalette here does not relink
    /// the layer.
    /// </summary>
    private void RebuildChooser(Palette? linked)
    {
        AllPalettes.Clear();
        // The entry with a null palette stands for "no palette"; choosing it unlinks the layer.
        AllPalettes.Add(new PaletteItem(null));
        foreach (var p in Project.Palettes.Palettes) AllPalettes.Add(new PaletteItem(p));
        // ReferenceEquals(null, null) is true, so with nothing linked the "none" entry is the one
        // selected.
        foreach (var item in AllPalettes)
            if (ReferenceEquals(item.Palette, linked)) LinkedPalette = item;
    }

    /// <summary>Each palette in the active layer's chooser.</summary>
    public ObservableCollection<PaletteItem> AllPalettes { get; } = new();

    /// <summary>
    /// One toggle per harmony kind; checking it by the user reports back through the picked
    /// callback, while Mark sets the state without that callback.
    /// </summary>
    public sealed class HarmonyChip : ObservableObject
    {
        private bool _isChecked;
        private readonly Action<HarmonyChip> _picked;

        public HarmonyChip(HarmonyKind kind, Action<HarmonyChip> picked)
        {
            Kind = kind;
            _picked = picked;
            Icon = Geometry.Parse(IconFor(kind));
        }

        public HarmonyKind Kind { get; }
        public Geometry Icon { get; }
        public string Name => Loc.T("harmony." + Kind.ToString().ToLowerInvariant());

        public string Tip => Name + "\n" + Loc.T("harmony." + Kind.ToString().ToLowerInvariant() + ".tip");

        public bool IsChecked
        {
            get => _isChecked;
            // The callback fires only when the value actually changes and becomes true, so
            // unchecking a chip does not change the harmony.
            set { if (SetProperty(ref _isChecked, value) && value) _picked(this); }
        }

        /// <summary>
        /// Writes the field directly, so SetHarmony can update every chip's state without each chip
        /// calling SetHarmony again.
        /// </summary>
        public void Mark(bool value)
        {
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }

        /// <summary>
        /// Raised after a language change so the tooltip text is read again.
        /// </summary>
        public void Refresh() => OnPropertyChanged(nameof(Tip));

        // the kind's sample points on a small wheel, one dot each.
        private static string IconFor(HarmonyKind kind)
        {
            // The sample is generated at hue 90 with full saturation and value, so the icon shows
            // only the shape of the kind, not the user's colour.
            var points = ColorHarmony.Generate(kind, 90, 1, 1);
            // The path starts at the centre of a 24-unit box; each dot below begins with its own
            // move.
            var data = new System.Text.StringBuilder("M12,12");
            // Custom draws three dots and every other kind five.
            foreach (var p in points.Take(kind == HarmonyKind.Custom ? 3 : 5))
            {
                // Hue is in degrees and becomes radians; radius grows with saturation up to 6.5
                // units from the centre.
                double a = p.Hue * System.Math.PI / 180, r = 6.5 * p.Saturation;
                var x = 12 + r * System.Math.Cos(a);
                // Screen y grows downward, so the sine is subtracted to put hue 90 at the top:
                // saturation 1 gives x 12 and y 5.5.
                var y = 12 - r * System.Math.Sin(a);
                // Each dot is two half-circle arcs of radius 1.4 starting at its left edge, so for
                // the point above the path reads M10.6,5.5; invariant formatting keeps a dot as
                // the decimal separator in every culture.
                data.Append(System.FormattableString.Invariant($" M{x - 1.4:F1},{y:F1} a1.4,1.4 0 1,0 2.8,0 a1.4,1.4 0 1,0 -2.8,0"));
            }
            return data.ToString();
        }
    }

    public IReadOnlyList<HarmonyChip> Chips { get; }
    [ObservableProperty]
    private PaletteItem? linkedPalette;

    [ObservableProperty]
    private double hue = 210, saturation = 0.75, brightness = 0.9;

    [ObservableProperty]
    private HarmonyKind harmony;

    [ObservableProperty]
    private int selectedIndex;

    [ObservableProperty]
    private IReadOnlyList<HarmonyPoint> points = Array.Empty<HarmonyPoint>();

    [ObservableProperty]
    private IReadOnlyList<HarmonyColorItem> harmonyColors = Array.Empty<HarmonyColorItem>();
    /// <summary>
    /// Points of the Custom harmony, kept separately because they cannot be regenerated from the
    /// base hue; it starts as the monochromatic set for the default base colour.
    /// </summary>
    private HarmonyPoint[] _custom = ColorHarmony.Generate(HarmonyKind.Monochromatic, 210, 0.75, 0.9);
    /// <summary>A colour's row in the order, mirrored into the brush as one is picked.</summary>
    public sealed class HarmonyColorItem
    {
        public HarmonyColorItem(int index, uint argb, bool selected)
        {
            Index = index;
            Argb = argb;
            Brush = new SolidColorBrush(Color.FromUInt32(argb));
            Hex = ColorMath.ToHex(argb);
            IsSelected = selected;
        }

        public int Index { get; }
        public uint Argb { get; }
        public IBrush Brush { get; }
        public string Hex { get; }
        public bool IsSelected { get; }
        /// <summary>
        /// The selected entry gets a thicker border, 3 against 1.
        /// </summary>
        public double BorderWidth => IsSelected ? 3 : 1;
    }

    [ObservableProperty]
    private double extractCount = 6;

    /// <summary>Which palettes the card lists. None holds the unsorted ones.</summary>
    public sealed class FolderItem
    {
        public FolderItem(FolderKind kind, PaletteFolder? folder = null)
        {
            Kind = kind;
            Folder = folder;
        }

        public FolderKind Kind { get; }
        public PaletteFolder? Folder { get; }

        /// <summary>
        /// Only Folder entries carry a folder, so the null-forgiving read is reached for that kind
        /// alone.
        /// </summary>
        public string Name => Kind switch
        {
            FolderKind.All => Loc.T("palette.folder.all"),
            FolderKind.None => Loc.T("palette.folder.none"),
            _ => Folder!.Name,
        };
    }

    public enum FolderKind { All, None, Folder }

    public ObservableCollection<PaletteItem> Palettes { get; } = new();
    public ObservableCollection<PaletteItem> Variants { get; } = new();
    public ObservableCollection<FolderItem> Folders { get; } = new();
    public ObservableCollection<FolderItem> MoveFolders { get; } = new();
    public ObservableCollection<SwatchItem> Swatches { get; } = new();
    public ObservableCollection<MainViewModel.Swatch> ShapeSwatches { get; } = new();
    [ObservableProperty]
    private PaletteItem? selectedPalette;

    [ObservableProperty]
    private SwatchItem? selectedSwatchItem;

    [ObservableProperty]
    private string paletteName = "";

    [ObservableProperty]
    private string swatchName = "";

    [ObservableProperty]
    private bool liveEdit;

    [ObservableProperty]
    private FolderItem? selectedFolder;

    [ObservableProperty]
    private FolderItem? paletteFolder;

    [ObservableProperty]
    private string folderName = "";
    /// <summary>A palette the user has given a name and can reuse across projects.
    /// Persisted with the settings, so it survives a restart.</summary>
    public sealed class SavedItem
    {
        public SavedItem(SavedPalette palette)
        {
            Palette = palette;
            // Only the first eight colours are turned into preview brushes.
            Preview = palette.Colors.Take(8).Select(c => (IBrush)new SolidColorBrush(Color.FromUInt32(c))).ToArray();
        }

        public SavedPalette Palette { get; }
        public string Name => Palette.Name;
        public IBrush[] Preview { get; }
    }

    public ObservableCollection<SavedItem> Saved { get; } = new();
    public PaletteViewModel(MainViewModel main)
    {
        _main = main;
        // One chip per enum value; each chip's callback hands its kind to SetHarmony.
        Chips = Enum.GetValues<HarmonyKind>().Select(k => new HarmonyChip(k, c => SetHarmony(c.Kind))).ToList();
        // Checks the first chip through Mark, so SetHarmony is not called during construction.
        Chips[0].Mark(true);
        // Fills Points and HarmonyColors from the default base colour before the view binds to
        // them.
        Recompute();
        InitLibrary();
        // On a language change tooltips are refreshed and every list is rebuilt so their items
        // show the new strings.
        Loc.Instance.LanguageChanged += () =>
        {
            foreach (var chip in Chips) chip.Refresh();
            Rebuild();
        };
    }

    public MainViewModel.Swatch Current => _main.SelectedSwatch;
    /// <summary>
    /// Derived from the main view model's brush, so it only updates when NotifyCurrent is raised.
    /// </summary>
    public string CurrentHex => ColorMath.ToHex(Current.Color.ToUInt32());

    public void NotifyCurrent()
    {
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(CurrentHex));
    }

    private void SetHarmony(HarmonyKind kind)
    {
        // Picking the kind already active does nothing, so the Custom snapshot below is not
        // overwritten by itself.
        if (kind == Harmony) return;
        // Entering Custom copies the points on screen, so the custom set starts from what the user
        // was looking at.
        if (kind == HarmonyKind.Custom) _custom = Points.ToArray();
        else if (Harmony == HarmonyKind.Custom) LoadBase(_custom[0]);
        Harmony = kind;
        // Unchecks every other chip so only one kind shows as selected.
        foreach (var chip in Chips) chip.Mark(chip.Kind == kind);
        Recompute();
    }

    private void LoadBase(HarmonyPoint p)
    {
        // LoadBase runs with _loading set so setting Brightness does not Commit a colour.
        _loading = true;
        Hue = p.Hue;
        Saturation = p.Saturation;
        Brightness = p.Value;
        _loading = false;
    }

    private void Recompute()
    {
        // Custom reuses the stored points; any other kind is generated again from Hue, Saturation
        // and Brightness.
        Points = Harmony == HarmonyKind.Custom ? _custom : ColorHarmony.Generate(Harmony, Hue, Saturation, Brightness);
        // HarmonyColors is a new list each time, so the view always hears of it, and the entry at
        // SelectedIndex is marked selected.
        HarmonyColors = Points.Select((p, i) => new HarmonyColorItem(i, ColorHarmony.ToArgb(p), i == SelectedIndex)).ToList();
    }

    private void Commit()
    {
        // Guards against an index past the colours the current harmony produced.
        if (SelectedIndex >= HarmonyColors.Count) return;
        var argb = HarmonyColors[SelectedIndex].Argb;
        // Live: the wheel is the editor, writing the open swatch as it moves.
        if (LiveEdit && SelectedSwatchItem is { } sw) Project.Palettes.SetColor(CurrentPalette!, sw.Id, argb);
        // The brush keeps the swatch's id only in live mode, where it is the colour just written
        // to that swatch; otherwise it gets 0, as a canvas pick does.
        SetBrush(argb, LiveEdit ? (SelectedSwatchItem?.Id ?? 0) : 0);
    }

    private void SetBrush(uint argb, int swatchId)
    {
        var c = Color.FromUInt32(argb);
        // Replaces the main brush swatch and then raises Current and CurrentHex, which read from
        // it.
        _main.SelectedSwatch = new MainViewModel.Swatch(c, new SolidColorBrush(c), swatchId);
        NotifyCurrent();
    }

    /// <summary>A colour dragged on the wheel itself.</summary>
    public void DragHandle(int index, double hue, double saturation)
    {
        // The wheel has at most five handles, so the index is clamped to 0 through 4.
        SelectedIndex = Math.Clamp(index, 0, 4);
        if (Harmony == HarmonyKind.Custom)
        {
            // In Custom only the dragged point moves; the others stay where they are.
            _custom[SelectedIndex] = _custom[SelectedIndex] with { Hue = hue, Saturation = saturation };
            Recompute();
        }
        else
        {
            // For generated kinds the drag moves the base colour so that the dragged handle lands
            // under the pointer, and the harmony follows.
            var b = ColorHarmony.BaseFromDrag(Harmony, SelectedIndex, hue, saturation);
            // Hue and Saturation are set under _loading; Recompute and Commit below then run once
            // with both values set.
            _loading = true;
            Hue = b.Hue;
            Saturation = b.Saturation;
            _loading = false;
            Recompute();
        }
        Commit();
    }

    /// <summary>A colour picked in the order itself.</summary>
    public void PickHarmonyColor(int index)
    {
        SelectedIndex = Math.Clamp(index, 0, 4);
        // Recompute only refreshes which entry is marked selected, since the colours have not
        // changed.
        Recompute();
        Commit();
    }

    public void ApplyHex(string text)
    {
        // On unreadable text the current colour is raised again so the bound field goes back to
        // it.
        if (!ColorMath.TryParseHex(text, out var argb)) { NotifyCurrent(); return; }
        LoadColor(argb);
        Commit();
        RememberCurrent();
    }

    /// <summary>
    /// Makes the colour the wheel's base: the selection returns to index 0, and in Custom point 0
    /// takes the colour.
    /// </summary>
    public void LoadColor(uint argb)
    {
        var (h, s, v) = ColorMath.ToHsv(argb);
        _loading = true;
        SelectedIndex = 0;
        if (Harmony == HarmonyKind.Custom) _custom[0] = new HarmonyPoint(h, s, v);
        Hue = h;
        Saturation = s;
        Brightness = v;
        _loading = false;
        Recompute();
    }

    /// <summary>
    /// The slider value is truncated to a whole count, so 6.8 reads as 6.
    /// </summary>
    public string ExtractCountText => Loc.F("palette.extract.count", ((int)ExtractCount).ToString());

    /// <summary>
    /// The tool set before the picker, taken back once a colour has been taken. Picking is a
    /// one-shot act, so the set isn't wanted afterwards; but if the user has already moved on
    /// to some other tool, leaving that alone is the only reading that isn't surprising.
    /// </summary>
    private ToolKind? _returnTool;

    [RelayCommand]
    private void StartPicker()
    {
        // A second start while already picking must not store Picker as the tool to return to.
        if (_main.Tool == ToolKind.Picker) return;
        _returnTool = _main.Tool;
        _main.Tool = ToolKind.Picker;
    }

    /// <summary>
    /// A tool brought in by hand has to outlive a pick. Whatever picks the colour afterwards
    /// may only put the user back where they left themselves, not somewhere they never were.
    /// </summary>
    public void ToolChanged(ToolKind tool)
    {
        // Any tool other than the picker drops the pending return, so a tool the user chose
        // themselves survives the next pick.
        if (tool != ToolKind.Picker) _returnTool = null;
    }

    /// <summary>
    /// Loads the picked colour onto the wheel and puts it straight into the brush with swatch id 0;
    /// Commit is not used, so live edit writes no swatch.
    /// </summary>
    public void PickFromCanvas(uint argb)
    {
        LoadColor(argb);
        SetBrush(argb, 0);
        // The stored tool is restored once and then forgotten.
        if (_returnTool is { } tool)
        {
            _returnTool = null;
            _main.Tool = tool;
        }
    }

    [RelayCommand]
    private async Task ExtractFromFile()
    {
        // The picker result is a pair of file name and image bytes.
        if (await _main.PickImageAsync() is { } picked)
            await ExtractFromBytesAsync(picked.Item1, picked.Item2);
    }

    public async Task ExtractFromBytesAsync(string name, byte[] data)
    {
        var palette = await CreateFromImageAsync(name, data);
        // A palette made from a chosen file is linked to the active layer, if there is one.
        if (palette is not null) _main.ActiveLayer?.LinkPalette(palette.Id);
    }

    public async Task ExtractFromLayerAsync(Layer layer)
    {
        // A layer without an image yields no palette.
        if (layer.Image is not { } image) return;
        var palette = await CreateFromImageAsync(image.Name, image.Data);
        // Unlike a file, a palette taken from a layer is not linked; the user only gets a note
        // with its name and swatch count.
        if (palette is null) return;
        _main.ShowNote(Loc.F("palette.fromimage.done", palette.Name, palette.Swatches.Count));
    }

    private async Task<Palette?> CreateFromImageAsync(string name, byte[] data)
    {
        // The count and bytes are read into locals before Task.Run, so the background work does
        // not touch the view model.
        int count = (int)ExtractCount;
        byte[] bytes = data;
        var colors = await Task.Run(() => ImagePalette.FromBytes(bytes, count));
        // No colours means the bytes could not be read as an image; the user sees an error and
        // nothing is created.
        if (colors.Length == 0) { await _main.ShowErrorAsync(Loc.T("image.error.invalid")); return null; }
        return Project.Palettes.Create(Loc.F("palette.fromimage", name), colors, folder: NewPaletteFolder);
    }

    /// <summary>The chooser names whatever the active layer points at.</summary>
    public Palette? CurrentPalette => SelectedPalette?.Palette;
    public bool HasPalette => CurrentPalette is not null;
    public bool HasVariants => Variants.Count > 1;
    public bool HasSwatchSelected => SelectedSwatchItem is not null;
    public bool HasFolderSelected => SelectedFolder?.Kind == FolderKind.Folder;

    /// <summary>Where a new palette lands: into the folder being looked at, if there is one.</summary>
    private Guid? NewPaletteFolder => SelectedFolder is { Kind: FolderKind.Folder, Folder: { } folder } ? folder.Id : null;

    private AnimationProject Project => _main.Project;

    private void InitLibrary()
    {
        LoadSaved();
    }

    public void Refresh()
    {
        var layer = _main.ActiveLayer;
        // Combines everything a rebuild depends on except the folder filter, which
        // OnSelectedFolderChanged handles by clearing _signature.
        var signature = HashCode.Combine(Project, layer, layer?.PaletteId, Project.Palettes.Revision);
        if (signature == _signature) return;
        _signature = signature;
        Rebuild();
    }

    // What the last Rebuild was built from; what Refresh compares against.
    private int _signature;

    private void Rebuild()
    {
        // While set, the change handlers at the end of the class skip writing back, so filling
        // lists does not relink, rename or move anything.
        _syncing = true;
        var layer = _main.ActiveLayer;
        var linked = layer?.LinkedPalette;

        // Folders are rebuilt first because ShowsInFilter below reads the selected folder.
        RebuildFolders(linked);

        Palettes.Clear();
        Palettes.Add(new PaletteItem(null));
        foreach (var palette in Project.Palettes.Palettes)
            if (ReferenceEquals(palette, linked) || ShowsInFilter(palette))
                Palettes.Add(new PaletteItem(palette));
        // A filter may hide the linked palette; it's still what this layer is using, so it stays.
        SelectedPalette = Palettes.FirstOrDefault(i => ReferenceEquals(i.Palette, linked)) ?? Palettes[0];

        Variants.Clear();
        if (linked != null)
            foreach (var variant in Project.Palettes.Variants(linked.Family))
                Variants.Add(new PaletteItem(variant, ReferenceEquals(variant, linked)));

        // The swatch selection is kept by id because every SwatchItem is recreated; if that swatch
        // is gone the selection becomes null.
        var keep = SelectedSwatchItem?.Id;
        Swatches.Clear();
        ShapeSwatches.Clear();
        foreach (var sw in linked?.Swatches ?? Array.Empty<ColorSwatch>())
        {
            Swatches.Add(new SwatchItem(sw));
            var color = Color.FromUInt32(sw.Color);
            ShapeSwatches.Add(new MainViewModel.Swatch(color, new SolidColorBrush(color), sw.Id));
        }
        SelectedSwatchItem = Swatches.FirstOrDefault(i => i.Id == keep);
        RebuildChooser(linked);

        PaletteName = linked?.Name ?? "";
        SwatchName = SelectedSwatchItem?.Name ?? "";
        _syncing = false;
        // These properties are derived from the lists just rebuilt and are raised only after
        // _syncing is cleared.
        foreach (var p in new[] { nameof(CurrentPalette), nameof(HasPalette),
                 nameof(HasVariants), nameof(HasSwatchSelected), nameof(HasFolderSelected), nameof(HasFolders), nameof(CanMoveFolder), nameof(HasAnyPalette) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// All, or no selected folder, shows every palette; None shows only unsorted ones.
    /// </summary>
    private bool ShowsInFilter(Palette p) => SelectedFolder?.Kind switch
    {
        FolderKind.None => p.FolderId is null,
        FolderKind.Folder => p.FolderId == SelectedFolder!.Folder!.Id,
        _ => true,
    };

    private void RebuildFolders(Palette? linked)
    {
        // A chosen user folder is remembered by id, since the FolderItem objects are about to be
        // replaced.
        var keepId = SelectedFolder is { Kind: FolderKind.Folder, Folder: { } kept } ? kept.Id : (Guid?)null;
        var keepKind = SelectedFolder?.Kind ?? FolderKind.All;

        Folders.Clear();
        MoveFolders.Clear();
        Folders.Add(new FolderItem(FolderKind.All));
        Folders.Add(new FolderItem(FolderKind.None));
        MoveFolders.Add(new FolderItem(FolderKind.None));
        foreach (var folder in Project.Palettes.Folders)
        {
            Folders.Add(new FolderItem(FolderKind.Folder, folder));
            MoveFolders.Add(new FolderItem(FolderKind.Folder, folder));
        }

        // The user's own filter wins over the palette's bookkeeping - forcing it back to match
        // would silently override the choice this very rebuild is meant to respect.
        SelectedFolder = keepId is { } id
            ? Folders.FirstOrDefault(i => i.Folder?.Id == id) ?? Folders[0]
            : Folders.First(i => i.Kind == (keepKind == FolderKind.Folder ? FolderKind.All : keepKind));
        // The move chooser shows the linked palette's folder, or None when it is unsorted or
        // nothing is linked.
        PaletteFolder = MoveFolders.FirstOrDefault(i => linked?.FolderId is { } folderId ? i.Folder?.Id == folderId : i.Kind == FolderKind.None);
        // Only a user folder can be renamed, so All and None leave the name field empty.
        FolderName = SelectedFolder.Kind == FolderKind.Folder ? SelectedFolder.Folder!.Name : "";
    }

    [RelayCommand]
    private void NewFolder()
    {
        // New folders are numbered one past the current count, so with two folders the third is
        // named with 3.
        var folder = Project.Palettes.CreateFolder(Loc.F("palette.folder.default", Project.Palettes.Folders.Count + 1));
        // Refresh rebuilds the folder lists, so the new folder has an entry to select.
        Refresh();
        // If the new folder has no entry, the current selection stays.
        SelectedFolder = Folders.FirstOrDefault(i => i.Folder?.Id == folder.Id) ?? SelectedFolder;
    }

    [RelayCommand]
    private void DeleteFolder()
    {
        // All and None are not folders in the store, so there is nothing to delete for them.
        if (SelectedFolder is { Kind: FolderKind.Folder, Folder: { } folder })
            Project.Palettes.RemoveFolder(folder);
    }

    [RelayCommand]
    private void NewPalette()
    {
        // The new palette takes the colours of the current harmony and is linked to the active
        // layer.
        var palette = Project.Palettes.Create(Loc.F("palette.default", Project.Palettes.Palettes.Count + 1),
            HarmonyColors.Select(c => c.Argb), folder: NewPaletteFolder);
        _main.ActiveLayer?.LinkPalette(palette.Id);
    }

    [RelayCommand]
    private void PaletteFromLayer()
    {
        if (_main.ActiveLayer is not { } layer) return;
        var palette = PaletteExtractor.FromLayer(Project, layer, Loc.F("palette.default", Project.Palettes.Palettes.Count + 1));
        // The extracted palette is not linked; it is only moved into the folder in view, if one
        // is.
        if (NewPaletteFolder is { } folder) Project.Palettes.MoveToFolder(palette, folder);
    }

    [RelayCommand]
    private void NewVariant()
    {
        if (CurrentPalette is not { } palette) return;
        var variant = Project.Palettes.Duplicate(palette, Loc.F("palette.variant", palette.Name));
        // The duplicate is handed to the project to apply to its layers.
        Project.ApplyVariant(variant);
    }

    [RelayCommand]
    private void DeletePalette()
    {
        if (CurrentPalette is not { } palette) return;
        // Unlinking the layers and removing the palette are recorded in one history group.
        using var group = Project.History.Group();
        // Every layer that uses the palette is unlinked before it is removed.
        foreach (var layer in Project.Layers.Where(l => l.PaletteId == palette.Id))
            layer.LinkPalette(null);
        Project.Palettes.Remove(palette);
    }

    [RelayCommand]
    private void AddSwatch()
    {
        // The brush colour is read before any branch so both paths add the same value.
        var argb = Current.Color.ToUInt32();
        if (CurrentPalette is null)
        {
            // Adding a colour when nothing is linked makes a palette around it rather than writing it
            // into someone else's.
            var created = Project.Palettes.Create(Loc.F("palette.default", Project.Palettes.Palettes.Count + 1),
                new[] { argb }, folder: NewPaletteFolder);
            _main.ActiveLayer?.LinkPalette(created.Id);
            return;
        }

        Project.Palettes.AddSwatch(CurrentPalette, argb);
    }

    [RelayCommand]
    private void AddHarmony()
    {
        // With nothing linked this falls back to NewPalette, which builds a palette from these
        // same colours.
        if (CurrentPalette is not { } palette) { NewPalette(); return; }
        // All harmony colours are added under one history group.
        using var group = Project.History.Group();
        foreach (var c in HarmonyColors) Project.Palettes.AddSwatch(palette, c.Argb);
    }

    [RelayCommand]
    private void DeleteSwatch()
    {
        if (CurrentPalette is { } palette && SelectedSwatchItem is { } sw)
            Project.Palettes.RemoveSwatch(palette, sw.Id);
    }

    [RelayCommand]
    private void ApplyToSwatch()
    {
        if (CurrentPalette is { } palette && SelectedSwatchItem is { } sw)
            Project.Palettes.SetColor(palette, sw.Id, Current.Color.ToUInt32());
    }

    public void UseVariant(Palette variant) => Project.ApplyVariant(variant);

    public sealed class RecentItem
    {
        public RecentItem(uint argb)
        {
            Argb = argb;
            Brush = new SolidColorBrush(Color.FromUInt32(argb));
            Hex = ColorMath.ToHex(argb);
        }

        public uint Argb { get; }
        public IBrush Brush { get; }
        public string Hex { get; }
    }
    [ObservableProperty]
    private IReadOnlyList<RecentItem> recent = ToItems(SettingsService.Current.RecentColors);

    public bool HasRecent => Recent.Count > 0;

    /// <summary>Records the colour under the brush, most recent first and without repeats.</summary>
    public void RememberCurrent() => RememberColor(Current.Color.ToUInt32());

    public void RememberColor(uint argb)
    {
        // The same colour twice in a row is not recorded again.
        if (Recent.Count > 0 && Recent[0].Argb == argb) return;
        var list = RecentColors.Push(SettingsService.Current.RecentColors, argb);
        Recent = ToItems(list);
        // The settings write is started and not awaited.
        _ = SettingsService.UpdateAsync(s => s with { RecentColors = list });
    }

    public void UseRecent(RecentItem item)
    {
        LoadColor(item.Argb);
        Commit();
        RememberCurrent();
    }

    private static IReadOnlyList<RecentItem> ToItems(uint[]? list)
    {
        var items = new List<RecentItem>();
        // Missing settings give an empty list rather than null.
        if (list is null) return items;
        foreach (var argb in list) items.Add(new RecentItem(argb));
        return items;
    }

    public bool HasSaved => Saved.Count > 0;

    private void LoadSaved()
    {
        foreach (var p in SettingsService.Current.SavedPalettes ?? Array.Empty<SavedPalette>())
            Saved.Add(new SavedItem(p));
    }

    [RelayCommand]
    private async Task SaveToLibrary()
    {
        if (CurrentPalette is not { } palette) return;
        // Colours and names are copied into new arrays, so later edits to the project palette
        // leave the saved copy unchanged.
        var saved = new SavedPalette(palette.Name,
            palette.Swatches.Select(s => s.Color).ToArray(),
            palette.Swatches.Select(s => s.Name).ToArray());
        Saved.Add(new SavedItem(saved));
        OnPropertyChanged(nameof(HasSaved));
        // The whole library is written back to the settings.
        await PersistSaved();
    }

    /// <summary>Copies a saved palette into the project as an ordinary, linked one.</summary>
    public void ImportSaved(SavedItem item)
    {
        // The copy gets its own palette in the project, goes into the folder in view and is linked
        // to the active layer.
        var palette = Project.Palettes.Create(item.Name, item.Palette.Colors, item.Palette.Names, NewPaletteFolder);
        _main.ActiveLayer?.LinkPalette(palette.Id);
    }

    public async Task DeleteSavedAsync(SavedItem item)
    {
        Saved.Remove(item);
        OnPropertyChanged(nameof(HasSaved));
        await PersistSaved();
    }

    private Task PersistSaved() => SettingsService.UpdateAsync(s =>
        s with { SavedPalettes = Saved.Select(i => i.Palette).ToArray() });
    private bool _syncing;

    // --- the selected entry mirrored into the editor fields.

    partial void OnLinkedPaletteChanged(PaletteItem? value)
    {
        // A null value is skipped; choosing "none" is an item whose palette is null, and that
        // unlinks the layer.
        if (_syncing || value is null || _main.ActiveLayer is not { } layer) return;
        layer.LinkPalette(value.Palette?.Id);
    }

    partial void OnSelectedPaletteChanged(PaletteItem? value)
    {
        // Same as the chooser above: a user pick relinks the active layer, a rebuild does not.
        if (_syncing || value is null || _main.ActiveLayer is not { } layer) return;
        layer.LinkPalette(value.Palette?.Id);
    }

    partial void OnSelectedSwatchItemChanged(SwatchItem? value)
    {
        // During Rebuild the selection is only restored; Rebuild raises HasSwatchSelected itself
        // at its end.
        if (_syncing) return;
        OnPropertyChanged(nameof(HasSwatchSelected));
        if (value is null) return;
        SwatchName = value.Name;
        LoadColor(value.Argb);
        // The brush keeps the swatch's id, so it stays tied to the swatch it came from.
        SetBrush(value.Argb, value.Id);
    }

    partial void OnPaletteNameChanged(string value)
    {
        // Renames only outside a rebuild, so filling the field from the model does not write it
        // back.
        if (!_syncing && CurrentPalette is { } p) Project.Palettes.Rename(p, value);
    }

    partial void OnSwatchNameChanged(string value)
    {
        if (!_syncing && CurrentPalette is { } p && SelectedSwatchItem is { } sw)
            Project.Palettes.RenameSwatch(p, sw.Id, value);
    }

    /// <summary>A swatch of the order; clicking it carries its colour onto the wheel.</summary>
    public sealed class SwatchItem
    {
        public SwatchItem(ColorSwatch swatch)
        {
            Id = swatch.Id;
            Argb = swatch.Color;
            Name = swatch.Name;
            Brush = new SolidColorBrush(Color.FromUInt32(swatch.Color));
        }

        public int Id { get; }
        public uint Argb { get; }
        public string Name { get; }
        public IBrush Brush { get; }
        /// <summary>
        /// The name line appears only when the swatch has a name; the hex value is always shown.
        /// </summary>
        public string Tip => (Name.Length > 0 ? Name + "\n" : "") + ColorMath.ToHex(Argb);
    }

    partial void OnSelectedFolderChanged(FolderItem? value)
    {
        if (_syncing) return;
        OnPropertyChanged(nameof(HasFolderSelected));
        if (value is null) return;
        // The folder filter is not part of the signature, so clearing it forces Refresh to rebuild
        // the filtered list.
        _signature = 0;
        Refresh();
    }

    partial void OnPaletteFolderChanged(FolderItem? value)
    {
        if (_syncing || value is null || CurrentPalette is not { } p) return;
        // The None entry carries no folder, so choosing it makes the palette unsorted.
        Project.Palettes.MoveToFolder(p, value.Folder?.Id);
    }

    partial void OnFolderNameChanged(string value)
    {
        if (!_syncing && SelectedFolder is { Kind: FolderKind.Folder, Folder: { } folder })
            Project.Palettes.RenameFolder(folder, value);
    }

    partial void OnRecentChanged(IReadOnlyList<RecentItem> value)
    {
        OnPropertyChanged(nameof(HasRecent));
    }

    partial void OnBrightnessChanged(double value)
    {
        // In Custom only the selected point takes the new brightness.
        if (Harmony == HarmonyKind.Custom) _custom[SelectedIndex] = _custom[SelectedIndex] with { Value = value };
        Recompute();
        // Changes made from code under _loading still recompute the wheel but do not reach the
        // brush.
        if (!_loading) Commit();
    }

    partial void OnExtractCountChanged(double value)
    {
        OnPropertyChanged(nameof(ExtractCountText));
    }
}
