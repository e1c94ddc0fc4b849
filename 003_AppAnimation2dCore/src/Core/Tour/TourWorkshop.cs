/*
 * Builds, once and in the static constructor, the fixed ordered list of lessons that walks the
 * user through each tool. Most tools get a Pick step that asks for a tap on the tool's button,
 * then one or more Do steps on the canvas, each with a goal and usually a guide shape. Shape tools
 * use Shape or ShapeLine. Timeline and tool-option buttons are built as direct TourStep calls. The
 * helpers read the static Sheet and ShapesToo arrays, so those arrays must be set before Chapter
 * is built.
 */
namespace AppAnimation2d.Core.Tour {
	/// <summary>
	/// This Lab: every tool, each on a small drawing prepared for it.
	///
	/// The fill goes through two zones, left then right, and only after both does the sample colour.
	/// </summary>
	public static class TourWorkshop {
		/// <summary>
		/// The drawing area.
		/// </summary>
		private const string Canvas = "canvas";
		/// <summary>
		/// The Others group.
		/// </summary>
		private const string Others = "tour.help.others";
		/// <summary>
		/// Used as the Group of the deform-apply and morph-run steps, so those two steps point at
		/// the tool options rather than the tool rail.
		/// </summary>
		private const string Options = "toolOptions";
		/// <summary>
		/// The tool rail.
		/// </summary>
		private const string Tools = "tools";
		/// <summary>
		/// The shape group.
		/// </summary>
		private const string Shapes = "tool.shape";
		/// <summary>
		/// Passed in the help position by many steps, including every step built through Shape and
		/// ShapeLine.
		/// </summary>
		private const string Select = "select-transform";
		/// <summary>
		/// One-element array holding the canvas id. It is given as Sheet to every Pick step and to
		/// the direct timeline and option steps. Do steps pass no Sheet.
		/// </summary>
		private static readonly string[] Sheet;
		/// <summary>
		/// One-element array holding the shape group id, passed as Sheet by every shape step.
		/// </summary>
		private static readonly string[] ShapesToo;
		/// <summary>
		/// The ordered lessons.
		/// </summary>
		public static TourChapter Chapter { get; }
		/// <summary>
		/// The arrays are assigned first because Pick, Shape and ShapeLine read them while the
		/// chapter array is being built. If the order were reversed, those steps would capture null
		/// sheets. The array order is the lesson order: bucket fills the left zone before the
		/// right, and the select grow and turn steps carry a null guide. The final step takes only
		/// an id, the canvas and a help topic.
		/// </summary>
		static TourWorkshop() {
			Sheet = new[] { Canvas };
			ShapesToo = new[] { Shapes };
			const string Group = Tools;
			Chapter = new TourChapter(Group, new[] {
				/*  0 */ Pick("brush", ToolKind.Brush, "brush", TourSeed.Clean),
				/*  1 */ Do("brush.draw", TourGoal.LineAt, ToolKind.Brush, "brush",
					TourGuide.Line(0.15f, 0.3f, 0.85f, 0.7f)),
				/*  2 */ Pick("pencil", ToolKind.Pencil, "pencil", TourSeed.Clean),
				/*  3 */ Do("pencil.draw", TourGoal.ShapeAt, ToolKind.Pencil, "pencil",
					TourGuide.Ring(0.35f, 0.2f, 0.65f, 0.8f)),
				/*  4 */ Pick("pen", ToolKind.Pen, Select, TourSeed.Clean, section: Others),
				/*  5 */ Do("pen.draw", TourGoal.PathAt, ToolKind.Pen, Select,
					TourGuide.Path(0.2f, 0.7f, 0.8f, 0.7f, 0.5f, 0.25f), section: Others),
				Shape("rectangle", ToolKind.Rectangle, Shapes, TourGuide.Box(0.35f, 0.5f, 0.65f, 0.88f), TourSeed.Clean),
				Shape("triangle", ToolKind.Triangle, "tool.shape.triangle", TourGuide.Box(0.3f, 0.2f, 0.7f, 0.5f)),
				Shape("ellipse", ToolKind.Ellipse, "tool.shape.ellipse", TourGuide.Box(0.45f, 0.58f, 0.55f, 0.76f)),
				ShapeLine("line", ToolKind.Line, "tool.shape.line", TourGoal.LineAt, TourGuide.Line(0.05f, 0.88f, 0.95f, 0.88f)),
				Shape("polygon", ToolKind.Polygon, "tool.shape.polygon", TourGuide.Radial(0.15f, 0.3f, 0.21f, 0.3f)),
				Shape("star", ToolKind.Star, "tool.shape.star", TourGuide.Radial(0.85f, 0.25f, 0.92f, 0.25f)),
				ShapeLine("polyline", ToolKind.Polyline, "tool.shape.polyline", TourGoal.PathAt, TourGuide.Path(0.72f, 0.88f, 0.92f, 0.62f, 0.8f, 0.72f)),
				ShapeLine("arc", ToolKind.Arc, "tool.shape.arc", TourGoal.PathAt, TourGuide.ArcPath(0.05f, 0.62f, 0.3f, 0.62f, 0.17f, 0.46f)),
				/* 14 */ Pick("eraser", ToolKind.Eraser, Select, TourSeed.Stain, section: Others),
				// The stain covers a region, so wiping anywhere inside it is the same ask as finding its exact middle.
				/* 15 */ Do("eraser.draw", TourGoal.Erased, ToolKind.Eraser, Select, TourSeeds.StainBox, section: Others),
				/* 16 */ Pick("bucket", ToolKind.Bucket, "line-color", TourSeed.Zones),
				/* 17 */ Do("bucket.left", TourGoal.FillAt, ToolKind.Bucket, "line-color", TourSeeds.ZoneLeft),
				/* 18 */ Do("bucket.right", TourGoal.FillAt, ToolKind.Bucket, "line-color", TourSeeds.ZoneRight),
				/* 19 */ Pick("picker", ToolKind.Picker, "color", TourSeed.Flower),
				/* 20 */ Do("picker.take", TourGoal.PickedColor, ToolKind.Picker, "color", TourSeeds.FlowerSpot),
				/* 21 */ Pick("select", ToolKind.Select, Select, TourSeed.Apple),
				/* 22 */ Do("select.move", TourGoal.MovedTo, ToolKind.Select, Select, TourGuide.Line(0.25f, 0.45f, 0.6f, 0.5f)),
				/* 23 */ Do("select.grow", TourGoal.Grown, ToolKind.Select, Select, null),
				/* 24 */ Do("select.turn", TourGoal.Turned, ToolKind.Select, Select, null),
				/* 25 */ Pick("anchor", ToolKind.Anchor, Select, TourSeed.Crooked, section: Others),
				/* 26 */ Do("anchor.fix", TourGoal.PointAt, ToolKind.Anchor, Select,
					TourGuide.Line(0.5f, 0.3f, 0.5f, 0.6f), section: Others),
				/* 27 */ Pick("width", ToolKind.Width, Select, TourSeed.Thin, section: Others),
				/* 28 */ Do("width.grow", TourGoal.Thicker, ToolKind.Width, Select,
					TourGuide.Line(0.5f, 0.5f, 0.5f, 0.36f), section: Others),
				/* 29 */ Pick("knife", ToolKind.Knife, Select, TourSeed.Cross, section: Others),
				/* 30 */ Do("knife.cut", TourGoal.Erased, ToolKind.Knife, Select, TourSeeds.TipBox, section: Others),
				/* 31 */ Pick("move", ToolKind.Move, Select, TourSeed.Ball),
				/* 32 */ new TourStep("tools.move.end", "timeline.last", Select, "playback.last", TourGoal.Gone, Group: "timeline", Sheet: Sheet),
				/* 33 */ Do("move.drag", TourGoal.Drag, ToolKind.Move, Select, TourGuide.Line(0.2f, 0.5f, 0.8f, 0.5f)),
				/* 34 */ new TourStep("tools.move.play", "timeline.play", Select, "playback.play", TourGoal.PressKey, Group: "timeline", Sheet: Sheet),
				/* 35 */ Pick("pivot", ToolKind.Pivot, "pivot", TourSeed.Arm),
				/* 36 */ Do("pivot.pick", TourGoal.HasPivot, ToolKind.Pivot, "pivot", TourGuide.Point(0.5f, 0.5f)),
				/* 37 */ Do("pivot.place", TourGoal.PivotAt, ToolKind.Pivot, "pivot", TourGuide.Line(0.5f, 0.5f, 0.35f, 0.4f)),
				/* 38 */ Pick("deform", ToolKind.Deform, "deformers", TourSeed.Tail),
				/* 39 */ Do("deform.bend", TourGoal.DeformEdited, ToolKind.Deform, "deformers", TourGuide.Line(0.417f, 0.5f, 0.417f, 0.28f)),
				/* 40 */ new TourStep("tools.deform.apply", "deform.apply", "deformers", Goal: TourGoal.DeformApplied, Group: Options, Sheet: Sheet),
				/* 41 */ Pick("morph", ToolKind.Morph, Select, TourSeed.TwoShapes, section: Others),
				/* 42 */ new TourStep("tools.morph.run", "morph.apply", Select, Goal: TourGoal.MorphApplied, Group: Options, BackTopic: Others, Sheet: Sheet),
				/* 43 */ new TourStep("tools.morph.play", "timeline.play", Select, "playback.play", TourGoal.PressKey, Group: "timeline", Sheet: Sheet),
				/* 44 */ Pick("focus", ToolKind.Focus, "blur", TourSeed.Ball),
				/* 45 */ Do("focus.drag", TourGoal.Blurred, ToolKind.Focus, "blur", TourGuide.Line(0.2f, 0.5f, 0.05f, 0.5f)),
				/* 46 */ new TourStep("tools.done", Canvas, "learn"),
			}, true);
		}

		/// <summary>
		/// Derives all three ids from one name. For example, Pick("brush", ...) yields id
		/// "tools.brush", with both target and shortcut "tool.brush". The step's goal is always
		/// Tapped and its group is the tool rail. A null section leaves BackTopic unset, which is
		/// the case for most tools.
		/// </summary>
		private static TourStep Pick(string name, ToolKind tool, string help, TourSeed seed, string section = null)
			=> new("tools." + name, "tool." + name, help, "tool." + name, TourGoal.Tapped, tool,
				Group: Tools, BackTopic: section, Sheet: Sheet, Seed: seed);

		/// <summary>
		/// Prefixes the id and always targets the canvas. For example, "bucket.left" becomes
		/// "tools.bucket.left". It sets no Sheet and no Seed, unlike Pick. The guide may be null
		/// for goals that need no drawn hint.
		/// </summary>
		private static TourStep Do(string id, TourGoal goal, ToolKind tool, string help, TourGuide? guide, string section = null)
			=> new("tools." + id, Canvas, help, Goal: goal, Tool: tool, BackTopic: section, Guide: guide);

		/// <summary>
		/// Fixes the goal to ShapeAt and BackTopic to Others, unlike ShapeLine, which takes its
		/// goal as a parameter. Seed defaults to None. Only the rectangle step passes Clean, and it
		/// is the first shape step in the chapter.
		/// </summary>
		private static TourStep Shape(string name, ToolKind tool, string shortcut, TourGuide guide, TourSeed seed = TourSeed.None)
			=> new("tools.shape." + name, Canvas, Select, shortcut, TourGoal.ShapeAt, tool,
				BackTopic: Others, Sheet: ShapesToo, Guide: guide, Seed: seed);
		/// <summary>
		/// A shape that will place a stroke rather than a closed shape, so its goal is given.
		/// </summary>
		private static TourStep ShapeLine(string name, ToolKind tool, string shortcut, TourGoal goal, TourGuide guide)
			=> new("tools.shape." + name, Canvas, Select, shortcut, goal, tool,
				BackTopic: Others, Sheet: ShapesToo, Guide: guide);
	}
}
