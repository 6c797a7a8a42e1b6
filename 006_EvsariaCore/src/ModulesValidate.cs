namespace Evsaria.Core;

public static partial class Modules
{
    /// <summary>
    /// Applies a change request to the current settings: a known activity, ready module keys, known feature keys in
    /// Off, a level of 1 to 3 and known trades. What the request leaves null keeps its current value. Lists come back
    /// in catalogue order, each key once.
    /// </summary>
    public static ModuleSettings Validate(ChangeModuleSettings? r, ModuleSettings current, int version, DateTimeOffset at, Guid by)
    {
        if (r is null)
            throw new RuleException("INVALID_REQUEST", "Réglage des modules invalide. / إعداد الوحدات غير صالح.", 422);
        var activity = string.IsNullOrWhiteSpace(r.Activity) ? current.Activity : r.Activity.Trim();
        if (activity != "tout" && Activities.All(a => a.Key != activity))
            throw new RuleException("INVALID_ACTIVITY", "Activité inconnue. / نشاط غير معروف.", 422);
        var enabled = r.Enabled ?? current.Enabled;
        if (enabled.FirstOrDefault(k => !ReadyKeys.Contains(k)) is { } module)
            throw new RuleException("INVALID_MODULE", $"Module inconnu : {module}. / وحدة غير معروفة: {module}.", 422);
        var off = r.Off ?? current.Off ?? [];
        if (off.FirstOrDefault(k => Features.All(f => f.Key != k)) is { } feature)
            throw new RuleException("INVALID_FEATURE", $"Fonction inconnue : {feature}. / وظيفة غير معروفة: {feature}.", 422);
        var level = r.Level ?? current.Level;
        if (level is < 1 or > 3)
            throw new RuleException("INVALID_LEVEL", "Niveau : de 1 à 3. / المستوى: من 1 إلى 3.", 422);
        var trades = r.Trades ?? current.Trades;
        if (trades?.FirstOrDefault(t => !TradeKeys.Contains(t)) is { } trade)
            throw new RuleException("INVALID_TRADE", $"Métier inconnu : {trade}. / حرفة غير معروفة: {trade}.", 422);
        return new ModuleSettings(version, activity,
            All.Where(m => enabled.Contains(m.Key)).Select(m => m.Key).ToArray(), at, by,
            Features.Where(f => off.Contains(f.Key)).Select(f => f.Key).ToArray(), level,
            trades is null ? null : TradeKeys.Where(trades.Contains).ToArray());
    }

    /// <summary>
    /// The trades in effect: those the settings name; else the activity when it is a trade; else the trade of the
    /// registration profile (setup.state); else none (commerce de détail).
    /// </summary>
    public static IReadOnlyList<string> EffectiveTrades(ModuleSettings s, string? setupTrade) =>
        s.Trades ?? (TradeKeys.Contains(s.Activity) ? [s.Activity]
            : SetupTradeKey(setupTrade) is { } key ? [key] : []);
}
