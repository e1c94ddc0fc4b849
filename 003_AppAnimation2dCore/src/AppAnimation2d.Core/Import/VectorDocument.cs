using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>Lo que nace de leer un SVG: <see cref="VectorImporter.Read"/>.</summary>
/// <param name="detail">Lo que dijo el lector del archivo, cuando dijo algo.</param>
public sealed class VectorImportException(VectorImportError error, string? detail = null)
    : Exception(detail is null ? error.ToString() : $"{error}: {detail}")
{
    public VectorImportError Error { get; } = error;
}

/// <summary>
/// Trazos vectoriales leídos de un SVG, con sus medidas y los avisos de lo descartado.
/// </summary>
public sealed class VectorDocument(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;

    public List<VectorItem> Items { get; } = [];

    /// <summary>Trazos descartados y por qué, para reportarlos en lugar de ignorarlos.</summary>
    public Dictionary<VectorWarning, int> Warnings { get; } = [];

    /// <summary>
    /// These are the distinct non-null layer names, in item order.
    /// </summary>
    public IReadOnlyList<string> Layers =>
        [.. Items.Select(i => i.Layer).OfType<string>().Distinct()];

    /// <summary>
    /// A missing key counts as zero, so the first warning of a kind stores 1.
    /// </summary>
    internal void Warn(VectorWarning warning) => Warnings[warning] = Warnings.GetValueOrDefault(warning) + 1;
}
