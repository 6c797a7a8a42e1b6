/*
 * Decides, without changing anything, whether an import file can enter stock and what debts
 * receiving it would create. FileIssues lists the blocking errors, and Plan builds one debt for
 * the supplier, one for each counted charge that is not included, and one for duties when there
 * are any. Request overrides are matched to those debts by SupplierKey, DutiesKey or ChargeKey.
 * MarkReceived and MarkUnreceived return a copy of the file with a bumped version, and only when
 * the caller's expected version and the current state both match. SupplierCode builds a short
 * unique code from a supplier name.
 */
namespace Evsaria.Core
{
    /// <summary>
    /// Ce qui se décide sur un dossier importé, sans rien toucher : les points bloquants,
    /// les dettes à créer et l'état du dossier après réception ou annulation.
    /// </summary>
    public static class ImpReceiveRules
    {
        /// <summary>Dettes possibles d'un dossier : fournisseur et droits et taxes. Un frais de
        /// transport n'est pas une clé fixe : on y accole l'identifiant du frais.</summary>
        public const string SupplierKey = "supplier";
        public const string DutiesKey = "duties";
        public const string ChargePrefix = "charge:";
        public const int MaxOrderLines = 100;
        public const string FeeProductReference = "FRAIS-IMPORT";

        /// <summary>
        /// The "D" format gives hyphenated hex digits. Plan matches request keys ordinally, so a
        /// request must send a charge key in exactly this form.
        /// </summary>
        public static string ChargeKey(Guid id) => ChargePrefix + id.ToString("D");

        /// <summary>
        /// The French and Arabic texts are joined with " / " into a single message, and the status
        /// defaults to 400.
        /// </summary>
        static RuleException Bad(string code, string fr, string ar, int status = 400)
            => new(code, fr + " / " + ar, status);

        /// <summary>TVA envisagée : l'un des deux taux admis si le montant y correspond,
        /// sinon le taux qu'implique la saisie.</summary>
        public static int Bps(long net, long vat)
        {
            // Zero or negative amounts give a rate of 0 instead of dividing by net.
            if (vat <= 0 || net <= 0) return 0;
            // Rates are in basis points, so 1900 means 19% and 900 means 9%. The 19% rate is tried
            // first, and the first rate that fits wins.
            foreach (var candidate in new[] { 1900, 900 })
            {
                var due = Rules.Round((decimal)net * candidate / 10000m);
                // The entered VAT is accepted when it lies within 1% of the computed amount, with
                // a floor of one minor unit. Example with net 10000: at 1900 the due VAT is 1900,
                // so a VAT of 1915 passes (1500 <= 1900), while 1920 fails (2000 > 1900) and also
                // fails at 900.
                if (Math.Abs(due - vat) * 100 <= Math.Max(due, 1)) return candidate;
            }
            // When neither rate fits, the implied rate is rounded half away from zero and clamped
            // to 0–10000. Example: net 10000 with VAT 1920 gives 1920.
            return (int)Math.Clamp(Math.Round((decimal)vat * 10000 / net, MidpointRounding.AwayFromZero), 0, 10000);
        }

        /// <summary>Ce qui doit se redresser (bloquant) avant la réception.</summary>
        public static List<ImpIssue> FileIssues(ImpFile f, ImpResult r)
        {
            var issues = new List<ImpIssue>();
            // Every issue added here has severity "error" and can be tied to a file line.
            void e(string code, string fr, string ar, Guid? line = null) => issues.Add(new ImpIssue(code, "error", fr, ar, line));
            // No check returns early, so the caller gets every blocking point in a single pass.
            if (f.State != "computed")
                e("IMP_NOT_COMPUTED", "Le dossier doit être « Calculé » pour entrer en stock.",
                    "يجب أن يكون الملف « محسوبا » ليدخل المخزون.");
            if (!r.Ok)
                e("IMP_INCOMPLETE", "Le dossier a des points en rouge : rouvrez-le pour les corriger.",
                    "في الملف نقاط باللون الأحمر: أعد فتحه لتصحيحها.");
            if (f.Lines.Count > MaxOrderLines)
                e("IMP_TOO_MANY", $"{MaxOrderLines} articles au plus pour une entrée en stock : partagez le dossier en deux.",
                    $"{MaxOrderLines} مادة على الأكثر في إدخال واحد إلى المخزون: قسّم الملف إلى اثنين.");
            // Deux lignes de dossier sur un même article : on demande de les regrouper.
            foreach (var dup in f.Lines.GroupBy(l => l.ProductId).Where(g => g.Count() > 1))
                e("IMP_LINE_TWICE", $"« {dup.First().Name} » est sur deux lignes : regroupez-les dans le dossier.",
                    $"« {dup.First().Name} » في سطرين: اجمعهما في الملف.", dup.First().Id);
            // A goods value of zero still produces a supplier debt in Plan, so this check is what
            // keeps such a file from entering stock.
            if (r.GoodsMinor <= 0)
                e("IMP_NO_GOODS", "La valeur de la marchandise est nulle.", "قيمة السلع منعدمة.");
            return issues;
        }

        /// <summary>Les dettes du dossier : le fournisseur, chaque frais non inclus et
        /// compté, les droits et taxes.</summary>
        public static (List<ImpDebtPlan> Debts, List<ImpIssue> Issues) Plan(ImpFile f, ImpResult r, ReceiveImport req, DateOnly today)
        {
            // A null entry, a blank key or a repeated key throws at once instead of becoming an
            // issue. Keys are compared case-sensitively.
            var input = new Dictionary<string, ImpDebtInput>(StringComparer.Ordinal);
            foreach (var d in req.Debts ?? [])
                if (d is null || string.IsNullOrWhiteSpace(d.Key) || !input.TryAdd(d.Key, d))
                    throw Bad("INVALID_REQUEST", "Dette en double dans la demande", "دين مكرر في الطلب", 400);
            var issues = new List<ImpIssue>();

            // Merges the request override for this key, if any, with the computed defaults.
            // Without an override the debt keeps the given number and day, falls due that same day
            // and is unpaid.
            ImpDebtPlan make(string key, string kind, string party, string label, string labelAr,
                string number, DateOnly day, long net, long vat)
            {
                input.TryGetValue(key, out var p);
                // A blank override number falls back to the default, and the result then goes
                // through Rules.Text with an 80-character limit.
                var num = string.IsNullOrWhiteSpace(p?.Number) ? number : p.Number;
                num = Rules.Text(num, "N° de facture", 80);
                var d = p?.Day ?? day;
                // The due date defaults to the invoice day, so IMP_DUE can only come from an
                // explicit due date in the request.
                var due = p?.Due ?? d;
                if (due < d) issues.Add(new ImpIssue("IMP_DUE", "error",
                    $"« {party} » : l’échéance précède la facture.", $"« {party} »: الاستحقاق يسبق الفاتورة."));
                string? method = null, reference = null;
                if (p?.Paid == true)
                {
                    // The method is normalised first and then checked against Methods. A blank or
                    // unknown method becomes an issue, not an exception.
                    method = string.IsNullOrWhiteSpace(p.Method) ? null : PurchaseFinanceRules.PaymentMethod(p.Method);
                    if (method is null || !Methods.Contains(method))
                        issues.Add(new ImpIssue("IMP_PAY_METHOD", "error",
                            $"« {party} » : choisissez comment elle a été payée (espèces, virement ou chèque).",
                            $"« {party} »: اختر كيف دُفعت (نقدا، تحويل أو شيك)."));
                    // With no reference given, the payment reference becomes "Dossier " followed
                    // by the file number.
                    reference = string.IsNullOrWhiteSpace(p.Reference) ? "Dossier " + f.Number
                        : Rules.Text(p.Reference, "Référence du règlement", 80);
                }
                // Une TVA sans montant HT se corrige d'abord dans le dossier.
                if (net <= 0 && vat > 0)
                    issues.Add(new ImpIssue("IMP_VAT_ONLY", "error",
                        $"« {party} » : TVA sans montant HT. Corrigez le frais dans le dossier.",
                        $"« {party} »: رسم دون مبلغ خارج الرسم. صحح المصروف في الملف."));
                // Une facture d'un mois passé ne pourra plus être annulée après l'entrée en stock.
                if (d.Year * 12 + d.Month < today.Year * 12 + today.Month)
                    issues.Add(new ImpIssue("IMP_PAST_MONTH", "warn",
                        $"« {party} » : facture datée d’un mois passé ({d:MM/yyyy}). Après l’entrée en stock, " +
                        "elle ne pourra plus être annulée (mois déclaré) : vérifiez bien avant de confirmer.",
                        $"« {party} »: فاتورة بتاريخ شهر مضى ({d:MM/yyyy}). بعد الإدخال إلى المخزون لن يمكن إلغاؤها (شهر مصرح به): تحقق جيدا قبل التأكيد."));
                // The comparison uses the normalised method, so a raw input that normalises to
                // "Cash" also triggers this warning.
                if (p?.Paid == true && method == "Cash")
                    issues.Add(new ImpIssue("IMP_CASH_TODAY", "warn",
                        $"« {party} » : le règlement en espèces sera compté dans la caisse d’aujourd’hui.",
                        $"« {party} »: التسديد النقدي سيحسب في صندوق اليوم."));
                // An overflowing total throws OverflowException before Rules.Money checks the
                // amount.
                var total = checked(net + vat);
                Rules.Money(total);
                return new ImpDebtPlan(key, kind, party, label, labelAr, num, d, due,
                    net, vat, Bps(net, vat), total, p?.Paid == true, method, reference);
            }
            var list = new List<ImpDebtPlan>();
            // The arrival date, or today when there is none, is the default invoice day for the
            // supplier, for duties and for any charge without its own day.
            var day0 = f.Arrival ?? today;
            // The supplier debt is always first, carries no VAT and uses the file number as its
            // default invoice number.
            list.Add(make(ImpReceiveRules.SupplierKey, ImpReceiveRules.SupplierKey, f.SupplierName,
                "Marchandise importée", "سلع مستوردة", f.Number, day0, r.GoodsMinor, 0));
            // n counts only the charges that become debts, so default numbers stay consecutive.
            // Example: if the second of three charges is skipped, the others get F1 and F2.
            int n = 0;
            foreach (var c in f.Charges)
            {
                var rc = r.Charges.FirstOrDefault(x => x.ChargeId == c.Id);
                // A charge is skipped when it is included, absent from the result, not counted, or
                // when its amount plus VAT is not positive.
                if (c.Included || rc is null || !rc.Counted || rc.AmountMinor + rc.VatMinor <= 0) continue;
                n++;
                var natureOf = ImpRules.Natures.FirstOrDefault(x => x.Code == c.Nature);
                var label = ImpRules.Label(c);
                // The party is the charge's label. The default invoice number is the file number
                // with the -Fn suffix.
                list.Add(make(ChargeKey(c.Id), "charge", label,
                    natureOf.Fr ?? c.Nature, natureOf.Ar ?? c.Nature,
                    c.Invoice ?? $"{f.Number}-F{n}", c.Day ?? day0, rc.AmountMinor, rc.VatMinor));
            }
            // Duties give a debt only when they are positive, defaulting to the D10 number or to
            // the file number with "-D10".
            if (r.DutiesMinor > 0)
                list.Add(make(ImpReceiveRules.DutiesKey, ImpReceiveRules.DutiesKey, "Douanes",
                    "Droits et taxes D10", "الحقوق والرسوم (التصريح الجمركي)",
                    f.D10 ?? f.Number + "-D10", day0, r.DutiesMinor, 0));
            // This runs after every debt has been planned. An override for a skipped charge, or
            // for absent duties, throws like any unknown key.
            foreach (var key in input.Keys)
                if (!list.Any(d => d.Key == key))
                    throw Bad("INVALID_REQUEST", "Dette inconnue dans la demande", "دين غير معروف في الطلب", 400);
            // Errors and warnings come back together. The caller has to tell them apart by
            // severity.
            return (list, issues);
        }

        /// <summary>Le dossier après réception, sous contrôle de version.</summary>
        public static ImpFile MarkReceived(ImpFile f, int expectedVersion, ImpReceived received,
            Guid supplierId, IReadOnlyDictionary<Guid, Guid> chargeSuppliers, DateTimeOffset now, Guid by)
        {
            // Optimistic check: a stale version throws VERSION_CONFLICT (409) before the state is
            // looked at.
            if (f.Version != expectedVersion) throw Conflict();
            if (f.State != "computed")
                throw Bad("IMPORT_STATE", "Ce dossier n’est pas calculé", "هذا الملف غير محسوب", 409);
            // Returns a copy. Charges present in chargeSuppliers get that supplier id, and every
            // other charge is left as it was.
            return f with
            {
                Version = f.Version + 1,
                State = "received", Received = received, SupplierId = supplierId,
                Charges = f.Charges.Select(c => chargeSuppliers.TryGetValue(c.Id, out var s) ? c with { SupplierId = s } : c).ToArray(),
                UpdatedAt = now, UpdatedBy = by,
            };
        }

        /// <summary>Le dossier remis en « Calculé », sous contrôle de version.</summary>
        public static ImpFile MarkUnreceived(ImpFile f, int expectedVersion, string reason,
            DateTimeOffset now, Guid by, string byName)
        {
            if (f.Version != expectedVersion) throw Conflict();
            // Both the state and the presence of Received are required, because the undo entry
            // reads the order number from Received.
            if (f.State != "received" || f.Received is null)
                throw Bad("IMPORT_STATE", "Ce dossier n’est pas entré en stock", "هذا الملف لم يدخل المخزون", 409);
            // The order number is captured before Received is cleared, so the history still
            // records which stock entry was undone.
            var entry = new ImpUndo(now, byName, reason, f.Received.OrderNumber);
            return f with
            {
                Version = f.Version + 1,
                State = "computed", Received = null,
                Undone = (f.Undone ?? []).Append(entry).ToArray(),
                UpdatedAt = now, UpdatedBy = by,
            };
        }

        /// <summary>
        /// Passes the reason through Rules.Text under the cancellation-reason label with a
        /// 240-character limit.
        /// </summary>
        public static string Reason(string reason) => Rules.Text(reason, "Motif de l’annulation", 240);
        /// <summary>
        /// The 409 status and the reload hint are shared by both state transitions.
        /// </summary>
        static RuleException Conflict() => new("VERSION_CONFLICT",
            "Le dossier a changé entre-temps. Rechargez la page. / تغير الملف في الأثناء. أعد تحميل الصفحة.", 409);

        /// <summary>CODE court distinct pour un fournisseur créé sur la volée, à partir de
        /// son nom.</summary>
        public static string SupplierCode(string name, IEnumerable<string> taken)
        {
            // Taken codes are trimmed and upper-cased, and generated codes are upper-case, so
            // matching ignores case and surrounding spaces.
            var seen = new HashSet<string>(taken.Select(x => x.Trim().ToUpperInvariant()));
            // FormD splits accents off letters so that the marks can be dropped. Only ASCII
            // letters and digits remain, upper-cased, ten at most. Example: "Société Ômar" becomes
            // "SOCIETEOMA".
            var slug = new string(name.Normalize(System.Text.NormalizationForm.FormD)
                .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark)
                .Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).Take(10).ToArray());
            // A name with no ASCII letter or digit, such as an Arabic-only name, falls back to
            // "FOURN".
            var code = "IMP-" + (slug.Length > 0 ? slug : "FOURN");
            var code2 = code;
            // Suffixes start at 2 and count up until the code is free. Example: if IMP-ACME and
            // IMP-ACME-2 are taken, the result is IMP-ACME-3.
            for (var i = 2; seen.Contains(code2); i++) code2 = $"{code}-{i}";
            return code2;
        }

        /// <summary>Modes de règlement admis pour une dette d'import.</summary>
        public static readonly string[] Methods = ["Cash", "Transfer", "Cheque"];
    }
}
