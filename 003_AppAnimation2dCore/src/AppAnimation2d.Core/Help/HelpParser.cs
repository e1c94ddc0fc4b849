namespace AppAnimation2d.Core.Help;

/// <summary>Convierte el texto de ayuda de siempre —cabecera y líneas en blanco— en un <see cref="HelpDoc"/>.</summary>
/// <remarks>
/// <para>Una página se parece a esto:</para>
/// <code>
/// ---
/// id: brush-size
/// title: Tamaño de pincel
/// h1: Tamaño de pincel
/// prev: what-is-animation
/// next: frame-navigation
/// description: Cómo Mida el lápiz y cómo se cambia con la rueda.
/// section: drawing
/// order: 3
/// shortcut: [ y ] · alt+[ y alt+]
/// updated: 2026-07-23
/// version: 1.0
/// ---
/// 
/// El grosor del lápiz se mide en píxeles de la imagen.
/// 
/// ## Cambiarlo con la rueda
/// 
/// Seleccione la herramienta Lápiz y gire la **rueda** del ratón; también con
/// `Ctrl` + clic mantenido y arrastrando.
/// 
/// | Teclado | Rueda | Variación |
/// |---------|-------|-----------|
/// | [         | Rueda abajo | Disminuye el alto |
/// 
/// ![Mensaje del indicador](brush-size-popup.png)
/// </code>
/// <para>
/// Solo hay estos bloques: párrafo, <c>##</c>, <c>###</c>, lista, tabla, imagen y «nota» (un <c>&gt;</c>).
/// </para>
/// <para>Un fallo lleva el archivo y la línea: así se arregla sin abrir nada.</para>
/// </remarks>
public static partial class HelpParser
{
	/// <summary>Las secciones del índice, en el orden en que se muestran.</summary>
	public static readonly string[] Sections = { "basics", "drawing", "timing", "export" };

	/// <summary>Lee el texto de una página ya sacado de su archivo.</summary>
	/// <param name="locale">El código del idioma de la página; se guarda tal cual en el resultado.</param>
	/// <param name="source">El contenido del archivo; los finales de línea da igual que sean CR LF o LF.</param>
	/// <param name="name">Nombre del archivo, para el mensaje. No se abre nada.</param>
	public static HelpDoc Parse(string locale, string source, string name = "")
	{
		// Only CR LF pairs are turned into LF. Split always returns at least one element.
		var lines = source.Replace("\r\n", "\n").Split('\n');

		if (lines.Length == 0 || lines[0].Trim() != "---")
			throw Fail(name, 1, "falta la cabecera (---)");

		// The search starts at line index 1, so the opening `---` is never taken as its own close.
		var close = Array.FindIndex(lines, 1, l => l.Trim() == "---");
		if (close < 0)
			throw Fail(name, 1, "la cabecera no se cierra (---)");

		// An empty header, where close is 1, gives an empty span, and the first required key then
		// fails.
		var meta = ReadMeta(lines.AsSpan(1, close - 1), name);

		return new HelpDoc(locale, meta, ReadBody(lines, close + 1, name));
	}

	/// <summary>Lee «clave: valor» hasta el cierre. Solo hasta el primer <c>:</c>: los valores pueden llevar dos puntos.</summary>
	private static HelpMeta ReadMeta(ReadOnlySpan<string> lines, string name)
	{
		var values = new Dictionary<string, string>(StringComparer.Ordinal);

		for (var i = 0; i < lines.Length; i++)
		{
			var raw = lines[i];
			if (raw.Trim().Length == 0) continue;

			var colon = raw.IndexOf(':');
			if (colon <= 0)
				throw Fail(name, i + 2, "en la cabecera se espera «clave: valor»: " + raw);

			// A repeated key keeps its last value.
			values[raw[..colon].Trim()] = raw[(colon + 1)..].Trim();
		}

		string Get(string key)
		{
			if (!values.TryGetValue(key, out var value) || (value.Length == 0 && key != "slug"))
				throw Fail(name, 1, $"falta «{key}» en la cabecera");
			return value;
		}

		// An optional key with an empty value is treated as absent.
		string? Maybe(string key) => values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

		var section = Get("section");
		// Sections is also the order Pages sorts by, so a page's section must be one of them.
		if (!Sections.Contains(section))
			throw Fail(name, 1, $"sección desconocida «{section}» (usa {string.Join(", ", Sections)})");

		if (!int.TryParse(Get("order"), out var order))
			throw Fail(name, 1, "«order» debe ser un número");

		// "a, ,b" gives ["a", "b"], and a missing related key gives an empty array.
		var related = (Maybe("related") ?? "")
			.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

		return new HelpMeta(
			Id: Get("id"), Slug: Get("slug"), Title: Get("title"), Description: Get("description"),
			H1: Get("h1"), Section: section, Order: order, Shortcut: Maybe("shortcut"),
			Prev: Maybe("prev"), Next: Maybe("next"), Related: related, Updated: Get("updated"), Version: Get("version"));
	}

	/// <summary>Recorre el cuerpo línea a línea, apilando bloques tal como se escribieron.</summary>
	private static List<HelpBlock> ReadBody(string[] lines, int start, string name)
	{
		var blocks = new List<HelpBlock>();
		var i = start;

		while (i < lines.Length)
		{
			var line = lines[i].Trim();

			if (line.Length == 0) { i++; continue; }

			if (line.StartsWith("# ", StringComparison.Ordinal))
				throw Fail(name, i + 1, "no escribas «# »: el H1 sale de la cabecera");

			// Every builder must move i past at least one line, or the loop never ends. The
			// ordered-item test comes before "- ", and anything unrecognised becomes a paragraph.
			HelpBlock block =
				line.StartsWith("### ", StringComparison.Ordinal) ? Heading(3, line[4..], ref i) :
				line.StartsWith("## ", StringComparison.Ordinal) ? Heading(2, line[3..], ref i) :
				line.StartsWith("![", StringComparison.Ordinal) ? Image(line, name, ref i) :
				line.StartsWith('>') ? Callout(lines, ref i) :
				line.StartsWith('|') ? Table(lines, name, ref i) :
				OrderedItem().IsMatch(line) ? List(lines, ordered: true, ref i) :
				line.StartsWith("- ", StringComparison.Ordinal) ? List(lines, ordered: false, ref i) :
				Paragraph(lines, ref i);

			blocks.Add(block);
		}

		return blocks;
	}

	private static HelpHeading Heading(int level, string text, ref int i)
	{
		i++;
		var inline = HelpInlineParser.Parse(text.Trim());
		return new HelpHeading(level, inline, HelpText.Anchor(HelpText.Plain(inline)));
	}

	/// <summary>Una imagen va sola en su línea y sin estilo: <c>![descripción](archivo)</c>.</summary>
	private static HelpImage Image(string text, string name, ref int i)
	{
		// The alt group is greedy, so the alt may contain `]`. The file name cannot contain
		// whitespace, and the image must fill the whole line.
		var match = ImageLine().Match(text);
		if (!match.Success)
			throw Fail(name, i + 1, "una imagen va sola en su línea: ![alt](archivo)");

		if (match.Groups[1].Value.Trim().Length == 0)
			throw Fail(name, i + 1, "la imagen necesita un alt descriptivo");

		i++;
		return new HelpImage(match.Groups[1].Value.Trim(), match.Groups[2].Value.Trim());
	}

	/// <summary>Las líneas seguidas que empiezan por <c>&gt;</c> forman una sola nota.</summary>
	private static HelpCallout Callout(string[] lines, ref int i)
	{
		var body = new List<string>();

		// A bare `>` line adds an empty part. The filter below drops it, so it adds no doubled
		// space.
		while (i < lines.Length && lines[i].TrimStart().StartsWith('>'))
			body.Add(lines[i++].TrimStart()[1..].Trim());

		return new HelpCallout(HelpInlineParser.Parse(string.Join(' ', body.Where(p => p.Length > 0))));
	}

	/// <summary>Las líneas seguidas que empiezan por <c>- </c> u <c>1. </c> forman una sola lista.</summary>
	private static HelpList List(string[] lines, bool ordered, ref int i)
	{
		var items = new List<IReadOnlyList<HelpInline>>();

		while (i < lines.Length)
		{
			var line = lines[i].Trim();
			// The numbers themselves are dropped. A "- " line ends an ordered list and starts a
			// new one, and the reverse also holds.
			var ordinal = ordered ? OrderedItem().Match(line) : null;

			if (ordered && !ordinal!.Success || !ordered && !line.StartsWith("- ", StringComparison.Ordinal))
				break;

			items.Add(HelpInlineParser.Parse(ordered ? line[ordinal!.Length..].Trim() : line[2..].Trim()));
			i++;
		}

		return new HelpList(ordered, items);
	}

	/// <summary>Un párrafo son las líneas seguidas que no son otra cosa; las junta con un espacio.</summary>
	private static HelpParagraph Paragraph(string[] lines, ref int i)
	{
		var lines2 = new List<string>();

		while (i < lines.Length)
		{
			var line = lines[i].Trim();
			// The first line is always taken, even one StartsBlock matches, such as "#x". This
			// guarantees the caller's loop advances.
			if (line.Length == 0 || (lines2.Count > 0 && StartsBlock(line))) break;
			lines2.Add(line);
			i++;
		}

		return new HelpParagraph(HelpInlineParser.Parse(string.Join(' ', lines2)));
	}

	private static bool StartsBlock(string text) =>
		text.StartsWith('#') || text.StartsWith("![", StringComparison.Ordinal)
		|| text.StartsWith('>') || text.StartsWith('|')
		|| text.StartsWith("- ", StringComparison.Ordinal) || OrderedItem().IsMatch(text);

	private static HelpFormatException Fail(string name, int line, string message) =>
		new($"{(name.Length > 0 ? name : "ayuda")}:{line}: {message}");

	[System.Text.RegularExpressions.GeneratedRegex(@"^\d+\.\s+")]
	private static partial System.Text.RegularExpressions.Regex OrderedItem();

	[System.Text.RegularExpressions.GeneratedRegex(@"^!\[(.*)\]\((\S+)\)$")]
	private static partial System.Text.RegularExpressions.Regex ImageLine();

	/// <summary>
	/// Una tabla es un bloque de líneas que empiezan por <c>|</c>; la segunda, la de los guiones,
	/// se comprueba y se descarta.
	/// </summary>
	/// <remarks>
	/// El <c>\|</c> escapado dentro de una celda no parte la celda.
	/// </remarks>
	private static HelpTable Table(string[] lines, string name, ref int i)
	{
		var start = i;
		var rows = new List<List<string>>();

		while (i < lines.Length && lines[i].Trim().StartsWith('|'))
			rows.Add(Cells(lines[i++].Trim()));

		// start is the header's 0-based index, so start + 2 is the separator's line in the file.
		// ":---:" passes the separator check and "--" fails it.
		if (rows.Count < 2 || !rows[1].All(c => Separator().IsMatch(c)))
			throw Fail(name, start + 2, "a la tabla le falta la fila |---|---| bajo la cabecera");

		var columns = rows[0].Count;
		var header = rows[0].Select(c => HelpInlineParser.Parse(c)).ToList();
		var body = new List<IReadOnlyList<IReadOnlyList<HelpInline>>>();

		for (var r = 2; r < rows.Count; r++)
		{
			// Body row r sits on file line start + r + 1.
			if (rows[r].Count != columns)
				throw Fail(name, start + r + 1, $"esta fila tiene {rows[r].Count} celdas y la cabecera {columns}");

			body.Add(rows[r].Select(c => HelpInlineParser.Parse(c)).ToList());
		}

		return new HelpTable(header, body);
	}

	/// <summary>Parte una fila por sus <c>|</c>, que hacen de separador y de borde, y respeta los <c>\|</c> de dentro.</summary>
	private static List<string> Cells(string row)
	{
		var text = row.Trim();
		if (text.StartsWith('|')) text = text[1..];
		// A trailing `\|` is cell content, so the closing border is stripped only when it is not
		// escaped.
		if (text.EndsWith('|') && !text.EndsWith("\\|", StringComparison.Ordinal)) text = text[..^1];

		var cells = new List<string>();
		var cell = new System.Text.StringBuilder();

		for (var i = 0; i < text.Length; i++)
		{
			// "| a | b\|c |" splits into "a" and "b|c".
			if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] == '|')
			{
				cell.Append('|');
				i++;
			}
			else if (text[i] == '|')
			{
				cells.Add(cell.ToString().Trim());
				cell.Clear();
			}
			else
			{
				cell.Append(text[i]);
			}
		}

		cells.Add(cell.ToString().Trim());
		return cells;
	}

	[System.Text.RegularExpressions.GeneratedRegex(@"^:?-{3,}:?$")]
	private static partial System.Text.RegularExpressions.Regex Separator();
}
