/*
 * Replaces control characters and characters Windows forbids in file names with underscores, trims
 * surrounding spaces and trailing dots, and returns the fallback when nothing is left.
 */
namespace AppAnimation2d.Core;

/// <summary>
/// 把项目名变成可以安全用作磁盘文件名的形式:用下划线替换 Windows 文件名中的非法
/// 字符和控制字符,去掉两端空格以及末尾的点和空格,其余文字不变。纯内核,
/// 在任何平台上都能运行。
/// </summary>
public static class SafeFileName
{
    private const string Forbidden = "<>:\"/\\|?*";

    /// <param name="fallback">清理后名称为空时返回的名称。</param>
    public static string Clean(string name, string fallback)
    {
        ArgumentNullException.ThrowIfNull(name);
        var chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Anything below a space, meaning code points 0-31, counts as a control character.
            if (chars[i] < ' ' || Forbidden.Contains(chars[i])) chars[i] = '_';
        }
        // Example: "  a:b. . " becomes "a_b. ." after Trim and then "a_b" after TrimEnd.
        var cleaned = new string(chars).Trim().TrimEnd('.', ' ');
        // The fallback is returned as given, without cleaning.
        return cleaned.Length == 0 ? fallback : cleaned;
    }
}
