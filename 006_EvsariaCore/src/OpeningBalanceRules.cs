using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Specification pure des soldes d'ouverture (age du capital) : la contrepartie telle qu'une
/// persistance doit l'inserer, sans toucher a la base. La garde d'idempotence est le Id stable, jamais le
/// numero.
/// </summary>
public static class OpeningBalanceRules
{
    /// <summary>Reference du produit-support d'ouverture cote fournisseur.</summary>
    public const string SupplierProductReference = "SOLDE-INITIAL";
    /// <summary>Reference du produit-support d'ouverture cote client.</summary>
    public const string CustomerProductReference = "SOLDE-INITIAL-CLIENT";
    /// <summary>Prefixe de numero des vieilles factures de reprise.</summary>
    public const string RepriseNumberPrefix = "ANC-SOLDE-";
    /// <summary>
    /// Family given to the opening support product, so it can be kept apart from the trade
    /// catalogue.
    /// </summary>
    public const string Family = "Solde initial";
    public const string Label = "Solde initial / رصيد افتتاحي";
    /// <summary>Nombre maximal de generations de reprise.</summary>
    public const int MaxGenerations = 20;

    /// <summary>References des produits-supports d'ouverture, hors commerce. / مراجع منتجات دعم الافتتاح، خارج التجارة.</summary>
    public static readonly string[] NotTradeReferences = [SupplierProductReference, CustomerProductReference];

    /// <summary>
    /// A null reference is never an opening reference. The comparison ignores case, so
    /// "solde-initial" also matches.
    /// </summary>
    public static bool NotTrade(string? reference) =>
        reference is not null && NotTradeReferences.Any(x => string.Equals(x, reference, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Facture d'ouverture LEGACY (ANC-SOLDE-) OU piece dont toutes les lignes sont des lignes d'ouverture :
    /// hors commerce. / فاتورة افتتاح موروثة أو ليس فيها غير سطور افتتاح: خارج التجارة.
    /// </summary>
    public static bool NotTradeSale(Sale s) =>
        s.Number.StartsWith(RepriseNumberPrefix, StringComparison.OrdinalIgnoreCase)
        || (s.Lines.Count > 0 && s.Lines.All(l => NotTrade(l.Reference)));

    /// <summary>
    /// Ouverture COTE CLIENT (nouvelle forme uniquement : la legacy ANC-SOLDE- n'est pas reconnue ici) : toutes les lignes
    /// portent <see cref="CustomerProductReference"/>. / افتتاح من جهة الزبائن (الشكل الجديد فقط): كل السطور تحمل مرجع الزبون.
    /// </summary>
    public static bool CustomerOpeningSale(Sale s) =>
        s.Lines.Count > 0 && s.Lines.All(l => string.Equals(l.Reference, CustomerProductReference, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The number is only a display value. Two partners with the same code share it, so it must not
    /// serve as a uniqueness key.
    /// </summary>
    public static string Number(string partnerCode) => "SOLDE-" + partnerCode;

    /// <summary>
    /// The same what and partnerId always hash to the same Guid, so a re-run inserts under an id
    /// that already exists instead of a second row. This is the idempotence guard, never the
    /// number.
    /// </summary>
    public static Guid Id(string what, Guid partnerId)
    {
        byte[] h = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"evsaria-solde-initial|{what}|{partnerId:N}"));
        // Forces the variant bits of byte 8 to binary 10; bits 6 and 7 of byte 6 become 10 as
        // well, so this Guid is deterministic and is never a random one.
        h[6] = (byte)((h[6] & 0x0F) | 0x80);
        h[8] = (byte)((h[8] & 0x3F) | 0x80);
        // Only the first 16 of the 32 hash bytes are kept; the rest of the digest is discarded.
        return new Guid(h.AsSpan(0, 16));
    }

    /// <summary>Id fixe du produit support cote client. / معرف ثابت للمنتج-الدعم في جهة الزبائن.</summary>
    public static Guid CustomerProductId => Id("article-client", Guid.Empty);

    /// <summary>
    /// A zero-price "forfait" product tagged with the opening family. It carries no packaging, and
    /// AllowSale lets opening lines be written against it.
    /// </summary>
    public static Product CustomerProduct() => new(CustomerProductId, CustomerProductReference,
        "Solde initial client / رصيد افتتاحي للزبون", "forfait", false, 0, 0, 0, 1, [],
        new ProductClassification(Family), AllowSale: true);

    /// <summary>
    /// Validation partagee <b>a l'ecriture</b> (detail et double) ET a l'import, byte pour byte.
    /// Une date ou une echeance sans montant est refusee ; sans date, le solde est du jour. / التحقق المشترك <b>عند الكتابة</b> (التفاصيل والمزدوج) وعند الاستيراد، بايت بايت.
    /// </summary>
    public static (long Minor, DateOnly On, DateOnly Due)? Check(long? minor, DateOnly? on, DateOnly? due, DateOnly today, bool customer)
    {
        // Zero is treated like an absent amount, so a partner with a zero balance gets no opening
        // document at all.
        if (minor is null or 0)
        {
            if (on is not null || due is not null)
                throw new RuleException("OPENING_DATE_ONLY", "Une date de solde ou une échéance est donnée sans montant de solde initial. / تاريخ رصيد أو استحقاق بدون مبلغ الرصيد الافتتاحي.", 422);
            return null;
        }
        if (minor < 0)
        {
            throw new RuleException("OPENING_NEGATIVE", customer
                ? "Solde initial négatif (le client vous a versé une avance) : pas encore possible à l'import. Laissez la case vide et notez l'avance sur la fiche du client. / رصيد افتتاحي سالب (دفع الزبون تسبيقا): غير ممكن بعد في الاستيراد. اترك الخانة فارغة وسجل التسبيق في بطاقة الزبون."
                : "Solde initial négatif (le fournisseur vous doit de l'argent) : pas encore possible à l'import. Laissez la case vide et notez-le sur la fiche du fournisseur. / رصيد افتتاحي سالب (المورد مدين لكم): غير ممكن بعد في الاستيراد. اترك الخانة فارغة وسجله في بطاقة المورد.", 422);
        }
        // Runs only after the sign checks, so a negative amount always reports OPENING_NEGATIVE
        // rather than whatever Rules.Money raises.
        Rules.Money((long)minor);
        // Without a date the balance is dated today. Without a due date it falls due on that
        // balance date.
        DateOnly d = on ?? today;
        if (d > today)
            throw new RuleException("OPENING_FUTURE", "La date du solde ne peut pas être dans le futur. / تاريخ الرصيد لا يمكن أن يكون في المستقبل.", 422);
        // The date must lie within the last 30 years. For example, with today 2024-06-15 the
        // earliest accepted date is 2024-06-15 minus 30 years.
        if (d < today.AddYears(-30))
            throw new RuleException("OPENING_DATE", "Date du solde trop ancienne. / تاريخ الرصيد قديم جدا.", 422);
        DateOnly dd = due ?? d;
        if (dd < d)
            throw new RuleException("OPENING_DUE", "L'échéance ne peut pas précéder la date du solde. / لا يمكن أن يسبق الاستحقاق تاريخ الرصيد.", 422);
        // The due date may be at most 10 years ahead of today, not of the balance date.
        if (dd > today.AddYears(10))
            throw new RuleException("OPENING_DUE", "Échéance trop lointaine. / استحقاق بعيد جدا.", 422);
        return (minor.Value, d, dd);
    }

    /// <summary>Instant issu d'une date : 09:00 heure de Tunis (+01:00). / لحظة من تاريخ: 09:00 بتوقيت تونس (+01:00).</summary>
    public static DateTimeOffset At(DateOnly on) =>
        new DateTimeOffset(on.ToDateTime(new TimeOnly(9, 0)), TimeSpan.FromHours(1)).ToUniversalTime();
}

/// <summary>
/// Un conditionnement de produit : nom, quantite en milliemes, et facultativement code-barres, prix, cout, poids
/// et indicateur non vendu. Champ absent = non defini, omis a l'ecriture JSON. / حزمة منتج: الاسم، الكمية بالألف،
/// واختياريا الباركود والسعر والكلفة والوزن ومؤشر عدم البيع. الحقل الغائب = غير مُحدد.
/// </summary>
public sealed record ProductPackaging(string Name, long QuantityMilli,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Barcode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? PriceMinor = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CostMinor = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? WeightGrams = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? NotSold = null);

/// <summary>
/// Un palier de remise par quantite : a partir de FromMilli (en milliemes), remise en points de base.
/// / درجة خصم حسب الكمية: ابتداء من FromMilli (بالألف)، والخصم بنقاط الأساس.
/// </summary>
public sealed record PriceBreak(long FromMilli, int DiscountBps);

/// <summary>
/// Indication donnee par le scan d'une etiquette de conditionnement : le produit et ses conditionnements.
/// / تلميح يوضع بمسح ملصق حزمة: المنتج وحزمه.
/// </summary>
public sealed record PackHint(Guid ProductId, IReadOnlyList<ProductPackaging> Packagings);
