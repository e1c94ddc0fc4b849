/*
 * Holds the state of a line trace: its copied points, how many of them are revealed, the color,
 * the width and a pointer position. It raises Changed after each change of state so a view can
 * redraw. BeginTrace starts a trace, Reveal advances it over the copied points, and EndTrace stops
 * it. MovePointer and HidePointer change the pointer on their own.
 */
using System;
using System.Numerics;

namespace AppAnimation2d.App.Agents;

/// <summary>
/// What the agent is doing right now.
/// </summary>
public sealed class AgentOverlay
{
    private Vector2[] _points = [];

    public event Action? Changed;

    /// <summary>How much of a line has been traced so far, in vertices.</summary>
    public int Shown { get; private set; }

    public bool IsTracing { get; private set; }
    public Vector2? Pointer { get; private set; }

    public uint Color { get; private set; }

    public float Width { get; private set; }

    public ReadOnlySpan<Vector2> ShownPoints => _points.AsSpan(0, Shown);

    public void BeginTrace(ReadOnlySpan<Vector2> points, uint color, float width)
    {
        // The buffer only grows, so it can be longer than the current trace; ShownPoints slices by
        // Shown, not by the buffer length.
        if (_points.Length < points.Length) _points = new Vector2[points.Length];
        points.CopyTo(_points);
        Shown = 0; Color = color; Width = width; IsTracing = true;
        // An empty trace leaves no pointer.
        Pointer = points.IsEmpty ? null : points[0];
        Changed?.Invoke();
    }

    public void Reveal(int shown, Vector2 tip)
    {
        Shown = shown;
        Pointer = tip;
        Changed?.Invoke();
    }

    public void EndTrace()
    {
        Shown = 0; IsTracing = false;
        Changed?.Invoke();
    }

    public void MovePointer(Vector2 sheet)
    {
        Pointer = sheet;
        Changed?.Invoke();
    }

    public void HidePointer()
    {
        if (Pointer is null) return;
        Pointer = null;
        Changed?.Invoke();
    }
}
