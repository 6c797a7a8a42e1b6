/*
 * Immutable records for setting reorder rules in bulk: each input names a product, an expected
 * version, min and target values, an optional supplier and a Remove flag that defaults to false.
 */
namespace Evsaria.Core;

public sealed record ReorderRuleInput(
    Guid ProductId,
    int ExpectedVersion,
    long MinMilli,
    long TargetMilli,
    Guid? SupplierId,
    bool Remove = false);

public sealed record SetReorderRules(IReadOnlyList<ReorderRuleInput> Rules);

public sealed record ReorderRulesResult(Guid Id, IReadOnlyList<ReorderRule> Rules, int Removed);
