namespace AppAnimation2d.Core;


/// <summary>
/// <para>Одна избранная конфигурация кадра. Group и Aspect — чтобы меню было сгруппированным,
/// а не километровым списком.</para>
/// </summary>
public sealed record CanvasPreset(string Id, CanvasPresetGroup Group, int Width, int Height, string Aspect, int Fps)
{
	public const string CustomId = "custom";

	/// <summary>
	/// A square frame is not vertical; only a frame strictly taller than wide counts.
	/// </summary>
	public bool IsVertical => Height > Width;
}
