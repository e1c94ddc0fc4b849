using System.Collections.Generic;

namespace AppAnimation2d.Core.Help;

/// <param name="Level">2 for an H2 Page section, 3 for an H3 Destination.</param>
/// <param name="Anchor">Where a deep link to the heading lands.</param>
public sealed record HelpHeading(int Level, IReadOnlyList<HelpInline> Text, string Anchor) : HelpBlock {
  /// <summary>The heading's words alone, without their inline structure.</summary>
  public string Plain {
    get => HelpText.Plain(Text);
  }
}

/// <summary>A screenshot. Alt is both the caption shown under it and the image's alt text.</summary>
public sealed record HelpImage(string Alt, string Source) : HelpBlock {
}

/// <summary>One run of inline text after the fixed inline parser has pulled bold, links, and key/button names out of it.</summary>
public sealed record HelpInline(HelpInlineKind Kind, string Text, string? Target = null) {
}

/// <summary>Decomposes paragraph text into inlines: bold runs, key/button names, and links.</summary>
public static class HelpInlineParser {
  /// <summary>Decomposes one run of paragraph, cell, or heading text into inlines.</summary>
  public static List<HelpInline> Parse(string text) {
    List<HelpInline> result = [];
    System.Text.StringBuilder plain = new();
    int i = 0;
    while (i < text.Length) {
      char c = text[i];
      // A backslash prints the character after it literally; a backslash at the very end stays as it is.
      if (c == '\\' && i + 1 < text.Length) {
        plain.Append(text[i + 1]);
        i += 2;
        continue;
      }

      // Each try needs a different first character, so at most one of them can match. A
      // construct's inner text is kept verbatim, so bold, keys and links do not nest and
      // backslashes inside them are not unescaped.
      if (TryBold(text, i, out HelpInline? inline, out int next) || TryKey(text, i, out inline, out next) || TryLink(text, i, out inline, out next)) {
        Flush(result, plain);
        result.Add(inline!);
        i = next;
        continue;
      }

      plain.Append(c);
      ++i;
    }

    Flush(result, plain);
    return result;
  }

  // One Text inline is added per plain run between constructs.
  private static void Flush(List<HelpInline> result, System.Text.StringBuilder plain) {
    if (plain.Length == 0) {
      return;
    }

    result.Add(new HelpInline(HelpInlineKind.Text, plain.ToString()));
    plain.Clear();
  }

  // A run whose opening marker has no close is a stray pair of asterisks, and prints as the two characters it is.
  private static bool TryBold(string text, int i, out HelpInline? inline, out int next) {
    inline = null;
    next = i;
    // We must be on the opening `**`; the run ends at the nearest `**` after it.
    if (string.CompareOrdinal(text, i, "**", 0, 2) != 0) {
      return false;
    }

    int close = text.IndexOf("**", i + 2, StringComparison.Ordinal);
    // `****` finds its close right at i + 2, which is an empty run, so it is not bold and its
    // asterisks print.
    if (close <= i + 2) {
      return false;
    }

    inline = new HelpInline(HelpInlineKind.Bold, text[(i + 2)..close]);
    next = close + 2;
    return true;
  }

  // A lone backtick is a stray; `` `` (empty) prints as the two characters it is rather than as an empty key badge.
  private static bool TryKey(string text, int i, out HelpInline? inline, out int next) {
    inline = null;
    next = i;
    if (text[i] != '`') {
      return false;
    }

    // The nearest backtick closes the key, so a key name can never contain one.
    int close = text.IndexOf('`', i + 1);
    if (close <= i + 1) {
      return false;
    }

    inline = new HelpInline(HelpInlineKind.Key, text[(i + 1)..close]);
    next = close + 1;
    return true;
  }

  // `[text](target)`: an in-app link. Both sides must be non-empty, or the whole thing prints as the characters it is.
  private static bool TryLink(string text, int i, out HelpInline? inline, out int next) {
    inline = null;
    next = i;
    if (text[i] != '[') {
      return false;
    }

    int close = text.IndexOf("](", i + 1, StringComparison.Ordinal);
    // The `)` is looked for only after `](`, and the nearest one closes the link, so a target
    // cannot contain `)`.
    int end = close < 0 ? -1 : text.IndexOf(')', close + 2);
    if (close <= i + 1 || end <= close + 2) {
      return false;
    }

    // Only the target is trimmed. The link text keeps its spaces.
    inline = new HelpInline(HelpInlineKind.Link, text[(i + 1)..close], text[(close + 2)..end].Trim());
    next = end + 1;
    return true;
  }
}
