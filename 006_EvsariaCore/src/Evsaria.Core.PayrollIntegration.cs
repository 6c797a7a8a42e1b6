/*
 * Immutable records that carry requests to close a payroll run and to save payroll settings, each
 * carrying an expected version.
 */
using System;
namespace Evsaria.Core;

public sealed record ClosePayroll(
    Guid RunId,
    int ExpectedVersion,
    string Action,
    string? Reason = null);

public sealed record SavePayrollSettings(
    int ExpectedVersion,
    int EmployeeCnasBps,
    int EmployerCnasBps,
    int SocialFundBps,
    int? IepBpsPerYear = null,
    int? IepMaxYears = null,
    bool? SickLeavePaid = null);
