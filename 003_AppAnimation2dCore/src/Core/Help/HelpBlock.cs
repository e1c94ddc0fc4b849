/*
 * Defines help content blocks, where a callout holds a read-only list of inline text items.
 */
namespace AppAnimation2d.Core.Help;

public abstract record HelpBlock;

public sealed record HelpCallout(IReadOnlyList<HelpInline>                 Text) : HelpBlock
{
    public IReadOnlyList<HelpInline> Text { get; init; } = Text;
}
