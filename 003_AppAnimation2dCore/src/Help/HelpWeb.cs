/*
 * Builds help and policy page addresses under one site root. Spanish paths are used only when the
 * locale is exactly "es"; every other value gets English paths, including regional codes such as
 * "es-MX" and null.
 */
namespace AppAnimation2d.Core.Help;

public static class HelpWeb
{
    public const string Site = "https://animation-studio.example";
    public const string YouTube = "https://www.youtube.com/@animation-studio-channel";

    public static string Locale(string locale) => locale == "es" ? "es" : "en";

    public static string Home(string locale) => $"{Site}/{Locale(locale)}";

    public static string Learn(string locale) =>
        Locale(locale) == "es" ? $"{Site}/es/aprender" : $"{Site}/en/learn";

    /// <summary>
    /// An empty or null slug falls back to the learn index, so no trailing slash is produced.
    /// </summary>
    public static string Page(string locale, HelpMeta meta) =>
        string.IsNullOrEmpty(meta.Slug) ? Learn(locale) : $"{Learn(locale)}/{meta.Slug}";

    public static string Privacy(string locale) =>
        Locale(locale) == "es" ? $"{Site}/es/privacidad" : $"{Site}/en/privacy";

    public static string Terms(string locale) =>
        Locale(locale) == "es" ? $"{Site}/es/terminos" : $"{Site}/en/terms";
}
