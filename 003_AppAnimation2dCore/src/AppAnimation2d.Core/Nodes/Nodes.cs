/*
 * Maps a global frame time to each slot's local animation time through a chain of offset, speed
 * and loop stages, and declares the node graph's id, port, edge, change and snapshot records. All
 * slots share one stage array and each holds a start and a count into it. Set appends new stages
 * and repoints the slot; Clear resets the whole store.
 */
using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core.Nodes;

/// <summary>时间映射段：Offset 平移、Speed 缩放、Loop 取模循环（Loop==0 不循环）。</summary>
public readonly record struct TimeStage(float Offset, float Speed = 1f, int Loop = 0);

public sealed class NodeTimeMap
{
	private int[] _first = [];
	private int[] _count = [];
	private bool[] _hide = [];
	/// <summary>
	/// Only the first _used entries are live. A slot that is Set again points at a new range, and
	/// its old entries stay in place until Clear.
	/// </summary>
	private TimeStage[] _stages = new TimeStage[16];
	private int _used;

	public int MappedCount { get; private set; }

	/// <summary>单段映射（常见快捷方式）；等价于 Set(slot, [stage], hide:false)。</summary>
	public void Set(int slot, float offset, float speed = 1f, int loop = 0)
		=> Set(slot, [new TimeStage(offset, speed, loop)]);

	/// <summary>完整多段映射；按逆序依次套用（顶层段先生效），最后一段决定隐藏判定。</summary>
	public void Set(int slot, ReadOnlySpan<TimeStage> stages, bool hideBeforeStart = false)
	{
		Ensure(slot + 1);
		_hide[slot] = hideBeforeStart;
		if (_count[slot] == 0 && stages.Length > 0)
			MappedCount++;
		if (_used + stages.Length > _stages.Length)
			Array.Resize(ref _stages, Math.Max(_used + stages.Length, _stages.Length * 2));
		stages.CopyTo(_stages.AsSpan(_used));
		(_first[slot], _count[slot]) = (_used, stages.Length);
		_used += stages.Length;
	}

	public void Clear()
	{
		// Zeroing the counts makes every slot read as unmapped. Stale _first and _hide values are
		// ignored until the next Set rewrites them.
		Array.Clear(_count);
		_used = 0;
		MappedCount = 0;
	}

	public ReadOnlySpan<TimeStage> StagesOf(int slot)
		=> slot < _count.Length ? _stages.AsSpan(_first[slot], _count[slot]) : default;

	/// <summary>
	/// 全局时间经链式段转为局部时间。返回：整帧、亚帧、是否在段起点之前。
	/// 起点之前钳到 0；仅当进入最后一段前的时间早于其 Offset 且 hideBeforeStart=true 时Hide=true（渲染层判定）。
	/// </summary>
	public (int Frame, float SubFrame, bool Hide) Local(int slot, int frame, float subFrame)
	{
		float time = frame + subFrame;
		if (slot >= _count.Length || _count[slot] == 0) return (frame, time, false);
		int last = _first[slot] + _count[slot] - 1;
		for (int i = _first[slot]; i < last; i++) time = Apply(_stages[i], time);
		// Hiding is judged on the time after the earlier stages have been applied, just before the
		// last stage, not on the raw global time.
		bool before = time < _stages[last].Offset;
		time = Apply(_stages[last], time);
		return ((int)MathF.Floor(time), time, before && _hide[slot]);
	}

	/// <summary>单段变换：((t-Offset)*Speed) mod Loop，结果钳到 [0,∞)（起点前停驻首帧）。</summary>
	public static float Apply(TimeStage stage, float time)
	{
		time = (time - stage.Offset) * stage.Speed;
		// For example, with Offset 10, Speed 2 and Loop 8, time 17 gives (17-10)*2=14, then 14 mod
		// 8 = 6.
		if (stage.Loop > 0 && time > 0f) time %= stage.Loop;
		return time < 0f ? 0f : time;
	}

	private void Ensure(int size)
	{
		if (size <= _count.Length) return;
		int n = Math.Max(size, _count.Length * 2);
		Array.Resize(ref _first, n);
		Array.Resize(ref _count, n);
		Array.Resize(ref _hide, n);
	}
}

/// <summary>节点稳定标识：Index 槽位下标，Generation 代号（槽位重用时递增，序列化可跨会话）。</summary>
public readonly record struct NodeId(int Index, int Generation)
{
	public static NodeId None => new(-1, 0);
	/// <summary>
	/// Only the sign of the index is checked, so the generation does not matter.
	/// </summary>
	public bool IsNone => Index < 0;
}

/// <summary>节点端口声明（引脚标识由端口索引隐含，从 0 起；不可跳号）。</summary>
/// <param name="Type">端口数据类型（连接仅允许同类型）。</param>
/// <param name="Multi">true=多入边/多出边；为假时新入边替换旧入边。</param>
/// <param name="Side">渲染侧：Edge=左右两侧分排，Top/Bottom=顶部/底部各一排。</param>
public readonly record struct PortSpec(PortType Type, bool Multi = false, PortSide Side = PortSide.Edge);

/// <summary>有向边：From 出端口 → To 入端口。</summary>
public readonly record struct Edge(NodeId From, int FromPort, NodeId To, int ToPort);

/// <summary>结构事件。Removed 时 Other 为宿主容器节点（依赖者排列管线由此失效），否则为 None。</summary>
public readonly record struct NodeChange(NodeChangeKind Kind, NodeId Node, NodeId Other);

/// <summary>只读视图快照：Edges 为全部 (入端口, 边)；入端口 -1=虚拟端口（宿主→子边）；Children 递归含自身。</summary>
public sealed record NodeSnapshot(NodeId Id, NodeData Data, string Name, (int ToPort, Edge Edge)[] Edges, int[] Children);
