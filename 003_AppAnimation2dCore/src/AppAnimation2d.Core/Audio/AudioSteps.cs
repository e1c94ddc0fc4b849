using System;

namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Each edit as an <see cref="IUndoStep"/>: the steps capture the timeline and the track, not
/// the window. Every step knows how to “un-do”, how to “re-do”, and costs a fixed amount: with
/// that, the shared <see cref="UndoStack"/> limits both the number of edits and the audio memory.
/// </summary>
internal static class AudioSteps
{
    /// <summary>
    /// Estimate of the memory held by each step. Clips are immutable references, so what matters
    /// is the size (a small dynamic baseline), not the audio.
    /// </summary>
    public const long Cost = 48;

    /// <summary>
    /// Merge windows in milliseconds, compared between the Environment.TickCount64 stamps taken
    /// when each step was built.
    /// </summary>
    private const double SliderMs = 700;
    private const double RenameMs = 1200;

    /// <summary>Affects a single clip (move, trim, fades): the before and after, not the track.</summary>
    public sealed class Clip(AudioTimeline timeline, AudioTrack track, AudioClip old, AudioClip @new)
        : IUndoStep
    {
        /// <summary>
        /// A merge moves this stamp to the newest event, so a long drag stays one step while each
        /// event follows within the window.
        /// </summary>
        private long _stamp = Environment.TickCount64;

        public long Cost => AudioSteps.Cost;
        private AudioTrack Owner => track;
        private AudioClip Before => old;
        private AudioClip After => @new;

        public void Undo() => timeline.SwapClip(track, @new, old);

        public void Redo() => timeline.SwapClip(track, old, @new);

        /// <summary>
        /// Dragging a handle fires many events: those that continue are merged into one clip. Inside
        /// a group (the handle extends a gap clip) it merges even when it comes to a standstill.
        /// </summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // An add or remove (null before or after) never merges, and neither does an edit of
            // another track.
            if (next is not Clip step || step.Owner != track || old is null || @new is null) return false;
            if (!inGroup && step._stamp - _stamp > SliderMs) return false;
            // Chains only when the next edit starts from exactly the clip this one ends on. old is
            // untouched, so one undo returns to the clip as it was before the drag.
            if (!ReferenceEquals(step.Before, @new) || step.After is null) return false;
            @new = step.After;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>Insert or remove an entire track.</summary>
    public sealed class Track(AudioTimeline timeline, AudioTrack track, int index, bool added)
        : IUndoStep
    {
        public long Cost => AudioSteps.Cost;

        /// <summary>
        /// Undo inverts the recorded action: an added track is detached, and a removed one is
        /// reinserted at index.
        /// </summary>
        public void Undo() => Apply(!added);

        public void Redo() => Apply(added);

        private void Apply(bool add)
        {
            if (add) timeline.InsertTrack(index, track);
            else timeline.DetachTrack(track);
        }
    }

    /// <summary>A track changes position in the stack.</summary>
    public sealed class Move(AudioTimeline timeline, AudioTrack track, int from, int to) : IUndoStep
    {
        public long Cost => AudioSteps.Cost;

        public void Undo() => timeline.PlaceTrack(track, from);

        public void Redo() => timeline.PlaceTrack(track, to);
    }

    /// <summary>Track name and kind.</summary>
    public sealed class Info(AudioTimeline timeline, AudioTrack track, (string Name, AudioTrackKind Kind) old, (string Name, AudioTrackKind Kind) @new)
        : IUndoStep
    {
        private long _stamp = Environment.TickCount64;

        public long Cost => AudioSteps.Cost;
        private AudioTrack Owner => track;
        private (string Name, AudioTrackKind Kind) After => @new;

        public void Undo() => timeline.ApplyInfo(track, old.Name, old.Kind);

        public void Redo() => timeline.ApplyInfo(track, @new.Name, @new.Kind);

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Renames have no group exception. Only edits within 1200 ms of the last one merge,
            // whatever inGroup says, and old stays the value before the first keystroke.
            if (next is not Info step || step.Owner != track || step._stamp - _stamp > RenameMs) return false;
            @new = step.After;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>Mute, solo, volume and pan of a track.</summary>
    public sealed class Mix(AudioTimeline timeline, AudioTrack track, AudioMix old, AudioMix @new) : IUndoStep
    {
        private long _stamp = Environment.TickCount64;

        public long Cost => AudioSteps.Cost;
        private AudioTrack Owner => track;
        private AudioMix After => @new;

        public void Undo() => timeline.ApplyMix(track, old);

        public void Redo() => timeline.ApplyMix(track, @new);

        /// <summary>Merges the successive movements of the same slider into a single step.</summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Any later mix change of the same track merges, without checking that it starts where
            // this one ends.
            if (next is not Mix step || step.Owner != track) return false;
            if (!inGroup && step._stamp - _stamp > SliderMs) return false;
            @new = step.After;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>Equalizer and dynamics of a track, all together (for reset).</summary>
    public sealed class Effects(AudioTimeline timeline, AudioTrack track, TrackEffects old, TrackEffects @new) : IUndoStep
    {
        private long _stamp = Environment.TickCount64;

        public long Cost => AudioSteps.Cost;
        private AudioTrack Owner => track;
        private TrackEffects After => @new;

        public void Undo() => timeline.ApplyEffects(track, old);

        public void Redo() => timeline.ApplyEffects(track, @new);

        /// <summary>Merges the successive movements of the same slider into a single step.</summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            if (next is not Effects step || step.Owner != track) return false;
            if (!inGroup && step._stamp - _stamp > SliderMs) return false;
            @new = step.After;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>The project's output volume.</summary>
    public sealed class Master(AudioTimeline timeline, float old, float @new) : IUndoStep
    {
        private long _stamp = Environment.TickCount64;

        public long Cost => AudioSteps.Cost;
        private float After => @new;

        public void Undo() => timeline.ApplyMaster(old);

        public void Redo() => timeline.ApplyMaster(@new);

        /// <summary>Merges the successive movements of the volume slider into a single step.</summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // && binds tighter than ||. Other step types fail, and a Master step fails only when
            // it is outside a group and too late. There is one master, so there is no owner check.
            if (next is not Master step || !inGroup && step._stamp - _stamp > SliderMs) return false;
            @new = step.After;
            _stamp = step._stamp;
            return true;
        }
    }

    /// <summary>Adds or removes a marker or renames it. The marker keeps its position in the list.</summary>
    public sealed class Marker(AudioTimeline timeline, AudioMarker? old, AudioMarker? @new)
        : IUndoStep
    {
        /// <summary>
        /// Redo and merges use _new, which a merge moves forward; old stays the marker before the
        /// first keystroke.
        /// </summary>
        private AudioMarker? _new = @new;
        private long _stamp = Environment.TickCount64;

        public long Cost => AudioSteps.Cost;

        public void Undo() => timeline.SwapMarker(_new, old);

        public void Redo() => timeline.SwapMarker(old, _new);

        /// <summary>Renames keep the text: extra keystrokes only move the end, not add steps.</summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Only renames merge. An add (old null) or a removal (new null) stays its own step.
            if (next is not Marker step || old is null || _new is null || step._new is null) return false;
            if (step.Before != _new || (!inGroup && step._stamp - _stamp > RenameMs)) return false;
            _new = step._new;
            _stamp = step._stamp;
            return true;
        }

        private AudioMarker? Before => old;
    }
}
