using System.Collections.Generic;
using System.Text;
using AppAnimation2d.Core.Import;

namespace AppAnimation2d.App.Localization;

/// <summary>Localized diagnostics for vector (SVG/Lottie) imports.</summary>
internal static class VectorMessages
{
    /// <summary>Single-line error text for an import error.</summary>
    public static string Error(VectorImportError error) =>
        Loc.T("vector.error." + error.ToString().ToLowerInvariant());

    /// <summary>"• item\n• item" list of in-scope structural warnings.</summary>
    public static string Warnings(IReadOnlyDictionary<VectorWarning, int> warnings)
    {
        var sb = new StringBuilder();
        foreach ((VectorWarning warning, int count) in warnings)
        {
            // Zero or negative counts are dropped, so an empty or all-zero map yields "".
            if (count <= 0)
            {
                continue;
            }
            // Separator goes only between items, never trailing.
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }
            // Key is "vector.warning." plus the lowercased enum member name; count is the format
            // argument.
            sb.Append("• ").Append(Loc.F("vector.warning." + warning.ToString().ToLowerInvariant(), count));
        }
        return sb.ToString();
    }
}
