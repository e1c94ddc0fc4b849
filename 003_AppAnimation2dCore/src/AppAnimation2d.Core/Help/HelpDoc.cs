using System;
using System.Collections.Generic;
using System.Linq;

namespace AppAnimation2d.Core.Help;

/// <summary>One parsed page: its metadata, its ordered prose/media/table/list/callout blocks, and the locale it belongs to.</summary>
public sealed record HelpDoc(string Locale, HelpMeta Meta, IReadOnlyList<HelpBlock> Blocks) {
  /// <summary>The reading speed the page's reading time is figured at.</summary>
  public const int WordsPerMinute = 200;

  /// <summary>Every `##` heading of the page, in order.</summary>
  public IReadOnlyList<HelpHeading> Sections {
    // Only level-2 headings count, so the `###` destinations under a section are never listed
    // here.
    get => [.. Blocks.OfType<HelpHeading>().Where(h => h.Level == 2)];
  }

  /// <summary>The whole page reduced to the words it would speak, in reading order: the title, the description, every heading, paragraph, callout, image caption, list item, and every table cell, one block per line.</summary>
  /// <remarks>The search folds it for matching, so it has to be a complete account of what the page says — a word that is on the screen but missing from here is a word the search can never find.</remarks>
  public string PlainText {
    get {
      // The title and description lead the text, so a word found only in them still counts toward
      // Words and still appears in the body the search folds.
      System.Text.StringBuilder text = new System.Text.StringBuilder(Meta.H1).Append('\n').Append(Meta.Description).Append('\n');
      foreach (HelpBlock block in Blocks) {
        Append(text, block);
      }

      return text.ToString();
    }
  }

  /// <summary>How many words the page speaks.</summary>
  public int Words {
    get => HelpText.Words(PlainText);
  }

  /// <summary>How long the page takes to read, in whole minutes and never zero.</summary>
  public int ReadingMinutes {
    // 450 words is 2.25 minutes, which rounds up to 3. An empty page still reads as 1.
    get => Math.Max(1, (int)Math.Ceiling(Words / (double)WordsPerMinute));
  }

  /// <summary>The page's first ordered list, or null for a page that has none.</summary>
  public HelpList Steps {
    // Any unordered lists before it are skipped. This is the first list written with "1."
    // numbering.
    get => Blocks.OfType<HelpList>().FirstOrDefault(l => l.Ordered);
  }

  // Inline structure is irrelevant to the words, so every list of inlines is flattened back to its text. List items go one per line; table cells are joined with a space.
  private static void Append(System.Text.StringBuilder text, HelpBlock block) {
    switch (block) {
      case HelpHeading heading:
        text.Append(HelpText.Plain(heading.Text));
        break;
      case HelpParagraph paragraph:
        text.Append(HelpText.Plain(paragraph.Text));
        break;
      case HelpCallout callout:
        text.Append(HelpText.Plain(callout.Text));
        break;
      case HelpImage image:
        // The caption is all of an image the words can say: the file behind it has no text of its own to index.
        text.Append(image.Alt);
        break;
      case HelpList list:
        foreach (IReadOnlyList<HelpInline> item in list.Items) {
          text.Append(HelpText.Plain(item)).Append('\n');
        }

        break;
      case HelpTable table:
        // The header cells count too, so a column's name is something the search can find a page by.
        foreach (IReadOnlyList<HelpInline> cell in table.Header) {
          text.Append(HelpText.Plain(cell)).Append(' ');
        }

        foreach (IReadOnlyList<IReadOnlyList<HelpInline>> row in table.Rows) {
          foreach (IReadOnlyList<HelpInline> cell in row) {
            text.Append(HelpText.Plain(cell)).Append(' ');
          }
        }

        break;
    }

    // Every block ends with a line break, so a list's last item is followed by an empty line. That
    // adds no words.
    text.Append('\n');
  }
}
