/*
 * Upper-cases a string's first character invariantly, leaving empty strings unchanged.
 */
namespace Darkroom.Core;

public static class Text
{
    public static string CapitalFirst(this string s)
    {
        if (s.Length == 0)
        {
            return s;
        }
        return char.ToUpperInvariant(s[0]) + s[1..];
    }
}
