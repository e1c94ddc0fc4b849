using System.Collections.Generic;
using System.Globalization;


namespace AppAnimation2d.Core;


/// <summary>Избранные конфигурации кадра.</summary>
public static class CanvasPresets
{
	public const string DefaultId = "hd1080";

	/// <summary>
	/// Exact, case-sensitive comparison; an unknown id gives null.
	/// </summary>
	public static CanvasPreset? Find(string id)
	{
		foreach (CanvasPreset preset in All)
			if (preset.Id == id)
				return preset;

		return null;
	}

	/// <summary>Предустановка с этим размером, или null. Несколько под один размер —
	/// возвращается первая.</summary>
	public static CanvasPreset? FindBySize(int width, int height)
	{
		foreach (CanvasPreset preset in All)
			if (preset.Width == width && preset.Height == height)
				return preset;

		return null;
	}

	/// <summary>
	/// <para>Одна предустановка на размер кадра. Из четырёх с одинаковым 1080×1920 попадает первая.</para>
	/// </summary>
	public static IReadOnlyList<CanvasPreset> DistinctSizes()
	{
		var result = new List<CanvasPreset>();
		// A preset is kept only if it is the first with its size. So tiktok stays and shorts,
		// reels and stories drop out, and the order of All decides which one survives.
		foreach (CanvasPreset preset in All)
			if (FindBySize(preset.Width, preset.Height) == preset)
				result.Add(preset);

		return result;
	}

	/// <summary>
	/// <para>Соотношение сторон кадра одной записью: известный пресет — его надпись ("16:9" у
	/// предустановки, "A4" у бумаги, "2.39:1" у кино), иначе редуцированная дробь по НОД
	/// ("1536:1152" → "4:3", "2550:3300" → "17:22"), а при членах больше 32 — десятичное
	/// отношение к единице.</para>
	/// </summary>
	public static string AspectOf(int width, int height)
	{
		// A listed size wins over the computed ratio, so 2048×858 reads "2.39:1" rather than
		// "2.39:1" computed again, and 2480×3508 reads "A4".
		CanvasPreset? preset = FindBySize(width, height);
		if (preset is not null)
			return preset.Aspect;

		// A zero or negative side has no ratio. Checking here also keeps Gcd from returning 0 and
		// the division below from failing.
		if (width <= 0 || height <= 0)
			return "";

		int gcd = Gcd(width, height);
		// Example: 1000×999 has a GCD of 1, so the fraction 1000:999 is too long and becomes
		// "1.00:1".
		int w = width / gcd, h = height / gcd;

		// Дробь с большими членами читается хуже десятичного отношения.
		return w <= 32 && h <= 32
			? $"{w}:{h}"
			: ((double)width / height).ToString("0.00", CultureInfo.InvariantCulture) + ":1";
	}

	/// <summary>
	/// Euclid's algorithm. Both arguments are positive here, so it ends and returns at least 1.
	/// </summary>
	private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

	/// <summary>
	/// Order matters: Find, FindBySize and DistinctSizes all return the first match. DefaultId
	/// names an entry in this list.
	/// </summary>
	public static IReadOnlyList<CanvasPreset> All { get; } =
	[
		//=== Рисование =====================================================
		new("turnaround",  CanvasPresetGroup.Drawing, 4000, 1600, "5:2",   24),
		new("character",   CanvasPresetGroup.Drawing, 2000, 3000, "2:3",   24),
		new("drawsquare",  CanvasPresetGroup.Drawing, 3000, 3000, "1:1",   24),
		new("a4portrait",  CanvasPresetGroup.Drawing, 2480, 3508, "A4",      24), // 210×297 мм при 300 dpi — печатный лист
		new("a4landscape", CanvasPresetGroup.Drawing, 3508, 2480, "A4",      24),

		//=== Соцсети =======================================================
		new("tiktok",   CanvasPresetGroup.Social, 1080, 1920, "9:16", 30),
		new("shorts",   CanvasPresetGroup.Social, 1080, 1920, "9:16", 30),
		new("reels",    CanvasPresetGroup.Social, 1080, 1920, "9:16", 30),
		new("stories",  CanvasPresetGroup.Social, 1080, 1920, "9:16", 30),

		new("portrait45", CanvasPresetGroup.Social, 1080, 1350, "4:5",   30),
		new("square",     CanvasPresetGroup.Social, 1080, 1080, "1:1",   30),

		//=== Видео =========================================================
		new("hd720",     CanvasPresetGroup.Video, 1280, 720,  "16:9", 24),
		new("hd1080",    CanvasPresetGroup.Video, 1920, 1080, "16:9", 24),
		new("qhd1440",   CanvasPresetGroup.Video, 2560, 1440, "16:9", 24),
		new("uhd4k",     CanvasPresetGroup.Video, 3840, 2160, "16:9", 24),
		new("classic43", CanvasPresetGroup.Video, 1440, 1080, "4:3",  24),

		//=== Кино ==========================================================
		new("flat",      CanvasPresetGroup.Cinema, 1998, 1080, "1.85:1", 24),
		new("dci2k",     CanvasPresetGroup.Cinema, 2048, 1080, "1.90:1", 24),
		new("scope",     CanvasPresetGroup.Cinema, 2048,  858, "2.39:1", 24),
		new("scope2560", CanvasPresetGroup.Cinema, 2560, 1072, "2.39:1", 24),

		//=== Лёгкие — GIF ==================================================
		new("gifsquare",   CanvasPresetGroup.Light, 480, 480, "1:1",  12),
		new("gifvertical", CanvasPresetGroup.Light, 480, 854, "9:16", 12),
		new("gifwide",     CanvasPresetGroup.Light, 854, 480, "16:9", 12),
	];
}
