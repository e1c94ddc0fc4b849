using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Binds a feel picker to one curve value behind the document model.
/// </summary>
public sealed record FeelTarget(
    Func<EaseCurve?> Read,
    Action<EaseCurve> Apply);
