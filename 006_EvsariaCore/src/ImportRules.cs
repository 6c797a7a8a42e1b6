namespace Evsaria.Core;

/// <summary>
/// Transformations PURES de l'import — pas d'I/O, pas d'horloge.
/// Elles connaissent Rules.Money pour que les centimes
/// (15,00000000001 → 1500) se comportent comme dans la saisie.
/// </summary>
public static class ImportRules
{
    /// <summary>un fichier est lu d’un coup : au-delà de ce nombre de lignes, il est refusé.</summary>
    public const int MaxRows = 5000;
    /// <summary>
    /// Basis points: 1900 is 19 %, the highest value in Taxes.
    /// </summary>
    public const int DefaultTaxBps = 1900;
    public static void CheckSize(ImportProducts r)
    {
        // A null request, null rows or zero rows are all refused as empty before the size check.
        if (r?.Rows == null || r.Rows.Count == 0)
            throw new RuleException("IMPORT_EMPTY", "Le fichier ne contient aucune ligne d’article. / الملف لا يحتوي على أي سطر مادة.", 422);
        // Exactly MaxRows lines is still accepted.
        if (r.Rows.Count > MaxRows)
            throw new RuleException("IMPORT_TOO_LARGE",
                $"Le fichier contient plus de {MaxRows} lignes : découpez-le en plusieurs fichiers. / الملف يحتوي على أكثر من {MaxRows} سطر: قسّمه إلى عدة ملفات.", 422);
    }

    /// <summary>Prix à stocker pour un article importé, tiré de ses colonnes HT et TTC.</summary>
    /// <param name="storedTtc">vrai = les prix sont stockés TTC (réglage <c>import_price_is_ttc</c>).</param>
    /// <param name="addVat">prix stockés TTC déduits d’un HT : TVA ajoutée (défaut), ou montant tel quel.</param>
    public static long? PriceHt(ImportRow r, int tax, bool storedTtc = false, bool addVat = true)
        => Stored(r.PriceMinor, r.PriceTtcMinor, tax, storedTtc, addVat);
    /// <summary>un prix à stocker : la colonne du mode de stockage d’abord, sinon l’autre convertie au taux donné.</summary>
    public static long? Stored(long? htMinor, long? ttcMinor, int tax, bool storedTtc = false, bool addVat = true)
        => storedTtc ? ttcMinor ?? (htMinor is long h ? (addVat ? (long)Math.Round((decimal)h * (10000 + tax) / 10000, MidpointRounding.AwayFromZero) : h) : null)
                     : htMinor ?? (ttcMinor is long t ? (long)Math.Round((decimal)t * 10000 / (10000 + tax), MidpointRounding.AwayFromZero) : null);

    /// <summary>nettoyage d'un texte venu d'Excel : NULL si vide.</summary>
    public static string? Clean(string? v)
    {
        // Whitespace-only text becomes null, so a blank name is treated as missing.
        v = v?.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>helpers purs : tarifs d'un article importé (prix > 0 requis,
    /// noms normalisés sans doublons).</summary>
    public static IReadOnlyList<ProductTariff> TariffsOf(ImportRow r, int tax, bool storedTtc, bool addVat)
    {
        var list = new List<ProductTariff>();
        foreach (var t in r.Tariffs ?? Array.Empty<ImportTariff>())
        {
            if (t == null) continue;
            var name = Clean(t.Name?.Normalize(System.Text.NormalizationForm.FormKC))
                ?? throw new RuleException("INVALID_TARIFF", "Un tarif n’a pas de nom. / تعريفة بدون اسم.", 422);
            var p = Stored(t.PriceMinor, t.PriceTtcMinor, tax, storedTtc, addVat);
            // An empty price skips the tariff rather than failing; a zero or negative one is
            // refused.
            if (p is null) continue; // prix vide : tarif non défini pour cet article
            if (p <= 0) throw new RuleException("INVALID_TARIFF",
                $"Tarif « {name} » : le prix doit être positif, ou laissé vide. / التعريفة « {name} »: يجب أن يكون السعر موجبا، أو اتركه فارغا.", 422);
            // Checked through Rules.Money so imported amounts follow the same limits as entry.
            Rules.Money(p.Value);
            // Duplicates are detected on the normalized name after FormKC, so two columns
            // differing only by width or case form still collide.
            if (list.Any(x => Rules.Normalize(x.Name) == Rules.Normalize(name)))
                throw new RuleException("DUPLICATE_TARIFF",
                    $"Deux colonnes donnent le tarif « {name} ». / عمودان يعطيان التعريفة « {name} ».", 422);
            list.Add(new ProductTariff(name, p.Value));
        }
        return list;
    }

    public static IReadOnlyList<ProductPackaging> PackagingsOf(ImportRow r, int tax, bool storedTtc, bool addVat)
    {
        var list = new List<ProductPackaging>();
        foreach (var k in r.Packagings ?? Array.Empty<ImportPackaging>())
        {
            if (k == null) continue;
            var name = Clean(k.Name?.Normalize(System.Text.NormalizationForm.FormKC))
                ?? throw new RuleException("INVALID_PACKAGING", "Un conditionnement n’a pas de nom. / تعبئة بدون اسم.", 422);
            if (list.Any(x => Rules.Normalize(x.Name) == Rules.Normalize(name)))
                throw new RuleException("DUPLICATE_PACKAGING",
                    $"Deux colonnes donnent le conditionnement « {name} ». / عمودان يعطيان التعبئة « {name} ».", 422);
            // Unlike tariffs, a packaging keeps a null price, and a non-positive price is not
            // refused here.
            list.Add(new ProductPackaging(name, k.QuantityMilli, null, Stored(k.PriceMinor, k.PriceTtcMinor, tax, storedTtc, addVat)));
        }
        return list;
    }

    /// <summary>Fusion pour l'upsert : le tarif du fichier remplace le prix de
    /// celui du même nom ; les absents sont CONSERVÉS.</summary>
    public static IReadOnlyList<ProductTariff> MergeTariffs(IReadOnlyList<ProductTariff>? old, IReadOnlyList<ProductTariff> add)
    {
        // Working on a copy leaves the caller's list untouched; tariffs absent from the file stay
        // as they were.
        var l = (old ?? Array.Empty<ProductTariff>()).ToList();
        foreach (var t in add)
        {
            var i = l.FindIndex(x => Rules.Normalize(x.Name) == Rules.Normalize(t.Name));
            // Only the price is replaced, so the stored name keeps its spelling when the file
            // writes it differently.
            if (i >= 0) l[i] = l[i] with { PriceMinor = t.PriceMinor };
            else l.Add(t);
        }
        return l;
    }

    /// <summary>
    /// Même fusion pour les conditionnements, mais un prix absent du fichier
    /// n'efface pas le prix connu. Une quantité modifiée <b>impose</b> le prix du fichier
    /// et efface le coût et le poids.
    /// </summary>
    public static IReadOnlyList<ProductPackaging> MergePackagings(IReadOnlyList<ProductPackaging>? old, IReadOnlyList<ProductPackaging> add)
    {
        var l = (old ?? Array.Empty<ProductPackaging>()).ToList();
        foreach (var k in add)
        {
            var i = l.FindIndex(x => Rules.Normalize(x.Name) == Rules.Normalize(k.Name));
            // A changed quantity takes the file's packaging price even when it is null, and clears
            // cost and weight; with the same quantity, a null price from the file keeps the known
            // price.
            if (i >= 0) l[i] = l[i].QuantityMilli != k.QuantityMilli
                ? l[i] with { QuantityMilli = k.QuantityMilli, PriceMinor = k.PriceMinor, CostMinor = null, WeightGrams = null }
                : l[i] with { PriceMinor = k.PriceMinor ?? l[i].PriceMinor };
            else l.Add(k);
        }
        return l;
    }

    /// <summary>vrai si les deux listes de tarifs sont identiques, dans le même ordre.</summary>
    public static bool SameTariffs(IReadOnlyList<ProductTariff> a, IReadOnlyList<ProductTariff> b)
        => (a ?? Array.Empty<ProductTariff>()).SequenceEqual(b ?? Array.Empty<ProductTariff>());
    public static bool SamePackagings(IReadOnlyList<ProductPackaging> a, IReadOnlyList<ProductPackaging> b)
    {
        // Packagings are compared after ordering by quantity, so the same set in another order
        // counts as unchanged; tariffs, by contrast, must match in order.
        bool same(IReadOnlyList<ProductPackaging>? x, IReadOnlyList<ProductPackaging>? y) =>
            (x ?? Array.Empty<ProductPackaging>()).OrderBy(k => k.QuantityMilli)
            .SequenceEqual((y ?? Array.Empty<ProductPackaging>()).OrderBy(k => k.QuantityMilli));
        return same(a, b);
    }

    /// <summary>taux de TVA admis à l’import, en points de base.</summary>
    public static readonly int[] Taxes = { 0, 900, 1900 };
}
