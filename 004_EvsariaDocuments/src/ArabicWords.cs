namespace Evsaria.Documents;

/// <summary>Montant en toutes lettres en arabe (dinars algériens et centimes), pour la ligne
/// « أوقفت … على مبلغ » des documents. Le dinar est masculin : 3 à 10 prennent la forme en ة,
/// et le nom compté suit la règle du nombre (مفرد، مثنى، جمع، تمييز منصوب).</summary>
public static class ArabicWords
{
    static readonly string[] Ones =
    [
        "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة", "عشرة",
        "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر", "ستة عشر", "سبعة عشر", "ثمانية عشر", "تسعة عشر",
    ];
    static readonly string[] Tens = ["", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون"];
    static readonly string[] Hundreds = ["", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة"];

    /// <summary>1 à 999 : « مائة وخمسة وعشرون ».</summary>
    static string Below1000(long n)
    {
        var parts = new List<string>();
        if (n >= 100) parts.Add(Hundreds[n / 100]);
        var r = n % 100;
        if (r is > 0 and < 20) parts.Add(Ones[r]);
        else if (r >= 20) parts.Add(r % 10 == 0 ? Tens[r / 10] : Ones[r % 10] + " و" + Tens[r / 10]);
        return string.Join(" و", parts);
    }

    /// <summary>Un nombre suivi de son nom compté : 1 et 2 ne disent que le nom (singulier, duel),
    /// 3 à 10 le pluriel, 11 à 99 le singulier accusatif, les centaines rondes le singulier.</summary>
    static string Counted(long n, string single, string two, string few, string many, string gen)
    {
        if (n == 1) return single;
        if (n == 2) return two;
        var r = n % 100;
        return Number(n) + " " + (r is >= 3 and <= 10 ? few : r >= 11 ? many : gen);
    }

    /// <summary>Un entier positif en lettres (jusqu’aux milliards).</summary>
    static string Number(long n)
    {
        var parts = new List<string>();
        foreach (var (value, single, two, few, many) in new[]
                 {
                     (1_000_000_000L, "مليار", "ملياران", "مليارات", "مليارا"),
                     (1_000_000L, "مليون", "مليونان", "ملايين", "مليونا"),
                     (1_000L, "ألف", "ألفان", "آلاف", "ألفا"),
                 })
        {
            var q = n / value;
            if (q == 0) continue;
            n %= value;
            // Last word before the counted noun: « أحد عشر ألف دينار », not « ألفا ».
            parts.Add(Counted(q, single, two, few, n == 0 ? single : many, single));
        }
        if (n > 0) parts.Add(Below1000(n));
        return string.Join(" و", parts);
    }

    /// <summary>« ألف ومائتان وخمسة وثلاثون دينارا جزائريا وخمسون سنتيما ». Le montant d’un
    /// avoir (négatif) s’écrit par sa valeur.</summary>
    public static string Amount(long minor)
    {
        minor = Math.Abs(minor);
        var d = minor / 100;
        var c = minor % 100;
        var t = d == 0 ? "صفر دينار جزائري"
            : Counted(d, "دينار جزائري واحد", "ديناران جزائريان", "دنانير جزائرية", "دينارا جزائريا", "دينار جزائري");
        if (c > 0) t += " و" + Counted(c, "سنتيم واحد", "سنتيمان", "سنتيمات", "سنتيما", "سنتيم");
        return t;
    }
}
