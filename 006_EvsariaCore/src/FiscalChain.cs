namespace Evsaria.Core;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>Une entrée de la chaîne d’une série.</summary>
public sealed record FiscalChainEntry(
    string Series, long Seq, Guid DocId, string Number, DateTimeOffset At,
    string Content, string PrevHash, string Hash, string Nif);

/// <summary>Résultat de la vérification d’une série.</summary>
public sealed record ChainCheck(
    string Series, int Count, bool Ok,
    long? BrokenSeq = null, string? BrokenNumber = null, Guid? BrokenDocId = null, string? Reason = null, string? ReasonAr = null, DateTimeOffset? BrokenAt = null);

/// <summary>
/// Chaîne de hachage des documents fiscaux (<c>prevHash|content</c> → SHA-256).
/// Le contenu actuel est reconstitué à la vérification depuis la base.
/// </summary>
public static class FiscalChain
{
    public static readonly string[] Series =
        ["facture", "avoir", "recap", "facture-tickets", "ticket", "correction"];

    public const string Corrections = "correction";
    public const string Genesis = "GENESIS";

    /// <summary>Préfixe de la nouvelle composition du contenu des factures.</summary>
    public const string V2 = "v2|";

    public static (string fr, string ar) Label(string s) => s switch
    {
        "facture" => ("Factures", "الفواتير"),
        "avoir" => ("Avoirs", "الفواتير التخفيضية"),
        "recap" => ("Factures récapitulatives", "الفواتير الإجمالية"),
        "facture-tickets" => ("Factures de tickets", "فواتير التذاكر"),
        "ticket" => ("Tickets de caisse", "تذاكر الصندوق"),
        Corrections => ("Corrections de factures", "تصحيحات الفواتير"),
        _ => (s, s)
    };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static string N(long v) => v.ToString(Inv);

    /* ================================= Contenu ================================= */

    /// <summary>
    /// Les montants par taux sont groupés et rangés par taux : un document se signe
    /// indépendamment de l’ordre d’enregistrement de ses lignes.
    /// </summary>
    public static string Content(
        string number, DateTimeOffset at,
        IEnumerable<(int taxBps, long net, long tax)> rates, long stamp, long net, string nif)
    {
        const char S = '|';
        // Fields keep this exact order and invariant formatting. Changing the order, the date
        // format, the separator or the trimming would change every hash and break verification of
        // documents already signed.
        string[] p = [
            number.Trim(),
            at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv),
            string.Join(";", rates.GroupBy(r => r.taxBps)
                .OrderBy(g => g.Key)
                .Select(g => string.Create(Inv, $"{g.Key}:{g.Sum(x => x.net)}:{g.Sum(x => x.tax)}"))),
            N(stamp), N(net), (nif ?? "").Trim()];
        return string.Join(S, p);
    }

    private static IEnumerable<(int taxBps, long net, long tax)> Of(IEnumerable<SaleLine> lines)
        => lines.Select(l => (l.TaxBps, l.NetMinor, l.TaxMinor));

    /// <summary>Contenu de la facture, tel qu’il était composé avant l’échéance.</summary>
    public static string OfSaleV1(Sale s, string nif)
        => Content(s.Number, s.PostedAt, Of(s.Lines), s.StampDutyMinor, s.Totals.TotalMinor + s.StampDutyMinor, nif);

    /// <summary>
    /// The v2 content is the v1 content with the prefix in front and the planned payment and
    /// planned stamp after it. A change in either of those also changes the hash.
    /// </summary>
    public static string OfSale(Sale s, string nif)
        => V2 + OfSaleV1(s, nif) + "|" + s.PlannedPayment + "|" + N(s.PlannedStampMinor);

    /// <summary>Contenu d’une facture, celui qu’elle avait quand elle a été signée.</summary>
    public static string OfSaleAs(string stored, Sale s, string nif)
        => stored.StartsWith(V2, StringComparison.Ordinal) ? OfSale(s, nif) : OfSaleV1(s, nif);

    /// <summary>Entrée d’une version de correction : une ligne par version d’une facture.</summary>
    public static string OfCorrection(int version, Sale after, string nif)
        => "corr|" + version.ToString(Inv) + "|" + OfSale(after, nif);

    public static string OfCredit(CustomerCredit c, string nif)
        => Content(c.Number, c.At, Of(c.Lines), 0, c.TotalMinor, nif);

    public static string OfTicketInvoice(TicketInvoice t, string nif)
        => Content(t.Number, t.At, t.Rates.Select(r => (r.TaxBps, r.NetMinor, r.TaxMinor)), t.StampMinor, t.TotalMinor + t.StampMinor, nif);

    /* ================================= Empreinte ================================= */

    public static string Hash(string prev, string content)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prev + content))).ToLowerInvariant();

    /// <summary>Huit caractères pour le tampon sur les documents, la chaîne entière reste vérifiable.</summary>
    public static string Short(string hash) => hash.Length >= 8 ? hash[..8].ToUpperInvariant() : hash.ToUpperInvariant();

    /// <summary>Document de clôture : la série est finie, toute écriture dedans casse la vérification.</summary>
    public static string GenesisContent(string series, int count, string digest)
        => string.Create(Inv, $"{Genesis}|{series}|{count}|{digest}");

    /// <summary>Empreinte de l’ensemble des documents d’une série : en sus de la chaîne, elle prouve leur nombre.</summary>
    public static string Digest(IEnumerable<string> contents)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A newline goes after each content, so splitting or joining contents gives a different
        // digest: "a","b" is not "ab".
        foreach (string c in contents) { h.AppendData(Encoding.UTF8.GetBytes(c)); h.AppendData("\n"u8); }
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Construit l’empreinte d’une série au fil des documents, sans les tenir tous en mémoire.
    /// </summary>
    public sealed class DigestBuilder : IDisposable
    {
        private readonly IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public int Count { get; private set; }

        /// <summary>
        /// This must match Digest byte for byte, so that streamed and in-memory digests of the same
        /// series agree.
        /// </summary>
        public void Add(string c) { h.AppendData(Encoding.UTF8.GetBytes(c)); h.AppendData("\n"u8); Count++; }

        public string Done() => Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();

        public void Dispose() => h.Dispose();
    }

    /* ================================= Vérification ================================= */

    /// <summary>
    /// Reconstitue la chaîne et compare le contenu actuel des documents avec celui émis.
    /// Remonte au premier document modifié, supprimé, ou dont le lien est rompu.
    /// </summary>
    /// <param name="current">Contenu actuellement en base pour un document de la série, <c>null</c> s’il est absent.</param>
    public static ChainCheck Verify(string series, IReadOnlyList<FiscalChainEntry> entries,
        Func<FiscalChainEntry, string?> current)
    {
        var v = new ChainVerifier(series);
        // Entries are sorted by Seq before checking, so the caller may pass them in any order.
        foreach (FiscalChainEntry e in entries.OrderBy(x => x.Seq)) v.Step(e, current(e));
        return v.Result();
    }
}

/// <summary>
/// Vérification de la chaîne d’une série, une entrée à la fois, sans tout charger.
/// </summary>
public sealed class ChainVerifier(string series)
{
    /// <summary>
    /// The first entry must carry an empty PrevHash, since prev starts empty.
    /// </summary>
    private string prev = "";
    private long expected = -1;
    private int count;
    private ChainCheck? bad;

    public bool Broken => bad is not null;

    public void Step(FiscalChainEntry e, string? now)
    {
        count++;
        // After a fault, entries are still counted so the result gives the series size, but
        // nothing more is compared.
        if (bad is not null) return;
        // Seq must rise by exactly one from the first entry, whatever its value; a gap or a
        // repeated Seq, such as 5 then 7 or 5 then 5, stops the check here.
        if (expected >= 0 && e.Seq != expected + 1)
            Bad(e, "Une entrée de la chaîne manque avant ce document (suppression ?).",
                "مدخل مفقود من السلسلة قبل هذه الوثيقة.");
        else
        {
            expected = e.Seq;
            // Checks run in a fixed order: link, then stored hash, then presence, then content.
            // The first failure wins, so a document that is both relinked and edited reports the
            // broken link.
            if (e.PrevHash != prev)
                Bad(e, "Le lien avec le document précédent est rompu.", "الرابط مع الوثيقة السابقة مقطوع.");
            else if (FiscalChain.Hash(e.PrevHash, e.Content) != e.Hash)
                Bad(e, "L’empreinte enregistrée ne correspond plus au contenu.", "البصمة المسجلة لا تطابق المحتوى.");
            else if (now is null)
                Bad(e, "Le document a disparu de la base.", "اختفت الوثيقة من القاعدة.");
            else if (now != e.Content)
                Bad(e, "Le document a été modifié après son émission (montants, date, numéro ou NIF).",
                    "عدلت الوثيقة بعد إصدارها (المبالغ أو التاريخ أو الرقم).");
            else prev = e.Hash;
        }
    }

    private void Bad(FiscalChainEntry e, string fr, string ar) =>
        bad = new(series, 0, false, e.Seq, e.Number, e.DocId, fr, ar, e.At);

    /// <summary>
    /// A fault is built with Count 0 and gets the final count only here, after every entry has
    /// passed through Step.
    /// </summary>
    public ChainCheck Result() =>
        bad is null ? new(series, count, true, null, null, null, null, null, null) : bad with { Count = count };
}
