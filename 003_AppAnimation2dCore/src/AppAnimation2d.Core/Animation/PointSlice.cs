/*
 * Exposes the first Count points of a StrokePoint array as a read-only list without copying, and
 * offers span, memory and array views of them. A default instance has no array and behaves as
 * empty. The struct enumerator reads the array directly for foreach, while the interface
 * enumerators run over a copied array.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace AppAnimation2d.Core;

public readonly struct PointSlice : IReadOnlyList<StrokePoint>
{
    private readonly StrokePoint[]? _array;

    public PointSlice(StrokePoint[] array, int count)
    {
        // Count may be smaller than the array, so points stored past Count stay hidden.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, array.Length);
        _array = array;
        Count = count;
    }

    public int Count { get; }
    public int Length => Count;

    public StrokePoint this[int index]
    {
        get
        {
            // The unsigned cast turns a negative index into a huge value, so one comparison
            // rejects both ends.
            if ((uint)index >= (uint)Count)
                throw new IndexOutOfRangeException();
            return _array![index];
        }
    }

    public ReadOnlySpan<StrokePoint> AsSpan() =>
        _array is null ? default : _array.AsSpan(0, Count);

    public ReadOnlyMemory<StrokePoint> AsMemory() =>
        _array is null ? default : _array.AsMemory(0, Count);

    public StrokePoint[] ToArray() => AsSpan().ToArray();

    /// <summary>
    /// True for a default slice, or when Count covers the whole array with no hidden trailing
    /// elements.
    /// </summary>
    public bool IsWhole => _array is null || Count == _array.Length;

    public static implicit operator PointSlice(StrokePoint[] array) =>
        new PointSlice(array, array.Length);

    public static implicit operator ReadOnlySpan<StrokePoint>(PointSlice slice) =>
        slice.AsSpan();

    public Enumerator GetEnumerator() => new Enumerator(this);

    IEnumerator<StrokePoint> IEnumerable<StrokePoint>.GetEnumerator() =>
        ((IEnumerable<StrokePoint>)ToArray()).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => ToArray().GetEnumerator();

    public struct Enumerator
    {
        private readonly PointSlice _slice;
        private int _next;
        public Enumerator(PointSlice slice) { _slice = slice; _next = 0; Current = default; }
        public StrokePoint Current { readonly get; private set; }
        public bool MoveNext()
        {
            if (_next >= _slice.Count) return false;
            Current = _slice._array![_next++];
            return true;
        }
    }
}
