namespace AppAnimation2d.Core.Help;

/// <summary>La cabecera de una página de ayuda.</summary>
/// <param name="Id">Identificador estable de la página.</param>
/// <param name="Slug">Nombre corto de la página; puede ir vacío (<c>brush-size</c>).</param>
/// <param name="Title">Título de la página.</param>
/// <param name="Description">Una frase que resume la página.</param>
/// <param name="H1">El encabezado grande de arriba.</param>
/// <param name="Section">Grupo del índice, uno de estos: <c>basics</c>, <c>drawing</c>, <c>timing</c> o <c>export</c>.</param>
/// <param name="Order">Orden dentro del grupo.</param>
/// <param name="Shortcut">Tecla o cadena que abre la página; <c>null</c> si no tiene atajo.</param>
/// <param name="Prev">Id de la página anterior, <c>null</c> si no la hay.</param>
/// <param name="Next">Id de la siguiente, <c>null</c> si no la hay.</param>
/// <param name="Related">Ids de las páginas que se mencionan y conviene abrir.</param>
/// <param name="Updated">Fecha en que el texto se revisó por última vez.</param>
/// <param name="Version">Versión mínima de la aplicación para la que vale lo que cuenta.</param>
public sealed record HelpMeta(
	string Id,
	string Slug,
	string Title,
	string Description,
	string H1,
	string Section,
	int Order,
	string? Shortcut,
	string? Prev,
	string? Next,
	IReadOnlyList<string> Related,
	string Updated,
	string Version);
