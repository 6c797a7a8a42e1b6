using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;
namespace Evsaria.Application;
public sealed partial class Commerce {
    static IReadOnlyList<HaPosLineState> HaPosAdvanceLines(HaPosOrigin origin, IReadOnlyList<HaPosLineState>? before, string action, IReadOnlyList<HaPosEffect> effects) {
        // Any action outside these five is corrupt. A checkout must start the line history, and no
        // event may follow one that recorded cancelled quantities, so a cancellation is always
        // final.
        HaPosCheck(action is "checkout" or "return" or "return-reversed" or "bo-return" or "cancelled"); HaPosCheck(action == "checkout" ? before is null : before is not null && before.All(x => x.Cancelled == 0)); var byProduct = effects.ToDictionary(x => x.ProductId, x => x.DeltaMilli / 1000L); var result = new List<HaPosLineState>();
        // Single throws InvalidOperationException if the previous state lacks this line or repeats
        // it. The caller maps that to a corrupt record.
        foreach (var line in origin.Lines) { var state = before?.Single(x => x.LineId == line.LineId); var delta = byProduct.GetValueOrDefault(line.ProductId); var returned = state?.Returned ?? 0; var cancelled = state?.Cancelled ?? 0;
            // A checkout must remove each line's full quantity, so 3 pieces need a delta of -3000
            // milli (-3). A cancellation must put back exactly what was not returned: with 5 sold
            // and 2 returned, the delta must be 3. Every other action shifts the returned count by
            // the delta, which may be negative for a reversal.
            if (action == "checkout") HaPosCheck(delta == -line.Quantity); else if (action == "cancelled") { HaPosCheck(delta == line.Quantity - returned); cancelled = checked((int)delta); } else returned = checked(returned + (int)delta);
            // Returned and cancelled can never go below zero or together exceed the quantity sold.
            // Lines with no effect keep their previous counts.
            HaPosCheck(returned >= 0 && cancelled >= 0 && (long)returned + cancelled <= line.Quantity); result.Add(new(line.LineId, line.ModelDocumentId, line.ModelKey, line.ColorIndex, line.Size, line.ProductId, line.Quantity, returned, cancelled)); }
        return result; }
    /// <summary>
    /// Each effect must move whole pieces (a multiple of 1000 milli, nonzero, at most a million
    /// pieces either way). Totals before and after must differ by exactly the delta, and the
    /// warehouse figure can never exceed the total. The revision must advance by one. Each movement
    /// must pair with exactly one effect of the same product and quantity.
    /// </summary>
    static void HaPosValidateEffects(HaPosOrigin origin, HaPosEvent e) { HaPosCheck(e.Effects.Count <= origin.Lines.Count && e.Effects.All(x => checked(x is not null && origin.Lines.Any(l => l.ProductId == x.ProductId) && x.DeltaMilli != 0 && x.DeltaMilli % 1000 == 0 && x.DeltaMilli >= -1000000000L && x.DeltaMilli <= 1000000000L && HaTransferWhole(x.TotalBefore) && HaTransferWhole(x.TotalAfter) && HaTransferWhole(x.WarehouseBefore) && HaTransferWhole(x.WarehouseAfter) && x.TotalAfter == x.TotalBefore + x.DeltaMilli && x.WarehouseAfter == x.WarehouseBefore + x.DeltaMilli && x.WarehouseBefore <= x.TotalBefore && x.WarehouseAfter <= x.TotalAfter && x.RevisionBefore >= 0 && x.RevisionBefore < 9000000000000000L && x.RevisionAfter == x.RevisionBefore + 1)) && e.Effects.Select(x => x.ProductId).Distinct().Count() == e.Effects.Count && e.Movements.Count == e.Effects.Count && e.Movements.All(x => x is not null && x.Id != Guid.Empty && x.SourceId == e.MovementSourceId && x.Kind == e.MovementKind && x.TraceId is null && x.At >= default(DateTimeOffset) && x.At <= e.At && e.Effects.Count(l => l.ProductId == x.ProductId && l.DeltaMilli == x.QuantityMilli) == 1) && e.Movements.Select(x => x.Id).Distinct().Count() == e.Movements.Count); HaPosCheck(e.MovementSourceId is null ? e.MovementKind is null && e.Movements.Count == 0 : e.MovementSourceId != Guid.Empty && e.MovementKind is "Sale" or "PosReturn" or "PosReturnReversal" or "Cancellation"); }
    static T HaPosNative<T>(JsonElement data) where T : class { var value = JsonSerializer.Deserialize<T>(data, Wire.Json); HaPosCheck(value is not null && HaTransferSame(value, data)); return value; }
}
