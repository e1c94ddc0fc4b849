/*
 * Nested helper types for the main view model: palette swatches, timeline chips for audio markers,
 * brush size chips, and the purpose of an imported image. Marker chips read the owner's project
 * fps and cell width to position themselves and call back into the owner to jump. Size chips
 * report a user check through a callback, while Mark changes the check state without reporting.
 */
using System;
using Avalonia;
using Avalonia.Media;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core.Audio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>调色板色块</summary>
    public sealed record Swatch(Color Color, IBrush Brush, int Id = 0)
    {
        /// <summary>黑色散色块：描边与填充在选色之前的颜色</summary>
        public static Swatch Black { get; } = new(Avalonia.Media.Colors.Black, Brushes.Black);
    }

    /// <summary>时间轴上的音频标记：点击跳到标记位置</summary>
    public sealed partial class MarkerChip
    {
        private readonly MainViewModel owner;

        public MarkerChip(MainViewModel owner, AudioMarker marker)
        {
            this.owner = owner;
            Marker = marker;
            Brush = new SolidColorBrush(Color.FromUInt32(marker.Color), 1d);
        }

        public AudioMarker Marker { get; }

        /// <summary>
        /// An empty marker name shows as a middle dot so the chip still has visible text.
        /// </summary>
        public string Name => Marker.Name.Length != 0 ? Marker.Name : "·";

        public IBrush Brush { get; }

        /// <summary>
        /// The left margin is the marker's sample converted to a frame at the author fps, times the
        /// cell width; frame 12 with a cell width of 10 gives 120.
        /// </summary>
        public Thickness Place => new(AudioTime.SampleToFrame(Marker.Sample, owner.Project.AuthorFps) * owner.CellWidth, 0d, 0d, 0d);

        [RelayCommand]
        private void Go() => owner.GoTo(Marker);
    }

    /// <summary>笔刷尺寸芯片：勾选时回报所选尺寸</summary>
    public sealed class SizeChip : ObservableObject
    {
        private bool _isChecked;
        private readonly Action<SizeChip> _picked;

        public SizeChip(double size, Action<SizeChip> picked)
        {
            Size = size;
            // Size 10 gives 10; size 40 gives 31, which clamps to 26.
            Diameter = Math.Clamp(size * 0.7 + 3d, 4d, 26d);
            _picked = picked;
        }

        public double Size { get; }

        public double Diameter { get; }

        public string Tip => Loc.F("size.chip", Size.ToString("F0"));

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The callback fires only when the value actually changes to true.
                if (SetProperty(ref _isChecked, value) && value)
                    _picked(this);
            }
        }

        /// <summary>只改勾选状态，不回报</summary>
        public void Mark(bool value)
        {
            // Writing the field directly skips the callback, but notification is still raised.
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }

        /// <summary>
        /// Raises Tip again so bindings re-read the text from Loc.
        /// </summary>
        public void Refresh() => OnPropertyChanged(nameof(Tip));
    }

    /// <summary>导入图片的用途</summary>
    public enum ImageImportMode
    {
        Reference = 0,
        Background = 1,
    }
}
