using System.Security.Cryptography;
using System.Text.Json;

namespace Evsaria.Core;

/// <summary>
/// A bilingual value is one string « FR / AR ».
/// These helpers read either half. A value without the separator is
/// returned as itself.
/// </summary>
public static class Bilingue
{
    const string Sep = " / ";

    /// <summary>The French half.</summary>
    public static string Fr(string? s)
    {
        s ??= "";
        // The first separator ends the French part and the last one starts the Arabic part, so "a
        // / b / c" gives "a" and "c".
        var i = s.IndexOf(Sep, StringComparison.Ordinal);
        return i < 0 ? s : s[..i];
    }

    /// <summary>The Arabic half.</summary>
    public static string Ar(string? s)
    {
        s ??= "";
        var i = s.LastIndexOf(Sep, StringComparison.Ordinal);
        return i < 0 ? s : s[(i + Sep.Length)..];
    }
}
