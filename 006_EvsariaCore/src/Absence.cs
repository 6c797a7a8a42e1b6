using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>Une absence (congé / RTT / maladie…) d'un salarié, sur un intervalle de dates.</summary>
public sealed record Absence(
    Guid Id,
    int Version,
    Guid EmployeeId,
    string Kind,
    DateOnly StartDate,
    DateOnly EndDate,
    int WorkingDays,
    string Status,
    string? Comment,
    DateTimeOffset CreatedAt,
    IReadOnlyList<HrEvent> History);

/// <summary>Changement d'état d'une absence : saisie, décision du manager ou annulation.</summary>
public sealed record ChangeAbsence(
    Guid Id,
    int ExpectedVersion,
    string Action,
    Guid? EmployeeId = null,
    string? Kind = null,
    DateOnly? StartDate = null,
    DateOnly? EndDate = null,
    string? Comment = null,
    string? Reason = null);
