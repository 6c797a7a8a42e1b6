/*
 * Cancels a stock movement against container corrections kept in this unit's state. A positive
 * movement for the active correction's return is checked and marked returned. A customer delivery
 * that a correction replaced is re-logged per container as carried, plus a superseding record.
 * Returns false when no correction covers the product.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using NpgsqlTypes;

namespace Evsaria.Postgres;

sealed partial class PgUnit : IPurchaseCancellationUnit
{
		public async Task<bool> CancelStockMovementAsync(Movement movement, Product product,
			IReadOnlyList<StockContainer> all, CancellationToken ct)
		{
			// Applies only to positive quantities when an active return id has allocations for
			// this product. Every field must match, and a product may be marked returned only
			// once; otherwise the correction no longer fits.
			if (movement.QuantityMilli > 0 && _containerCorrectionReturn is { } returnId &&
			    _containerCorrections.TryGetValue(returnId, out var correction) &&
			    correction.Allocations.TryGetValue(product.Id, out var returned))
			{
				if (correction.ReturnId != movement.SourceId || correction.ReturnKind != movement.Kind ||
				    correction.Returned.Contains(product.Id) || returned.Sum(ContainerRules.Allocated) != movement.QuantityMilli)
					throw ContainerRules.Changed();
				correction.Returned.Add(product.Id);
				return true;
			}
			var replacement = _containerCorrections.Values.SingleOrDefault(x => x.Replacement == movement.SourceId);
			if (replacement is null || !replacement.Allocations.TryGetValue(product.Id, out var taken)) return false;
			// The delivery must negate the taken total, and the product must already be returned.
			// Carried.Add fails on a repeat cancel, so each product is carried at most once.
			if (movement.Kind != "CustomerDelivery" ||
			    movement.QuantityMilli != -taken.Sum(ContainerRules.Allocated) ||
			    !replacement.Returned.Contains(product.Id) || !replacement.Carried.Add(product.Id))
				throw ContainerRules.Changed();
			var removed = all.Sum(x => x.RemainingMilli);
			// Refuses when the containers' summed remaining amounts exceed the product's current
			// stock balance.
			if (removed > (await StockBalanceAsync(product.Id, ct)).QuantityMilli) throw ContainerRules.Changed();
			var superseded = Guid.NewGuid();
			foreach (var group in taken.GroupBy(x => x.ContainerId))
			{
				var source = all.SingleOrDefault(c => c.Id == group.Key) ?? throw ContainerRules.Changed();
				var first = group.First();
				if (source.Unit != first.Unit) throw ContainerRules.Changed();
				var carried = Log(source, product, movement, source.RemainingMilli) with
				{
					AllocationMilli = group.Sum(ContainerRules.Allocated),
					CarriedFromSourceId = replacement.Source,
					Preferred = group.Any(x => x.Preferred)
				};
				await AddContainerMovementAsync(carried, ct);
				// Each container also gets a CorrectionSuperseded copy. All copies in this call
				// share one movement id.
				await AddContainerMovementAsync(carried with
				{
					Id = Guid.NewGuid(),
					MovementId = superseded,
					SourceId = replacement.Source,
					Kind = "CorrectionSuperseded",
					AllocationMilli = null,
					CarriedFromSourceId = null
				}, ct);
			}
			return true;
		}
}
