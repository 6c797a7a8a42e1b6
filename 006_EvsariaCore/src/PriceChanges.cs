/*
 * Declares immutable records for price-change waves: a PriceChange snapshot with its lines, an
 * optional applied time and an optional id of a reverted wave, a draft-save payload, an action
 * request and a shelf label with old and new amounts.
 */
namespace Evsaria.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

/// <summary>Une vague, avec ses lignes. Instantané : le document n'est pas modifiable en place.</summary>
public sealed record PriceChange(
    Guid Id,
    string? Number,
    int Version,
    DateOnly EffectiveDate,
    DateTimeOffset CreatedAt,
    string Label,
    string Rule,
    string Status,
    string? UserName,
    IReadOnlyList<PriceChangeLine> Lines,
    DateTimeOffset? AppliedAt = null,
    Guid? RevertOf = null);

/// <summary>Enregistrement d'un brouillon.</summary>
public sealed record SavePriceChange(
    Guid Id,
    int ExpectedVersion,
    DateOnly EffectiveDate,
    string Label,
    string Rule,
    IReadOnlyList<PriceChangeLine> Lines);

/// <summary>
/// Names its target wave by Id and carries an ExpectedVersion; Action is a free string whose
/// allowed values are not fixed here.
/// </summary>
public sealed record PriceChangeAction(Guid Id, int ExpectedVersion, string Action);

/// <summary>Modèle d'étiquette gondole.</summary>
public sealed record ShelfLabel(
    Guid ProductId,
    long OldMinor,
    long NewMinor,
    DateOnly Date,
    string Why,
    string Format = "gondole",
    int Copies = 1,
    string? Note = null);
