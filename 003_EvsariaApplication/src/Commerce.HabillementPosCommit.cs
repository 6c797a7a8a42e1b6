/*
 * Records a clothing point-of-sale operation against an original sale as a new versioned event in
 * that sale's ledger document, and blocks stock documents that belong to clothing receipts.
 * HaPosCommitAsync checks the context, loads the sale and its stock movements, builds a hashed
 * result, appends an event and saves the ledger at the next version. HaReceiptTraceGuardAsync
 * works under the links gate lock. It reads the stored command result for receipt markers and
 * throws when a receipt or a reserved stock document is found.
 */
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
	private async Task<HabillementPosResult<TNative>> HaPosCommitAsync<TNative>(IUnitOfWork tx, Scope scope, HaPosContext ha, string action, Guid? source, string kind, TNative native, CancellationToken ct)
	{
		HaPosBound(tx, scope, ha);
		// An origin is required. Once stock handling has started it must be finished, and without
		// it only "bo-return" may proceed.
		HaPosCheck(ha.Origin != null && (ha.StockStarted ? ha.StockFinished : action == "bo-return"));
		_faults.Hit("after-ha-pos-stock");
		HaPosOrigin origin = ha.Origin;
		Sale sale = await tx.SaleAsync(origin.SaleId, false, ct);
		HaPosCheck(sale != null);
		// Line states come from the latest ledger event and are null on the first commit.
		IReadOnlyList<HaPosLineState> readOnlyList = ha.State?.Ledger.Events.Last().Lines;
		IReadOnlyList<HaPosLineState> lines = HaPosAdvanceLines(origin, readOnlyList, action, ha.Effects);
		// Ordering by Id keeps the input to the stock hash in a fixed order.
		Movement[] movements = source.HasValue
			? (await tx.MovementsAsync(source.GetValueOrDefault(), ct)).OrderBy(x => x.Id).ToArray()
			: Array.Empty<Movement>();
		DateTimeOffset at = _timeProvider.GetUtcNow();
		// The first commit gets version 1, and a stored version 4 gives 5. checked throws on
		// overflow.
		int version = checked((ha.State?.Document.Version ?? 0) + 1);
		HaPosRequire(at >= sale.PostedAt, "L'opération ne peut pas précéder le ticket d'origine.", "لا يمكن أن تسبق العملية التذكرة الأصلية.", "INVALID_DATE", 409);
		HaLocalStockProof haLocalStockProof = ha.Local == null
			? null
			: await HaLocalPersistForPosAsync(tx, scope, ha, action, version, ct);
		HabillementPosResult<TNative> result = new HabillementPosResult<TNative>(origin.SaleId, version, origin.WarehouseId, native, lines)
		{
			Kind = ((haLocalStockProof == null) ? "ha.pos.v1" : "ha.pos.v2"),
			Action = action,
			At = at,
			By = scope.UserId,
			DeviceId = scope.DeviceId,
			OriginSha256 = HaTransferHash(J(origin)),
			StockSha256 = HaPosStockHash(source, kind, movements, ha.Effects),
			SaleSha256 = HaTransferHash(J(sale)),
			LocalStockProof = haLocalStockProof
		};
		HaPosEvent haPosEvent = new HaPosEvent(ha.CommandId, version, action, at, scope.UserId, scope.DeviceId, J(result), source, kind, movements, ha.Effects, lines);
		HaPosValidateEffects(origin, haPosEvent);
		// The sale stock projection is taken only on the first commit and reused afterwards.
		// Events are appended to the existing list.
		HaPosLedger haPosLedger = new HaPosLedger(1, origin, ha.State?.Ledger.SaleStock ?? HaPosProject(sale), (ha.State?.Ledger.Events ?? Array.Empty<HaPosEvent>()).Append(haPosEvent).ToArray());
		string json = JsonSerializer.Serialize(new TdItem(origin.SaleId, version, J(haPosLedger)), Wire.Json);
		// The limit counts characters of the serialized document, not bytes.
		HaPosRequire(json.Length <= 8000000, "Le registre du ticket a atteint sa limite. L'historique est conservé.", "بلغ سجل التذكرة حده. يحفظ السجل كاملا.", "HA_POS_HISTORY_LIMIT", 409);
		// The previous version is passed as the expected stored one, so writing version 5 expects
		// version 4.
		await tx.SaveTradeDocAsync(HaPosKind, origin.SaleId, version, json, version - 1, ct);
		_faults.Hit("after-ha-pos-ledger");
		return result;
	}

	private static async Task HaReceiptTraceGuardAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
	{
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
					// A result counts as a receipt in three cases: its kind starts with
					// "ha.receipt", it has orderDocumentId and stockDocument, or it has linkIds,
					// configurationVersion and stockDocument.
					bool z = (text != null && text.StartsWith("ha.receipt", StringComparison.Ordinal))
						|| (root.TryGetProperty("orderDocumentId", out _) && root.TryGetProperty("stockDocument", out _))
						|| (root.TryGetProperty("linkIds", out _) && root.TryGetProperty("configurationVersion", out _) && root.TryGetProperty("stockDocument", out _));
					if (z)
					{
						// Every check here must pass before the cancel-required error is thrown,
						// so a receipt result always ends in an exception.
						HaReceiptTraceCheck(await tx.TradeDocsReadyAsync(ct));
						HaReceiptTraceCheck(root.TryGetProperty("orderDocumentId", out JsonElement value6) && value6.TryGetGuid(out Guid value7) && value7 != Guid.Empty);
						HaReceiptLedgerState ledger = await HaReceiptLedgerReadAsync(tx, value6.GetGuid(), ct);
						HaReceiptTraceCheck(ledger.Document != null && ledger.Cycles.Any(cycle => cycle.Receipt.StockDocumentId == id));
						throw HaReceiptError("HA_RECEIPT_CANCEL_REQUIRED", "Cette réception prêt-à-porter et son écriture inverse se traitent par l'annulation de réception dédiée.", "يعالج استلام الملابس هذا وحركته العكسية بإلغاء الاستلام المخصص.", 409);
					}
				}
			}
			catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException || ex is ArgumentException)
			{
				// Malformed or unreadable result JSON is reported as an invalid trace.
				throw HaReceiptTraceInvalid();
			}
		}
		// A missing stock document passes. One with no reason, or with a reason starting with the
		// reserved prefix, is rejected.
		StockDocument result = await Pcu(tx).StockDocumentAsync(id, false, ct);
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
