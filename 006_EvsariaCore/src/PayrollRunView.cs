namespace Evsaria.Core;

/// <summary>The pay-run detail screen with its payslips.</summary>
public sealed record PayrollRunView(
    PayrollRun Run,
    PayrollTotals Totals,
    IReadOnlyList<PayrollDue> Dues = null,
    IReadOnlyList<PaymentAccountChoice> Accounts = null,
    bool TreasuryReady = false);
