using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>A generated variant's resting values: its axis values, its barcode, an optional
/// opening stock in milli units, and an optional price that overrides the product's.</summary>
public sealed record VariantSeed(
    IReadOnlyList<string> Values,
    string Barcode,
    long OpeningStockMilli = 0,
    long? PriceMinor = null);

/// <summary>The product create form's whole shape: the product itself, its axes and the
/// variants to seed.</summary>
public sealed record CreateProductModel(
    Guid Id,
    string Reference,
    string Name,
    string Unit,
    long PriceMinor,
    long CostMinor,
    int TaxBps,
    IReadOnlyList<VariantAxis> Axes,
    IReadOnlyList<VariantSeed> Seeds);

/// <summary>The extend form's shape: tops up an existing family, checked against the version
/// the form was opened on.</summary>
public sealed record ExtendProductModel(
    Guid Id,
    int ExpectedVersion,
    IReadOnlyList<VariantAxis> Axes,
    long PriceMinor,
    long CostMinor,
    int TaxBps,
    IReadOnlyList<VariantSeed> Seeds);

/// <summary>One cell of the matrix: everything the grid needs to draw a row.
/// Stock is exact milli. <see cref="Values"/> is in axis order, and <see cref="Barcode"/>
/// may be null.</summary>
public sealed record VariantCell(
    IReadOnlyList<string> Values,
    Guid ProductId,
    string Reference,
    string Name,
    long PriceMinor,
    long StockMilli,
    bool Archived,
    string? Barcode);
