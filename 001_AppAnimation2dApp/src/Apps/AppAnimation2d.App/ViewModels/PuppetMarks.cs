using System.Numerics;

namespace AppAnimation2d.App.ViewModels;

// The pivots being marked for puppet pieces: an ordered list of points,
// with the layer they are marked on and whether marking is active.
public sealed class PuppetMarks
{
    private readonly List<Vector2> _points = [];
    private bool _isActive;
    private Core.Layer? _target;

    public IReadOnlyList<Vector2> Points => _points;

    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

    public Core.Layer? Target { get => _target; set => Set(ref _target, value); }

    // Fires on any change.
    public event Action? Changed;

    public void Add(Vector2 point)
    {
        // Points with a NaN or infinite coordinate are dropped silently and raise no Changed.
        if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)) return;
        _points.Add(point);
        Changed?.Invoke();
    }

    public void RemoveLast()
    {
        // Removing from an empty list is a no-op with no event, so listeners only hear of real
        // changes.
        if (_points.Count == 0) return;
        _points.RemoveAt(_points.Count - 1);
        Changed?.Invoke();
    }

    public void Clear()
    {
        if (_points.Count == 0) return;
        _points.Clear();
        Changed?.Invoke();
    }

    private void Set<T>(ref T field, T value)
    {
        // Assigning the current value raises nothing, so re-setting IsActive or Target never fires
        // Changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed?.Invoke();
    }
}
