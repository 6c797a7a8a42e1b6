using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core
{
    /// <summary>
    /// One variant cell; Values are its axis values. OpeningStockMilli and PriceMinor are integer
    /// counts in the units their names give, and Barcode and PriceMinor are nullable so a cell may
    /// omit them.
    /// </summary>
    public sealed record UnifiedVariant(
        IReadOnlyList<string> Values,
        Guid? ProductId,
        int ExpectedVersion,
        int InfoVersion,
        long OpeningStockMilli = 0,
        string? Barcode = null,
        long? PriceMinor = null);

    /// <summary>
    /// Variant model sent with the article. On UPDATE, Cells carry only variants to add, while
    /// ExpectedVersion travels alongside as a concurrency token for the model.
    /// </summary>
    public sealed record UnifiedModel(
        Guid Id,
        int ExpectedVersion,
        IReadOnlyList<VariantAxis> Axes,
        IReadOnlyList<UnifiedVariant> Cells);

    // Typed link to a related item, identified by kind, id and version.
    public sealed record UnifiedLink(string Kind, Guid Id, int Version);

    // Opening stock lots the user can add in the same pass; omitted when null.
    public sealed record UnifiedOpeningLot(
        Guid Id,
        string Number,
        long QuantityMilli,
        DateOnly? ExpiryDate,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? VariantValues = null);

    // CREATE always sends Model (cells may be one or many). UPDATE: Model is a
    // delta — Cells hold only variants to add. Base product changes ride the
    // embedded SaveCatalogueProduct. ChangedFields drives the update;
    // omit/empty = CREATE.
    public sealed record SaveUnifiedArticle(
        SaveCatalogueProduct Product,
        ArticleOptions Options,
        int OptionsVersion,
        UnifiedModel? Model = null,
        IReadOnlyList<UnifiedLink>? Links = null,
        IReadOnlyList<string>? ChangedFields = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<UnifiedOpeningLot>? OpeningLots = null);
}
