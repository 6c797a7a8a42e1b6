/*
 * Handles cash-PIN failure throttling, PC warranty return status changes, breakage stock issues
 * and supplier saves for the Commerce class. Throttling state lives in the shared PinGuard map
 * keyed by string. Each tuple holds consecutive failures, failures in the current hour window,
 * that window's start, the last failure time and a lockout end. NextFailure and FirstFailure build
 * failure entries, AcceptApproverAsync clears the consecutive count, NextAllowed reads the
 * earliest retry time and IsStaleGuard flags entries that can be dropped. The warranty and
 * supplier methods work inside an open IUnitOfWork and compare an expected version before writing.
 */
using Evsaria.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evsaria.Application;

public sealed partial class Commerce
{
	/// <summary>
	/// The hourly cap is checked first. With a limit of 5, 15 failures inside the hour window block
	/// until the window start plus one hour. Otherwise, reaching the consecutive limit returns the
	/// stored lockout end, and MinValue means no wait.
	/// </summary>
	private static DateTimeOffset NextAllowed(string k, DateTimeOffset now) => !PinGuard.TryGetValue(k, out var g) ? DateTimeOffset.MinValue : g.Item2 >= 3 * GuardLimit(k) && now - g.Item3 < TimeSpan.FromHours(1) ? g.Item3.AddHours(1) : g.Item1 >= GuardLimit(k) ? g.Item5 : DateTimeOffset.MinValue;

	private static async Task<Guid> AcceptApproverAsync(IUnitOfWork tx, string pin, string[] keys, DateTimeOffset now, Guid user, CancellationToken ct)
	{
		// The short-PIN notice is added only for managers and does not block acceptance; when
		// Notices.Value is null nothing is recorded.
		if (pin.Length < 6 && await IsManagerAsync(tx, user, ct)) Notices.Value?.Add("Code de caisse du responsable trop court : choisissez-en un de 6 chiffres (Réglages › Réglages de ce poste › Mon code de caisse). / رمز صندوق المسؤول قصير: اختر رمزا من 6 أرقام (الإعدادات › إعدادات هذا الجهاز).");
		// A success clears only the consecutive count. The hourly count, window start and lockout
		// end are kept, so the hourly cap in NextAllowed still applies.
		foreach (var k in keys) PinGuard.AddOrUpdate(k, _ => (0, 0, now, now, DateTimeOffset.MinValue), (_, o) => (0, o.Item2, o.Item3, o.Item4, o.Item5));
		return user;
	}

	private static bool PinMatches(string pin, PinEntry p) => PasswordHasher.Verify(pin, p.Hash);

	/// <summary>
	/// An entry is droppable once its lockout has ended and its last failure is over an hour old,
	/// which also puts it past the 15-minute reset and its hour window.
	/// </summary>
	private static bool IsStaleGuard(KeyValuePair<string, (int, int, DateTimeOffset, DateTimeOffset, DateTimeOffset)> x, DateTimeOffset now) => x.Value.Item5 < now && now - x.Value.Item4 > TimeSpan.FromHours(1);

	private static (int, int, DateTimeOffset, DateTimeOffset, DateTimeOffset) FirstFailure(DateTimeOffset now) => (1, 1, now, now, DateTimeOffset.MinValue);

	// Échecs espacés d'au moins 15 min ; verrou horaire.
	private static (int, int, DateTimeOffset, DateTimeOffset, DateTimeOffset) NextFailure(string k, (int, int, DateTimeOffset, DateTimeOffset, DateTimeOffset) o, DateTimeOffset now)
	{
		// The consecutive count restarts at 1 only when no lockout is running and the previous
		// failure is more than 15 minutes old.
		var fails = o.Item5 <= now && now - o.Item4 > TimeSpan.FromMinutes(15) ? 1 : o.Item1 + 1;
		var newHour = now - o.Item3 >= TimeSpan.FromHours(1);
		var limit = GuardLimit(k);
		// The lockout starts at 5 minutes and doubles for each failure past the limit, capped at
		// 60. With a limit of 3, fails of 3 give 5 minutes, 4 gives 10, 5 gives 20, 6 gives 40,
		// and 7 gives 60 instead of 80.
		return (fails, newHour ? 1 : o.Item2 + 1, newHour ? now : o.Item3, now, fails >= limit ? now.AddMinutes(Math.Min(60d, 5d * Math.Pow(2d, fails - limit))) : DateTimeOffset.MinValue);
	}

	private static bool IsExpiredEntry(KeyValuePair<string, (Guid, Guid, string, Guid, DateTimeOffset)> x, DateTimeOffset now) => x.Value.Item5 < now;

	private static bool InWarehouse(WarehouseSerialLocation x, Guid warehouseId) => x.WarehouseId == warehouseId;

	private static StockRegularizationRow RegularizationRow(StockRegularization r, Dictionary<Guid, string> names)
	{
		// An unknown id shows as "—", while a null id stays null.
		string? Name(Guid? id) => id is Guid g ? names.GetValueOrDefault(g, "—") : null;
		return new StockRegularizationRow(r, Name(r.CashierId), Name(r.ApproverId), Name(r.ResolvedBy));
	}

	private static async Task<(PcWarranty, Guid)> ApplyPcWarrantyActionAsync(IUnitOfWork tx, Guid id, long expectedVersion, string action, CancellationToken ct)
	{
		await RequireTradeDocsAsync(tx, ct);
		var current = await DocAsync<PcWarranty>(tx, PcWar, id, true, ct) ?? throw new RuleException("NOT_FOUND", "Retour introuvable. / الإرجاع غير موجود.", 404);
		if (current.Version != expectedVersion)
			throw new RuleException("VERSION_CONFLICT", "Ce retour a été modifié entre-temps. Rechargez la page. / عدل هذا الإرجاع في الأثناء. أعد تحميل الصفحة.", 409);
		var product = await tx.ProductAsync(current.ProductId, false, ct);
		// Allowed moves are ouvert to envoye, then envoye to accepte or refuse. Accepting credits
		// the product's current cost, or 0 when the product is not found. Delete is accepted in
		// any status.
		var next = action switch
		{
			"send" when current.Status == "ouvert" => current with { Status = "envoye" },
			"accept" when current.Status == "envoye" => current with { Status = "accepte", CreditMinor = product?.CostMinor ?? 0L },
			"refuse" when current.Status == "envoye" => current with { Status = "refuse" },
			"delete" => current,
			_ => throw new RuleException("STATE", "Action impossible dans cet état. / إجراء غير ممكن في هذه الحالة.", 409)
		};
		if (action == "delete")
		{
			// The delete uses the version checked above and returns the record as it was before
			// removal.
			await tx.DeleteTradeDocAsync(PcWar, current.Id, current.Version, ct);
			return (current, current.Id);
		}
		next = next with { Version = current.Version + 1 };
		await SaveDocAsync<PcWarranty>(tx, PcWar, next.Id, next.Version, next, current.Version, ct);
		return (next, next.Id);
	}

	private async Task<(StockDocument, Guid)> IssueBreakageInTxAsync(IUnitOfWork tx, Scope scope, Guid commandId, StockIssueRequest request, CancellationToken ct)
	{
		// Breakage goes through the identified-stock issue path, differing only by the "Casse : "
		// argument.
		var doc = await IssueIdentifiedStockInTxAsync(tx, scope, commandId, request, "Casse : ", ct);
		return (doc, doc.Id);
	}

	private static async Task<(Supplier, Guid)> SaveSupplierInTxAsync(IUnitOfWork tx, SaveBoSupplier request, CancellationToken ct)
	{
		if (request.Id == Guid.Empty)
			throw new RuleException("INVALID_ID", "Fournisseur invalide. / مورد غير صالح.", 422);
		if (request.TermsDays < 0 || request.TermsDays > 365)
			throw new RuleException("INVALID_TERMS", "Délai de paiement : 0 à 365 jours. / أجل الدفع: من 0 إلى 365 يوما.", 422);
		var name = Evsaria.Core.Rules.Text(request.Name, "Raison sociale", 180);
		// The per-supplier lock is taken before the read, so the version check and the write act
		// on the same state.
		await tx.LockAsync("supplier:" + request.Id.ToString(), ct);
		var existing = await tx.SupplierAsync(request.Id, true, ct);
		// A missing record counts as version 0, so a new supplier must be sent with
		// ExpectedVersion 0.
		if ((existing?.Version ?? 0) != request.ExpectedVersion)
			throw new RuleException("VERSION_CONFLICT", "Cette fiche a changé. Rechargez-la avant de modifier. / تغيرت هذه البطاقة. أعد تحميلها قبل التعديل.", 409);
		var baseDetails = existing?.Details ?? new PartnerDetails(existing?.Phone, existing?.Address, null, null, null, existing?.TaxId, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
		// Phone, TaxId, RegistrationNumber, Activity, terms, City, Contact and NameAr always take
		// the request value, even when it is null. The other fields keep the stored value when the
		// request leaves them null.
		var details = PartnerDetailsRules.Normalize(baseDetails with
		{
			Phone = request.Phone,
			TaxId = request.TaxId,
			RegistrationNumber = request.RegistrationNumber,
			Activity = request.Activity,
			PaymentTerms = BoStockRules.Terms(request.TermsDays),
			City = request.City,
			Contact = request.Contact,
			NameAr = request.NameAr,
			StatisticalId = request.StatisticalId ?? existing?.Details?.StatisticalId,
			Nin = request.Nin ?? existing?.Details?.Nin,
			Rib = request.Rib ?? existing?.Details?.Rib,
			ArticleId = request.ArticleId ?? existing?.Details?.ArticleId,
			Geo = request.Geo ?? existing?.Details?.Geo,
			Address = request.Address ?? existing?.Details?.Address,
			Email = request.Email ?? existing?.Details?.Email
		});
		IdFormats.RequireChanged("Fiche fournisseur", existing?.Details, details);
		if (existing is null)
		{
			// The shared code lock serialises numbering, so concurrent creations do not pick the
			// same free code.
			await tx.LockAsync("supplier-code", ct);
			var taken = (await tx.AllSuppliersAsync(ct)).Select(s => Evsaria.Core.Rules.Normalize(s.Code)).ToHashSet();
			var n = 1;
			string code;
			// Takes the lowest free number counting from 1, compared after normalisation. With
			// FR00001 and FR00003 taken, the new code is FR00002.
			do code = "FR" + (n++).ToString("00000");
			while (taken.Contains(Evsaria.Core.Rules.Normalize(code)));
			var created = new Supplier(request.Id, code, name, details.TaxId, details.Phone, details.Address, 1, true, details);
			await tx.AddSupplierAsync(created, ct);
			return (created, created.Id);
		}
		// checked makes a version overflow throw instead of wrapping to a negative value.
		var updated = existing with
		{
			Name = name,
			Details = details,
			Phone = details.Phone,
			Address = details.Address,
			TaxId = details.TaxId,
			Version = checked(existing.Version + 1)
		};
		await tx.UpdateSupplierIdentityAsync(updated, existing.Version, ct);
		return (updated, updated.Id);
	}
}
