/*
 * Guides a four-step wizard that turns one vector layer's strokes into a puppet. The strokes of
 * the given frame are captured once at construction, and the shared marks object is cleared, aimed
 * at this layer and watched. Each change to the marks flags the piece rows as stale, re-announces
 * the counts and re-evaluates the commands. Leaving step 2 rebuilds the editable rows from the
 * planner's proposal, but only if the marks changed. At step 4, Build turns the rows into a plan,
 * builds the rig, and checks the resulting chain. Dispose detaches from the marks and empties
 * them.
 */
using System.Collections.ObjectModel;
using System.Numerics;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Rig;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// 部品化アシスタントの UI 状態。レイヤの線から四段階で導く:
/// (1) 対象の線 (2) 部品を分けるマーク (3) 部品の名前と回転中心
/// (4) 仕上げ確認。既定の部品名・中心は <see cref="PuppetPlanner"/> の提案。
/// </summary>
public sealed partial class PuppetAssistantViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Next does nothing once this step is reached, and Build is enabled only here.
    /// </summary>
    private const int LastStep = 4;

    // 確認姿勢の試験角。
    private const float TestAngle = 120f;

    private readonly AnimationProject _project;
    private readonly Layer _layer;
    private readonly PuppetMarks _marks;
    /// <summary>
    /// Raster layers and frames with no cel give an empty array, which keeps step 1 from advancing.
    /// </summary>
    private readonly Stroke[] _strokes;
    /// <summary>
    /// Starts true so the first move past step 2 always builds rows, even if the marks never
    /// changed.
    /// </summary>
    private bool _rowsStale = true;
    private bool _isDisposed;

    /// <summary>現在のステップ(1〜4)。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4),
        nameof(CanGoBack), nameof(CanBuild))]
    public partial int Step { get; set; } = 1;

    /// <summary>部品の列(名・回転中心・描線)。ステップ3で編集する。</summary>
    public ObservableCollection<PuppetPieceRow> Pieces { get; } = [];

    /// <summary>関節に腱パッチを張る。</summary>
    [ObservableProperty]
    public partial bool Patch { get; set; } = true;

    /// <summary>構築済みの行き先レイヤの検査一覧。</summary>
    public ObservableCollection<RigCheckLine> Lines { get; } = [];

    /// <summary>検査の結果文。</summary>
    [ObservableProperty]
    public partial string ResultText { get; set; } = string.Empty;

    /// <summary>構築済み。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack), nameof(CanBuild))]
    public partial bool IsBuilt { get; set; }

    public PuppetAssistantViewModel(AnimationProject project, Layer layer, int frame, PuppetMarks marks)
    {
        _project = project;
        _layer = layer;
        _marks = marks;
        _strokes = layer.IsRaster
            ? []
            : layer.PeekCel(frame)?.Strokes.ToArray() ?? [];

        // The wizard starts with no marks, pointed at this layer, before it listens for changes.
        marks.Clear();
        marks.Target = layer;
        marks.Changed += OnMarksChanged;
    }

    /// <summary>対象レイヤの説明(名前と線の数)。</summary>
    public string LayerText => Loc.F("puppet.layer", _layer.Name, _strokes.Length);

    /// <summary>線を持たないレイヤである。</summary>
    public bool HasNoStrokes => _strokes.Length == 0;

    /// <summary>マークで分けた部品の数の説明。</summary>
    public string PiecesText => Loc.F("puppet.pieces", PieceCount);

    /// <summary>置いたマークの数の説明。</summary>
    public string MarksText => Loc.F("puppet.marks", _marks.Points.Count);

    /// <summary>マークで決まる部品の数。</summary>
    public int PieceCount => CountPieces();

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsStep4 => Step == 4;
    /// <summary>
    /// Once built, going back is blocked, so the rows can no longer be edited.
    /// </summary>
    public bool CanGoBack => Step > 1 && !IsBuilt;
    public bool CanBuild => IsStep4 && !IsBuilt;

    /// <summary>
    /// 次へ。
    /// 線または部品が足りないときは、画面のボタンも
    /// 動かない(<see cref="CanGoNext"/>)。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        if (Step >= LastStep)
        {
            return;
        }

        // Rows are rebuilt only when leaving step 2, so names and pivots edited at step 3 survive
        // Back and Next unless the marks change.
        if (Step == 2)
        {
            RebuildRows();
        }

        GoTo(Step + 1);
    }

    /// <summary>
    /// Step 2 counts non-empty stroke groups, and step 3 counts rows. For example, marks that split
    /// the strokes into groups of 5, 0 and 3 give a PieceCount of 2, which is enough to go on.
    /// </summary>
    public bool CanGoNext => Step switch
    {
        1 => _strokes.Length > 0,
        2 => PieceCount >= 2,
        3 => Pieces.Count >= 2,
        _ => false,
    };

    /// <summary>戻る(構築済みなら戻れない)。</summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back() => GoTo(Step - 1);

    /// <summary>マークを最初から置き直す(ステップ2)。</summary>
    [RelayCommand]
    private void ClearMarks() => _marks.Clear();

    /// <summary>人形化し、結果を検査する。</summary>
    [RelayCommand(CanExecute = nameof(CanBuild))]
    private void Build()
    {
        var last = PuppetBuilder.Build(_project, _layer.Node, new PuppetPlan(PlanPieces(), Patch, null));

        Lines.Clear();
        // The last returned layer is the destination. If nothing comes back, IsBuilt stays false,
        // so Build can be run again.
        if (last.Count == 0 || _project.FindLayer(last[^1]) is not { } destination)
        {
            ResultText = Loc.T("puppet.result.none");
            return;
        }

        IsBuilt = true;
        // The property notifications for CanBuild and CanGoBack do not re-query the commands, so
        // this call is needed to disable the buttons.
        RefreshCommands();
        ShowCheck(destination);
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _marks.Changed -= OnMarksChanged;
        // 空のガイドを残さず紙を閉じる。
        _marks.IsActive = false;
        _marks.Clear();
        _marks.Target = null;
    }

    private void GoTo(int step)
    {
        Step = step;
        // Marks can be placed only while step 2 is shown.
        _marks.IsActive = step == 2;
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        BuildCommand.NotifyCanExecuteChanged();
    }

    private void OnMarksChanged()
    {
        _rowsStale = true;
        // PieceCount runs the assignment again on every read, so raising the notification is
        // enough to refresh it.
        OnPropertyChanged(nameof(PieceCount));
        OnPropertyChanged(nameof(PiecesText));
        OnPropertyChanged(nameof(MarksText));
        RefreshCommands();
    }

    private int CountPieces()
    {
        var count = 0;
        foreach (var group in PuppetPlanner.Assign(_strokes, _marks.Points))
        {
            if (group.Count > 0)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// マークが変わっていれば、提案から部品の列を作り直す。
    /// </summary>
    private void RebuildRows()
    {
        if (!_rowsStale)
        {
            return;
        }

        _rowsStale = false;
        Pieces.Clear();
        foreach (var (group, pivot) in PuppetPlanner.Propose(_strokes, _marks.Points))
        {
            // Default names are numbered by position, for example "… 1" and "… 2".
            var name = $"{Loc.T("rig.piece.default")} {Pieces.Count + 1}";
            Pieces.Add(new PuppetPieceRow(name, (decimal)pivot.X, (decimal)pivot.Y, group));
        }
    }

    private PuppetPiece[] PlanPieces()
    {
        var result = new PuppetPiece[Pieces.Count];
        for (var i = 0; i < result.Length; i++)
        {
            var row = Pieces[i];
            // A blank name falls back to the same position-based default, and other names are
            // trimmed.
            var name = string.IsNullOrWhiteSpace(row.Name)
                ? $"{Loc.T("rig.piece.default")} {i + 1}"
                : row.Name.Trim();
            result[i] = new PuppetPiece(
                name, row.Strokes, new Vector2((float)row.PivotX, (float)row.PivotY),
                -2, 0, null);
        }

        return result;
    }

    private void ShowCheck(Layer last)
    {
        // The chain is collected at the destination layer's first cel frame.
        var chain = _project.CollectRigChain(last, last.CelFrames[0]);
        // Each joint is tried at the test angle in both directions.
        var issues = RigCheck.CheckChain(chain.Silhouettes, chain.Pivots, [-TestAngle, TestAngle], 2f);
        foreach (var issue in issues)
        {
            // Each issue's layer index selects the controller whose name is shown.
            var controllerName = _project.Graph.NameOf(chain.Controllers[issue.LayerIndex]);
            Lines.Add(new RigCheckLine(RigCheckTexts.Describe(issue, controllerName), string.Empty, null));
        }

        ResultText = issues.Length == 0
            ? Loc.T("puppet.result.ok")
            : Loc.F("puppet.result.issues", issues.Length);
    }
}
