using System;
using System.Collections.Generic;

namespace Evsaria.Core;

// ---- Accounting command/query payloads ----

// Public view of a Bank/Cash account offered by the UI to receive funds (sales
// collections or purchase settlements). Kind lets the UI decide which method to
// surface for each transaction kind.
public sealed record PaymentAccountChoice(Guid Id, string Code, string Name, string Kind);

// ---- Payroll (employees, payroll runs, employer contributions, exports) ----
//
// Monetary amounts are minor units (centimes) as elsewhere.
public sealed record PayrollDue(string Kind, string Label, long AmountMinor, PayrollPayment Payment);
/// <summary>
/// One employee's totals for the year; Months lists the months that contributed to these sums. All
/// amounts are minor units.
/// </summary>
public sealed record AnnualPayrollLine(Guid EmployeeId, string Code, string Name, IReadOnlyList<int> Months, long GrossMinor, long EmployeeCnasMinor, long TaxableMinor, long IrgMinor, long NetMinor, long EmployerCnasMinor);
/// <summary>
/// Year-wide payroll view: ValidatedMonths and DraftMonths report month status separately from
/// Lines and Totals.
/// </summary>
public sealed record AnnualPayroll(int Year, IReadOnlyList<AnnualPayrollLine> Lines, PayrollTotals Totals, IReadOnlyList<int> ValidatedMonths, IReadOnlyList<int> DraftMonths);
/// <summary>
/// Company-wide payroll sums in minor units, carrying employer-side figures absent from individual
/// lines.
/// </summary>
public sealed record PayrollTotals(long GrossMinor, long EmployeeCnasMinor, long IrgMinor, long NetMinor, long EmployerCnasMinor, long SocialFundMinor, long EmployerCostMinor);
