using System.Globalization;
using System.Text;

namespace AppAnimation2d.Core.Audio;

/// <summary>Traduce el nombre de un marcador a la boca que dispara.</summary>
public static class MouthNames
{
    /// <summary>
    /// Keys are lowercase and without diacritics, as Plain produces. The default comparer is
    /// case-sensitive, so a lookup only matches after Plain.
    /// </summary>
    private static readonly Dictionary<string, Mouth> Aliases = new()
    {
        ["rest"] = Mouth.Rest, ["reposo"] = Mouth.Rest, ["neutral"] = Mouth.Rest,
        ["neutra"] = Mouth.Rest, ["cerrada"] = Mouth.Rest, ["closed"] = Mouth.Rest,
        ["silencio"] = Mouth.Rest, ["x"] = Mouth.Rest,
        ["mbp"] = Mouth.MBP, ["m"] = Mouth.MBP, ["b"] = Mouth.MBP, ["p"] = Mouth.MBP,
        ["ai"] = Mouth.AI, ["a"] = Mouth.AI, ["i"] = Mouth.I,
        ["e"] = Mouth.E, ["o"] = Mouth.O, ["u"] = Mouth.U,
        ["fv"] = Mouth.FV, ["f"] = Mouth.FV, ["v"] = Mouth.FV,
        ["l"] = Mouth.L, ["n"] = Mouth.L, ["d"] = Mouth.L, ["t"] = Mouth.L, ["r"] = Mouth.L,
        ["wq"] = Mouth.WQ, ["w"] = Mouth.WQ, ["q"] = Mouth.WQ,
        ["etc"] = Mouth.Etc, ["otros"] = Mouth.Etc, ["others"] = Mouth.Etc,
        ["s"] = Mouth.Etc, ["z"] = Mouth.Etc, ["c"] = Mouth.Etc,
        ["ch"] = Mouth.CH, ["j"] = Mouth.CH, ["y"] = Mouth.CH,
        ["k"] = Mouth.K, ["g"] = Mouth.K,
    };

    /// <summary>La boca de un nombre, o <see langword="null"/> si ninguna palabra del nombre es conocida. Una palabra de una sola letra solo cuenta si es la última.</summary>
    public static Mouth? Parse(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // Separators and digits become spaces, so "Boca_A" splits into "boca" and "a", and the
        // final "a" gives Mouth.AI.
        string[] words = Plain(name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The first accepted word wins, and later words are never checked.
        for (int i = 0; i < words.Length; i++)
            // Una letra suelta en medio del nombre no se toma como boca.
            if (Aliases.TryGetValue(words[i], out Mouth mouth) && (words[i].Length > 1 || i == words.Length - 1))
                return mouth;
        return null;
    }

    /// <summary>El nombre en minúscula y sin diacríticos; lo que no es letra pasa a ser un espacio.</summary>
    private static string Plain(string name)
    {
        var plain = new StringBuilder(name.Length);
        // FormD splits "á" into "a" plus a combining mark. The check below drops the mark, so
        // accented names reach the unaccented keys.
        foreach (char c in name.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                plain.Append(char.IsLetter(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return plain.ToString();
    }
}
