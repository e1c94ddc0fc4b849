/*
 * Drives a four-step import wizard over one project. Picking a file parses it off the UI thread
 * and lists the view rows found in it. The user selects a row, and may flip it. Leaving step 2
 * builds a turn plan from that row and summarizes its poses. On step 3 a timer advances the
 * preview Turn value. Build writes the plan into the project and calls the refresh callback, after
 * which Back and Build are disabled. Rows and _rows share indices, so they are rebuilt and
 * replaced together.
 */
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Import;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// 360° ウィザードの状態。
/// 1 ファイル→2 ビュー行→3 プレビュー→4 適用の一本道で、戻れるが、
/// 素材を作ったら元に戻せない。
/// </summary>
public sealed partial class Import360ViewModel : ObservableObject, IDisposable
{
    public const int LastStep = 4;

    /// <summary>
    /// 1000/24 ms gives 24 ticks per second; at 1/16 of a view per tick the preview turns 1.5 views
    /// per second.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(1000.0 / 24.0)
    };

    private readonly AnimationProject _project;
    private readonly Func<Task<ImageFileData?>> _pick;
    private readonly int _frame;
    private readonly Action _refresh;

    private VectorDocument? _doc;
    /// <summary>
    /// Models behind Rows; each item's Index points into this list.
    /// </summary>
    private List<ViewRow> _rows = [];

    public ObservableCollection<Import360RowItem> Rows { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    public partial Import360RowItem? SelectedRow { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(CanBuild))]
    public partial TurnPlan? Plan { get; set; }

    [ObservableProperty]
    public partial double Turn { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1))]
    [NotifyPropertyChangedFor(nameof(IsStep2))]
    [NotifyPropertyChangedFor(nameof(IsStep3))]
    [NotifyPropertyChangedFor(nameof(IsStep4))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(StepTitle))]
    public partial int Step { get; set; } = 1;

    [ObservableProperty]
    public partial string FileText { get; set; } = Loc.T("import360.nofile");

    [ObservableProperty]
    public partial string WarningsText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PreviewText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PadName { get; set; } = Loc.T("import360.pad.name");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(CanBuild))]
    public partial bool IsBuilt { get; set; }

    [ObservableProperty]
    public partial string ResultText { get; set; } = string.Empty;

    public Import360ViewModel(
        AnimationProject project,
        Func<Task<ImageFileData?>> pick,
        int frame,
        Action refresh)
    {
        _project = project;
        _pick = pick;
        _frame = frame;
        _refresh = refresh;

        // Turn wraps modulo the view count, never below 1. With 8 views it climbs 0, 0.0625, … up
        // to 7.9375, then returns to 0. With no plan the modulus is 1.
        _timer.Tick += (_, _) => Turn = (Turn + 1.0 / 16.0) % Math.Max(1, Plan?.ViewCount ?? 1);
    }

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsStep4 => Step == 4;

    /// <summary>
    /// After Build the wizard cannot step back and rebuild.
    /// </summary>
    public bool CanGoBack => Step > 1 && !IsBuilt;

    /// <summary>
    /// Step 4 and any other value give false, so Next does nothing there.
    /// </summary>
    public bool CanGoNext => Step switch
    {
        1 => _doc is not null,
        2 => SelectedRow is not null,
        3 => Plan is not null,
        _ => false,
    };

    public bool CanBuild => Plan is not null && !IsBuilt;

    public string StepTitle => Loc.F("import360.step", Step, LastStep);

    [RelayCommand]
    private async Task Pick()
    {
        var file = await _pick();
        // A null from the picker means cancel; the previous document and texts stay as they were.
        if (file is null)
        {
            return;
        }

        try
        {
            // Only VectorImportException is caught below; any other exception leaves the command.
            _doc = await Task.Run(() => VectorImport.Read(file.Data));
        }
        catch (VectorImportException ex)
        {
            // Clearing the document disables Next on step 1. The row list from an earlier file is
            // left in place.
            _doc = null;
            FileText = VectorMessages.Error(ex.Error);
            WarningsText = string.Empty;
            OnPropertyChanged(nameof(CanGoNext));
            return;
        }

        FileText = Loc.F("import360.file", file.Name, _doc.Items.Count, _doc.Layers.Count);
        WarningsText = VectorMessages.Warnings(_doc.Warnings);
        FindRows();
        // CanGoNext depends on _doc, which no attribute tracks, so the change is raised by hand.
        OnPropertyChanged(nameof(CanGoNext));
    }

    private void FindRows()
    {
        _rows = ViewRows.FindAll(SheetFigures.Find(_doc!));
        Rows.Clear();
        for (var i = 0; i < _rows.Count; i++)
        {
            Rows.Add(new Import360RowItem(i, _rows[i]));
        }

        // Preselecting the first row lets step 2 proceed at once. If no rows are found, Next stays
        // disabled.
        SelectedRow = Rows.Count > 0 ? Rows[0] : null;
    }

    [RelayCommand]
    private void Flip()
    {
        var index = SelectedRow?.Index ?? -1;
        if (index < 0)
        {
            return;
        }

        // Both the model and its list item are replaced. SelectedRow is set again because the
        // previously selected item is no longer in Rows.
        _rows[index] = _rows[index].Flipped();
        var item = new Import360RowItem(index, _rows[index]);
        Rows[index] = item;
        SelectedRow = item;
    }

    [RelayCommand]
    private async Task Next()
    {
        if (!CanGoNext)
        {
            return;
        }

        // The plan is built only when leaving step 2. Flipping a row after going back takes effect
        // on the next Next.
        if (Step == 2)
        {
            await BuildPlanAsync();
        }

        Step = Math.Min(LastStep, Step + 1);
        if (Step == 3)
        {
            _timer.Start();
        }
    }

    [RelayCommand]
    private void Back()
    {
        if (!CanGoBack)
        {
            return;
        }

        if (Step == 3)
        {
            _timer.Stop();
        }

        Step--;
    }

    private async Task BuildPlanAsync()
    {
        // Next checks CanGoNext first, so SelectedRow is non-null here.
        var row = _rows[SelectedRow!.Index];
        Plan = await Task.Run(() => TurnImport.Plan(row));

        // 歯抜けが多い行は、どこが切れるか先にわかるほうがよい。
        var matched = 0;
        var interpolated = 0;
        var missing = 0;
        // Every pose in every group is counted: Shown as matched, Mounted as interpolated, any
        // other state as missing.
        foreach (var poses in Plan.Poses)
        {
            foreach (var pose in poses)
            {
                switch (pose.State)
                {
                    case PoseState.Shown:
                        matched++;
                        break;
                    case PoseState.Mounted:
                        interpolated++;
                        break;
                    default:
                        missing++;
                        break;
                }
            }
        }

        PreviewText = Loc.F("import360.preview", Plan.ViewCount, Plan.Tracks.Count, matched, interpolated, missing);
        // The preview restarts at the first view.
        Turn = 0;
    }

    [RelayCommand]
    private void Build()
    {
        if (Plan is null || IsBuilt)
        {
            return;
        }

        _timer.Stop();
        // This value is only used in the result text.
        var frames = TurnImport.TurnFrames(_project.OutputFps);
        // Layers are named by index through localization. The frame given to the constructor is
        // passed on.
        var result = TurnImport.Build(_project, Plan, PadName, i => Loc.F("import360.layer", i), _frame);
        // Set only after Build returns. If Build throws, the wizard stays buildable.
        IsBuilt = true;
        ResultText = Loc.F("import360.result", result.Layers.Count, result.Pad.Columns, frames);

        _refresh();
    }

    /// <summary>
    /// Only the timer is stopped; the Tick handler stays attached.
    /// </summary>
    public void Dispose() => _timer.Stop();
}

public sealed record Import360RowItem(int Index, ViewRow Row)
{
    public string Text
    {
        get
        {
            var names = new List<string>(Row.Count);
            foreach (var view in Row.Views)
            {
                // Each view's enum name, lowercased, forms a localization key under "view.".
                names.Add(Loc.T("view." + view.ToString().ToLowerInvariant()));
            }

            // The item count shown is that of the row's first figure only.
            return Loc.F("import360.row", Row.Count, string.Join(" · ", names), Row.Figures[0].Items.Count);
        }
    }
}
