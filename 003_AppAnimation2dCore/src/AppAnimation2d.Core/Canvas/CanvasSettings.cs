using System;
using System.Collections.Generic;
using System.Numerics;
using AppAnimation2d.Core.Perspective;


namespace AppAnimation2d.Core;


/// <summary>
/// <para>Параметры холста одной сцены: размер, цвет фона, направляющие, перспектива и безопасная
/// зона. Правки размера, фона, направляющих и перспективы записываются в историю отмены;
/// настройки вида — нет.</para>
/// </summary>
public sealed class CanvasSettings : IPerspectiveHost
{
	public const int DefaultWidth = 1920;
	public const int DefaultHeight = 1080;

	/// <summary>Пределы стороны холста в пикселях.</summary>
	public const int MinSize = 16;
	public const int MaxSize = 8192;

	/// <summary>Прозрачный фон: альфа 0, RGB белый.</summary>
	public const uint TransparentBackground = 0x00_FF_FF_FF;

	/// <summary>Исходный <see cref="Background"/> нового холста: прозрачный белый.</summary>
	public const uint DefaultBackground = 0x00_FF_FF_FF;

	/// <summary>Потолок числа направляющих.</summary>
	public const int MaxGuides = 64;

	public int Width { get; private set; } = DefaultWidth;
	public int Height { get; private set; } = DefaultHeight;
	public uint Background { get; private set; } = DefaultBackground;

	/// <summary>
	/// Only the alpha byte counts: any colour with alpha 0 is transparent, whatever its RGB.
	/// </summary>
	public bool IsTransparent => (Background >> 24) == 0;

	/// <summary>Видимость и привязка — свойства вида инструмента, но хранятся в холсте:
	/// они правятся тут же, рядом с самими линиями, и переживают сохранение вместе со сценой.</summary>
	public bool ShowRulers { get; private set; } = true;
	public bool ShowGuides { get; private set; } = true;
	public bool SnapToGuides { get; private set; } = true;

	/// <summary>
	/// Показ линий по третям кадра поверх холста.
	/// </summary>
	public bool ShowThirds { get; private set; }

	/// <summary>
	/// A view setting: it raises Changed but writes no undo step.
	/// </summary>
	public void SetShowThirds(bool show)
	{
		if (show == ShowThirds)
			return;

		ShowThirds = show;
		Changed?.Invoke();
	}

	/// <summary>Выбранная безопасная зона кадра.</summary>
	public SafeZone SafeZone => SafeZone.Find(SafeZoneId);

	public string SafeZoneId { get; private set; } = "none";

	/// <summary>
	/// Показ рамки безопасной зоны поверх холста.
	/// </summary>
	public bool ShowSafeZone { get; private set; } = true;

	public void SetSafeZone(string id)
	{
		// The id stored and compared is the one Find resolves to, not the raw argument. An id that
		// resolves to the current zone records nothing.
		string next = SafeZone.Find(id).Id;
		if (next == SafeZoneId)
			return;

		Edit(() => SafeZoneId = next);
	}

	public void SetShowSafeZone(bool show)
	{
		if (show == ShowSafeZone)
			return;

		ShowSafeZone = show;
		Changed?.Invoke();
	}


	private readonly List<Guide> _guides = [];

	public IReadOnlyList<Guide> Guides => _guides;

	/// <summary>Любое изменение холста, в том числе настроек вида.</summary>
	public event Action? Changed;

	internal void AttachHistory(History history) => _history = history;

	private History? _history;

	public void Resize(int width, int height)
	{
		// Clamp before comparing. A request beyond the limits that lands on the current size is
		// then a no-op, e.g. 10000×1080 on an 8192×1080 canvas.
		width = Math.Clamp(width, MinSize, MaxSize);
		height = Math.Clamp(height, MinSize, MaxSize);

		if (width == Width && height == Height)
			return;

		Edit(() => { Width = width; Height = height; });
	}

	public void SetBackground(uint argb)
	{
		if (argb == Background)
			return;

		Edit(() => Background = argb);
	}

	/// <summary>Настройки вида разом, без записи в историю.</summary>
	public void SetView(bool showRulers, bool showGuides, bool snapToGuides)
	{
		ShowRulers = showRulers;
		ShowGuides = showGuides;
		SnapToGuides = snapToGuides;
		Changed?.Invoke();
	}

	/// <summary>Индекс новой; -1, если направляющих уже <see cref="MaxGuides"/>.</summary>
	public int AddGuide(bool isVertical, float position)
	{
		// A full list returns -1 without touching history.
		if (_guides.Count >= MaxGuides)
			return -1;

		Edit(() => _guides.Add(new Guide(isVertical, position)));
		// The new guide is appended, so its index is the last one.
		return _guides.Count - 1;
	}

	public void MoveGuide(int index, float position)
	{
		// The uint cast rejects negative indices and indices past the end in one comparison.
		if ((uint)index >= (uint)_guides.Count || _guides[index].Position == position)
			return;

		Edit(() => _guides[index] = _guides[index] with { Position = position });
	}

	public void RemoveGuide(int index)
	{
		if ((uint)index >= (uint)_guides.Count)
			return;

		Edit(() => _guides.RemoveAt(index));
	}

	public void ClearGuides()
	{
		if (_guides.Count == 0)
			return;

		Edit(() => _guides.Clear());
	}

	/// <summary>Индекс первой направляющей в пределах <paramref name="tolerance"/> от точки,
	/// иначе -1. Видимость не учитывается.</summary>
	public int FindGuide(float x, float y, float tolerance)
	{
		for (int i = 0; i < _guides.Count; i++)
		{
			Guide guide = _guides[i];
			if (MathF.Abs((guide.IsVertical ? x : y) - guide.Position) <= tolerance)
				return i;
		}

		return -1;
	}

	/// <summary>Привязка точки к ближайшей направляющей по каждой оси (вертикальная — по X,
	/// горизонтальная — по Y) в пределах <paramref name="tolerance"/>. Без привязки
	/// возвращаются исходные координаты.</summary>
	public (float X, float Y) Snap(float x, float y, float tolerance)
	{
		if (!SnapToGuides)
			return (x, y);

		// Seeding the best distances with tolerance limits snapping to guides within it. Because
		// of <=, a later guide at an equal distance wins.
		float bestX = tolerance, bestY = tolerance;
		float snappedX = x, snappedY = y;

		for (int i = 0; i < _guides.Count; i++)
		{
			Guide guide = _guides[i];
			float distance = MathF.Abs((guide.IsVertical ? x : y) - guide.Position);
			if (guide.IsVertical && distance <= bestX)
			{
				bestX = distance;
				snappedX = guide.Position;
			}
			else if (!guide.IsVertical && distance <= bestY)
			{
				bestY = distance;
				snappedY = guide.Position;
			}
		}

		return (snappedX, snappedY);
	}

	/// <summary>Снимок состояния холста — для истории и сохранения сцены.</summary>
	public CanvasData Capture()
	{
		int width = Width;
		int height = Height;
		uint background = Background;
		bool showRulers = ShowRulers;
		bool showGuides = ShowGuides;
		bool snapToGuides = SnapToGuides;
		// Copy the list so later edits do not alter snapshots already held by history.
		Guide[] guides = _guides.ToArray();
		PerspectiveGuide? guide = Perspective;
		return new CanvasData(width, height, background,
			showRulers, showGuides, snapToGuides, guides,
			guide is not null ? PerspectiveFile.From(guide, PerspectiveLook) : null,
			SafeZoneId, ShowSafeZone, ShowThirds);
	}

	/// <summary>Восстанавливает снимок; настройки вида — только при <paramref name="includeView"/>:
	/// отмена и повтор их не трогают.</summary>
	public void Restore(CanvasData data, bool includeView)
	{
		// Saved data may be out of range. Sizes are clamped, non-finite guide positions are
		// dropped, at most MaxGuides are kept, and a null list counts as empty.
		Width = Math.Clamp(data.Width, MinSize, MaxSize);
		Height = Math.Clamp(data.Height, MinSize, MaxSize);
		Background = data.Background;

		_guides.Clear();
		foreach (Guide guide in data.Guides ?? [])
			if (_guides.Count < MaxGuides && float.IsFinite(guide.Position))
				_guides.Add(guide);

		Perspective = data.Perspective?.ToGuide();

		SafeZoneId = SafeZone.Find(data.SafeZone).Id;

		// Undo and redo pass false, so rulers, snapping, thirds, the safe-zone frame and the grid
		// look survive them.
		if (includeView)
		{
			ShowSafeZone = data.ShowSafeZone;
			ShowThirds = data.ShowThirds;

			// The look is replaced only when the saved grid carries one; otherwise the current
			// look stays.
			if (data.Perspective?.Look is { } look)
				PerspectiveLook = look.Normalized();

			ShowRulers = data.ShowRulers;
			ShowGuides = data.ShowGuides;
			SnapToGuides = data.SnapToGuides;
		}

		Changed?.Invoke();
	}

	private void Edit(Action change)
	{
		// Snapshots before and after. A step is recorded only when a history is attached, but
		// Changed fires either way.
		CanvasData before = Capture();
		change();
		_history?.Record(new CanvasStep(this, before, Capture()));
		Changed?.Invoke();
	}

	/// <summary>
	/// <para>Направляющие на <paramref name="percent"/> процентов ширины и высоты от обоих краёв;
	/// для 50 — одна пара посередине. Уже стоящая линия не дублируется. Возвращает число
	/// добавленных.</para>
	/// </summary>
	public int AddPercentGuides(float percent)
	{
		percent = Math.Clamp(percent, 0f, 100f);

		// At 50 both edges coincide, so one pair is added, not two equal ones. At 25 on 1920×1080:
		// verticals at 480 and 1440, horizontals at 270 and 810.
		float[] fractions = percent == 50f
			? [ 50f ]
			: [ percent, 100f - percent ];

		var added = new List<Guide>(4);
		foreach (float share in fractions)
		{
			TryAdd(added, new Guide(true, Width * share / 100f));
			TryAdd(added, new Guide(false, Height * share / 100f));
		}

		if (added.Count == 0)
			return 0;

		// All new lines go in through one Edit, so one undo removes them together.
		Edit(() => _guides.AddRange(added));
		return added.Count;
	}

	private void TryAdd(List<Guide> added, Guide guide)
	{
		// Guides already queued are counted too, so the batch never pushes the total past
		// MaxGuides.
		if (_guides.Count + added.Count >= MaxGuides)
			return;

		// A line within half a pixel of an existing line of the same orientation counts as already
		// there.
		foreach (Guide on in _guides)
			if (on.IsVertical == guide.IsVertical
				&& MathF.Abs(on.Position - guide.Position) < 0.5f)
				return;

		added.Add(guide);
	}

	/// <summary>Сетка перспективы холста, или null. Её правки идут в историю отмены.</summary>
	public PerspectiveGuide? Perspective { get; private set; }

	public void SetPerspective(PerspectiveGuide? guide)
	{
		if (guide == Perspective)
			return;

		Edit(() => Perspective = guide);
	}

	/// <summary>
	/// <para>Сетка перспективы выбранного вида по умолчанию под размер холста.</para>
	/// </summary>
	public void UsePerspective(PerspectiveKind kind)
		=> SetPerspective(PerspectiveGuide.Default(kind, Width, Height));

	/// <summary>Двигает ручку сетки перспективы с индексом <paramref name="index"/>.</summary>
	public void MovePerspectiveHandle(int index, Vector2 to)
	{
		PerspectiveGuide? current = Perspective;
		if (current is null)
			return;

		PerspectiveGuide moved = PerspectiveHandles.Move(current, index, to);
		// Only a changed guide reaches history.
		if (moved != current)
			Edit(() => Perspective = moved);
	}

	/// <summary>Правка сетки перспективы одним шагом отмены; быстрые правки подряд сливаются
	/// в один шаг. Без изменений в историю ничего не попадает.</summary>
	public void EditPerspective(Func<PerspectiveGuide, PerspectiveGuide> change)
	{
		PerspectiveGuide? current = Perspective;
		if (current is null)
			return;

		PerspectiveGuide next = change(current);
		if (next == current)
			return;

		// Recorded as a PerspectiveEditStep, not through Edit, so that quick successive edits can
		// merge by time.
		CanvasData before = Capture();
		Perspective = next;
		_history?.Record(new PerspectiveEditStep(this, before, Capture()));
		Changed?.Invoke();
	}

	/// <summary>Внешний вид сетки перспективы.</summary>
	public PerspectiveLook PerspectiveLook { get; private set; }
		= new PerspectiveLook(true, true, 1f, false, 0.5f, 24, 0xFF_3D_9B_FF);

	/// <summary>Меняет вид сетки перспективы без записи в историю.</summary>
	public void SetPerspectiveLook(PerspectiveLook look)
	{
		// Normalise before comparing, so a look that normalises to the current one raises no
		// Changed.
		look = look.Normalized();
		if (look == PerspectiveLook)
			return;

		PerspectiveLook = look;
		Changed?.Invoke();
	}

	/// <summary>
	/// Меняет размер холста и переносит его содержимое (направляющие и сетку перспективы)
	/// матрицей <paramref name="matrix"/> одним шагом отмены.
	/// </summary>
	public void ResizeWithContent(int width, int height, Matrix3x2 matrix)
	{
		width = Math.Clamp(width, MinSize, MaxSize);
		height = Math.Clamp(height, MinSize, MaxSize);

		// Масштаб берётся из M11 и применяется к обеим осям.
		float scale = matrix.M11;

		Edit(() =>
		{
			Width = width;
			Height = height;

			for (int i = 0; i < _guides.Count; i++)
			{
				Guide guide = _guides[i];
				float offset = guide.IsVertical ? matrix.M31 : matrix.M32;
				// Example: scale 0.5 with M31 = 100 moves a vertical guide from 800 to 500.
				_guides[i] = guide with { Position = guide.Position * scale + offset };
			}

			Perspective = Perspective?.Transformed(matrix);
		});
	}

	private sealed class CanvasStep : IUndoStep
	{
		private readonly CanvasData _before;
		private readonly CanvasSettings _owner;
		private CanvasData _after;

		public CanvasStep(CanvasSettings owner, CanvasData before, CanvasData after)
		{
			_before = before;
			_owner = owner;
			_after = after;
		}

		/// <summary>
		/// A size estimate: 96 plus 16 per guide in each snapshot. Three guides before and four
		/// after cost 208.
		/// </summary>
		public long Cost => 96L + 16L * (_before.Guides?.Length ?? 0) + 16L * (_after.Guides?.Length ?? 0);

		public void Undo() => _owner.Restore(_before, false);

		public void Redo() => _owner.Restore(_after, false);

		public bool TryMerge(IUndoStep next, bool inGroup)
		{
			// Merges only inside a group and only with a step of the same canvas. The first before
			// is kept, so one undo reverts the whole group.
			if (!inGroup || next is not CanvasStep step || step._owner != _owner)
				return false;

			_after = step._after;
			return true;
		}
	}

	private sealed class PerspectiveEditStep : IUndoStep
	{
		private readonly CanvasSettings _owner;
		private readonly CanvasData _before;
		private const double SliderMs = 700d;
		private CanvasData _after;
		private long _stamp;

		public PerspectiveEditStep(CanvasSettings owner, CanvasData before, CanvasData after)
		{
			_owner = owner;
			_before = before;
			_after = after;
			_stamp = Environment.TickCount64;
		}

		/// <summary>
		/// The before guides are counted twice because a perspective edit leaves the guides
		/// unchanged. Five guides cost 256.
		/// </summary>
		public long Cost => 96L + 16L * (_before.Guides?.Length ?? 0) * 2L;

		public void Undo() => _owner.Restore(_before, false);

		public void Redo() => _owner.Restore(_after, false);

		public bool TryMerge(IUndoStep next, bool inGroup)
		{
			// Outside a group, steps merge while each one follows the previous within 700 ms. The
			// stamp moves forward, so a steady slider drag stays one step however long it runs.
			// Edits at 0, 500 and 1100 ms merge; one at 1900 ms starts a new step.
			if (next is not PerspectiveEditStep step || step.Owner != _owner
				|| (!inGroup && step._stamp - _stamp > SliderMs))
				return false;

			_after = step._after;
			_stamp = step._stamp;
			return true;
		}

		private CanvasSettings Owner => _owner;
	}
}
