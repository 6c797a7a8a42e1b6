/*
 * Immutable records describe staff, per-date hour overrides, leave periods and services; overrides
 * and leaves refer to a staff member by Guid instead of holding the staff record.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Active defaults to true and Left to null, so a current employee can be created without passing
/// either.
/// </summary>
public sealed record SvStaff(string Code, string Name, string Ar, string Role, string RoleAr,
    string Phone, DateOnly Hire, string Contract, string Cnas, decimal Fixe,
    System.Collections.Generic.IReadOnlyList<string> Cats, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> Hours,
    bool Active = true, DateOnly? Left = null);

public sealed record SvOverride(System.Guid Staff, DateOnly Date, System.Collections.Generic.IReadOnlyList<string> Hours);

public sealed record SvLeave(System.Guid Staff, DateOnly From, DateOnly To, string Type, string Note, System.Guid? Repl);

public sealed record SvService(string Name, string Ar, string Cat, int Dur, decimal Price, bool Active = true);
