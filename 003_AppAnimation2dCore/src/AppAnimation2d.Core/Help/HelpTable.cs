namespace AppAnimation2d.Core.Help;

/// <summary>
/// Una tabla de la ayuda, ya partida en celdas y con sus marcas en negrita o enlaces separados.
/// </summary>
/// <param name="Header">La fila de cabecera, en el mismo orden que las celdas de cada fila.</param>
/// <param name="Rows">El resto de filas; cada una tiene tantas celdas como la cabecera.</param>
/// <remarks>
/// Una tabla se escribe así:
/// <code>
/// | Tecla | Acción |
/// |-------|--------|
/// | `[`   | Menor altura |
/// </code>
/// </remarks>
public sealed record HelpTable(
	IReadOnlyList<IReadOnlyList<HelpInline>> Header,
	IReadOnlyList<IReadOnlyList<IReadOnlyList<HelpInline>>> Rows) : HelpBlock;
