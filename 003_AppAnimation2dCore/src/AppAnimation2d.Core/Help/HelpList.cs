using System.Collections.Generic;

namespace AppAnimation2d.Core.Help;

/// <summary>An ordered ("1.", "2.") or unordered (a bullet mark) list; one HelpInline list per item, so an item can carry bold and key/button labels.</summary>
public sealed record HelpList(bool Ordered, IReadOnlyList<IReadOnlyList<HelpInline>> Items) : HelpBlock {
}
