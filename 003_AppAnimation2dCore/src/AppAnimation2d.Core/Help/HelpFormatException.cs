using System;

namespace AppAnimation2d.Core.Help;

/// <summary>A help page that cannot be read.</summary>
public sealed class HelpFormatException(string message) : Exception(message) {
}
