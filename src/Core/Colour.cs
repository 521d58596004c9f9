/*
 * Holds an RGB colour as three bytes and parses hex text, with or without a leading #, in
 * six-digit or three-digit form.
 */
using System.Globalization;

namespace Darkroom.Core;

public readonly record struct Colour(byte R, byte G, byte B)
{
    /// <summary>The colour spelt the way a form or a website writes it.</summary>
    public string Hex => $"#{R:X2}{G:X2}{B:X2}";

    public static Colour? Parse(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var t = text.Trim().TrimStart('#');
        if (t.Length == 3)
        {
            // The short form doubles each digit, so "f0a" becomes "ff00aa".
            t = string.Concat(t.Select(c => $"{c}{c}"));
        }
        if (t.Length != 6 || !uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n))
        {
            return null;
        }
        // Shifting and casting keep the low eight bits of each pair.
        return new Colour((byte)(n >> 16), (byte)(n >> 8), (byte)n);
    }
}
