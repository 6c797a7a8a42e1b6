/*
 * Loads, checks and updates the records behind central clothing transfers, and blocks edits that
 * would go around them. A transit ledger is tied to one reserved, inactive warehouse.
 * `HaTransitReadAsync` either creates that warehouse or verifies it against the ledger and the
 * warehouse's real stock. `HaTransitSaveAsync` then writes new per-product quantities under
 * optimistic versioning. `HaTransferReadAsync` replays a transfer's event history against its
 * origin, its command records and its public document. Any mismatch, and any parse or format
 * exception met while checking, becomes one 409 "trace invalid" error, so callers get a single
 * failure kind for damaged data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
	/// <summary>
	/// Builds a JSON identity from id, grid, canonical colors (empty string when absent) and an
	/// archived flag that is true only when the property is literally JSON true. Any other
	/// properties of the input do not affect the result.
	/// </summary>
	private static string HaIdentity(JsonElement data)
	{
		string id = HaS(data, "id");
		string text = HaS(data, "grid");
		JsonElement? jsonElement = Jr.Get(data, "colors");
		string item = ((!jsonElement.HasValue) ? "" : TdCanon(jsonElement.GetValueOrDefault()));
		jsonElement = Jr.Get(data, "archived");
		return JsonSerializer.Serialize(new HaModelIdentity<string, string, string, bool>(id, text, item, jsonElement.HasValue && jsonElement.GetValueOrDefault().ValueKind == JsonValueKind.True), Wire.Json);
	}

	/// <summary>
	/// Joins the French and Arabic texts with " / " into one message; the status defaults to 409.
	/// </summary>
	private static RuleException HaTransferError(string code, string fr, string ar, int status = 409)
	{
		return new RuleException(code, fr + " / " + ar, status);
	}

	/// <summary>
	/// `DoesNotReturnIf(false)` lets the compiler treat `ok` as true after the call. When the check
	/// fails, the defaults give code HA_TRANSFER_INVALID with status 422.
	/// </summary>
	private static void HaTransferRequire([DoesNotReturnIf(false)] bool ok, string fr, string ar, string code = "HA_TRANSFER_INVALID", int status = 422)
	{
		if (!ok)
		{
			throw HaTransferError(code, fr, ar, status);
		}
	}

	/// <summary>
	/// The one error for every failed integrity check in this file, always with status 409.
	/// </summary>
	private static RuleException HaTransferCorrupt()
	{
		return HaTransferError("HA_TRANSFER_TRACE_INVALID", "L'origine ou l'historique de ce transfert n'est pas vérifiable. Aucun stock n'a été modifié.", "لا يمكن التحقق من أصل هذا التحويل أو سجله. لم يعدل أي مخزون.", 409);
	}

	private static void HaTransferCheck([DoesNotReturnIf(false)] bool ok)
	{
		if (!ok)
		{
			throw HaTransferCorrupt();
		}
	}

	/// <summary>
	/// Compares the canonical text of both values' JSON forms. When a typed record is compared with
	/// the JSON it was read from, any property or value lost or altered by deserialization makes
	/// the two unequal.
	/// </summary>
	private static bool HaTransferSame(object left, object right)
	{
		return TdCanon(J<object>(left)) == TdCanon(J<object>(right));
	}

	/// <summary>
	/// Uppercase hex SHA-256 (64 characters) of the UTF-8 canonical text, so the same JSON content
	/// always hashes the same.
	/// </summary>
	private static string HaTransferHash(JsonElement data)
	{
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(TdCanon(data))));
	}

	/// <summary>
	/// Accepts thousandths from 0 to 1,000,000,000 that are multiples of 1000, meaning whole
	/// pieces. For example, 5000 passes, while 5500 and -1000 fail.
	/// </summary>
	private static bool HaTransferWhole(long q)
	{
		if (q >= 0 && q <= 1000000000)
		{
			return q % 1000 == 0;
		}
		return false;
	}

	/// <summary>
	/// Lines for the same product are merged. For example, two lines with Remaining 2 and 3 for one
	/// product give 5000.
	/// </summary>
	private static IReadOnlyDictionary<Guid, long> HaTransferQuantities(IReadOnlyList<HaTransferLineResult> lines, Func<HaTransferLineResult, int> select)
	{
		// Sums the selected piece count per product in thousandths, like stock quantities, in
		// long so that many lines cannot overflow an int.
		return lines.GroupBy((HaTransferLineResult x) => x.ProductId).ToDictionary((IGrouping<Guid, HaTransferLineResult> x) => x.Key, (IGrouping<Guid, HaTransferLineResult> x) => x.Sum((HaTransferLineResult y) => (long)select(y) * 1000));
	}

	/// <summary>
	/// Both permissions are demanded before the role check, and only the Admin role gets past it;
	/// anyone else gets 403.
	/// </summary>
	private static void HaTransferRight(Scope scope)
	{
		scope.Demand(Permission.StockWrite);
		scope.Demand(Permission.SalesAccess);
		if (scope.Role != Role.Admin)
		{
			throw HaTransferError("FORBIDDEN", "Seul le responsable peut utiliser ce moteur préparatoire.", "المسؤول وحده يمكنه استخدام هذا المحرك التحضيري.", 403);
		}
	}

	private static bool HaTransferReserved(Guid id)
	{
		return id == HabillementTransferTransit.WarehouseId;
	}

	private static RuleException HaTransitReserved()
	{
		return HaTransferError("HA_TRANSIT_RESERVED", "Ce dépôt est réservé au transit prêt-à-porter et ne peut pas être modifié par cette opération.", "هذا المستودع محجوز لعبور الملابس ولا يمكن تعديله بهذه العملية.", 409);
	}

	/// <summary>
	/// A null request passes. Otherwise it blocks any change to the reserved id, and also the
	/// creation of another warehouse whose trimmed code equals HA_TRANSIT ignoring case.
	/// `HaTransitReadAsync` requires exactly one warehouse with that code.
	/// </summary>
	private static void HaTransferGuardWarehouse(ChangeWarehouse? request)
	{
		if (request != null && (HaTransferReserved(request.Id) || (request.Action == "Create" && string.Equals(request.Code?.Trim(), "HA_TRANSIT", StringComparison.OrdinalIgnoreCase))))
		{
			throw HaTransitReserved();
		}
	}

	/// <summary>
	/// For each generic change of kind "ha.transfers", rejects it when a core transfer document
	/// exists with the same id. Such transfers can then only be changed through the dedicated
	/// engine.
	/// </summary>
	private static async Task HaTransferGuardTradeDocChangesAsync(IUnitOfWork tx, IReadOnlyList<TdChange> changes, CancellationToken ct)
	{
		foreach (TdChange item in changes.Where((TdChange x) => x.Kind == "ha.transfers"))
		{
			if ((await tx.TradeDocAsync("ha.coreTransfers", item.Id, false, ct)).HasValue)
			{
				throw HaTransferError("HA_TRANSFER_INTERNAL_REQUIRED", "Ce transfert central se traite uniquement par son moteur dédié.", "يعالج هذا التحويل المركزي بمحركه المخصص فقط.", 409);
			}
		}
	}

	/// <summary>
	/// Returns the transit ledger with its stored version. In the create case it returns version 0
	/// with an empty ledger, and only the warehouse is saved here. The first `HaTransitSaveAsync`
	/// then writes version 1, expecting version 0.
	/// </summary>
	private static async Task<HaTransitState> HaTransitReadAsync(IUnitOfWork tx, bool create, DateTimeOffset at, CancellationToken ct)
	{
		TdItem item = await HaTransferDocumentAsync(tx, "ha.coreTransit", SingleId, true, ct);
		Warehouse warehouse = await tx.WarehouseAsync(HabillementTransferTransit.WarehouseId, ct);
		Warehouse[] matches = (await tx.WarehousesAsync(ct)).Where((Warehouse x) => string.Equals(x.Code, "HA_TRANSIT", StringComparison.OrdinalIgnoreCase)).ToArray();
		// Creation needs a fully empty start: no ledger document, no warehouse at the reserved id
		// and no warehouse with the code. Partial states, such as a warehouse without a ledger,
		// fall through to the checks below and are reported as corrupt.
		if (item == null && warehouse == null && matches.Length == 0 && create)
		{
			// The count must stay under 50 before the transit warehouse is added.
			HaTransferRequire((await tx.WarehousesAsync(ct)).Count < 50, "La limite des dépôts est atteinte. Libérez un emplacement avant de préparer le transit.", "بلغ عدد المستودعات حده. وفر مكانا قبل إعداد العبور.", "WAREHOUSE_LIMIT", 409);
			await tx.SaveWarehouseAsync(new Warehouse(HabillementTransferTransit.WarehouseId, 1, "HA_TRANSIT", "Transit prêt-à-porter / عبور الملابس", null, Active: false, at, Array.Empty<ExpenseEvent>()), ct);
			return new HaTransitState(0, new HaTransitLedger(1, HabillementTransferTransit.WarehouseId, new Dictionary<Guid, long>()));
		}
		try
		{
			// The warehouse must match exactly what the create branch writes: version 1, no
			// address, empty history, inactive, the fixed name, and the only warehouse holding the
			// code.
			HaTransferCheck(item != null && item.Version > 0 && warehouse != null && warehouse.Id == HabillementTransferTransit.WarehouseId && warehouse.Code == "HA_TRANSIT" && !warehouse.Active && warehouse.Version == 1 && warehouse.Address == null && warehouse.Name == "Transit prêt-à-porter / عبور الملابس" && warehouse.CreatedAt != default(DateTimeOffset) && warehouse.History != null && warehouse.History.Count == 0 && matches.Length == 1 && matches[0].Id == warehouse.Id && item.Data.ValueKind == JsonValueKind.Object);
			HaTransitLedger? haTransitLedger = R<HaTransitLedger>(item.Data);
			// Each quantity must be a positive whole-piece value under a non-empty key, with at
			// most 20000 entries. The comparison with `item.Data` rejects stored JSON that does
			// not round-trip through the record.
			HaTransferCheck(haTransitLedger != null && haTransitLedger.FormatVersion == 1 && haTransitLedger.WarehouseId == warehouse.Id && haTransitLedger.Quantities != null && haTransitLedger.Quantities.Count <= 20000 && haTransitLedger.Quantities.All((KeyValuePair<Guid, long> x) => x.Key != Guid.Empty && x.Value > 0 && HaTransferWhole(x.Value)) && HaTransferSame(haTransitLedger, item.Data));
			IReadOnlyList<WarehouseStockLine> lines = await tx.WarehouseStockAsync(HabillementTransferTransit.WarehouseId, ct);
			// The warehouse's stock lines must match the ledger one to one. A ledger {A:3000} with
			// stock A at 3000 passes; an extra stock line for B fails the count.
			HaTransferCheck(lines.Count == haTransitLedger.Quantities.Count && lines.All((WarehouseStockLine x) => haTransitLedger.Quantities.TryGetValue(x.ProductId, out var value) && value == x.QuantityMilli));
			return new HaTransitState(item.Version, haTransitLedger);
		}
		catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException || ex is ArgumentException || ex is OverflowException)
		{
			// Parse and conversion failures during the checks are reported the same way as failed
			// checks.
			throw HaTransferCorrupt();
		}
	}

	/// <summary>
	/// Moves the ledger by the change in Remaining counts from `before` to `after`, with a null
	/// `before` counting from zero. Each result must equal the transit warehouse's quantity in the
	/// same transaction, so the stock movement must already be applied when this runs.
	/// </summary>
	private static async Task HaTransitSaveAsync(IUnitOfWork tx, HaTransitState state, IReadOnlyList<HaTransferLineResult>? before, IReadOnlyList<HaTransferLineResult> after, CancellationToken ct)
	{
		IReadOnlyDictionary<Guid, long> old = ((before == null) ? new Dictionary<Guid, long>() : HaTransferQuantities(before, (HaTransferLineResult x) => x.Remaining));
		IReadOnlyDictionary<Guid, long> next = HaTransferQuantities(after, (HaTransferLineResult x) => x.Remaining);
		Dictionary<Guid, long> quantities = state.Data.Quantities.ToDictionary((KeyValuePair<Guid, long> x) => x.Key, (KeyValuePair<Guid, long> x) => x.Value);
		foreach (Guid id in next.Keys.Union(old.Keys))
		{
			// Example: ledger 4000, old 3000 and next 1000 give 2000, which the warehouse must
			// also show. `checked` turns overflow into an `OverflowException`.
			long value = checked(quantities.GetValueOrDefault(id) + next.GetValueOrDefault(id) - old.GetValueOrDefault(id));
			bool valid = HaTransferWhole(value);
			if (valid)
			{
				valid = await tx.WarehouseQuantityAsync(HabillementTransferTransit.WarehouseId, id, ct) == value;
			}
			HaTransferCheck(valid);
			// Zero entries are dropped, so the ledger keeps only positive values, which
			// `HaTransitReadAsync` requires.
			if (value == 0)
			{
				quantities.Remove(id);
			}
			else
			{
				quantities[id] = value;
			}
		}
		HaTransferRequire(quantities.Count <= 20000, "Le registre du transit a atteint sa limite.", "بلغ سجل العبور حده.", "HA_TRANSFER_HISTORY_LIMIT", 409);
		// Keeps `state.Version + 1` from overflowing.
		HaTransferRequire(state.Version < int.MaxValue, "Le registre du transit a atteint sa limite de versions.", "بلغ سجل العبور حد إصداراته.", "HA_TRANSFER_HISTORY_LIMIT", 409);
		int version = state.Version + 1;
		HaTransitLedger ledger = state.Data with
		{
			Quantities = quantities
		};
		JsonElement data = J(ledger);
		// `state.Version` is passed as the expected previous version, and the stored item wraps
		// the same data at the new version.
		await tx.SaveTradeDocAsync("ha.coreTransit", SingleId, version, JsonSerializer.Serialize(new TdItem(SingleId, version, data), Wire.Json), state.Version, ct);
	}

	/// <summary>
	/// Loads a transfer and checks its whole history before returning it. The core document must
	/// use format 1 and hold 1 to 1000 events, its version must equal the event count, and the
	/// parsed ledger must round-trip to the stored JSON.
	/// </summary>
	private static async Task<HaTransferState> HaTransferReadAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
	{
		try
		{
			HaTransferCheck(await tx.TradeDocsReadyAsync(ct));
			TdItem transfer = await HaTransferDocumentAsync(tx, "ha.coreTransfers", id, false, ct);
			HaTransferCheck(transfer != null && transfer.Id == id && transfer.Version > 0 && transfer.Data.ValueKind == JsonValueKind.Object && transfer.Data.TryGetProperty("formatVersion", out var v) && v.TryGetInt32(out var num) && num == 1);
			HaTransferLedger? ledger = R<HaTransferLedger>(transfer.Data);
			HaTransferCheck(ledger != null && ledger.FormatVersion == 1 && ledger.Origin != null && ledger.Events != null && ledger.Events.Count > 0 && ledger.Events.Count <= 1000 && ledger.Events.All((HaTransferEvent x) => x != null && x.Result != null && x.Data.ValueKind == JsonValueKind.Object) && transfer.Version == ledger.Events.Count && HaTransferSame(ledger, transfer.Data));
			HaTransferOrigin origin = ledger.Origin;
			// The origin needs distinct shops and warehouses, neither of them the transit
			// warehouse. It needs 1 to 100 cells, each with `LineIndex` equal to its position and
			// `Sent` between 1 and 999.
			HaTransferCheck(origin.TransferDocumentId == id && !string.IsNullOrWhiteSpace(origin.Code) && origin.Code.Length <= 40 && origin.Date != default(DateOnly) && origin.FromShopDocumentId != Guid.Empty && origin.ToShopDocumentId != Guid.Empty && origin.FromShopDocumentId != origin.ToShopDocumentId && !string.IsNullOrWhiteSpace(origin.FromShopKey) && !string.IsNullOrWhiteSpace(origin.ToShopKey) && origin.FromShopKey != origin.ToShopKey && origin.FromWarehouseId != origin.ToWarehouseId && !HaTransferReserved(origin.FromWarehouseId) && !HaTransferReserved(origin.ToWarehouseId) && origin.ConfigurationVersion > 0 && origin.Links != null && origin.Links.Count > 0 && origin.Links.Count <= HaLinksMax && origin.Links.All((HabillementStockLink x) => x != null && x.Selection != null && x.Id != Guid.Empty) && origin.Models != null && origin.Models.Count != 0 && origin.Models.All((HaTransferExpectedModel x) => x != null && x.DocumentId != Guid.Empty && x.Version > 0) && origin.Cells != null && origin.Cells.Count > 0 && origin.Cells.Count <= 100 && origin.Cells.Select(delegate(HaTransferCell x, int index)
			{
				if (x != null && x.LineIndex == index && x.ModelDocumentId != Guid.Empty && x.ProductId != Guid.Empty && !string.IsNullOrWhiteSpace(x.ModelKey) && x.ColorIndex >= 0 && !string.IsNullOrWhiteSpace(x.Size))
				{
					int sent = x.Sent;
					return sent > 0 && sent <= 999;
				}
				return false;
			}).All((bool x) => x));
			// Hashed once; every event's result must carry this same origin hash.
			string originHash = HaTransferHash(J(origin));
			HashSet<Guid> ids = new HashSet<Guid>();
			HaTransferEvent? previous = null;
			foreach (HaTransferEvent ev in ledger.Events)
			{
				// Command ids must be unique across events, since `ids.Add` returns false on a
				// repeat.
				HaTransferCheck(ev != null && ev.CommandId != Guid.Empty && ids.Add(ev.CommandId) && ev.At != default(DateTimeOffset) && ev.By != Guid.Empty && ev.DeviceId != Guid.Empty && ev.Result != null && ev.Data.ValueKind == JsonValueKind.Object);
				HabillementTransferResult result = ev.Result;
				// Versions run 1, 2, 3 and so on: the first event expects 1, and each later one
				// expects the previous `LedgerVersion` plus one.
				int expected = ((previous == null) ? 1 : (previous.Result.LedgerVersion + 1));
				HaTransferCheck(result.Kind == "ha.transfer.v1" && result.TransferDocumentId == id && result.LedgerVersion == expected && result.TransferVersion == expected && result.At == ev.At && result.By == ev.By && result.DeviceId == ev.DeviceId && result.OriginSha256 == originHash && result.TransferSha256 == HaTransferHash(ev.Data) && result.FromWarehouseId == origin.FromWarehouseId && result.ToWarehouseId == origin.ToWarehouseId && result.TransitWarehouseId == HabillementTransferTransit.WarehouseId && result.Lines != null && result.Lines.Count == origin.Cells.Count);
				for (int i = 0; i < origin.Cells.Count; i++)
				{
					HaTransferCell haTransferCell = origin.Cells[i];
					HaTransferLineResult haTransferLineResult = result.Lines[i];
					// Result lines match the origin cells by index, and each must conserve `Sent`
					// = Received + Returned + Lost + Remaining. The long casts keep the sum from
					// overflowing int.
					HaTransferCheck(haTransferLineResult != null && haTransferLineResult.LineIndex == i && haTransferLineResult.ModelDocumentId == haTransferCell.ModelDocumentId && haTransferLineResult.ModelKey == haTransferCell.ModelKey && haTransferLineResult.ColorIndex == haTransferCell.ColorIndex && haTransferLineResult.Size == haTransferCell.Size && haTransferLineResult.ProductId == haTransferCell.ProductId && haTransferLineResult.Sent == haTransferCell.Sent && haTransferLineResult.Received >= 0 && haTransferLineResult.Returned >= 0 && haTransferLineResult.Lost >= 0 && haTransferLineResult.Remaining >= 0 && haTransferLineResult.Sent == (long)haTransferLineResult.Received + (long)haTransferLineResult.Returned + haTransferLineResult.Lost + haTransferLineResult.Remaining);
				}
				// Receives null as the previous event for the first entry.
				HaTransferValidateTransition(origin, previous, ev);
				CommandRecord record = await tx.CommandAsync(ev.CommandId, ct);
				HaTransferCheck(record != null);
				// The command's stored result must have kind "ha.transfer.v1" and equal the
				// event's result canonically.
				using (JsonDocument jsonDocument = JsonDocument.Parse(record.ResultJson))
				{
					JsonElement value;
					HaTransferCheck(jsonDocument.RootElement.TryGetProperty("kind", out value) && value.ValueKind == JsonValueKind.String && value.GetString() == "ha.transfer.v1");
					HaTransferCheck(HaTransferSame(jsonDocument.RootElement, J(result)));
				}
				await HaTransferCorroborateDocumentAsync(tx, ledger, ev, ct);
				previous = ev;
			}
			// `previous` is the last event here, since at least one exists. The public transfer
			// document must carry that event's `TransferVersion`, and its data must equal that
			// event's data.
			TdItem document = await HaTransferDocumentAsync(tx, "ha.transfers", id, false, ct);
			HaTransferCheck(document != null && document.Id == id && document.Version == previous.Result.TransferVersion && HaTransferSame(document.Data, previous.Data));
			return new HaTransferState(document, transfer, ledger);
		}
		catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException || ex is ArgumentException || ex is OverflowException)
		{
			throw HaTransferCorrupt();
		}
	}
}
