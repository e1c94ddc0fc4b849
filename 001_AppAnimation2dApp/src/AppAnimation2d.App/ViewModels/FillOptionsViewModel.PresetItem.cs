/*
 * Button items for the fill presets, one per preset index, each taking its icon geometry from the
 * owner's Icons table and its preset and tooltip from FillPresets.All at the same index. Selection
 * runs two ways: the view setting IsSelected to true calls back into the owner, while the owner
 * uses Mark to set the highlight without that callback.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class FillOptionsViewModel
{
    /// <summary>一档的按钮项：图标、提示与亮态。</summary>
    public sealed class PresetItem : ObservableObject
    {
        private bool _isSelected;
        private readonly Action<PresetItem> _picked;

        public PresetItem(int index, Action<PresetItem> picked)
        {
            Index = index;
            _picked = picked;
            // Only the last preset gets a solid fill brush; every other index leaves FillBrush
            // null.
            FillBrush = index == FillPresets.All.Length - 1
                ? new SolidColorBrush(Color.Parse("#2B4C8C"), 1)
                : null;
            Main = Geometry.Parse(Icons[index].Main);
            Extra = Icons[index].Extra is { } extra ? Geometry.Parse(extra) : null;
        }

        /// <summary>档位下标 0…<see cref="FillPresets.All"/>.Length−1。</summary>
        public int Index { get; }

        public FillPreset Preset => FillPresets.All[Index];

        public Geometry Main { get; }

        public Geometry? Extra { get; }

        public bool HasExtra => Extra is not null;

        public IBrush? FillBrush { get; }

        public string Tip => $"{AppAnimation2d.App.Localization.Loc.T(Preset.Key)}\n{AppAnimation2d.App.Localization.Loc.T(Preset.Key + ".tip")}";

        /// <summary>用户点亮时回调选档；<see cref="Mark"/> 落亮态不回调。</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returns when the value is unchanged or became false, so switching a button off
                // never picks a preset.
                if (!SetProperty(ref _isSelected, value) || !value)
                {
                    return;
                }
                _picked(this);
            }
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(Tip));
        }

        /// <summary>VM 侧落亮态，不回调选档。</summary>
        public void Mark(bool selected)
        {
            // Writes the field directly to skip the setter's callback, then raises the change so
            // the view still updates.
            _isSelected = selected;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
