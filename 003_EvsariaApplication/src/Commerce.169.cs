using Evsaria.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Evsaria.Application;

public sealed partial class Commerce
{

	private static async Task HaReceiptTraceGuardAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
	{
		// The gate lock is taken before reading the command, so receipt-link checks see a stable
		// state.
		await tx.LockAsync(HaLinksGate, ct);
		CommandRecord commandRecord = await tx.CommandAsync(id, ct);
		if (commandRecord != null)
		{
			try
			{
				using JsonDocument document = JsonDocument.Parse(commandRecord.ResultJson);
				JsonElement root = document.RootElement;
				if (root.ValueKind == JsonValueKind.Object)
				{
					string text = ((root.TryGetProperty("kind", out var value2) && value2.ValueKind == JsonValueKind.String) ? value2.GetString() : null);
					// A receipt result is recognised by a "ha.receipt" kind prefix or by either of
					// two property sets.
					bool z = (text != null && text.StartsWith("ha.receipt", StringComparison.Ordinal))
						|| (root.TryGetProperty("orderDocumentId", out _) && root.TryGetProperty("stockDocument", out _))
						|| (root.TryGetProperty("linkIds", out _) && root.TryGetProperty("configurationVersion", out _) && root.TryGetProperty("stockDocument", out _));
					if (z)
					{
						HaReceiptTraceCheck(await tx.TradeDocsReadyAsync(ct));
						HaReceiptTraceCheck(root.TryGetProperty("orderDocumentId", out JsonElement value6) && value6.TryGetGuid(out Guid value7) && value7 != Guid.Empty);
						HaReceiptLedgerState ledger = await HaReceiptLedgerReadAsync(tx, value6.GetGuid(), ct);
						// Any receipt result reaching this point is refused, even when its ledger
						// checks pass; those checks only pick which error is raised.
						HaReceiptTraceCheck(ledger.Document != null && ledger.Cycles.Any(cycle => cycle.Receipt.StockDocumentId == id));
						throw HaReceiptError("HA_RECEIPT_CANCEL_REQUIRED", "Cette réception prêt-à-porter et son écriture inverse se traitent par l'annulation de réception dédiée.", "يعالج استلام الملابس هذا وحركته العكسية بإلغاء الاستلام المخصص.", 409);
					}
				}
			}
			catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException || ex is ArgumentException)
			{
				throw HaReceiptTraceInvalid();
			}
		}
		StockDocument result = await Pcu(tx).StockDocumentAsync(id, false, ct);
		// A stock document with no reason, or with the reserved receipt reason prefix, is refused.
		if (result != null && result.Reason == null)
		{
			throw HaReceiptTraceInvalid();
		}
		if (result != null && result.Reason?.StartsWith(HaReceiptReservedReason, StringComparison.Ordinal) == true)
		{
			throw HaReceiptTraceInvalid();
		}
	}
}
