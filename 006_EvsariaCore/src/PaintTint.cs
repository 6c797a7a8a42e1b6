/*
 * Validates and normalizes paint-tint domain records before they are used. Each public PtRules
 * method checks one record type against fixed regex masks and inclusive numeric ranges, in a fixed
 * order, so the first failing check decides the error. A failure throws RuleException with a code,
 * a bilingual French/Arabic message and status 422. Otherwise the method returns a copy whose text
 * fields have passed through Rules.Text with a label and a maximum length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

#region PT — domaine
namespace Evsaria.Core
{
	// ============================================================
	// Paint Tint — LOGIQUE MÉTIER.
	//  PtRules = CONTRÔLES D'ENTRÉE ; RuleException = erreurs métier (422).
	// ============================================================
// ---------- Vues ----------
	public sealed record PtClientDisc(Guid Customer, decimal Disc, string Addr);

	public sealed record PtRefillRequest(string Code, decimal Ml, string Lot);

	public sealed record PtShotRequest(string Code, decimal Target, decimal Grams);

	// ============ Production tintométrique (P/M/D -> table -> centrage) ============

	public sealed record PtProduceRequest(Guid TintId, decimal Vol, IReadOnlyList<PtDose> Recipe);

	public sealed record PtConvertRequest(Guid Id, decimal Total, string Text);

// ---------- Règles (contrôles d'entrée) ----------
	public static class PtRules
	{
		// Masques de saisie des codes, teintes, lots (L2688-07) et références nuancier.
		private static readonly Regex Hex = new(@"^#[0-9A-Fa-f]{6}$");
		/// <summary>
		/// Exactly one to three uppercase ASCII letters, so "ab" or "ABCD" is rejected.
		/// </summary>
		private static readonly Regex Code = new(@"^[A-Z]{1,3}$");
		private static readonly Regex LotRx = new(@"^L\d{4}-\d{2}$");
		/// <summary>
		/// The last alternative is broad: 2 to 5 uppercase letters, an optional space, then at
		/// least two word characters or hyphens. So "ABC 12" passes even without a RAL, NCS or ENAP
		/// prefix.
		/// </summary>
		private static readonly Regex RefRx = new(@"^(RAL \d{4}|NCS S \d{4}-[A-Z0-9]+|ENAP \d{3,4}|[A-Z]{2,5} ?[\w-]{2,})$");

		/// <summary>
		/// Both bounds are inclusive. Integer arguments such as CalEvery convert implicitly to
		/// decimal.
		/// </summary>
		private static void Range(decimal v, decimal min, decimal max, string label)
		{
			if (v < min || v > max) throw new RuleException("INVALID_VALUE", $"{label} : de {min} à {max}. / {label} : من {min} إلى {max}.", 422);
		}
		private static string T(string? v, string l, int m) => Rules.Text(v, l, m);
		/// <summary>
		/// A blank optional field becomes null instead of being rejected. Non-blank input gets the
		/// same check as required text.
		/// </summary>
		private static string? O(string? v, string l, int m) => string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, l, m);

		/// Texte MULTI-LIGNES : \r\n ramené à \n, \n et \t autorisés, aucun autre caractère de contrôle, requis et limité en longueur.
		public static string Multi(string? v, string l, int m)
		{
			// Null becomes empty and fails as required. CRLF is collapsed before the trim and the
			// length check, so each line break counts as one character. A lone "\r" is a control
			// character and is rejected.
			var s = (v ?? "").Replace("\r\n", "\n").Trim();
			if (s.Length == 0 || s.Length > m || s.Any(c => char.IsControl(c) && c != '\n' && c != '\t')) throw new RuleException("INVALID_TEXT", $"{l} : texte requis, limité à {m} caractères. / {l} : نص مطلوب، في حدود {m} حرفا.", 422);
			return s;
		}
		public static string? MultiOpt(string? v, string l, int m) => string.IsNullOrWhiteSpace(v) ? null : Multi(v, l, m);

		public static PtColorant Colorant(PtColorant k) // fiche colorant + historique (plafonné à 30)
		{
			if (!Code.IsMatch(k.Code ?? ""))
				throw new RuleException("INVALID_CODE", "Code colorant : 1 à 3 lettres majuscules. / رمز الملون: من 1 إلى 3 حروف كبيرة.", 422);
			if (!Hex.IsMatch(k.Hex ?? ""))
				throw new RuleException("INVALID_HEX", "Teinte d’affichage invalide. / لون العرض غير صالح.", 422);
			if (!LotRx.IsMatch(k.Lot ?? ""))
				throw new RuleException("INVALID_LOT", "Lot au format L2688-07. / الحصة بالصيغة L2688-07.", 422);
			Range(k.Cap, 500m, 5000m, "Capacité (ml)");
			// This runs after Cap is range-checked. The alert threshold must be at least 50 and
			// strictly below Cap, so Cap 500 allows 50 to 499.
			if (k.Min < 50 || k.Min >= k.Cap) throw new RuleException("INVALID_MIN", "Seuil d’alerte : de 50 ml à moins que la capacité. / عتبة التنبيه: من 50 مل إلى أقل من السعة.", 422);
			// Level may range from empty (0) to full (Cap).
			Range(k.Level, 0m, k.Cap, "Niveau (ml)");
			Range(k.Dens, 0.8m, 2.5m, "Densité");
			Range(k.PriceL, 100m, 50000m, "Coût au litre");
			Range(k.Factor, 0.8m, 1.2m, "Facteur de pompe");
			// A null history becomes empty. Only the last 30 entries by position are kept.
			return k with { Name = T(k.Name, "Nom", 60), Ar = T(k.Ar, "Nom arabe", 60), Refills = (k.Refills ?? Array.Empty<PtRefill>()).TakeLast(30).ToArray() };
		}

		public static PtCalib Calib(PtCalib c, DateOnly today)
		{
			// The caller supplies today, so a calibration dated after it is refused.
			if (c.Date > today) throw new RuleException("INVALID_DATE", "Date future. / تاريخ في المستقبل.", 422);
			Range(c.Target, 1m, 100m, "Volume demandé");
			Range(c.Meas, 0.1m, 200m, "Volume mesuré");
			return c with { Op = T(c.Op, "Opérateur", 40), Note = O(c.Note, "Remarque", 120) };
		}

		public static PtMachine Machine(PtMachine m)
		{
			Range(m.Res, 0.01m, 1m, "Résolution");
			Range(m.Tol, 0.5m, 5m, "Tolérance");
			Range(m.CalEvery, 7, 90, "Étalonnage (jours)");
			return m with { Machine = T(m.Machine, "Modèle de machine", 80), Sn = O(m.Sn, "N° de série", 40), Svc = O(m.Svc, "Téléphone", 20) };
		}

		public static PtProduct Product(PtProduct p)
		{
			Range(p.Rend, 2m, 20m, "Rendement");
			Range(p.P1, 50m, 100000m, "Prix 1 L");
			// P5 is optional. When set, it must be at least 100 and strictly below 5 × P1: with P1
			// = 1000, P5 must be under 5000.
			if (p.P5 is { } v5 && (v5 < 100m || v5 >= 5m * p.P1)) throw new RuleException("INVALID_PRICE", "Bidon 5 L : moins cher que 5 × 1 L. / دلو 5 لتر: أرخص من 5 × 1 لتر.", 422);
			// Without P5, the comparison is against 5 × P25 itself, so only the 500 floor limits
			// P25 then.
			if (p.P25 is { } v25 && (v25 < 500m || v25 >= 5m * (p.P5 ?? p.P25!.Value))) throw new RuleException("INVALID_PRICE", "Fût 25 L : moins cher que 5 × 5 L. / برميل 25 لتر: أرخص من 5 × 5 لتر.", 422);
			return p with { Name = T(p.Name, "Désignation", 80), Ar = T(p.Ar, "Désignation arabe", 80), Brand = T(p.Brand, "Marque", 40) };
		}

		public static PtTint Tint(PtTint t) // recette P/M/D
		{
			if (!RefRx.IsMatch(t.Ref ?? ""))
				throw new RuleException("INVALID_REF", "Référence nuancier : ex. RAL 9001, NCS S 1020-Y30R, ENAP 1045. / مرجع دليل الألوان: مثلا RAL 9001، NCS S 1020-Y30R، ENAP 1045.", 422);
			if (!Hex.IsMatch(t.Hex ?? "")) throw new RuleException("INVALID_HEX", "Aperçu invalide. / معاينة غير صالحة.", 422);
			// The base is case-sensitive and must be exactly one of the three letters.
			if (t.Base is not ("P" or "M" or "D")) throw new RuleException("INVALID_BASE", "Base P, M ou D. / القاعدة P أو M أو D.", 422);
			Range(t.Vol, 0.5m, 200m, "Volume (L)");
			var rec = (t.Recipe ?? Array.Empty<PtDose>()).ToArray();
			if (rec.Length < 1 || rec.Length > 6) throw new RuleException("INVALID_RECIPE", "Recette : 1 à 6 colorants. / الوصفة: من 1 إلى 6 ملونات.", 422);
			// Dose codes are compared with the default string comparison, so "AB" and "ab" count
			// as different codes.
			if (rec.Select(x => x.Code).Distinct().Count() != rec.Length) throw new RuleException("INVALID_RECIPE", "Colorant en double. / ملون مكرر.", 422);
			// Every dose is checked only after the count and uniqueness tests pass.
			foreach (var r in rec) Range(r.Ml, 0.01m, 2000m, "Dose (ml)");
			return t with { Chantier = T(t.Chantier, "Chantier", 80), Name = T(t.Name, "Nom de la teinte", 60), Ar = T(t.Ar, "Nom arabe", 60), Op = T(t.Op, "Opérateur", 40), Recipe = rec };
		}

		public static PtDraft Draft(PtDraft d)
		{
			Range(d.Waste, 0m, 30m, "Perte (%)");
			// An empty room list is accepted. More than 60 rooms fails before any room is checked.
			if (d.Rooms.Count > 60) throw new RuleException("TOO_MANY", "Trop de pièces. / قطع كثيرة جدا.", 422);
			foreach (var r in d.Rooms)
			{
				Range(r.S, 0m, 5000m, "Surface");
				// The coat count is an integer from 1 to 3.
				Range(r.C, 1, 3, "Couches");
				if (r.Kind is not ("mur" or "plafond" or "facade" or "boiserie")) throw new RuleException("INVALID_KIND", "Support inconnu. / سطح غير معروف.", 422);
			}
			// Client, phone and site are only trimmed here, with null turned into an empty string.
			// Unlike Quote, they are not required.
			return d with { Client = (d.Client ?? "").Trim(), Phone = (d.Phone ?? "").Trim(), Chantier = (d.Chantier ?? "").Trim(), Rooms = d.Rooms.Select(r => r with { N = T(r.N, "Pièce", 60), Note = O(r.Note, "Remarque", 120) }).ToArray() };
		}

		public static PtQuote Quote(PtQuote q) // devis
		{
			// The status is case-sensitive and must be one of four fixed values.
			if (q.Status is not ("brouillon" or "envoye" or "accepte" or "refuse"))
				throw new RuleException("INVALID_STATUS", "Statut inconnu. / حالة غير معروفة.", 422);
			Range(q.Valid, 7, 90, "Validité");
			Range(q.Disc, 0m, 20m, "Remise");
			// Conditions and quote body are optional multi-line text, limited to 400 and 8000
			// characters.
			return q with { Client = T(q.Client, "Client", 80), Phone = T(q.Phone, "Téléphone", 20), Chantier = T(q.Chantier, "Chantier", 80), Addr = O(q.Addr, "Adresse", 160), Note = MultiOpt(q.Note, "Conditions", 400), Text = MultiOpt(q.Text, "Devis", 8000) };
		}
	
	}
	#endregion
}
