namespace AppAnimation2d.Core.Help;

/// <summary>Un párrafo, con sus partes en negrita o enlazadas ya separadas.</summary>
public sealed record HelpParagraph(IReadOnlyList<HelpInline> Text) : HelpBlock;
