namespace AppAnimation2d.Core.Update;

/// <summary>
/// Reads release version numbers such as <c>1.4.2</c> or <c>1.4.2.0</c> and compares them. Pure,
/// so the release line can be tested without a network or a window.
/// </summary>
public static class UpdateVersion
{
    /// <summary>
    /// Reads <paramref name="text"/> into <paramref name="version"/>. Surrounding white space
    /// is ignored. A version with no build or revision is read as zero in that place, so
    /// <c>1.4.2</c> and <c>1.4.2.0</c> are the same thing.
    /// </summary>
    public static bool TryRead(string? text, out Version version)
    {
        // The out value must be set on every path; a failed read leaves it at 0.0.0.0.
        version = new Version(0, 0, 0, 0);
        if (!Version.TryParse(text?.Trim(), out Version? read))
        {
            return false;
        }

        version = new Version(read.Major, read.Minor, Math.Max(0, read.Build), Math.Max(0, read.Revision));
        return true;
    }

    /// <summary>
    /// True when <paramref name="candidate"/> names a later version than
    /// <paramref name="current"/>.
    /// </summary>
    /// <remarks>
    /// An unreadable version on either side is not an error; it simply offers nothing.
    /// </remarks>
    public static bool IsNewer(string? candidate, string current) =>
        TryRead(candidate, out Version a) && TryRead(current, out Version b) && a > b;
}
