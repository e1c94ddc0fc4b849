using System;
using System.Collections.Generic;
using System.Linq;

namespace AppAnimation2d.Core.Help;

/// <summary>The Help docs one running app can reach, in every locale. The pages, the Learn hub, and Search all read this one collection.</summary>
public sealed class HelpLibrary {
  /// <summary>The hub's id in the Metadata table. The hub is there to be browsed, so neither the page list nor Search offers it.</summary>
  public const string HubId = "learn";

  private readonly List<HelpDoc> _docs;

  /// <summary>Takes the pages in the caller's order.</summary>
  public HelpLibrary(IEnumerable<HelpDoc> docs) {
    // The pages are copied into a list here, so each later lookup and search reads that list
    // rather than the caller's sequence.
    _docs = [.. docs];
  }

  /// <summary>Every page the collection holds, in the order it was given.</summary>
  public IReadOnlyList<HelpDoc> All {
    get => _docs;
  }

  /// <summary>Looks up one page, or null when the collection has no page in that locale under that Metadata id.</summary>
  public HelpDoc? Find(string locale, string id) =>
    _docs.Find(d => d.Locale == locale && d.Meta.Id == id);

  /// <summary>The pages of one locale without the hub, ordered by section and then by each page's own order.</summary>
  public IReadOnlyList<HelpDoc> Pages(string locale) =>
    [.. _docs.Where(d => d.Locale == locale && d.Meta.Id != HubId).OrderBy(d => Array.IndexOf(HelpParser.Sections, d.Meta.Section)).ThenBy(d => d.Meta.Order)];

  /// <summary>The Learn hub's Search: the pages whose own words match the query, in the page's own order among the pages that tie — and a query that is empty after folding finds every page, which is the box emptying itself back to the full list.</summary>
  public IReadOnlyList<HelpDoc> Search(string locale, string query) {
    // Each word is folded, split on spaces and stemmed before matching. "functions" stems to
    // "functi", which is also found inside "function".
    string[] words = [.. HelpText.Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Stem)];
    // Ties are broken by each page's own Order alone. Pages, by contrast, orders by section first.
    return words.Length == 0 ? Pages(locale)
      : [.. Pages(locale)
          .Select(d => (Doc: d, Score: Score(d, words)))
          .Where(r => r.Score > 0)
          .OrderByDescending(r => r.Score)
          .ThenBy(r => r.Doc.Meta.Order)
          .Select(r => r.Doc)];
  }

  // Words are cut to their first six letters, so "function" also matches a page that says "functions".
  private static string Stem(string word) => word.Length <= 6 ? word : word[..6];

  // Every word must be found somewhere, or the page is not a match at all: a title hit is worth ten of a match in the body and a description hit four, so that the page a query is about is the one that comes first rather than the one that repeats the word most often.
  private static int Score(HelpDoc doc, string[] words) {
    // Shortcut may be null. Concatenation turns null into an empty string, so the fold never sees
    // a null.
    string title = HelpText.Fold(doc.Meta.H1 + ' ' + doc.Meta.Title + ' ' + doc.Meta.Shortcut);
    string description = HelpText.Fold(doc.Meta.Description);
    // PlainText already starts with the H1 and the description. Each word is still scored only
    // once, at the best place it appears.
    string body = HelpText.Fold(doc.PlainText);
    int score = 0;
    foreach (string word in words) {
      // This is a substring test, so "size" also matches "sizes". For "brush size", both words in
      // the title score 20; one in the title and one only in the body score 11.
      if (title.Contains(word, StringComparison.Ordinal)) {
        score += 10;
      } else if (description.Contains(word, StringComparison.Ordinal)) {
        score += 4;
      } else if (body.Contains(word, StringComparison.Ordinal)) {
        ++score;
      } else {
        return 0;
      }
    }

    return score;
  }
}
