namespace Evsaria.Core;

public sealed record StocktakesView(bool Installed, IReadOnlyList<StocktakeSummary> Items, IReadOnlyList<string> Families,
    IReadOnlyList<WarehouseBalanceChoice> Warehouses);

/// <summary>Entrepôt proposé pour le comptage d’inventaire : identifiant, code et libellé.</summary>
public sealed record WarehouseBalanceChoice(Guid Id, string Code, string Name);

/// <summary>Feuille d'inventaire ; <see cref="CountsSnapshot"/> porte un instantané facultatif des comptages.</summary>
public sealed record StocktakeView(Stocktake Stocktake, StocktakeProgress Progress, bool CanManage, bool ShowExpected, IReadOnlyList<StocktakeLineView> Lines, string? CountsSnapshot = null);

public sealed record StocktakeCountResult(StocktakeLineView Line, StocktakeProgress Progress);

/// <summary>Logique pure d’inventaire tournant : règles de comptage, avancement et valorisation des écarts.</summary>
public static class StocktakeRules
{
    /// <summary>
    /// 1,000,000,000 thousandths is the upper bound used throughout for counted and target
    /// quantities.
    /// </summary>
    public const int MaxLines = 5000;
    public const string Open = "Open", Validated = "Validated", Cancelled = "Cancelled";
    public static readonly string[] Modes = { "Set", "Add", "Clear" };

    /// <summary>Normalise la demande de création d’un inventaire tournant.</summary>
    public static StartStocktake Start(StartStocktake r)
    {
        if (r is null || r.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant d’inventaire requis. / معرف الجرد مطلوب.", 422);
        string name = Rules.Text(r.Name, "Nom de l’inventaire", 120);
        string? family = string.IsNullOrWhiteSpace(r.Family) ? null : Rules.Text(r.Family, "Famille", 80);
        return r with { Name = name, Family = family };
    }

    /// <summary>Vérifie qu’un comptage est autorisé avant modification des quantités saisies.</summary>
    public static void Count(RecordStocktakeCount r)
    {
        if (r is null || r.StocktakeId == Guid.Empty) throw new RuleException("INVALID_ID", "Inventaire requis. / الجرد مطلوب.", 422);
        if (r.ProductId == Guid.Empty) throw new RuleException("INVALID_LINE", "Article requis. / المادة مطلوبة.", 422);
        if (!Modes.Contains(r.Mode)) throw new RuleException("INVALID_MODE", "Mode de comptage inconnu. / طريقة عد غير معروفة.", 422);
        // Set accepts zero to record an empty location; Add rejects zero because it would change
        // nothing but the pass count.
        if (r.Mode == "Set" && (r.QuantityMilli < 0 || r.QuantityMilli > Rules.MaxQuantity))
            throw new RuleException("INVALID_QUANTITY", "Quantité comptée invalide. / الكمية المعدودة غير صالحة.", 422);
        if (r.Mode == "Add" && (r.QuantityMilli == 0 || Math.Abs(r.QuantityMilli) > Rules.MaxQuantity))
            throw new RuleException("INVALID_QUANTITY", "Quantité à ajouter invalide. / الكمية المضافة غير صالحة.", 422);
    }

    /// <summary>Applique une saisie de comptage (Set, Add ou Clear) à la ligne et incrémente le nombre de passages.
    /// Le premier comptage fige la quantité attendue à cet instant.</summary>
    public static StocktakeLine Apply(StocktakeLine line, RecordStocktakeCount r, long availableNow, DateTimeOffset at, Guid user, string userName)
    {
        // Any new entry, including Clear, drops the prepared count and its snapshot.
        line = line with { PreparedCount = null, PreparedSnapshot = null };   // toute saisie efface le comptage préparé
        if (r.Mode == "Clear")
            return line with { CountedMilli = null, ExpectedAtCountMilli = null, CountedAt = null, CountedBy = null, CountedByName = null, Passes = line.Passes + 1 };
        if (r.Mode == "Set")
            return line with { CountedMilli = r.QuantityMilli, ExpectedAtCountMilli = availableNow, CountedAt = at, CountedBy = user, CountedByName = userName, Passes = line.Passes + 1 };
        // An uncounted line starts from zero, so a negative Add on it always fails the check
        // below.
        long total = (line.CountedMilli ?? 0) + r.QuantityMilli;
        if (total < 0) throw new RuleException("INVALID_QUANTITY", "Le total compté ne peut pas devenir négatif. / لا يمكن أن يصبح المجموع المعدود سالبا.", 422);
        if (total > Rules.MaxQuantity) throw new RuleException("INVALID_QUANTITY", "Quantité comptée hors limites. / الكمية المعدودة خارج الحدود.", 422);
        // Only the first Add on an uncounted line freezes the expected quantity; later Adds keep
        // the earlier snapshot so the gap stays relative to the first count.
        return line with { CountedMilli = total, ExpectedAtCountMilli = line.CountedMilli is null ? availableNow : line.ExpectedAtCountMilli, CountedAt = at, CountedBy = user, CountedByName = userName, Passes = line.Passes + 1 };
    }

    public static long? Gap(StocktakeLine l) => l.CountedMilli is { } c && l.ExpectedAtCountMilli is { } e ? c - e : null;

    /// <summary>Valorise un écart exprimé en millièmes d’unité au coût unitaire en unités mineures,
    /// arrondi au plus proche (milieu arrondi vers l’extérieur).</summary>
    public static long Value(long gapMilli, long costMinor) => (long)Math.Round((decimal)gapMilli * costMinor / 1000, MidpointRounding.AwayFromZero);
    /// <summary>Avancement des comptages : article compté dès qu'il a reçu un comptage
    /// (même si le comptage constate exactement le stock attendu) ; un article non saisi n’est pas
    /// compté.</summary>
    public static StocktakeProgress Progress(IReadOnlyList<StocktakeLine> lines, bool withValue)
    {
        int counted = 0, gapped = 0; long sp = 0, sm = 0, sv = 0;
        // A counted line always has an expected value set by Apply, so the gap is read without a
        // null check. Surpluses and shortages are summed separately as positive totals, while the
        // value sums signed gaps so they offset.
        foreach (StocktakeLine l in lines) if (l.CountedMilli is not null) { counted++; long g = Gap(l)!.Value; if (g != 0) { gapped++; if (g > 0) sp += g; else sm -= g; sv += Value(g, l.CostMinor); } }
        return new StocktakeProgress(lines.Count, counted, gapped, sp, sm, withValue ? sv : null);
    }

    /// <summary>Présentation d’une ligne sans exposer la quantité attendue lorsque le réglage l’interdit.</summary>
    public static StocktakeLineView View(StocktakeLine l, IReadOnlyList<string> barcodes, bool showExpected, bool showValue, long? currentMilli)
        => showExpected
            ? new StocktakeLineView(l.ProductId, l.Reference, l.Name, l.Unit, l.Family, barcodes.ToArray(), l.CountedMilli, l.CountedAt, l.CountedByName, l.Passes, l.Added,
                l.ExpectedAtCountMilli ?? currentMilli ?? l.ExpectedStartMilli, Gap(l), showValue && Gap(l) is { } g ? Value(g, l.CostMinor) : null, null)
            : new StocktakeLineView(l.ProductId, l.Reference, l.Name, l.Unit, l.Family, barcodes.ToArray(), l.CountedMilli, l.CountedAt, l.CountedByName, l.Passes, l.Added, null, null, null, null);

    /// <summary>Quantité cible lors de l’application de l’inventaire à l’entrepôt.</summary>
    public static long Target(StocktakeLine l, long currentMilli, bool uncountedAsZero)
        => l.CountedMilli is null ? (uncountedAsZero ? 0 : currentMilli) : Math.Clamp(currentMilli + Gap(l)!.Value, 0, Rules.MaxQuantity);
}
