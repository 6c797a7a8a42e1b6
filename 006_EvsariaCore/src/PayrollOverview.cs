namespace Evsaria.Core;

/// <summary>The pay-run screen: installation, HR readiness, policy, and the run list.</summary>
public sealed record PayrollOverview(
    bool Installed,
    bool HrReady,
    PayrollSettings Settings,
    IReadOnlyList<PayrollRunSummary> Runs);

/// <summary>A pay run in the list.</summary>
public sealed record PayrollRunSummary(
    Guid Id,
    int Year,
    int Month,
    string Status,
    int Payslips,
    PayrollTotals Totals,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ValidatedAt);
