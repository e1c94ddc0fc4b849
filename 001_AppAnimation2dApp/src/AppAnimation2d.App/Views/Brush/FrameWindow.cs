/*
 * Walks either a whole list or at most two of its entries, Start then End, skipping any index
 * outside the list.
 */
namespace AppAnimation2d.App.ViewModels;

/// <summary>可枚举的帧窗口：only 为空时走全表，否则只走 Start、End 两个下标（两者相同时只走一次）。
/// 越界下标直接跳过。</summary>
public readonly struct FrameWindow<T>(IReadOnlyList<T> items, (int Start, int End)? only)
{
    public Enumerator GetEnumerator() => new(items, only);

    public struct Enumerator(IReadOnlyList<T> items, (int Start, int End)? only)
    {
        private int _step = -1;

        public T Current { get; private set; } = default!;

        public bool MoveNext()
        {
            while (true)
            {
                // With a window only steps 0 (Start) and 1 (End) run; otherwise there is one step
                // per item.
                if (++_step >= (only is null ? items.Count : 2))
                {
                    return false;
                }
                int index = only is { } w ? (_step == 0 ? w.Start : w.End) : _step;
                // Equal bounds end at the second step, so window (3,3) yields items[3] once.
                if (only is { } bounds && _step == 1 && bounds.End == bounds.Start)
                {
                    return false;
                }
                // An out-of-range index moves on to the next step. Over three items, window (-1,2)
                // yields only items[2], and (5,5) yields nothing.
                if (index >= 0 && index < items.Count)
                {
                    Current = items[index];
                    return true;
                }
            }
        }
    }
}
