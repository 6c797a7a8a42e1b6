/*
 * Serves the Commerce service's per-station till layouts and its piece-work workers module, which
 * can read statements, job lists, payments and receipts. Each public method first demands a
 * permission on the scope, then opens a read or write unit of work from the data store. Worker
 * methods then check that the module is installed and, for most of them, enabled in module
 * settings. They load raw rows and hand them to WorkerRules for periods, balances and statement
 * lines. Callers without WorkersPay get amounts zeroed by the Hide helpers or receive no balance
 * data.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
	/// <summary>
	/// Joins the caller-supplied stations with stored layouts and station codes by id, keeping
	/// input order. A station with no stored layout gets an empty string, and one with no code gets
	/// null.
	/// </summary>
	public async Task<IReadOnlyList<PosStation>> PosStationsAsync(Scope scope, IEnumerable<(string Id, string Label, DateTimeOffset SeenAt)> postes, CancellationToken ct = default)
	{
		scope.Demand(Permission.PosLayout);
		await using var tx = await this._dataStore.BeginReadAsync(scope, ct);
		IReadOnlyDictionary<string, string> map = (await tx.PosLayoutsAsync(ct));
		// Replaces the map with a copy whose values pass through WholesaleRules.Read; the keys are
		// kept unchanged.
		map = map.ToDictionary(x => x.Key, x => WholesaleRules.Read(x.Value));
		IReadOnlyDictionary<string, string> codes = await tx.PosteCodesAsync(ct);
		return postes.Select(p => new PosStation(p.Id, p.Label, map.TryGetValue(p.Id, out string? m) ? m : "", p.SeenAt, codes.TryGetValue(p.Id, out string? c) ? c : null)).ToArray();
	}

	public async Task<PosLayoutView> SetPosLayoutAsync(Scope scope, SetPosLayout request, string currentPoste, CancellationToken ct = default)
	{
		// A blank requested station means the caller's own. The value is normalised before being
		// compared with the raw currentPoste in the permission check below.
		string poste = WholesaleRules.Poste(string.IsNullOrWhiteSpace(request.Poste) ? currentPoste : request.Poste);
		// Changer la caisse d'un autre poste est un acte de gérant ; la sienne relève du rôle ordinaire.
		if (poste != currentPoste) scope.Demand(Permission.PosLayout); else scope.Demand(Permission.PosUse);
		// A blank layout becomes null, which clears the saved layout, except for the "*" station,
		// whose blank layout still goes through WholesaleRules.Layout.
		string? layout = string.IsNullOrWhiteSpace(request.Layout) && poste != "*" ? null : WholesaleRules.Layout(request.Layout);
		await using var tx = await this._dataStore.BeginAsync(scope, ct);
		// Installation portée par la mise à jour : son absence se dit, jamais une erreur muette.
		if (!await tx.WholesaleReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Choix de caisse non installé sur ce serveur. / اختيار الصندوق غير مثبت على هذا الخادم.", 409);
		await tx.SavePosLayoutAsync(poste, layout is null ? null : WholesaleRules.Stored(poste, layout), this._timeProvider.GetUtcNow(), ct);
		// Audited with an empty Guid because a layout has no entity id.
		await tx.AuditAsync("pos.layout", Guid.Empty, ct);
		await tx.CommitAsync(ct);
		// Re-reads in a fresh transaction and returns the caller's own station view, even when
		// another station was changed.
		return await this.PosLayoutAsync(scope, currentPoste, ct);
	}

	// ---------- Module Ouvrières : main-d'œuvre externe rémunérée à la tâche ----------

	private static RuleException WorkerNotFound() => new("WORKER_NOT_FOUND", "Ouvrière introuvable. / العاملة غير موجودة.", 404);

	/// <summary>
	/// Enabled means "ouvrieres" appears in the enabled list after LicensedSettings has processed
	/// the stored module settings.
	/// </summary>
	private static async Task<bool> WorkersEnabledAsync(IUnitOfWork tx, CancellationToken ct) =>
		LicensedSettings(await tx.ModuleSettingsAsync(ct)).Enabled.Contains("ouvrieres");

	private static async Task RequireWorkersInstalledAsync(IUnitOfWork tx, CancellationToken ct)
	{
		if (!await tx.WorkersReadyAsync(ct)) throw new RuleException("WORKERS_NOT_INSTALLED", "Module « Ouvrières » non installé sur cette base : lancer le serveur une fois avec --init-workers après sauvegarde. / وحدة « العاملات » غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-workers بعد النسخ الاحتياطي.", 409);
	}

	/// <summary>
	/// Installation is checked before enablement, so a base without the module reports
	/// WORKERS_NOT_INSTALLED rather than WORKERS_OFF.
	/// </summary>
	private static async Task RequireWorkersAsync(IUnitOfWork tx, CancellationToken ct)
	{
		await RequireWorkersInstalledAsync(tx, ct);
		if (!await WorkersEnabledAsync(tx, ct)) throw new RuleException("WORKERS_OFF", "Le module « Ouvrières » est désactivé : le responsable l’active dans Réglages › Activité et fonctionnalités. / وحدة « العاملات » معطلة: يفعّلها المسؤول في الإعدادات › النشاط والوظائف.", 409);
	}

	// Charge une ouvrière, verrouillée si `locked`.
	private static async Task<FabWorker> WorkerLoadAsync(IUnitOfWork tx, Guid id, bool locked, CancellationToken ct) =>
		await tx.FabWorkerAsync(id, locked, ct) ?? throw WorkerNotFound();

	/// <summary>
	/// Today is taken as a cash day through CashDayRules.Day, not as the raw UTC date.
	/// </summary>
	private DateOnly WorkerToday() => CashDayRules.Day(this._timeProvider.GetUtcNow());

	/// <summary>
	/// The named lock is taken before counting, so numbering is serialised per prefix. The number
	/// is the year's count for that prefix plus one, padded to six digits. For example, 41 existing
	/// payments give prefix-year-000042.
	/// </summary>
	private static async Task<string> WorkerNumberAsync(IUnitOfWork tx, string prefix, DateTimeOffset at, CancellationToken ct)
	{
		await tx.LockAsync("number:worker-" + prefix, ct);
		int year = CashDayRules.Day(at).Year;
		return $"{prefix}-{year}-{await tx.FabWorkerPaymentCountAsync(prefix, year, ct) + 1:000000}";
	}

	// Montants masqués sans workers.pay.
	private static FabWorker WorkerHide(Scope scope, FabWorker w) =>
		scope.Can(Permission.WorkersPay) ? w : w with { CarryMinor = 0 };

	private static FabWorkerJob JobHide(Scope scope, FabWorkerJob j) =>
		scope.Can(Permission.WorkersPay) ? j : j with { UnitMinor = 0, AmountMinor = 0 };

	private static FabWorkerRate RateHide(Scope scope, FabWorkerRate r) =>
		scope.Can(Permission.WorkersPay) ? r : r with { AmountMinor = 0 };

	// Vrai dès qu'un jeu chargé atteint le plafond et peut donc être tronqué.
	private static bool WorkerTruncated(params int[] counts) => counts.Any(c => c >= PsyOpMax);

	// Motif de caisse bilingue, nom tronqué à 30 caractères.
	private static string WorkerDrawerReason(string fr, string ar, string number, string name)
	{
		// A 35-character name keeps its first 30 characters, and the same shortened name appears
		// in both the French and Arabic halves.
		string poste = name.Length > 30 ? name[..30] : name;
		return $"{fr} {number} — {poste} / {ar} {number} — {poste}";
	}

	public async Task<WorkersView> WorkersAsync(Scope scope, CancellationToken ct = default)
	{
		scope.Demand(Permission.WorkersUse);
		await using var tx = await this._dataStore.BeginReadAsync(scope, ct);
		bool fab = await tx.FabricationReadyAsync(ct);
		// Steps fall back to FabricationRules.Defaults when fabrication is not installed or has no
		// saved settings.
		IReadOnlyList<FabStep> steps = fab ? (await tx.FabSettingsAsync(ct) ?? FabricationRules.Defaults).Steps : FabricationRules.Defaults.Steps;
		bool pay = scope.Can(Permission.WorkersPay);
		// A base without the workers module gets an "not installed" view with empty lists instead
		// of an error.
		if (!await tx.WorkersReadyAsync(ct)) return new(false, false, pay, fab, Array.Empty<WorkerRow>(), Array.Empty<FabWorkerRate>(), steps, null, null, false);
		IReadOnlyList<FabWorker> workers = await tx.FabWorkersAsync(ct);
		DateOnly today = this.WorkerToday();
		IReadOnlyList<FabWorkerJob> jobs = Array.Empty<FabWorkerJob>();
		IReadOnlyList<FabWorkerPayment> pays = Array.Empty<FabWorkerPayment>();
		// Les écarts ne s'occupent qu'au lecteur qui paie : celui qui n'a que la liste des tâches
		// n'a pas le pointage complet (lignes annulées) nécessaire pour calculer un solde honnête.
		if (pay)
		{
			// Full history for every worker, with the true flag matching the statement load that
			// includes cancelled rows.
			jobs = await tx.FabWorkerJobsAsync(null, null, null, true, ct);
			pays = await tx.FabWorkerPaymentsAsync(null, null, null, true, ct);
		}
		WorkerRow[] rows = workers.Select(w =>
		{
			// Non-payers get the worker with zeroed carry and no balance, period start or period
			// end.
			if (!pay) return new WorkerRow(WorkerHide(scope, w), null, null, null);
			// The start is the earliest non-cancelled job day or payment day for this worker, or
			// null when there is neither.
			DateOnly? startedAt = jobs.Where(j => j.WorkerId == w.Id && !j.Cancelled).Select(j => (DateOnly?)j.Day).Concat(pays.Where(p => p.WorkerId == w.Id).Select(p => (DateOnly?)p.Day)).Min();
			(DateOnly from, DateOnly to) = WorkerRules.Period(w, startedAt, today);
			// The period end from WorkerRules.Period is passed through CoverReversals together
			// with the payments before it is shown.
			return new WorkerRow(w, WorkerRules.Open(w, jobs, pays), from, WorkerRules.CoverReversals(w, to, pays));
		}).ToArray();
		IReadOnlyList<FabAccount> accounts; IReadOnlyDictionary<string, Guid> defaults;
		// Accounts and their defaults are loaded only for payers; others get empty collections.
		if (pay) (accounts, defaults) = await this.FabAccountsAsync(tx, ct);
		else { accounts = Array.Empty<FabAccount>(); defaults = new Dictionary<string, Guid>(); }
		bool enabled = await WorkersEnabledAsync(tx, ct);
		bool payable = pay;
		bool withFab = fab && await FabEnabledAsync(tx, ct);
		// For non-payers both lists are empty, so the truncation flag is false.
		return new(true, enabled, payable, withFab, rows, (await tx.FabWorkerRatesAsync(ct)).Select(r => RateHide(scope, r)).ToArray(), steps, accounts, defaults, WorkerTruncated(jobs.Count, pays.Count));
	}

	public async Task<IReadOnlyList<FabWorkerJob>> WorkerJobsAsync(Scope scope, Guid? workerId, DateOnly? from, DateOnly? to, CancellationToken ct = default)
	{
		scope.Demand(Permission.WorkersUse);
		await using var tx = await this._dataStore.BeginReadAsync(scope, ct);
		await RequireWorkersAsync(tx, ct);
		// With no bounds given, the window runs from 31 days before today up to today. With only
		// `to`, it runs from 31 days before `to`.
		DateOnly until = to ?? this.WorkerToday();
		DateOnly since = from ?? until.AddDays(-31);
		// Rejects reversed bounds and spans over 366 days. For example, from the 1st to the same
		// day a year and a day later is refused.
		if (since > until || until.DayNumber - since.DayNumber > 366) throw new RuleException("INVALID_PERIOD", "Choisissez une période d’un an au plus. / اختر فترة لا تتجاوز سنة واحدة.", 422);
		IReadOnlyList<FabWorkerJob> jobs = await tx.FabWorkerJobsAsync(workerId, since, until, false, ct);
		return jobs.Select(j => JobHide(scope, j)).ToArray(); // montants masqués sans workers.pay
	}

	public async Task<FabWorkerStatement> WorkerStatementAsync(Scope scope, Guid workerId, DateOnly? to, CancellationToken ct = default)
	{
		scope.Demand(Permission.WorkersPay);
		await using var tx = await this._dataStore.BeginReadAsync(scope, ct);
		await RequireWorkersAsync(tx, ct);
		FabWorker w = await WorkerLoadAsync(tx, workerId, false, ct);
		DateOnly today = this.WorkerToday();
		// Toutes les lignes (annulées incluses).
		IReadOnlyList<FabWorkerJob> jobs = await tx.FabWorkerJobsAsync(w.Id, null, null, true, ct);
		IReadOnlyList<FabWorkerPayment> pays = await tx.FabWorkerPaymentsAsync(w.Id, null, null, true, ct);
		// Same start-date rule as the workers list, computed here for one worker.
		DateOnly? startedAt = jobs.Where(j => !j.Cancelled).Select(j => (DateOnly?)j.Day).Concat(pays.Select(p => (DateOnly?)p.Day)).Min();
		// An explicit `to` replaces the computed period end entirely, including the reversal
		// adjustment.
		return WorkerRules.Statement(w, to ?? WorkerRules.CoverReversals(w, WorkerRules.Period(w, startedAt, today).to, pays), jobs, pays, today);
	}

	public async Task<IReadOnlyList<FabWorkerPayment>> WorkerPaymentsAsync(Scope scope, Guid workerId, CancellationToken ct = default)
	{
		scope.Demand(Permission.WorkersPay);
		await using var tx = await this._dataStore.BeginReadAsync(scope, ct);
		await RequireWorkersAsync(tx, ct);
		return await tx.FabWorkerPaymentsAsync(workerId, null, null, false, ct);
	}

	public async Task<FabWorkerReceipt> WorkerReceiptAsync(Scope scope, Guid paymentId, CancellationToken ct = default)
	{
		scope.Demand(Permission.WorkersPay);
		await using var tx = await this._dataStore.BeginReadAsync(scope, ct);
		// Installation requise ici aussi, jamais un 404 muet.
		await RequireWorkersInstalledAsync(tx, ct);
		FabWorkerPayment p = await tx.FabWorkerPaymentAsync(paymentId, ct) ?? throw new RuleException("WORKER_PAYMENT_NOT_FOUND", "Reçu introuvable. / الوصل غير موجود.", 404);
		FabWorker w = await WorkerLoadAsync(tx, p.WorkerId, false, ct);
		// Décompte d'un règlement, tâches comprises.
		IReadOnlyList<FabWorkerLine> lines = Array.Empty<FabWorkerLine>(); string? voided = null;
		// Only a settlement carrying both bounds gets task lines; other kinds keep an empty list.
		if (p.Kind == "Settlement" && p.From is { } f && p.To is { } to)
		{
			IReadOnlyList<FabWorkerPayment> all = await tx.FabWorkerPaymentsAsync(w.Id, null, null, false, ct);
			(bool known, DateOnly? prior) = WorkerRules.PaidBefore(p, all);
			// Faute de borne connue, le dernier règlement vivant antérieur sert de borne.
			DateOnly? visible = known ? prior : WorkerRules.LiveSettlements(w.Id, all).Where(x => x.To < to && x.Id != p.Id).Select(x => x.To).Max();
			IReadOnlyList<FabWorkerJob> rows = await tx.FabWorkerJobsAsync(w.Id, null, to, false, ct);
			// A null bound keeps every job up to `to`.
			lines = WorkerRules.Lines(rows.Where(j => visible is null || j.Day > (DateOnly?)visible));
			// The number of any cancellation that reverses this settlement is shown as voided.
			voided = all.FirstOrDefault(x => x.Kind == "SettlementCancel" && x.ReversalOf == paymentId)?.Number;
		}
		else if (p.Kind == "SettlementCancel" && p.ReversalOf is { } original) voided = (await tx.FabWorkerPaymentAsync(original, ct))?.Number;
		return new(p, w.Phone, lines, voided, w.Name);
	}
}
