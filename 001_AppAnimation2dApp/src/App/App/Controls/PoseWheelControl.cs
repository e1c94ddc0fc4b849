using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Services;

namespace AppAnimation2d.App.Controls;

/// A pose wheel: the views sit as dots around a ring.
///
/// Value is a Point whose X is a 0..1 position on the ring. Dragging sets Y
/// to 0.
///
/// Drag the knob to sweep. Near a view's dot the knob snaps onto that view;
/// holding Alt turns the snapping off.
public sealed class PoseWheelControl : Control
{
	public static readonly StyledProperty<int> ViewsProperty =
		AvaloniaProperty.Register<PoseWheelControl, int>(nameof(Views), 8);

	public static readonly StyledProperty<Point> ValueProperty =
		AvaloniaProperty.Register<PoseWheelControl, Point>(nameof(Value),
			defaultBindingMode: BindingMode.TwoWay);

	/// Which views belong to the current pose, drawn as lit dots on the ring.
	public static readonly StyledProperty<bool[]?> PosedProperty =
		AvaloniaProperty.Register<PoseWheelControl, bool[]?>(nameof(Posed));

	public static readonly StyledProperty<bool> HasKeyProperty =
		AvaloniaProperty.Register<PoseWheelControl, bool>(nameof(HasKey));

	/// Index of the view being posed right now, ringed on the wheel; -1 for none.
	public static readonly StyledProperty<int> PosingCellProperty =
		AvaloniaProperty.Register<PoseWheelControl, int>(nameof(PosingCell), -1);

	/// Text drawn at the centre of the wheel.
	public static readonly StyledProperty<string?> CenterTextProperty =
		AvaloniaProperty.Register<PoseWheelControl, string?>(nameof(CenterText));

	public event Action? DragStarted;
	public event Action<Point>? ValueDragged;
	public event Action? DragCompleted;

	/// Fired instead of dragging while a view is being posed.
	public event Action<int>? CellPicked;

	// The ring stays inside the surface even at the rim.
	private const double Inset = 16;
	private const double DotRadius = 5;
	private const double KnobRadius = 9;
	private const double SnapDistance = 10;

	private IBrush Back => ThemePaint.Brush(this, "AppInsetBrush");
	private IPen Border => ThemePaint.Pen(this, "AppBorderSoftBrush");
	private IPen Ring => ThemePaint.Pen(this, "AppBorderMidBrush", 6);
	private IPen DotRing => ThemePaint.Pen(this, "AppTextMutedBrush", 1.5);
	private IBrush DotFill => ThemePaint.Brush(this, "AppInfoBrush");
	private IPen Spoke => ThemePaint.Pen(this, "AppOrangeBrush", 1, 3, 3, 0.33);
	private IBrush KnobFill => ThemePaint.Brush(this, "AppOrangeBrush");
	private IPen KnobRing => ThemePaint.Pen(this, "AppOnAccentBrush", 2);
	private IPen KeyRing => ThemePaint.Pen(this, "AppWarningBrush", 2.5);
	private IPen PosingRing => ThemePaint.Pen(this, "AppInfoBrush", 2.5);
	private IBrush Label => ThemePaint.Brush(this, "AppTextSoftBrush");
	private static readonly Typeface LabelFont = new(FontFamily.Default,
		weight: FontWeight.SemiBold);

	private bool _dragging;

	static PoseWheelControl()
	{
		AffectsRender<PoseWheelControl>(ViewsProperty, ValueProperty, PosedProperty,
			HasKeyProperty, PosingCellProperty, CenterTextProperty);
	}

	public int Views
	{
		get => GetValue(ViewsProperty);
		set => SetValue(ViewsProperty, value);
	}

	public Point Value
	{
		get => GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public bool[]? Posed
	{
		get => GetValue(PosedProperty);
		set => SetValue(PosedProperty, value);
	}

	public bool HasKey
	{
		get => GetValue(HasKeyProperty);
		set => SetValue(HasKeyProperty, value);
	}

	public int PosingCell
	{
		get => GetValue(PosingCellProperty);
		set => SetValue(PosingCellProperty, value);
	}

	public string? CenterText
	{
		get => GetValue(CenterTextProperty);
		set => SetValue(CenterTextProperty, value);
	}

        /// <summary>
        /// Math.Max keeps the radius at least 1 on a surface too small for the inset; a 40x40
        /// surface gives 40 / 2 - 16 = 4.
        /// </summary>
        private Point Center => new Point(Bounds.Width / 2, Bounds.Height / 2);
        private double Radius => Math.Max(1, Math.Min(Bounds.Width, Bounds.Height) / 2 - Inset);

        // Turn 0 sits at the top; turns run clockwise.
	private Point OnRing(double turn)
	{
		// Subtracting the floor wraps any turn into 0..1, so 1.25 lands where 0.25 does. The minus
		// quarter turn puts 0 at the top, and because screen Y grows downward the turns run
		// clockwise: 0.25 is right of centre.
		double an = (turn - Math.Floor(turn)) * 2 * Math.PI - Math.PI / 2;
		return Center + new Point(Math.Cos(an) * Radius, Math.Sin(an) * Radius);
	}

	/// <summary>
	/// The inverse of OnRing, always in 0..1; a point straight right of centre gives Atan2 = 0, so
	/// turn 0.25.
	/// </summary>
	private double TurnOf(Point screen)
	{
		Point d = screen - Center;
		double t = (Math.Atan2(d.Y, d.X) + Math.PI / 2) / (2 * Math.PI);
		return t - Math.Floor(t);
	}

	public override void Render(DrawingContext context)
	{
                var g = context;
                // Deflating by half a pixel keeps the 1-pixel border stroke inside the bounds.
                g.DrawRectangle(Back, Border, new Rect(Bounds.Size).Deflate(.5), 8, 8);

		// The ring, and a dot per view; lit dots are views that belong to
		// the pose.
		context.DrawEllipse(null, Ring, Center, Radius, Radius);
		DrawViews(context);

		Point on = OnRing(Value.X);
		context.DrawLine(Spoke, Center, on);

                var note = CenterText;
                if (note is { Length: > 0 })
                {
                        var ft = new FormattedText(note,
                                System.Globalization.CultureInfo.CurrentUICulture,
                                FlowDirection.LeftToRight, LabelFont, 11, Label);
                        context.DrawText(ft, Center - new Point(ft.Width / 2, ft.Height / 2));
                }

                // The knob is drawn last so it sits above the spoke, the dots and the centre text.
                context.DrawEllipse(KnobFill, HasKey ? KeyRing : KnobRing, on, KnobRadius, KnobRadius);
        }

	private void DrawViews(DrawingContext context)
	{
		bool[]? posed = Posed;
		for (int i = 0; i < Views; i++)
		{
			Point on = OnRing(i / (double)Views);
			// A null or short Posed array leaves the remaining dots unlit rather than failing.
			bool lit = posed is not null && i < posed.Length && posed[i];
			context.DrawEllipse(lit ? DotFill : Back, DotRing, on, DotRadius, DotRadius);
			if (i == PosingCell)
				context.DrawEllipse(null, PosingRing, on, DotRadius + 10, DotRadius + 10);
		}
	}

        // The view nearest a point on the ring.
        private int NearestView(Point screen)
        {
                // Rounding can reach Views itself, and the modulo wraps it to view 0: with 8 views
                // a turn of 0.97 gives round(7.76) = 8, so view 0. Fewer than one view returns 0.
                return Views < 1 ? 0 : (int)Math.Round(TurnOf(screen) * Views) % Views;
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			return;
		e.Handled = true;
		// While a view is being posed a press only picks a view; it never captures the pointer or
		// starts a drag.
		if (PosingCell >= 0)
		{
			CellPicked?.Invoke(NearestView(e.GetPosition(this)));
			return;
		}
		_dragging = true;
                // Capturing keeps move and release events coming when the pointer leaves the wheel
                // mid-drag.
                e.Pointer.Capture(this);
		DragStarted?.Invoke();
		Move(e.GetPosition(this), e.KeyModifiers);
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if (_dragging)
			Move(e.GetPosition(this), e.KeyModifiers);
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		if (!_dragging)
			return;
                // The flag is cleared before capture is released, so a capture-lost event raised
                // by that release finds no drag and DragCompleted fires only once.
                _dragging = false;
                e.Pointer.Capture(null);
		DragCompleted?.Invoke();
	}

	/// <summary>
	/// Capture taken away without a release still ends the drag, so each DragStarted is paired with
	/// one DragCompleted.
	/// </summary>
	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
	{
		base.OnPointerCaptureLost(e);
		if (!_dragging)
			return;
                _dragging = false;
		DragCompleted?.Invoke();
	}

	private void Move(Point screen, KeyModifiers keys)
	{
		double raw = TurnOf(screen);

		// Without Alt, a point close to a view's dot snaps onto that view.
                if (!keys.HasFlag(KeyModifiers.Alt))
                {
                        int near = NearestView(screen);
                        // The snap test is in screen pixels, per axis, so the snap window stays
                        // SnapDistance wide whatever the wheel's size.
                        Point delta = OnRing(near / (double)Views) - OnRing(raw);
			if (Math.Abs(delta.X) <= SnapDistance && Math.Abs(delta.Y) <= SnapDistance)
				raw = near / (double)Views;
		}

		Value = new Point(raw, 0);
		ValueDragged?.Invoke(Value);
	}
}
