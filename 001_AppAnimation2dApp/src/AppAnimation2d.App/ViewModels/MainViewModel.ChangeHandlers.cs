using System;
using System.Threading.Tasks;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using AppAnimation2d.Core.Story;
using SkiaSharp;
using AppAnimation2d.App.Views;
using AppAnimation2d.Rendering;
using Avalonia.Threading;
using System.Collections.Generic;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
	// One-line commands over members that exist nowhere: the built commands are in MainViewModel.cs, MainViewModel.Timeline.cs and src/App/AppAnimation2d.App/ViewModels/MainViewModel.AudioAutosave.cs.

	// Starting play leaves any sketch panel, starts from the range when there is one and
	// plays the sound only at the real rate or while recording; stopping snaps to the frame.
	partial void OnIsPlayingChanged(bool value)
	{
		if (value)
		{
			EditingPanel = null;
			if (HasRange) CurrentFrame = Range.StartFrame(CurrentFrame, Project.FrameCount);
			_playPosition = CurrentFrame + CurrentSubFrame;
			_playClock.Restart();
			_playLast = 0;
			StartTicks();
			if (PlaySpeed == 1 || IsRecording) StartSound();
		}
		else
		{
			StopSound();
			StopTicks();
			CurrentSubFrame = 0;
			FollowCameraCut(CurrentFrame);
		}
		OnPropertyChanged(nameof(PlayText));
	}

	partial void OnOutputFpsChanged(double value)
	{
		Project.SetFrameRates(Project.AuthorFps, (int)Math.Round(value));
		_playTimer.Interval = PlayInterval(value);
		OnPropertyChanged(nameof(FpsText));
		RefreshChips();
	}

	partial void OnAuthorFpsChanged(double value)
	{
		Project.SetFrameRates((int)Math.Round(value), Project.OutputFps);
		OnPropertyChanged(nameof(AuthorFpsBox));
		OnPropertyChanged(nameof(DurationText));
		OnPropertyChanged(nameof(CursorSecondsText));
		RefreshChips();
		RefreshAudioRows();
	}

	partial void OnInterpolateDrawingsChanged(bool value) => Project.InterpolateDrawings = value;

	partial void OnCurrentSubFrameChanged(double value) { if (!IsSketching) OnPropertyChanged(nameof(CanvasSubFrame)); }

	partial void OnFocusModeChanged(BlurMode value)
	{
		OnPropertyChanged(nameof(FocusDirectional));
		OnPropertyChanged(nameof(FocusRadial));
		OnPropertyChanged(nameof(FocusSpin));
		OnPropertyChanged(nameof(FocusBand));
		OnPropertyChanged(nameof(FocusSoft));
	}

	partial void OnKnifeModeChanged(KnifeMode value)
	{
		OnPropertyChanged(nameof(KnifeTrim));
		OnPropertyChanged(nameof(KnifeLine));
		OnPropertyChanged(nameof(KnifeFree));
		OnPropertyChanged(nameof(ToolHint));
	}

	// Layer look: the panel writes through to the active layer unless it is being filled from it.
	partial void OnLayerOpacityChanged(double value)
	{
		OnPropertyChanged(nameof(OpacityText));
		if (!_syncingLook) ActiveLayer.SetOpacity((float)value);
	}

	partial void OnImageScaleChanged(double value) => PlaceImage();

	partial void OnImageRotationChanged(double value)
	{
		OnPropertyChanged(nameof(RotationText));
		if (!_syncingLook) ActiveLayer.RotateImageAboutCenter((float)value);
	}

	partial void OnImageXChanged(double value) => PlaceImage();
	partial void OnImageYChanged(double value) => PlaceImage();

	partial void OnExportImageChanged(bool value) { if (!_syncingLook) ActiveLayer.SetExportImage(value); }

	partial void OnLayerLockedChanged(bool value)
	{
		OnPropertyChanged(nameof(CanEditImage));
		if (_syncingLook) return;
		ActiveLayer.IsLocked = value;
		if (value) EditImage = false;
	}

	partial void OnStatusNoteChanged(string value) => OnPropertyChanged(nameof(ToolHint));

	partial void OnLengthTextChanged(string value) => LengthChanged();

	partial void OnLengthUnitIndexChanged(int value)
	{
		LengthText = CurrentLengthIn(LengthUnit);
		LengthChanged();
	}

	partial void OnMarkerChipsChanged(IReadOnlyList<MarkerChip> value)
	{
		OnPropertyChanged(nameof(HasMarkers));
		OnPropertyChanged(nameof(ShowAudioFooter));
	}

	// The onion look is a preference: it goes to the settings file and is saved at once.
	// onion: the built copy is in MainViewModel.cs (read from the settings).
	partial void OnOnionChanged(OnionLook value) { SettingsService.Set(c => c with { Onion = value }); _ = SettingsService.SaveAsync();
		OnPropertyChanged(nameof(OnionBefore)); OnPropertyChanged(nameof(OnionAfter));
		OnPropertyChanged(nameof(OnionOpacity)); OnPropertyChanged(nameof(OnionText)); }

	// View > Play speed: a factor on the real rate, 1 the real rate. The sound plays along only
	// at the real rate. Stop and play again, so the clock restarts at the rate just set.
	// playSpeed: the built copy is in MainViewModel.cs.
	partial void OnPlaySpeedChanged(double value) { OnPropertyChanged(nameof(PlaySpeedText)); OnPropertyChanged(nameof(PlaySpeedTip)); if (IsPlaying) { IsPlaying = false; IsPlaying = true; } }

	// interfaceScale: the built copy is in MainViewModel.cs (= 1, a scale factor for InterfaceTransform).
	partial void OnInterfaceScaleChanged(double value) => OnPropertyChanged(nameof(InterfaceTransform));

	partial void OnRangeStartChanged(int value) => RangeChanged();
	partial void OnRangeEndChanged(int value) => RangeChanged();
	partial void OnLoopRangeChanged(bool value) => OnPropertyChanged(nameof(Range));

	partial void OnShadeCutChanged(bool value) => ShowNote(Loc.T(value ? "shade.cut.on" : "shade.cut.off"));
	partial void OnRasterShadingChanged(bool value) => ShowNote(Loc.T(value ? "shade.raster.on" : "shade.raster.off"));

	partial void OnEditingPanelChanged(Guid? value)
	{
		if (value.HasValue) AnimaticView = false;
		OnPropertyChanged(nameof(IsSketching));
		OnPropertyChanged(nameof(CanvasLayer));
		OnPropertyChanged(nameof(CanvasFrame));
		OnPropertyChanged(nameof(CanvasSubFrame));
		OnPropertyChanged(nameof(SketchLabel));
	}

	partial void OnStoryGhostChanged(bool value) { if (value && !HasStoryPanels) ShowNote(Loc.T("story.ghost.none")); }

	partial void OnStoryGhostLookChanged(StoryGhostLook value)
	{
		SettingsService.Set(c => c with { StoryGhost = value });
		_ = SettingsService.SaveAsync();
		OnPropertyChanged(nameof(StoryGhostOpacity));
	}

	partial void OnBrushStartCapChanged(StrokeCap value)
	{
		foreach (var name in new[] { nameof(BrushStyle), nameof(ShapeLineStyle), nameof(IsStartRound), nameof(IsStartTaper), nameof(IsStartFlat), nameof(IsStartSquare) })
			OnPropertyChanged(name);
	}

	partial void OnBrushEndCapChanged(StrokeCap value)
	{
		foreach (var name in new[] { nameof(BrushStyle), nameof(ShapeLineStyle), nameof(IsEndRound), nameof(IsEndTaper), nameof(IsEndFlat), nameof(IsEndSquare) })
			OnPropertyChanged(name);
	}

	partial void OnBrushProfileIndexChanged(int value)
	{
		OnPropertyChanged(nameof(BrushProfile));
		OnPropertyChanged(nameof(BrushStyle));
	}

	partial void OnBrushJoinChanged(StrokeJoin value)
	{
		foreach (var name in new[] { nameof(BrushStyle), nameof(ShapeLineStyle), nameof(IsJoinRound), nameof(IsJoinMiter), nameof(IsJoinBevel) })
			OnPropertyChanged(name);
	}

	partial void OnBrushDashIndexChanged(int value) => NotifyDash();

	// The timeline look is a preference too: saved, then the rows and cells are laid out again.
	partial void OnLookChanged(TimelineLook value)
	{
		SettingsService.Set(c => c with { Timeline = value });
		_ = SettingsService.SaveAsync();
		OnPropertyChanged(nameof(CellWidth));
		OnPropertyChanged(nameof(RowHeight));
		foreach (var name in LookProperties) OnPropertyChanged(name);
		PlacePlayhead();
		ApplyLookToRows();
		RefreshCells();
		RefreshAudioRows();
	}

	partial void OnEraserWholeStrokeChanged(bool value)
	{
		OnPropertyChanged(nameof(EraserPixel));
		OnPropertyChanged(nameof(ToolHint));
	}

	// A shape with neither stroke nor fill would draw nothing, so turning the stroke off keeps the fill on.
	partial void OnShapeStrokeChanged(bool value) { if (!value && !ShapeFilled) ShapeFilled = true; }

	partial void OnStrokeSwatchChanged(Swatch value)
	{
		OnPropertyChanged(nameof(StrokeSwatchId));
		OnPropertyChanged(nameof(StrokeOverride));
		OnPropertyChanged(nameof(StrokeBrush));
	}

	partial void OnFillSwatchChanged(Swatch value)
	{
		OnPropertyChanged(nameof(FillSwatchId));
		OnPropertyChanged(nameof(FillOverride));
		OnPropertyChanged(nameof(FillBrush));
	}

	partial void OnRigHoldPoseChanged(bool value) { _ = SettingsService.UpdateAsync(c => c with { RigHoldPose = value }); }

	// ---------------------------------------------------------------------------------------
	// The layer look panel, filled from the active layer and written back to it

	/// <summary>Fills the layer look (opacity, lock, picture place and export) from the active layer;
	/// the writes it makes are not sent back to the layer.</summary>
	void RefreshLook()
	{
		var layer = ActiveLayer;
		_syncingLook = true;
		try
		{
			LayerOpacity = layer.Opacity;
			LayerLocked = layer.IsLocked;
			ExportImage = layer.ExportImage;
			if (layer.Image is { } image)
			{
				ImageScale = image.Scale;
				ImageRotation = image.Rotation;
				ImageX = image.X;
				ImageY = image.Y;
			}
			else EditImage = false;
		}
		finally { _syncingLook = false; }
		OnPropertyChanged(nameof(CanEditImage));
		OnPropertyChanged(nameof(ScaleText));
	}

	/// <summary>Moves or scales the active layer's picture to the panel's values.</summary>
	void PlaceImage()
	{
		OnPropertyChanged(nameof(ScaleText));
		if (!_syncingLook) ActiveLayer.PlaceImage((float)ImageX, (float)ImageY, (float)ImageScale);
	}

	/// <summary>The layer opacity as a percentage.</summary>
	public string OpacityText => $"{LayerOpacity:P0}";

	/// <summary>The picture's turn in whole degrees.</summary>
	public string RotationText => $"{Math.Round(ImageRotation):0}°";

	/// <summary>The picture's scale as a percentage.</summary>
	public string ScaleText => $"{ImageScale:P0}";

	/// <summary>The picture can be moved on the canvas: the layer has one and is not locked.</summary>
	public bool CanEditImage => !LayerLocked && ActiveLayer.Image is not null;

	/// <summary>The project's rates changed in the model (an undo, a loaded file): the boxes follow.
	/// Their own handlers write back the same rates, which the project ignores.</summary>
	void SyncFrameRates()
	{
		AuthorFps = Project.AuthorFps;
		OutputFps = Project.OutputFps;
	}

	// The knife's and the focus blur's modes as radio buttons.
	public bool KnifeTrim { get => KnifeMode == KnifeMode.Trim; set { if (value) KnifeMode = KnifeMode.Trim; } }
	public bool KnifeLine { get => KnifeMode == KnifeMode.Line; set { if (value) KnifeMode = KnifeMode.Line; } }
	public bool KnifeFree { get => KnifeMode == KnifeMode.Free; set { if (value) KnifeMode = KnifeMode.Free; } }

	public bool FocusDirectional { get => FocusMode == BlurMode.Directional; set { if (value) FocusMode = BlurMode.Directional; } }
	public bool FocusRadial { get => FocusMode == BlurMode.Radial; set { if (value) FocusMode = BlurMode.Radial; } }
	public bool FocusSpin { get => FocusMode == BlurMode.Spin; set { if (value) FocusMode = BlurMode.Spin; } }
	public bool FocusBand { get => FocusMode == BlurMode.Band; set { if (value) FocusMode = BlurMode.Band; } }
	/// <summary>The plain, even blur.</summary>
	public bool FocusSoft { get => FocusMode == BlurMode.Gaussian; set { if (value) FocusMode = BlurMode.Gaussian; } }

	// The tool buttons' names for the knife and the focus tools.
	public bool IsKnifeTool { get => IsKnife; set => IsKnife = value; }
	public bool IsFocusTool { get => IsFocus; set => IsFocus = value; }
}
