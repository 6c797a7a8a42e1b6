namespace Evsaria.Core;

/// <summary>Ticket numbering: per device, station code then a zero-padded counter.</summary>
public static class TicketNumbers
{
    /// <summary>Extracts at most the last three digits of the station name, padded to two (station1 → "01", pos12 → "12").</summary>
    public static string Code(string station)
    {
        // A null station is treated as empty; only ASCII digits count, so other scripts' digits
        // are ignored.
        var digits = new string((station ?? "").Where(char.IsAsciiDigit).ToArray());
        // A station name without digits takes code "01".
        if (digits.Length == 0) return "01";
        // Leading zeros are dropped before truncating, so "pos0012" gives "12" rather than a code
        // taken from the zeros.
        digits = digits.TrimStart('0');
        // A name whose digits are all zeros, such as "pos00", ends as "0" and is padded to "00".
        if (digits.Length == 0) digits = "0";
        // Keeps the last three digits: "till12345" gives "345".
        if (digits.Length > 3) digits = digits[^3..];
        return digits.PadLeft(2, '0');
    }

    /// <summary>Formats a ticket number as T-&lt;station&gt;-&lt;000000&gt;.</summary>
    public static string Format(string code, long n) => $"T-{code}-{n:D6}";
}
