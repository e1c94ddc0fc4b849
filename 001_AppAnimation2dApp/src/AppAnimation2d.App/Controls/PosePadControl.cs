/*
 * Draws a bounded pad of Columns × Rows cells in normalized 0..1 space with a knob at Value, and
 * turns left-button drags into new Values. Each pointer position is mapped through Area to a
 * normalized point, snapped to a cell within SnapDistance pixels unless Alt is held, then written
 * to Value and reported through ValueDragged. While PosingCell is non-negative, a press reports
 * the nearest cell through CellPicked instead of starting a drag. With Rows at most 1 the pad
 * becomes a horizontal slider whose Y is always 0.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Services;

namespace AppAnimation2d.App.Controls;

/// <summary>Bounded 2D/1D pose-space pad.  Dragging is live; each move snaps to a nearby cell unless Alt is held.</summary>
public sealed class PosePadControl : Control
{
	public static readonly StyledProperty<int> ColumnsProperty = AvaloniaProperty.Register<PosePadControl, int>(nameof(Columns), 3);
	public static readonly StyledProperty<int> RowsProperty = AvaloniaProperty.Register<PosePadControl, int>(nameof(Rows), 3);
	/// <summary>
	/// Value is normalized per axis, and it binds two-way by default so drag writes reach the bound
	/// source.
	/// </summary>
	public static readonly StyledProperty<Point> ValueProperty = AvaloniaProperty.Register<PosePadControl, Point>(nameof(Value), new Point(.5, .5), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
	/// <summary>
	/// Cells are read row-major as row * Columns + column; a null or shorter array leaves the
	/// missing cells drawn unfilled.
	/// </summary>
	public static readonly StyledProperty<bool[]> PosedProperty = AvaloniaProperty.Register<PosePadControl, bool[]>(nameof(Posed));
	public static readonly StyledProperty<bool> HasKeyProperty = AvaloniaProperty.Register<PosePadControl, bool>(nameof(HasKey));
	/// <summary>
	/// -1 means not posing; any non-negative value switches pointer presses from dragging to cell
	/// picking.
	/// </summary>
	public static readonly StyledProperty<int> PosingCellProperty = AvaloniaProperty.Register<PosePadControl, int>(nameof(PosingCell), -1);

	static PosePadControl() => AffectsRender<PosePadControl>(ColumnsProperty, RowsProperty, ValueProperty, PosedProperty, HasKeyProperty, PosingCellProperty);

	public int Columns { get => GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
	public int Rows { get => GetValue(RowsProperty); set => SetValue(RowsProperty, value); }
	public Point Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
	public bool[]? Posed { get => GetValue(PosedProperty); set => SetValue(PosedProperty, value); }
	public bool HasKey { get => GetValue(HasKeyProperty); set => SetValue(HasKeyProperty, value); }
	public int PosingCell { get => GetValue(PosingCellProperty); set => SetValue(PosingCellProperty, value); }
	public event Action<int>? CellPicked;
	public event Action? DragStarted, DragCompleted;
	public event Action<Point>? ValueDragged;

	private bool _dragging;
	private IBrush Back => ThemePaint.Brush(this, "AppInsetBrush");
	private IPen Border => ThemePaint.Pen(this, "AppBorderSoftBrush");
	private IPen GridLine => ThemePaint.Pen(this, "AppBorderMidBrush");
	private IPen DotRing => ThemePaint.Pen(this, "AppTextMutedBrush", 1.5);
	private IBrush DotFill => ThemePaint.Brush(this, "AppInfoBrush");
	private IPen Cross => ThemePaint.Pen(this, "AppOrangeBrush", 1, 3, 3, .33);
	private IBrush KnobFill => ThemePaint.Brush(this, "AppOrangeBrush");
	private IPen KnobRing => ThemePaint.Pen(this, "AppOnAccentBrush", 2);
	private IPen KeyRing => ThemePaint.Pen(this, "AppWarningBrush", 2.5);
	private IPen PosingRing => ThemePaint.Pen(this, "AppInfoBrush", 2.5);
	/// <summary>
	/// All four are pixels; SnapDistance is checked on each axis separately, not as a radius.
	/// </summary>
	private const double Inset = 16, DotRadius = 5, KnobRadius = 9, SnapDistance = 9;
	private bool IsSlider => Rows <= 1;

	/// <summary>
	/// The slider area has zero height, so every Y maps onto the vertical middle; width is kept at
	/// least 1 so the division in Move cannot be by zero.
	/// </summary>
	private Rect Area => IsSlider
		? new Rect(Inset, Bounds.Height / 2, Math.Max(1, Bounds.Width - 2 * Inset), 0)
		: new Rect(Inset, Inset, Math.Max(1, Bounds.Width - 2 * Inset), Math.Max(1, Bounds.Height - 2 * Inset));

	private Point ToScreen(Point value) => new(Area.X + value.X * Area.Width, Area.Y + value.Y * Area.Height);

	/// <summary>
	/// For example, with Columns 3, column 1 gives X 0.5; a single column or row always maps to 0
	/// on that axis.
	/// </summary>
	private Point CellValue(int column, int row) => new(Columns < 2 ? 0 : (double)column / (Columns - 1), Rows < 2 ? 0 : (double)row / (Rows - 1));

	public override void Render(DrawingContext context)
	{
		context.DrawRectangle(Back, Border, new Rect(Bounds.Size).Deflate(.5), 8, 8);
		DrawGrid(context);
		var point = ToScreen(Value);
		if (!IsSlider)
		{
		context.DrawLine(Cross, new Point(point.X, Area.Top), new Point(point.X, Area.Bottom));
		context.DrawLine(Cross, new Point(Area.Left, point.Y), new Point(Area.Right, point.Y));
	}
		if (PosingCell >= 0)
		{
			// PosingCell is split row-major; Math.Max keeps a zero Columns from dividing by zero.
			var center = ToScreen(CellValue(PosingCell % Math.Max(1, Columns), PosingCell / Math.Max(1, Columns)));
			context.DrawEllipse(null, PosingRing, center, 15, 15);
		}
		context.DrawEllipse(KnobFill, HasKey ? KeyRing : KnobRing, point, KnobRadius, KnobRadius);
	}

	/// <summary>
	/// Compares squared screen distances over every cell; a tie keeps the lower index, and an empty
	/// grid returns 0.
	/// </summary>
	private int NearestCell(Point screen)
	{
		int best = 0; double bestDistance = double.MaxValue;
		for (int index = 0; index < Columns * Rows; index++)
		{
			var delta = ToScreen(CellValue(index % Columns, index / Columns)) - screen;
			double distance = delta.X * delta.X + delta.Y * delta.Y;
			if (distance < bestDistance) { bestDistance = distance; best = index; }
		}
		return best;
	}

	private void DrawGrid(DrawingContext context)
	{
		// Each line runs from the first to the last cell along that column or row, so it stays
		// inside Area.
		for (int column = 0; column < Columns; column++) context.DrawLine(GridLine, ToScreen(CellValue(column, 0)), ToScreen(CellValue(column, Math.Max(0, Rows - 1))));
		for (int row = 0; row < Rows; row++) context.DrawLine(GridLine, ToScreen(CellValue(0, row)), ToScreen(CellValue(Math.Max(0, Columns - 1), row)));
		var posed = Posed;
		for (int row = 0; row < Rows; row++) for (int column = 0; column < Columns; column++)
		{
			int index = row * Columns + column; bool isPosed = posed != null && index < posed.Length && posed[index];
			context.DrawEllipse(isPosed ? DotFill : Back, DotRing, ToScreen(CellValue(column, row)), DotRadius, DotRadius);
		}
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
		// Picking ends the press here, so no drag or DragStarted follows.
		if (PosingCell >= 0) { CellPicked?.Invoke(NearestCell(e.GetPosition(this))); e.Handled = true; return; }
		// Capture keeps move and release events arriving after the pointer leaves the control.
		_dragging = true; e.Pointer.Capture(this); DragStarted?.Invoke();
		Move(e.GetPosition(this), e.KeyModifiers); e.Handled = true;
	}

	protected override void OnPointerMoved(PointerEventArgs e) { base.OnPointerMoved(e); if (_dragging) Move(e.GetPosition(this), e.KeyModifiers); }
	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		if (!_dragging) return;
		// _dragging is cleared before capture is released, so a resulting capture-lost event
		// returns early and DragCompleted fires once.
		_dragging = false; e.Pointer.Capture(null); DragCompleted?.Invoke();
	}
	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
	{
		base.OnPointerCaptureLost(e);
		if (!_dragging) return;
		_dragging = false; DragCompleted?.Invoke();
	}

	private void Move(Point screen, KeyModifiers keys)
	{
		// For example, with Area.X 16 and width 200, screen X 116 gives (116 − 16) / 200 = 0.5;
		// points outside Area clamp to 0 or 1.
		var point = new Point(Math.Clamp((screen.X - Area.X) / Area.Width, 0, 1), IsSlider ? 0 : Math.Clamp((screen.Y - Area.Y) / Area.Height, 0, 1));
		if (!keys.HasFlag(KeyModifiers.Alt)) point = Snap(point);
		Value = point;
		ValueDragged?.Invoke(point);
	}

	/// <summary>
	/// Returns the first cell in row-major order that lies within SnapDistance on both axes, not
	/// necessarily the closest; otherwise the value is returned unchanged.
	/// </summary>
	private Point Snap(Point value)
	{
		var screen = ToScreen(value);
		for (int row = 0; row < Rows; row++) for (int column = 0; column < Columns; column++)
		{
			var cell = CellValue(column, row);
			var delta = ToScreen(cell) - screen;
			if (Math.Abs(delta.X) <= SnapDistance && Math.Abs(delta.Y) <= SnapDistance) return cell;
		}
		return value;
	}
}
