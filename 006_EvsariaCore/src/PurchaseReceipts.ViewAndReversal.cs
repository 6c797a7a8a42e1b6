namespace Evsaria.Core;

using System.Text.Json.Serialization;

public sealed record ReceiptLineView(
	Guid ProductId, string Reference, string Name, string Unit,
	long OrderedMilli, long ReceivedMilli, long UnitCostMinor, int TaxBps,
	long ValueMinor, long StockMilli);

public sealed record PurchaseReceiptView(
	PurchaseReceipt Receipt, string OrderNumber, string OrderStatus, string SupplierName,
	IReadOnlyList<ReceiptLineView> Lines, IReadOnlyList<ReversedLot> Lots,
	long ValueMinor, long ValueTtcMinor, IReadOnlyList<string> Blockers, bool Installed,
	// Présent quand la réception a déjà été annulée : l'état est alors complet,
	// y compris sur les lignes et les lots.
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	PurchaseReceiptReversal Reversal = null);

public static class ReceiptReversalRules
{
	// Coût unitaire avant la réception. Stock
	// restant nul ou négatif, ou résultat nul ou négatif : le coût actuel est conservé.
	public static long CostBefore(long stockMilli, long currentCost, long receivedMilli, long unitCost)
	{
		long remainingMilli = stockMilli - receivedMilli;
		// This guard prevents a division by zero or by a negative remainder, and ignores receipts
		// with no quantity.
		if (remainingMilli <= 0 || receivedMilli <= 0) return currentCost;
		// Decimal keeps the milli-by-cost products from overflowing long. For example, 10000 milli
		// in stock at cost 120 after receiving 4000 at 150 gives (1200000 - 600000) / 6000 = 100.
		decimal result = ((decimal)stockMilli * currentCost - (decimal)receivedMilli * unitCost) / remainingMilli;
		// Midpoint values round away from zero, so 100.5 becomes 101.
		return result > 0 ? (long)Math.Round(result, MidpointRounding.AwayFromZero) : currentCost;
	}

	// Sans motif saisi, un libellé par défaut est utilisé.
	public static string Reason(string reason)
		=> string.IsNullOrWhiteSpace(reason) ? "Réception annulée" : Rules.Text(reason, "Motif", 240);
}
