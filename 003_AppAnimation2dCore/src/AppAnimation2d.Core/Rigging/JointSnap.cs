namespace AppAnimation2d.Core;

/// <summary>What the cursor is being held onto: the kind is what makes it readable while dragging.</summary>
public enum PivotSnapKind { Joint, Ring, Center }
