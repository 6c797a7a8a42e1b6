using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Une tarification multi-niveaux d'un produit à l'import.</summary>
public sealed record ImportTariff(
    string Name,
    long? PriceMinor = null,
    long? PriceTtcMinor = null);

/// <summary>Un conditionnement d'un produit à l'import.</summary>
public sealed record ImportPackaging(
    string Name,
    long QuantityMilli,
    long? PriceMinor = null,
    long? PriceTtcMinor = null);

/// <summary>
/// Une ligne produit/service à importer — les montants sont en mineures entières
/// (centimes) et les quantités en millièmes.
///
/// <para><c>Line</c> est le numéro de ligne du fichier source.</para>
/// </summary>
public sealed record ImportRow(
    int Line,
    string? Reference,
    string? Name,
    string? Unit,
    bool? Stocked,
    long? PriceMinor,
    long? PriceTtcMinor,
    long? CostMinor,
    int? TaxBps,
    long? StockMilli,
    string? Barcode,
    string? Family,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TaxCode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ImportTariff>? Tariffs = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ImportPackaging>? Packagings = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Barcodes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? StockMinMilli = null);

/// <summary>
/// Une opération d'import de produits/services : les lignes à traiter, le flag
/// « enrichir ou créer » (<c>UpdateExisting</c>) et une simulation
/// optionnelle (sans écriture).
/// </summary>
public sealed record ImportProducts(
    IReadOnlyList<ImportRow> Rows,
    bool UpdateExisting,
    bool DryRun);
