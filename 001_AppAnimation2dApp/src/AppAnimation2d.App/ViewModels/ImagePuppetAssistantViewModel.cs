/*
 * Runs a five-step wizard that turns one layer's image into a rigged puppet through an
 * ImageRigSession. Each step change sets the session's interaction mode: pan, brush and merge for
 * steps 1 to 3, and pose for steps 4 and 5. The session's Changed event refreshes the view text,
 * the per-piece pixel counts from step 3 on, and which commands are enabled. At step 5 the row
 * names and depths go to Session.Build. A successful build turns each rig-tree issue into a check
 * line, after which timed wave or walk pose tests can run on a dispatcher timer. Dispose stops any
 * pose test and unhooks the session.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Rig;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;

namespace AppAnimation2d.App.ViewModels;

/// <summary>把一张整图讲解成可骨骼动画的零件：划区域 → 归拢 → 校对。</summary>
public sealed partial class ImagePuppetAssistantViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// GoTo clamps steps to 1..LastStep, and OnSessionChanged uses LastStep - 2 (step 3) as the
    /// point where pixel counts start refreshing.
    /// </summary>
    public const int LastStep = 5;

    private readonly AnimationProject _project;
    private bool _isDisposed;

    public ImagePuppetAssistantViewModel(AnimationProject project, Layer layer)
    {
        _project = project;
        Session = new ImageRigSession(project, layer);

        // Row index b equals template bone index b, and Build relies on this when it falls back to
        // Biped[i].Key for a blank name.
        for (int b = 0; b < SkeletonTemplate.Biped.Length; b++)
        {
            SkeletonBone bone = SkeletonTemplate.Biped[b];
            Pieces.Add(new ImagePieceRow(b, Loc.T(bone.Key), bone.Depth,
                new SolidColorBrush(ImageRigSession.PieceColors[b])));
        }
        // Assigning the first row also sets the session's brush bone through
        // OnSelectedPieceChanged.
        SelectedPiece = Pieces[0];

        Session.Changed += OnSessionChanged;
        // Pan matches the mode GoTo assigns to step 1.
        Session.Mode = ImageRigMode.Pan;
    }

    public ImageRigSession Session { get; }

    public ObservableCollection<ImagePieceRow> Pieces { get; } = new();

    [ObservableProperty]
    private ImagePieceRow _selectedPiece;

    /// <summary>校对这一步的逐项结论。</summary>
    public ObservableCollection<RigCheckLine> Lines { get; } = new();

    public IReadOnlyList<string> DepthOptions { get; } = new[]
    {
        Loc.T("imagerig.depth.front"),
        Loc.T("imagerig.depth.level"),
        Loc.T("imagerig.depth.behind"),
    };

    /// <summary>往哪张 Layer 上放零件 —— 助手的一切都落在这张图上。</summary>
    public string LayerText => Loc.F("imagerig.layer", Session.Layer.Name);

    public bool HasNoImage => !Session.HasImage;

    /// <summary>
    /// SelectedView is zero-based, so view index 0 of 3 is shown as view 1.
    /// </summary>
    public string ViewsText => Session.Views.Count == 0
        ? Loc.T("imagerig.views.none")
        : Loc.F("imagerig.views", Session.Views.Count, Session.SelectedView + 1);

    /// <summary>
    /// Before any plan exists, the unowned count shows as 0.
    /// </summary>
    public string UnownedText => Loc.F("imagerig.unowned", Session.Plan?.UnassignedCount ?? 0);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4),
        nameof(IsStep5), nameof(CanGoBack), nameof(CanBuild), nameof(StepTitle))]
    private int _step = 1;

    [ObservableProperty]
    private bool _patch = true;

    [ObservableProperty]
    private string _resultText = string.Empty;

    /// <summary>
    /// The field initializer does not run OnToleranceChanged, so the session keeps its own
    /// tolerance until the value is set.
    /// </summary>
    [ObservableProperty]
    private double _tolerance = 0.12f;

    [ObservableProperty]
    private double _brushRadius = 12d;

    [ObservableProperty]
    private double _overlap = 1.2f;

    partial void OnToleranceChanged(double value) => Session.SetTolerance((float)value);

    /// <summary>
    /// The radius is kept at 1 or more, so a slider value of 0.4 becomes a radius of 1.
    /// </summary>
    partial void OnBrushRadiusChanged(double value) => Session.BrushRadius = (float)Math.Max(1d, value);

    partial void OnOverlapChanged(double value) => Session.OverlapScale = (float)value;

    /// <summary>
    /// A null selection falls back to bone 0.
    /// </summary>
    partial void OnSelectedPieceChanged(ImagePieceRow value) => Session.BrushBone = value?.Bone ?? 0;

    public string StepTitle => Loc.F("imagerig.step", Step, LastStep);

    public bool IsStep1 => Step == 1;

    public bool IsStep2 => Step == 2;

    public bool IsStep3 => Step == 3;

    public bool IsStep4 => Step == 4;

    public bool IsStep5 => Step == 5;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(CanBuild))]
    private bool _isBuilt;

    public bool CanGoBack => Step > 1 && !IsBuilt;

    public bool CanBuild => IsStep5 && !IsBuilt;

    /// <summary>
    /// Next needs a chosen view (SelectedView &gt;= 0), and from step 3 on it also needs at least
    /// two bones holding pixels. It is always false at step 5. No property change is raised for
    /// this value, so RefreshCommands must re-query it.
    /// </summary>
    public bool CanGoNext => Step < LastStep && Session.SelectedView >= 0 &&
                             (Step < 3 || PiecesWithPixels() >= 2);

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next() => GoTo(Step + 1);

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back() => GoTo(Step - 1);

    [RelayCommand]
    private void MirrorLeft() => Session.Mirror(left: true);

    [RelayCommand]
    private void MirrorRight() => Session.Mirror(left: false);

    [RelayCommand]
    private void ResetPose() => Session.ResetPose();

    [RelayCommand(CanExecute = nameof(CanBuild))]
    private void Build()
    {
        string[] names = new string[Pieces.Count];
        int[] depths = new int[Pieces.Count];
        for (int i = 0; i < Pieces.Count; i++)
        {
            // A blank name falls back to the localized template name, and other names are trimmed.
            names[i] = string.IsNullOrWhiteSpace(Pieces[i].Name)
                ? Loc.T(SkeletonTemplate.Biped[i].Key)
                : Pieces[i].Name.Trim();
            depths[i] = Pieces[i].Depth;
        }

        IReadOnlyList<NodeId> made = Session.Build(names, depths, Patch);
        Lines.Clear();
        // When nothing is made, IsBuilt stays false, so Build stays enabled and can be retried.
        if (made.Count == 0)
        {
            ResultText = Loc.T("imagerig.result.none");
            return;
        }
        IsBuilt = true;
        Session.Mode = ImageRigMode.None;
        RefreshCommands();
        // The test commands depend on IsBuilt but are not linked to it, so they need a manual
        // refresh.
        TestWaveCommand.NotifyCanExecuteChanged();
        TestWalkCommand.NotifyCanExecuteChanged();
        ShowCheck(made[0]);
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first one.
        if (_isDisposed) return;
        _isDisposed = true;
        StopPose();
        Session.Changed -= OnSessionChanged;
        Session.Mode = ImageRigMode.None;
    }

    // ---- 步骤 ----

    private void GoTo(int step)
    {
        Step = Math.Clamp(step, 1, LastStep);
        Session.Mode = Step switch
        {
            1 => ImageRigMode.Pan,
            2 => ImageRigMode.Brush,
            3 => ImageRigMode.Merge,
            _ => ImageRigMode.Pose,
        };
        RefreshCommands();
    }

    private void OnSessionChanged()
    {
        OnPropertyChanged(nameof(ViewsText));
        // Counts are refreshed only from step 3 on, where merging and checking use them.
        if (Step >= LastStep - 2)
        {
            RefreshCounts();
        }
        RefreshCommands();
    }

    /// <summary>只改动了数量的行才动通知，免得滑块一动整张列表闪。</summary>
    private void RefreshCounts()
    {
        PixelPlan plan = Session.Plan;
        if (plan is null) return;
        foreach (ImagePieceRow row in Pieces)
        {
            int count = plan.CountOf(row.Bone);
            // Unchanged rows are skipped, so moving a slider does not notify every row.
            if (count == row.Count) continue;
            row.Count = count;
            row.CountText = Loc.F("imagerig.count", count);
            row.IsEmpty = count == 0;
        }
        // Because _unowned starts at -1, the first refresh always raises UnownedText.
        if (plan.UnassignedCount == _unowned) return;
        _unowned = plan.UnassignedCount;
        OnPropertyChanged(nameof(UnownedText));
    }

    private int _unowned = -1;

    private int PiecesWithPixels()
    {
        PixelPlan plan = Session.Plan;
        if (plan is null) return 0;
        int n = 0;
        // The result is compared with 2 in CanGoNext, so one bone holding every pixel blocks
        // moving past step 3.
        for (int b = 0; b < plan.Bones.Count; b++)
        {
            if (plan.CountOf(b) > 0) n++;
        }
        return n;
    }

    private void RefreshCommands()
    {
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        BuildCommand.NotifyCanExecuteChanged();
    }

    private void ShowCheck(NodeId firstLayer)
    {
        NodeId[] controllers = new NodeId[1];
        // InputsOf fills a one-slot buffer and returns the input count. The controller on input 0
        // of the first made layer becomes the root of the rig tree that is checked, or NodeId.None
        // if there is no input.
        NodeId root = _project.Graph.InputsOf(firstLayer, 0, controllers) > 0
            ? controllers[0]
            : NodeId.None;
        RigTreeIssue[] issues = _project.CheckRigTree(_project.CollectRigTree(root, Session.Frame));
        foreach (RigTreeIssue issue in issues)
        {
            Lines.Add(new RigCheckLine(
                RigCheckTexts.Describe(issue.Issue, _project.Graph.NameOf(issue.Controller)),
                string.Empty, null));
        }
        ResultText = issues.Length == 0 ? Loc.T("imagerig.result.ok") : Loc.F("imagerig.result.issues", issues.Length);
    }

    public bool CanTestPose => IsBuilt && Session.CanTestPose && !IsPoseTesting;

    [RelayCommand(CanExecute = nameof(CanTestPose))]
    private void TestWave() => StartPose(PoseTestKind.Wave);

    [RelayCommand(CanExecute = nameof(CanTestPose))]
    private void TestWalk() => StartPose(PoseTestKind.Walk);

    [RelayCommand(CanExecute = nameof(IsPoseTesting))]
    private void StopPose()
    {
        // The timer is null until the first test starts, and Dispose calls this method regardless.
        _poseTimer?.Stop();
        _poseClock.Reset();
        Session.StopPoseTest();
        IsPoseTesting = false;
    }

    private void StartPose(PoseTestKind kind)
    {
        _poseKind = kind;
        // The timer is created once and reused, so its Tick handler is attached only one time.
        _poseTimer ??= CreatePoseTimer();
        _poseClock.Restart();
        IsPoseTesting = true;
        _poseTimer.Start();
    }

    private Avalonia.Threading.DispatcherTimer CreatePoseTimer()
    {
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = Tick };
        timer.Tick += (_, _) => AdvancePose();
        return timer;
    }

    /// <summary>让临时动作顺着时间线往前走（Session 没有播放循环，由助手自己驱动）。</summary>
    private void AdvancePose()
    {
        // Time comes from the stopwatch, not from counting ticks, so late ticks do not slow the
        // motion.
        float t = (float)_poseClock.Elapsed.TotalSeconds;
        // Once PoseTestSpan seconds have passed, the test stops on its own.
        if (t >= PoseTestSpan)
        {
            StopPose();
            return;
        }
        Session.TestPose(_poseKind, t);
    }

    /// <summary>动作按真实时间演示约 3 秒。</summary>
    private const float PoseTestSpan = 3f;

    /// <summary>动作预览的节拍（约 30 帧／秒）。</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(33);

    /// <summary>约 30 帧／秒的预览钟。</summary>
    private Avalonia.Threading.DispatcherTimer _poseTimer;

    private readonly Stopwatch _poseClock = new();

    private PoseTestKind _poseKind;

    /// <summary>
    /// Changing this flag enables or disables Stop and both test commands together.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestWaveCommand), nameof(TestWalkCommand), nameof(StopPoseCommand))]
    private bool _isPoseTesting;
}
