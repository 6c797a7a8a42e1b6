namespace Evsaria.Core;

/// <summary>
/// The planning-grid view of a product model: every variant addressed by coordinates with its live stock summed in
/// milli-units, plus the true total for the models-with-zero-products invariant.
/// </summary>
/// <param name="Cells">
/// Every variant of the model, in structure order; a variant with no stock document carries <c>0</c>.
/// </param>
/// <param name="TotalStockMilli">
/// The sum of all cells — kept on the view even when a restricted grid hides some cells.
/// </param>
public sealed record ProductModelView(
    ProductModel Model, IReadOnlyList<VariantCell> Cells, long TotalStockMilli);

/// <summary>The value a model's variant links to — which catalog product, and which of its models.</summary>
/// <param name="ProductId">The linked catalog product. It shares the referential mutual exclusion with the linking model.</param>
/// <param name="ModelId">The model of that product the row describes.</param>
public sealed record VariantIndexEntry(Guid ProductId, Guid ModelId);

/// <summary>A value an existing variant took before this edit — either its new name (a rename) or the empty string (a removal).</summary>
/// <param name="Axis">The axis the move starts on; separate positions may carry the same old name.</param>
/// <param name="From">Its value before.</param>
/// <param name="To">
/// Its value after (the empty string for a removal). The rename is keyed off this, not off "From exists": a plan that
/// renames a->b and introduces a fresh value a renames the first to b and keeps the second at a, where From-only will
/// wrongly fold that fresh a back into b and lose it.
/// </param>
public sealed record ValueChange(int Axis, string From, string? To = null);

/// <summary>
/// The move a model edit makes: the axis names' new list and the token's value brought to where each
/// changed axis now sits. Carrying the axis NAMES is what lets an edit ADD, DROP or REORDER axes; carrying the change
/// lists is what lets one restructure rename the value an existing variant took, or remove the ones a dropped value
/// leaves holding nothing.
/// </summary>
/// <param name="Id">The model.</param>
/// <param name="ExpectedVersion">The version the caller's view carried — a stale edit is refused, never last-write-wins.</param>
/// <param name="Name">The model's name after the edit.</param>
/// <param name="AxisNames">
/// The axis names after the edit, prefix-aligned with every changed axis carrying a token — an empty string drops
/// the axis, a non-empty string at a position with no name ADDS one.
/// </param>
/// <param name="Renames">
/// What an existing variant's value under a changed axis becomes one position at a time, carrying the axis the move
/// starts on with the destination — axis-keyed so pairing several new axes onto the same two old names cannot fold a
/// rename into a kept value and leave it the neighbour's token.
/// </param>
/// <param name="Removals">
/// What an existing variant's value becomes when there is NOTHING to rename it to — a dropped axis or a dropped value.
/// It carries an empty string as its destination and folds into <paramref name="Renames"/>: the one resolved move
/// per position is what bounds the work.
/// </param>
public sealed record EditProductModel(
    Guid Id, int ExpectedVersion, string Name,
    IReadOnlyList<string> AxisNames,
    IReadOnlyList<ValueChange> Renames,
    IReadOnlyList<ValueChange> Removals)
{
    /// <summary>Retire the model's variants with the edit (Commerce.ProductModelVariants): the unused ones are deleted, the others archived.</summary>
    public bool? ArchiveVariants { get; init; }
}

/// <summary>
/// Deleting a model: its variants go with it. Deleting the last model of a product leaves the product
/// with no models at all until the caller declares a new one — the model-less state the invariant allows.
/// </summary>
/// <param name="Id">The model.</param>
/// <param name="ExpectedVersion">The version the caller's view carried.</param>
/// <param name="ArchiveVariants">
/// Archive instead of delete the variants that carry stock. They leave everything active, so they take their
/// slot in the product's total with them through the stock command's overload; the ones nothing holds are deleted. An
/// archived variant carries a frozen stock copy the live document no longer moves — reactivating it starts again.
/// </param>
public sealed record DeleteProductModel(Guid Id, int ExpectedVersion, bool ArchiveVariants);

/// <summary>
/// The grid after a model has been renamed or restructured — the variant shape the applier writes to the product, the
/// stock documents it then holds, which committed values were removed or archived by it, and how many variants no
/// listing arrived for and the edit kept instead.
/// </summary>
/// <param name="View">The regenerated coordinate -> variant mapping, each cell's stock read live.</param>
/// <param name="Renamed">The stock documents whose variant index the edit rewrote.</param>
/// <param name="Deleted">Stock documents removed for variants the edit dropped and nothing held.</param>
/// <param name="Kept">
/// Variants with no listing for them that kept their old shape instead of being deleted: a write that lost
/// the closed-grid read race records while cells were still being pulled off disk, and stripping it on the next open
/// is exactly how the model would shrink back.
/// </param>
public sealed record ModelChangeResult(
    ProductModelView View, int Renamed, int Deleted, int Archived, int Kept);

/// <summary>What one model edit is computed as: the next shape and what became of the stock the old one held.</summary>
/// <param name="Next">The structure to store.</param>
/// <param name="Removed">Variants with stock the restructure dropped.</param>
/// <param name="Names">
/// Kept variants and the stock moves an axis rename forces — the destination customised names must follow.
/// </param>
public sealed record ModelEdit(
    ProductModel Next, IReadOnlyList<ModelVariant> Removed,
    IReadOnlyDictionary<Guid, (string From, string To)> Names);
