/*
 * Import state for matching debt lines: a cursor points at the debt being tested, and a matcher
 * compares candidate plans against it.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed class ImportContext
    {
        public List<ImpIssue> issues;

        public List<ImpDebtPlan> debts;

        public List<ImpParty> parties;

        internal void AddError(string code, string fr, string ar)
        {
            issues.Add(new ImpIssue(code, "error", fr, ar, null, null));
        }
    }

    private sealed class DebtCursor
    {
        public int i;
        public ImportContext context;
    }

    private sealed class DebtKeyMatch
    {
        public string key;
        public DebtCursor cursor;

        /// <summary>
        /// A candidate matches when its normalized number equals the cursor debt's number and its
        /// party key equals key. The party key is the supplier id as text, or "new:" plus the
        /// normalized name when the party has no supplier.
        /// </summary>
        internal bool Matches((ImpDebtPlan plan, int party) x)
        {
            var supplierId = cursor.context.parties[x.party].SupplierId;
            return Rules.Normalize(x.plan.Number) == Rules.Normalize(cursor.context.debts[cursor.i].Number) &&
                   (supplierId == null ? "new:" + Rules.Normalize(cursor.context.parties[x.party].Name) : supplierId.ToString()) == key;
        }
    }
}
