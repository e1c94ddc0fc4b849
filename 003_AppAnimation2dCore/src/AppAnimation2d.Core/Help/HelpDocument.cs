/*
 * Kinds of inline run in a help text: plain, bold, key or link.
 */
namespace AppAnimation2d.Core.Help;

public enum HelpInlineKind { Text, Bold, Key, Link }
