using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Avertissement de correction.
/// Deux formulations stockées — chacune est restituée telle quelle selon la
/// langue du PDF (FR ou AR).</summary>
public sealed record CorrectionWarning(string Code, string Fr, string Ar);

/// <summary>Une correction de facture. Append-only.</summary>
public sealed record SaleCorrection(
    Guid Id,
    Guid SaleId,
    string Number,
    int Version,
    DateTimeOffset At,
    Guid By,
    string Reason,
    IReadOnlyList<string> Changes,
    IReadOnlyList<CorrectionWarning> Warnings,
    DateTimeOffset DateBefore,
    DateTimeOffset DateAfter,
    long TotalBefore,
    long TotalAfter,
    // Instantanés : la correction tient en elle-même le client et l'identité du
    // signataire, pour n'avoir pas à être rejointe à la "vente" ni aux users plus
    // tard.
    Guid? CustomerId = null,
    string? CustomerName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ByName = null
);

/// <summary>État "avant" et "après" d'une facture — ce que le PDF doit
/// produire côte à côte.</summary>
public sealed record SaleCorrectionView(SaleCorrection Correction, Sale Before, Sale After);
