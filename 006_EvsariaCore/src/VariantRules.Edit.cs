namespace Evsaria.Core;

public static partial class VariantRules
{
    /// <summary>
    /// One model edit (Commerce.ProductModelChange): the next structure, the variants it drops and the names its kept
    /// variants move between. An axis name equal to an existing axis's takes that axis (kept or reordered); another
    /// name renames the axis at its position when that axis is named nowhere else, or adds one, which every kept
    /// variant enters at the value of the change on its position with no old value. Value changes apply at once on
    /// the old values; a variant holding a removed value, or a value of a dropped axis that is removed, is dropped.
    /// </summary>
    public static ModelEdit Edit(ProductModel model, EditProductModel request)
    {
        if (model.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير الموديل في الأثناء. أعد تحميله.", 409);
        var name = request.Name is null ? model.Name : Rules.Text(request.Name, "Nom du modèle", 120);
        var names = (request.AxisNames ?? []).Select(n => (n ?? "").Trim()).ToArray();
        var named = names.Where(n => n.Length > 0).Select(Rules.Normalize).ToHashSet();
        // The one move per (axis, old value): removals fold into the renames and win over them.
        var moves = new Dictionary<(int, string), string>();
        foreach (var c in request.Renames ?? [])
            moves[(c.Axis, c.From ?? "")] = (c.To ?? "").Trim();
        foreach (var c in request.Removals ?? [])
            moves[(c.Axis, c.From ?? "")] = "";
        string Move(int axis, string value) => moves.TryGetValue((axis, value), out var to) ? to : value;

        // Each axis after the edit, with the old axis it comes from (-1 for an added one).
        var sources = new List<int>();
        var draft = new List<VariantAxis>();
        for (var p = 0; p < names.Length; p++)
        {
            if (names[p].Length == 0) continue;
            var from = model.Axes.ToList().FindIndex(a => Rules.Normalize(a.Name) == Rules.Normalize(names[p]));
            if (from < 0 && p < model.Axes.Count && !named.Contains(Rules.Normalize(model.Axes[p].Name))) from = p;
            if (from >= 0)
            {
                draft.Add(new VariantAxis(names[p], model.Axes[from].Values.Select(v => Move(from, v))
                    .Where(v => v.Length > 0).ToArray()));
            }
            else
            {
                // The value the existing variants take on the new axis: the change on its position with no old value.
                var value = moves.TryGetValue((p, ""), out var to) ? to : "";
                if (value.Length == 0)
                    throw Invalid($"Indiquez la valeur des variantes existantes sur le nouvel axe « {names[p]} ».",
                        $"أدخل قيمة المتغيرات الموجودة على المحور الجديد « {names[p]} ».");
                draft.Add(new VariantAxis(names[p], [value]));
            }
            sources.Add(from);
        }
        var axes = Axes(draft);

        var kept = new List<ModelVariant>();
        var removed = new List<ModelVariant>();
        var moved = new Dictionary<Guid, (string From, string To)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var variant in model.Variants)
        {
            // A removed value on any old axis (kept or dropped) drops the variant.
            if (variant.Values.Select((v, i) => Move(i, v)).Any(v => v.Length == 0))
            {
                removed.Add(variant);
                continue;
            }
            IReadOnlyList<string> values = sources.Select((from, k) => from >= 0 ? Move(from, variant.Values[from]) : axes[k].Values[0]).ToArray();
            if (!seen.Add(Key(values)))
                throw Invalid($"Deux variantes tombent sur la combinaison « {string.Join(" / ", values)} » : retirez l’une d’elles.",
                    $"متغيران يقعان على التركيبة « {string.Join(" / ", values)} »: احذف أحدهما.");
            kept.Add(new ModelVariant(values, variant.ProductId));
            var (before, after) = (VariantName(model.Name, variant.Values), VariantName(name, values));
            if (before != after) moved[variant.ProductId] = (before, after);
        }
        var next = model with { Name = name, Version = model.Version + 1, Axes = axes, Variants = kept };
        return new ModelEdit(next, removed, moved);
    }
}
