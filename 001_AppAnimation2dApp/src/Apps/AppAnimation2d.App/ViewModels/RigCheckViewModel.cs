using System.Collections.ObjectModel;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

// The rig diagnosis window: one line per issue on the layer's puppet chain,
// with a fix where there is one. Fixing the one fixable issue (a pivot sitting
// off its own drawing) re-runs the check, so the window always shows the state
// of the rig as it is.
public sealed partial class RigCheckViewModel : ObservableObject
{
    private readonly AnimationProject _project;
    private readonly Layer _layer;
    private readonly int _frame;

    public ObservableCollection<RigCheckLine> Lines { get; } = [];

    public RigCheckViewModel(AnimationProject project, Layer layer, int frame)
    {
        _project = project;
        _layer = layer;
        _frame = frame;
        // Running in the constructor fills Lines before the window first shows.
        Run();
    }

    [RelayCommand]
    private void Run()
    {
        var chain = _project.CollectRigChain(_layer, _frame);
        var issues = _project.CheckRigChain(chain);

        // Each run rebuilds the list from scratch, dropping the old lines along with their fix
        // commands.
        Lines.Clear();
        foreach (var issue in issues) Lines.Add(LineFor(chain, issue));
        IsClean = Lines.Count == 0;
    }

    private RigCheckLine LineFor(RigChain chain, RigCheckIssue issue)
    {
        // LayerIndex indexes the chain's controllers, so the issue must come from this same chain.
        var name = _project.Graph.NameOf(chain.Controllers[issue.LayerIndex]);
        var text = RigCheckTexts.Describe(issue, name);
        // Only a pivot off its drawing gets a fix. Every other kind gets empty fix text and no
        // command.
        return issue.Kind == RigCheckKind.PivotOffDrawing
            ? new(text, Loc.T("rig.check.fix.pivot"),
                  new RelayCommand(() => CenterPivot(chain, issue.LayerIndex)))
            : new(text, string.Empty, null);
    }

    private void CenterPivot(RigChain chain, int index)
    {
        // The check re-runs only when centering reports a change. Otherwise the lines stay as they
        // are.
        if (_project.CenterRigPivot(chain, index, _frame)) Run();
    }

    [ObservableProperty]
    private bool _isClean;
}
