/*
 * Imports an export from the older Evsaria into a database that must not yet hold products, sales,
 * customers or suppliers, inside one unit of work. ImportAsync runs its sections in a fixed order:
 * products, customers and suppliers, sales, customer payments, customer balances, purchases,
 * supplier payments, supplier balances, stock vouchers, quotes, expenses and employees. Later
 * sections read lookups that earlier ones store on the ImportRun, and they spend the open dues
 * kept in openSales and openInvoices. Notes, counts and checks gather in a Ctx. Totals read back
 * from the store are compared with expected ones, and the work is committed only when essai is
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class RepriseWinDev
{
	/// <summary>
	/// Rejects the run, before opening any transaction, when the caller is not a manager or any
	/// Document or Facture row is dated in the future. Inside the transaction it also rejects a
	/// database that already holds data. With essai true the whole import still runs and produces
	/// the report, but CommitAsync is never called.
	/// </summary>
	public async Task<RepriseReport> ImportAsync(WinDevExport x, Scope scope, bool essai, CancellationToken ct)
	{
		// The ImportRun holds the state that this method shares with the run's helper methods; its
		// lookups stay null until the matching section fills them.
		var run = new ImportRun(x, ct);
		if (scope.Role != Role.Manager)
		{
			throw new RuleException("FORBIDDEN", "La reprise de l’ancien Evsaria est réservée au responsable. / استرجاع بيانات Evsaria القديم خاص بالمسؤول.", 403);
		}
		// Every record is written under ImportUser instead of the caller's user id; the caller's
		// own scope is still used for the role check and for DeviceId on stock vouchers.
		var importScope = scope with { UserId = ImportUser };
		// The clock is read once. The same instant is the fallback date for undated rows, the time
		// of opening stock moves, reorder rules and HR events, the report time and the source of
		// the audit id.
		var now = clock.GetUtcNow();
		var ctx = new Ctx();
		// Problems the export reader already found are reported first, as warnings.
		foreach (var problem in x.Problems)
		{
			ctx.Warn(problem);
		}

		// A date equal to limit (the cash day of now plus one day) is accepted; a row dated one
		// day after limit is refused.
		var limit = CashDayRules.Day(now).AddDays(1);
		var future = new List<string>();
		// Only these two tables are checked for future dates; other tables with dates are not
		// tested here.
		foreach (var (table, label, idColumn) in new[] { ("Document", "Document", "IDDocument"), ("Facture", "Facture", "IDFacture") })
		{
			foreach (var row in x[table])
			{
				if (row.Date("Date") is { } date && date > limit)
				{
					future.Add($"{label} n° {row.S("Numéro")} ({idColumn} {row.Id(idColumn)}) du {date:dd/MM/yyyy}");
				}
			}
		}
		// The message lists up to 10 documents and Details carries up to 50, while Count always
		// gives the full number.
		if (future.Count > 0)
		{
			throw new RuleException("REPRISE_FUTURE_DATE",
				$"{future.Count} document(s) de l’ancien logiciel sont datés dans le futur (après le {limit:dd/MM/yyyy}) : corrigez leur date dans l’ancien logiciel (ou la date du PC), puis relancez la reprise. {string.Join(" ; ", future.Take(10))}{(future.Count > 10 ? " …" : "")} / {future.Count} وثيقة مؤرخة في المستقبل: صحح تاريخها في البرنامج القديم ثم أعد الاسترجاع.",
				409)
			{
				Details = new { Count = future.Count, Documents = future.Take(50).ToArray() }
			};
		}

		// The transaction is disposed when the using block ends, including when a RuleException is
		// thrown further down.
		run.tx = await factory.BeginAsync(importScope, ct);
		await using (run.tx)
		{
			// The named lock is taken before the emptiness check, so the check and all the writes
			// that follow run while the lock is held.
			await run.tx.LockAsync("reprise-windev", ct);
			var diagnostic = await run.tx.DiagnoseAsync(ct);
			// Any product, sale, customer or supplier already present refuses the import with a
			// 409.
			if (diagnostic.Products > 0 || diagnostic.Sales > 0
				|| (await run.tx.CustomersAsync(ct)).Count > 0
				|| (await run.tx.SuppliersAsync(ct)).Count > 0)
			{
				throw new RuleException("REPRISE_NOT_EMPTY", "La reprise se fait dans une base neuve : celle-ci contient déjà des articles, des clients, des fournisseurs ou des ventes. Installez Evsaria sur une base vide (ou restaurez une sauvegarde vide), puis recommencez. / الاسترجاع يتم في قاعدة جديدة: هذه القاعدة تحتوي مسبقا على مواد أو زبائن أو موردين أو مبيعات. ثبّت Evsaria على قاعدة فارغة (أو استعد نسخة احتياطية فارغة)، ثم أعد المحاولة.", 409);
			}
			// Optional sections (reorder rules, expenses, HR, quotes, credits, payment batches,
			// stock vouchers) run only when their table is in this result.
			var tables = await run.tx.ExistingTablesAsync(["reorder_rules", "expenses", "hr_employees", "hr_contracts", "quotes", "customer_credits", "customer_payment_batches", "stock_documents"], ct);

			// Articles
			var units = x["Unité"].ToDictionary(r => r.Id("IDUnité"), r => Clip(r.S("Unite_p"), 16));
			// Only the first row of each family id is kept, so duplicate ids never throw here;
			// run.Family reads this map.
			run.famRows = x["FamilleProduit"].GroupBy(r => r.Id("IDFamilleProduit")).ToDictionary(g => g.Key, g => g.First());
			// Maps each legacy tariff id to a display name that is unique when compared
			// case-insensitively; tariffNames counts how often each name has been seen.
			var tariffs = new Dictionary<long, string>();
			var tariffNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			// Rows are taken in id order, so the lowest id keeps the plain name. Three types named
			// "Gros", "gros" and "Gros" with ids 1, 2 and 3 become "Gros", "gros 2" and "Gros 3".
			foreach (var row in x["TypeTarifs"].OrderBy(r => r.Id("IDTypeTarifs")))
			{
				var name = Clip(row.S("Libellé"), 50);
				// An empty label falls back to "Tarif " plus the id, and that fallback then goes
				// through the same duplicate numbering.
				if (name.Length == 0)
				{
					name = "Tarif " + row.Id("IDTypeTarifs");
				}
				var n = tariffNames[name] = tariffNames.GetValueOrDefault(name) + 1;
				tariffs[row.Id("IDTypeTarifs")] = n == 1 ? name : $"{name} {n}";
			}
			if (tariffNames.Values.Any(v => v > 1))
			{
				ctx.Info("Certains tarifs portaient le même nom dans l’ancien logiciel : ils sont numérotés (« Gros », « Gros 2 »…). / بعض التعريفات كانت تحمل نفس الاسم في البرنامج القديم: تم ترقيمها (« Gros »، « Gros 2 »…).");
			}
			// Price rows for each product, read inside the product loop by product id.
			var tariffRows = x["TypeTarif_Produit"].GroupBy(r => r.Id("IDProduit")).ToDictionary(g => g.Key, g => g.ToList());
			// Codes from both barcode tables are merged. Rows with no product id or an empty code
			// are dropped before grouping.
			var barcodes = x["CodeBarre"].Concat(x["Liste_code_barre"])
				.Where(r => r.Id("IDProduit") != 0 && r.S("CodeBarre").Length > 0)
				.GroupBy(r => r.Id("IDProduit"))
				.ToDictionary(g => g.Key, g => g.Select(r => r.S("CodeBarre")).ToList());

			// Keyed by legacy IDProduit. Later sections turn document lines, stock vouchers and
			// quote lines into products through this map.
			run.products = new Dictionary<long, Product>();
			// Holds references after Rules.Normalize, so two references that normalize to the same
			// text count as duplicates.
			var references = new HashSet<string>();
			var barcodeSet = new HashSet<string>();
			// Counters feed only the notes and warnings written after the loop.
			int negative = 0, unnamed = 0, reorders = 0, tariffed = 0, cartons = 0, untracked = 0;
			long stockValue = 0;
			// The table is looked up once, outside the loop, instead of once per product.
			var hasReorder = tables.Contains("reorder_rules");
			foreach (var row in x["Produit"])
			{
				var id = row.Id("IDProduit");
				// An id of 0 is skipped, and so is any repeated id, so the first row for an id
				// wins.
				if (id == 0 || run.products.ContainsKey(id))
				{
					continue;
				}
				var reference = Clip(row.S("Reference"), 80);
				// An empty or duplicate reference falls back to the legacy id. If that text is
				// also taken, it falls back to "ANC" plus the id. For example, product 42 with an
				// already used reference "A1" becomes "42", or "ANC42" if another product already
				// uses "42".
				if (reference.Length == 0 || !references.Add(Rules.Normalize(reference)))
				{
					reference = id.ToString();
					if (!references.Add(Rules.Normalize(reference)))
					{
						reference = "ANC" + id;
					}
					references.Add(Rules.Normalize(reference));
				}
				var name = Clip(row.S("Libellé"), 180);
				if (name.Length == 0)
				{
					name = "Article n° " + id;
					unnamed++;
				}
				// A missing unit id, or a unit whose label is empty, gives "pièce".
				var unit = units.TryGetValue(row.Id("IDUnité"), out var known) && known.Length > 0 ? known : "pièce";
				// When the export has no GestionStock column, every product is stock-tracked. When
				// the column is present, its flag decides.
				var track = !row.Has("GestionStock") || row.Flag("GestionStock");
				if (!track)
				{
					untracked++;
				}
				// Negative sale and purchase prices are floored to 0.
				var price = Math.Max(0, row.Minor("PrixVente"));
				var cost = Math.Max(0, row.Minor("PrixAchat"));
				// Every product carries its legacy id as a "legacy" identifier with source
				// "windev", in addition to any codes added below.
				var identifiers = new List<Identifier> { new Identifier("legacy", id.ToString(), "windev") };
				foreach (var raw in barcodes.GetValueOrDefault(id) ?? [])
				{
					var code = Clip(raw, 60);
					if (code.Length == 0)
					{
						continue;
					}
					// A code becomes a barcode only when it is all ASCII digits, has at least 4
					// characters, and its normalized form has not been taken by an earlier
					// product. "12345" on a first product is a barcode; the same code on a second
					// product, or "AB12", is kept as a legacy "code" identifier.
					if (code.All(char.IsAsciiDigit) && code.Length >= 4 && barcodeSet.Add(Rules.Normalize(code)))
					{
						identifiers.Add(new Identifier("barcode", code, ""));
					}
					else
					{
						identifiers.Add(new Identifier("legacy", code, "code"));
					}
				}
				// Stays null unless at least one row has a known tariff and a positive price, so
				// tariffed counts only products with real tariff prices.
				List<ProductTariff> productTariffs = null;
				foreach (var tariffRow in tariffRows.GetValueOrDefault(id) ?? [])
				{
					if (tariffs.TryGetValue(tariffRow.Id("IDTypeTarifs"), out var tariffName) && tariffRow.Minor("PrixVente") > 0)
					{
						productTariffs ??= new List<ProductTariff>();
						// A second row for the same tariff name is ignored; the first price wins.
						if (productTariffs.All(z => z.Name != tariffName))
						{
							productTariffs.Add(new ProductTariff(tariffName, tariffRow.Minor("PrixVente")));
						}
					}
				}
				if (productTariffs != null)
				{
					tariffed++;
				}
				List<ProductPackaging> packagings = null;
				// Quantities in Milli use 1000 for one unit, so only cartons of more than one unit
				// are kept: 12 per carton is 12000. A carton price of 0 or less is stored as null.
				var perCarton = row.Milli("QtéParColis");
				if (perCarton > 1000)
				{
					long? cartonPrice = row.Minor("PrixVenteColis") <= 0 ? null : row.Minor("PrixVenteColis");
					packagings = new List<ProductPackaging>(1) { new ProductPackaging("Carton", perCarton, null, cartonPrice, null, null, null) };
					cartons++;
				}
				// A null family leaves the product with no classification.
				var family = run.Family(row.Id("IDFamilleProduit"));
				var product = new Product(Id("produit", id), reference, name, unit, track, price, cost, 0, 1, identifiers,
					family == null ? null : new ProductClassification(family, null, null, null),
					productTariffs, null, false, packagings, null, null, null, null);
				await run.tx.AddProductAsync(product, ct);
				// The product is registered only after AddProductAsync succeeds, so later lookups
				// find only stored products.
				run.products[id] = product;

				// Only a positive quantity on a tracked product becomes an "Opening" movement,
				// capped at Rules.MaxQuantity. The expected stock value adds qty × cost / 1000
				// with overflow checks: 2500 (2.5 units) at cost 400 adds 1000.
				var qty = row.Milli("Qté");
				if (track && qty > 0)
				{
					await run.tx.AdjustStockAsync(new Movement(Id("stock", id), product.Id, product.Id, "Opening", Math.Min(qty, Rules.MaxQuantity), now, null), ct);
					stockValue += checked(qty * cost) / 1000;
				}
				else if (track && qty < 0)
				{
					// Negative legacy stock is not moved; the product starts at 0 and is counted
					// for the inventory warning.
					negative++;
				}

				// A reorder rule is saved only when its table exists, the product is tracked and
				// the alert level is positive. The second quantity is twice the alert, so an alert
				// of 5000 gives 10000.
				var alert = row.Milli("QtéAlerte");
				if (hasReorder && track && alert > 0)
				{
					await run.tx.SaveReorderRuleAsync(new ReorderRule(product.Id, alert, checked(alert * 2), null, 1, now, ImportUser), ct);
					reorders++;
				}
			}
			// Families are counted as the distinct family values among the imported products, not
			// as rows of FamilleProduit.
			ctx.Counts.Add(new RepriseCount("Articles", run.products.Count, null));
			ctx.Counts.Add(new RepriseCount("Familles", run.products.Values.Select(p => p.Classification?.Family).Where(f => f != null).Distinct().Count(), null));
			if (tariffs.Count > 0)
			{
				ctx.Counts.Add(new RepriseCount("Tarifs (Gros, Demi-gros…) / التعريفات (الجملة، نصف الجملة…)", tariffs.Count, null));
			}
			if (tariffed > 0)
			{
				ctx.Info($"{tariffed} article(s) ont des prix par tarif. / {tariffed} مادة لها أسعار حسب التعريفة.");
			}
			if (cartons > 0)
			{
				ctx.Info($"{cartons} article(s) ont un conditionnement en carton. / {cartons} مادة لها تعبئة بالكرتون.");
			}
			if (reorders > 0)
			{
				ctx.Info($"{reorders} seuil(s) d’alerte de stock repris. / تم استرجاع {reorders} عتبة تنبيه للمخزون.");
			}
			if (untracked > 0)
			{
				ctx.Info($"{untracked} article(s) sans suivi de stock (services, prestations). / {untracked} مادة بدون متابعة المخزون (خدمات).");
			}
			if (negative > 0)
			{
				ctx.Warn($"{negative} article(s) avaient un stock négatif dans l’ancien logiciel : leur stock de départ est 0. Faites un inventaire de ces articles. / {negative} مادة كان مخزونها سالبا في البرنامج القديم: مخزونها الابتدائي 0. قم بجرد هذه المواد.");
			}
			if (unnamed > 0)
			{
				ctx.Warn($"{unnamed} article(s) sans nom ont reçu le nom « Article n° … ». / {unnamed} مادة بدون اسم أخذت الاسم « Article n° … ».");
			}
			// This note about VAT is added on every run, whatever the data.
			ctx.Info("Les prix sont repris sans TVA (prix affichés de l’ancien logiciel). Si vous facturez la TVA, réglez-la dans la fiche des articles concernés. / استُرجعت الأسعار بدون الرسم على القيمة المضافة (الأسعار المعروضة في البرنامج القديم). إذا كنت تفوتر الرسم، اضبطه في بطاقة المواد المعنية.");
			// run.free is cleared before the document sections; from here on they get the
			// free-line product only through run.FreeProductAsync.
			run.free = null;

			// Clients et fournisseurs
			var tiers = x["Tiers"].GroupBy(r => r.Id("IDTiers")).ToDictionary(g => g.Key, g => g.First());
			// Activity labels are stored on the run for its helper methods; this method does not
			// read them directly.
			run.activity = x["ActiviteClient"].ToDictionary(r => r.Id("IDActivitéClient"), r => Clip(r.S("Libellé"), 80));
			// The same Document table is filtered by Type below: 1 for sales, 3 for purchases, 2
			// for stock entries and 4 for stock exits.
			var documents = x["Document"];
			// Lines are grouped by document and kept in NuméroOrdre order, with IDLigneDocument
			// breaking ties, so rebuilt documents keep their line order.
			run.lines = x["LigneDocument"].GroupBy(r => r.Id("IDDocument"))
				.ToDictionary(g => g.Key, g => g.OrderBy(l => l.Id("NuméroOrdre")).ThenBy(l => l.Id("IDLigneDocument")).ToList());
			run.customers = new Dictionary<long, Customer>();
			run.suppliers = new Dictionary<long, Supplier>();
			run.codes = new HashSet<string>();
			// Tiers with at least one sale document that still has a positive Reste; such a tiers
			// is never dropped as a counter customer.
			var owing = documents.Where(d => d.Id("Type") == 1 && d.Minor("Reste") > 0).Select(d => d.Id("IDTiers")).ToHashSet();
			var counter = 0;
			// Tiers that appear on purchase documents. They become suppliers even when their type
			// is not 2.
			var buyers = documents.Where(d => d.Id("Type") == 3).Select(d => d.Id("IDTiers")).ToHashSet();
			run.dualSuppliers = new HashSet<long>();
			// Tiers are taken in id order. A type 1 counter customer with zero Solde and nothing
			// owed is skipped, so its sales are stored with no customer. Other type 1 rows become
			// customers, and also suppliers when they appear on purchases.
			foreach (var (tiersId, row) in tiers.OrderBy(k => k.Key))
			{
				var type = row.Id("Type");
				var name = Clip(row.S("Nom"), 160);
				if (type == 1)
				{
					if (IsCounterCustomer(row) && row.Minor("Solde") == 0 && !owing.Contains(tiersId))
					{
						counter++;
						continue;
					}
					var customer = new Customer(Id("client", tiersId), run.Code(row.S("Codeclient"), "CL", tiersId),
						name.Length > 0 ? name : "Client n° " + tiersId, 1, run.Contact(row),
						tariffs.GetValueOrDefault(row.Id("IDTypeTarifs")), false);
					await run.tx.AddCustomerAsync(customer, ct);
					run.customers[tiersId] = customer;
					if (buyers.Contains(tiersId))
					{
						// The same legacy id is then registered on both sides. dualSuppliers later
						// makes the supplier balance follow the purchase detail instead of Solde.
						await run.AddSupplierAsync(tiersId, row, name);
						run.dualSuppliers.Add(tiersId);
					}
				}
				else if (type == 2 || buyers.Contains(tiersId))
				{
					// Rows of type 2, and rows of any other type that appear on purchases, become
					// suppliers only.
					await run.AddSupplierAsync(tiersId, row, name);
				}
			}
			if (run.dualSuppliers.Count > 0)
			{
				ctx.Info($"{run.dualSuppliers.Count} client(s) de l’ancien logiciel avaient aussi des achats : ils sont repris aussi comme fournisseurs, sous le même nom (leurs règlements restent côté client). / {run.dualSuppliers.Count} زبون في البرنامج القديم كانت لهم مشتريات أيضا: استُرجعوا أيضا كموردين بنفس الاسم (تسديداتهم تبقى في جانب الزبون).");
			}
			ctx.Counts.Add(new RepriseCount("Clients", run.customers.Count, null));
			ctx.Counts.Add(new RepriseCount("Fournisseurs", run.suppliers.Count, null));
			if (counter > 0)
			{
				ctx.Info("Le « Client comptoir » de l’ancien logiciel devient la vente sans client (ticket de caisse). / « زبون الشباك » في البرنامج القديم يصبح البيع بدون زبون (تذكرة).");
			}

			// Ventes
			var freeDocs = 0;
			// Remaining due per customer for each credit sale. Customer payments lower it first,
			// then the balance section reads it and changes it.
			var openSales = new Dictionary<Guid, List<Open>>();
			// Both sums add the same total for each non-cancelled sale; they feed the revenue
			// check.
			long salesExpected = 0, salesImported = 0;
			int salesCount = 0, returns = 0;
			var saleNumbers = new HashSet<string>();
			// Date range over sales and purchases. It is used for the report period, for dating
			// balance openings and as the fallback hire date.
			DateOnly? first = null, last = null;
			// Sorted on the raw Date and Heure text, then on id, so documents with the same stamp
			// keep a stable order.
			foreach (var row in documents.Where(d => d.Id("Type") == 1).OrderBy(d => d.S("Date")).ThenBy(d => d.S("Heure")).ThenBy(d => d.Id("IDDocument")))
			{
				// An undated sale is placed on the current UTC day.
				var day = row.Date("Date") ?? DateOnly.FromDateTime(now.UtcDateTime);
				var at = WinDevRow.At(day, row.Time("Heure"));
				first = first is null || day < first ? day : first;
				last = last is null || day > last ? day : last;
				var docId = row.Id("IDDocument");
				// Total is floored at 0 and due is clamped to the range 0 to total. With total
				// 5000, a Reste of 7000 gives due 5000 and a Reste of -200 gives due 0.
				var total = Math.Max(0, row.Minor("Total"));
				var due = Math.Clamp(row.Minor("Reste"), 0, total);
				// Null for an unknown tiers and for a skipped counter customer, which turns the
				// sale into a sale with no customer.
				var customer = run.customers.GetValueOrDefault(row.Id("IDTiers"));
				var lines = await run.LinesAsync(docId, false);
				var detail = lines.Sum(l => l.TotalMinor);
				// A missing difference goes onto the free product as one line of quantity 1000.
				// With total 10000 and lines summing to 8500, a line of 1500 is added. With no
				// lines at all, the line carries the whole total.
				if (lines.Count == 0 || detail < total)
				{
					var free = await run.FreeProductAsync();
					lines.Add(new SaleLine(free.Id, free.Reference, lines.Count == 0 ? "Vente reprise sans détail" : "Écart de reprise", free.Unit, 1000, total - detail, 0, total - detail, 0, total - detail, false, null, 0, null, 0, 0, null, null, null, null, null));
					freeDocs++;
				}
				// When the lines sum to more than the total, the surplus becomes the discount:
				// lines of 10500 for a total of 10000 give a discount of 500.
				var discount = Math.Max(0, lines.Sum(l => l.TotalMinor) - total);
				// The number is Prefix plus Numéro padded to five digits. A clash appends the
				// document id, so a second number 42 from document 917 becomes Prefix +
				// "00042-917".
				var number = $"{Prefix}{row.Id("Numéro"):00000}";
				if (!saleNumbers.Add(number))
				{
					number = number + "-" + docId;
					saleNumbers.Add(number);
				}
				// A DocRetour document is stored as a Cancelled sale with every payment amount at
				// 0, and it is left out of the sales counts and totals.
				var cancelled = row.Flag("DocRetour");
				// The due stays on the sale, but with no customer it gets no open entry, so no
				// payment can later be applied to it.
				if (due > 0 && customer is null && !cancelled)
				{
					ctx.Warn($"Vente {number} : reste dû de {Money(due)} sans client connu. Le reste dû est repris sur la vente, sans client. / البيع {number}: باقي {Money(due)} بدون زبون معروف. استُرجع الباقي على البيع، بدون زبون.");
				}
				// paid is total minus due, so with total 10000 and Reste 2500 paid is 7500.
				// Versement can only raise the amount received above paid, and Rendu is floored at
				// 0.
				var paid = cancelled ? 0 : total - due;
				var totals = new Totals(total, 0, total,
					cancelled ? 0 : Math.Max(paid, row.Minor("Versement")),
					paid,
					cancelled ? 0 : Math.Max(0, row.Minor("Rendu")),
					cancelled ? 0 : due,
					discount, null);
				var saleId = Id("vente", docId);
				var basketId = Id("panier", docId);
				// A draft with the same lines is saved first under basketId, and the sale then
				// points to that basket.
				await run.tx.SaveDraftAsync(new Draft(basketId, 2, "Posted", customer?.Name,
					lines.Select(l => new BasketLine(l.ProductId, l.QuantityMilli, 1, null, 0, null, 0, null, null, null)).ToList(),
					customer?.Id, null, 0, 0, null, 0), ct);
				Guid? cancelId = cancelled ? Id("annulation", docId) : null;
				var sale = new Sale(saleId, basketId, number, at, customer?.Name, cancelled ? "Cancelled" : "Posted", lines, totals,
					cancelId, cancelled ? "Retour (ancien Evsaria)" : null, customer?.Id, null, null, null, null, "Cash", 0, null,
					0, 0, 0, 0, 0, null, null, null, null, null, null, 0, null, null, 0, 0, null, 0, null, 0, null, false);
				await run.tx.SaveSaleAsync(sale, ct);
				// Every sale is chained right after it is saved, cancelled sales included.
				await Commerce.ChainSaleAsync(run.tx, "ticket", sale, ct);
				if (cancelled)
				{
					returns++;
					continue;
				}
				salesCount++;
				salesExpected += total;
				salesImported += total;
				if (paid > 0)
				{
					// The paid part is stored as a single cash payment at the sale's time.
					await run.tx.AddPaymentAsync(new Payment(Id("reglement-vente", docId), saleId, paid, "Cash", at, null, 0, null, null, null, false, false), ct);
				}
				// Only a known customer's positive due becomes an open entry, in the order the
				// sales were imported.
				if (due > 0 && customer is not null)
				{
					if (!openSales.TryGetValue(customer.Id, out var open))
					{
						open = openSales[customer.Id] = new List<Open>();
					}
					open.Add(new Open(saleId, number, at, due));
				}
			}
			ctx.Counts.Add(new RepriseCount("Ventes", salesCount, salesImported));
			if (returns > 0)
			{
				ctx.Counts.Add(new RepriseCount("Retours (ventes annulées) / الإرجاعات (المبيعات الملغاة)", returns, null));
			}

			// Règlements des clients
			var payments = x["VersementTiers"];
			var customerPayments = 0;
			long applied = 0, advances = 0;
			// When the batch table is missing, allocations are still stored as payments, only
			// without a batch.
			var hasBatches = tables.Contains("customer_payment_batches");
			// The run.customers indexer below throws KeyNotFoundException for a tiers that is not
			// an imported customer. Rows are taken in order of the date text, time text and id.
			foreach (var row in payments.Where(run.IsCustomerPayment).OrderBy(v => v.S("Date")).ThenBy(v => v.S("HeureAjout")).ThenBy(v => v.Id("IDVersementTiers")))
			{
				var customer = run.customers[row.Id("IDTiers")];
				var amount = row.Minor("Montant");
				// A zero or negative payment is skipped and not counted.
				if (amount <= 0)
				{
					continue;
				}
				var at = WinDevRow.At(row.Date("Date") ?? DateOnly.FromDateTime(now.UtcDateTime), row.Time("HeureAjout"));
				var open = openSales.GetValueOrDefault(customer.Id) ?? [];
				var left = amount;
				var allocations = new List<CustomerPaymentAllocation>();
				var batchId = Id("versement", row.Id("IDVersementTiers"));
				// Total still due before this payment, kept for the batch record.
				var before = open.Sum(o => o.Due);
				var part = 0;
				// Open sales are paid in PaymentOrder order, then oldest first. With dues of 4000
				// and 5000, a payment of 6000 covers 4000 and 2000 and leaves 3000 due. A payment
				// of 12000 leaves 3000 unapplied, which is counted as an advance.
				foreach (var doc in open.Where(o => o.Due > 0).OrderBy(o => PaymentOrder(o, at)).ThenBy(o => o.At))
				{
					if (left == 0)
					{
						break;
					}
					var share = Math.Min(left, doc.Due);
					allocations.Add(new CustomerPaymentAllocation(Id("versement-part", $"{row.Id("IDVersementTiers")}|{part++}"), doc.SaleId, doc.Number, share, doc.Due, doc.Due - share));
					// Open is a reference type (the loop variable is changed in place), so this
					// lowers the due stored in openSales and the balance section sees it.
					doc.Due -= share;
					left -= share;
				}
				// A batch is written only when something was allocated. It records the applied
				// amount and the due before and after.
				if (allocations.Count > 0 && hasBatches)
				{
					var note = row.S("Note");
					await run.tx.AddCustomerPaymentBatchAsync(new CustomerPaymentBatch(batchId, customer.Id, customer.Code, customer.Name,
						amount - left, "Cash", at, before, before - (amount - left), allocations, Array.Empty<Receivable>(), 0,
						Clip("Ancien Evsaria" + (note is { Length: > 0 } ? " — " + note : ""), 80), null), ct);
				}
				Guid? batch = hasBatches ? batchId : null;
				foreach (var allocation in allocations)
				{
					// One cash payment per allocation, linked to the batch when one exists.
					await run.tx.AddPaymentAsync(new Payment(allocation.PaymentId, allocation.SaleId, allocation.AmountMinor, "Cash", at, batch, 0, null, null, null, false, false), ct);
				}
				// Counted once something above 0 is paid, even when nothing could be allocated.
				customerPayments++;
				applied += amount - left;
				advances += left;
			}
			if (customerPayments > 0)
			{
				ctx.Counts.Add(new RepriseCount("Règlements de clients / تسديدات الزبائن", customerPayments, applied));
			}

			// Soldes des clients
			long expectedCustomers = 0;
			int openings = 0, adjustments = 0;
			// Expected balance per customer, compared in the checks with what the store reports.
			var expectedByCustomer = new Dictionary<Guid, long>();
			var hasCredits = tables.Contains("customer_credits");
			foreach (var (tiersId, customer) in run.customers)
			{
				// The Solde is floored at 0. A negative Solde, meaning the customer had paid in
				// advance, is only reported as a warning.
				var balance = Math.Max(0, tiers[tiersId].Minor("Solde"));
				var open = openSales.GetValueOrDefault(customer.Id) ?? [];
				// detail is what the imported sales still leave owing, after customer payments.
				var detail = open.Sum(o => o.Due);
				if (tiers[tiersId].Minor("Solde") < 0)
				{
					ctx.Warn($"Client {customer.Code} : solde créditeur de {Money(-tiers[tiersId].Minor("Solde"))} dans l’ancien logiciel (avance du client), non repris. Notez-le sur sa fiche. / الزبون {customer.Code}: رصيد دائن بـ {Money(-tiers[tiersId].Minor("Solde"))} في البرنامج القديم (تسبيق من الزبون)، لم يسترجع. سجّله في بطاقته.");
				}
				// A Solde above the detail adds a "Solde antérieur" sale for the gap, dated at
				// midnight on the first imported day, or at now when nothing was dated. A Solde of
				// 12000 against a detail of 9000 gives a 3000 sale.
				if (balance > detail)
				{
					var gap = balance - detail;
					var free = await run.FreeProductAsync();
					var saleId = Id("solde-anterieur", tiersId);
					var basketId = Id("solde-anterieur-panier", tiersId);
					var at = first.HasValue ? WinDevRow.At(first.Value, new TimeOnly(0, 0)) : now;
					var line = new SaleLine(free.Id, free.Reference, "Solde antérieur (reprise ancien Evsaria)", free.Unit, 1000, gap, 0, gap, 0, gap, false, null, 0, null, 0, 0, null, null, null, null, null);
					await run.tx.SaveDraftAsync(new Draft(basketId, 2, "Posted", customer.Name,
						[new BasketLine(free.Id, 1000, 1, null, 0, null, 0, null, null, null)],
						customer.Id, null, 0, 0, null, 0), ct);
					var sale = new Sale(saleId, basketId, "ANC-SOLDE-" + customer.Code, at, customer.Name, "Posted", [line],
						new Totals(gap, 0, gap, 0, 0, 0, gap, 0, null),
						null, null, customer.Id, null, null, null, null, "Cash", 0, null,
						0, 0, 0, 0, 0, null, null, null, null, null, null, 0, null, null, 0, 0, null, 0, null, 0, null, false);
					await run.tx.SaveSaleAsync(sale, ct);
					await Commerce.ChainSaleAsync(run.tx, "ticket", sale, ct);
					open.Add(new Open(saleId, "ANC-SOLDE-" + customer.Code, at, gap));
					openings++;
				}
				else if (balance < detail && hasCredits)
				{
					// When the Solde is below the detail and the credit table exists, credits
					// cancel the excess, starting from the newest open sales. A Solde of 2000
					// against open dues of 1000 (newer) and 4000 gives credits of 1000 and 2000.
					var excess = detail - balance;
					var part = 0;
					foreach (var doc in open.Where(o => o.Due > 0).OrderByDescending(o => o.At))
					{
						if (excess == 0)
						{
							break;
						}
						var share = Math.Min(excess, doc.Due);
						var free = await run.FreeProductAsync();
						// The credit id uses part before it is incremented and the number uses it
						// after, so the first credit has id "tiers|0" and number ending "-1".
						var creditId = Id("avoir-reprise", $"{tiersId}|{part}");
						var credit = new CustomerCredit(creditId, doc.SaleId, customer.Id, $"{Prefix}AV-{customer.Code}-{++part}",
							"Ajustement de reprise", "Écart entre le détail et le solde de l’ancien Evsaria", now, ImportUser,
							[new SaleLine(free.Id, free.Reference, "Ajustement de reprise", free.Unit, 1000, share, 0, share, 0, share, false, null, 0, null, 0, 0, null, null, null, null, null)],
							share);
						await run.tx.AddCustomerCreditAsync(credit, ct);
						await Commerce.ChainCreditAsync(run.tx, credit, ct);
						doc.Due -= share;
						excess -= share;
						adjustments++;
					}
				}
				// The expected total always uses the floored Solde, whether or not a gap could be
				// closed.
				expectedCustomers += balance;
				expectedByCustomer[customer.Id] = balance;
			}
			if (openings > 0)
			{
				ctx.Info($"{openings} client(s) avaient un solde sans détail suffisant (solde initial, anciennes ventes) : il est repris en « Solde antérieur ». / {openings} زبون كان لهم رصيد بدون تفاصيل كافية (رصيد افتتاحي، مبيعات قديمة): استُرجع كـ « Solde antérieur ».");
			}
			if (adjustments > 0)
			{
				ctx.Warn($"{adjustments} ajustement(s) (avoirs « Ajustement de reprise ») alignent les soldes de clients sur l’ancien logiciel, dont le détail donnait un montant plus élevé. / {adjustments} تعديل (إشعارات دائنة « Ajustement de reprise ») تطابق أرصدة الزبائن مع البرنامج القديم، الذي كانت تفاصيله تعطي مبلغا أكبر.");
			}
			if (advances > 0)
			{
				ctx.Warn(Money(advances) + " de versements clients dépassaient les ventes à crédit : ces avances ne sont pas reprises. / " + Money(advances) + " من دفعات الزبائن كانت تتجاوز المبيعات بالدين: هذه التسبيقات لم تسترجع.");
			}

			// Achats
			var openInvoices = new Dictionary<Guid, List<OpenInvoice>>();
			// Purchase-side counters. supplierPaid also collects the supplier versements applied
			// later.
			int purchases = 0, supplierPayments = 0;
			long purchasesTotal = 0, supplierPaid = 0;
			var purchaseNumbers = new HashSet<string>();
			// Purchases are rebuilt from Type 3 documents, in the same order as sales.
			foreach (var row in documents.Where(d => d.Id("Type") == 3).OrderBy(d => d.S("Date")).ThenBy(d => d.S("Heure")).ThenBy(d => d.Id("IDDocument")))
			{
				var docId = row.Id("IDDocument");
				var supplier = run.suppliers.GetValueOrDefault(row.Id("IDTiers"));
				// Numbered like sales but with an "A" after Prefix. The number is reserved before
				// the supplier check, so skipped purchases still take up their number.
				var number = $"{Prefix}A{row.Id("Numéro"):00000}";
				if (!purchaseNumbers.Add(number))
				{
					number = number + "-" + docId;
					purchaseNumbers.Add(number);
				}
				if (supplier is null)
				{
					ctx.Warn($"Achat {number} : fournisseur introuvable, achat non repris. / الشراء {number}: المورد غير موجود، لم يسترجع الشراء.");
					continue;
				}
				var day = row.Date("Date") ?? DateOnly.FromDateTime(now.UtcDateTime);
				var at = WinDevRow.At(day, row.Time("Heure"));
				// Purchases also widen the first and last dates.
				first = first is null || day < first ? day : first;
				last = last is null || day > last ? day : last;
				var total = Math.Max(0, row.Minor("Total"));
				var due = Math.Clamp(row.Minor("Reste"), 0, total);
				var lines = await run.LinesAsync(docId, true);
				var detail = lines.Sum(l => l.TotalMinor);
				// The same free-product rule as for sales applies to missing or short lines, and
				// it adds to the same freeDocs count.
				if (lines.Count == 0 || detail < total)
				{
					var free = await run.FreeProductAsync();
					lines.Add(new SaleLine(free.Id, free.Reference, lines.Count == 0 ? "Achat repris sans détail" : "Écart de reprise", free.Unit, 1000, total - detail, 0, total - detail, 0, total - detail, false, null, 0, null, 0, 0, null, null, null, null, null));
					freeDocs++;
				}
				// Each purchase becomes an order marked Received, a receipt and a supplier
				// invoice, all sharing the document's number and time.
				var orderId = Id("commande", docId);
				await run.tx.AddPurchaseOrderAsync(new PurchaseOrder(orderId, number, supplier.Id, supplier.Name, at, "Received", 1,
					lines.Select(l => new PurchaseOrderLine(l.ProductId, l.Reference, l.Name, l.Unit, l.QuantityMilli, l.PriceMinor, 0)).ToList(),
					null), ct);
				await run.tx.AddPurchaseReceiptAsync(new PurchaseReceipt(Id("reception", docId), orderId, supplier.Id, at, number,
					lines.Select(l => new ReceiptLine(l.ProductId, l.QuantityMilli, l.PriceMinor)).ToList(),
					null), ct);
				var paid = total - due;
				// Status is Paid when paid equals total (a zero total included), PartiallyPaid
				// when something was paid, and Unpaid otherwise.
				var invoice = new SupplierInvoice(Id("facture-achat", docId), number, supplier.Id, orderId, at, at,
					paid == total ? "Paid" : paid > 0 ? "PartiallyPaid" : "Unpaid", 1,
					lines.Select(l => new SupplierInvoiceLine(l.ProductId, l.QuantityMilli, l.PriceMinor, 0, l.TotalMinor, 0, l.TotalMinor)).ToList(),
					total, paid, null, null, null, 0);
				await run.tx.AddSupplierInvoiceAsync(invoice, ct);
				if (paid > 0)
				{
					await run.tx.AddSupplierPaymentAsync(new SupplierPayment(Id("reglement-achat", docId), supplier.Id, invoice.Id, at, paid, "Cash", number, null, null), ct);
					supplierPaid += paid;
					supplierPayments++;
				}
				// Each invoice enters the supplier's open list, including fully paid ones; the
				// allocation loop below skips entries with no due.
				if (!openInvoices.TryGetValue(supplier.Id, out var open))
				{
					open = openInvoices[supplier.Id] = new List<OpenInvoice>();
				}
				open.Add(new OpenInvoice(invoice));
				purchases++;
				purchasesTotal += total;
			}
			ctx.Counts.Add(new RepriseCount("Achats", purchases, purchasesTotal));

			// Règlements aux fournisseurs
			long supplierAdvances = 0;
			var supplierVersements = 0;
			// run.suppliers throws KeyNotFoundException for a tiers that is not an imported
			// supplier. Rows are ordered by date text and id only.
			foreach (var row in payments.Where(run.IsSupplierPayment).OrderBy(v => v.S("Date")).ThenBy(v => v.Id("IDVersementTiers")))
			{
				var supplier = run.suppliers[row.Id("IDTiers")];
				var amount = row.Minor("Montant");
				if (amount <= 0)
				{
					continue;
				}
				var at = WinDevRow.At(row.Date("Date") ?? DateOnly.FromDateTime(now.UtcDateTime), row.Time("HeureAjout"));
				var left = amount;
				var part = 0;
				// Payments go to the invoices with the earliest dates first. Anything left after
				// all the dues is counted as an advance.
				foreach (var open in (openInvoices.GetValueOrDefault(supplier.Id) ?? []).Where(o => o.Due > 0).OrderBy(o => o.Invoice.InvoiceDate))
				{
					if (left == 0)
					{
						break;
					}
					var share = Math.Min(left, open.Due);
					var paymentId = Id("versement-fournisseur", $"{row.Id("IDVersementTiers")}|{part++}");
					var note = row.S("Note");
					await run.tx.AddSupplierPaymentAsync(new SupplierPayment(paymentId, supplier.Id, open.Invoice.Id, at, share, "Cash",
						Clip("Ancien Evsaria" + (note is { Length: > 0 } ? " — " + note : ""), 80), null, null), ct);
					// Each share updates the invoice with the old version as the expected one and
					// the version plus 1. An invoice of 10000 with 7000 paid at version 1 takes
					// 3000 and becomes Paid at version 2.
					var paid = open.Invoice.PaidMinor + share;
					var updated = open.Invoice with
					{
						PaidMinor = paid,
						Status = paid == open.Invoice.TotalMinor ? "Paid" : "PartiallyPaid",
						Version = open.Invoice.Version + 1
					};
					await run.tx.UpdateSupplierInvoiceAsync(updated, open.Invoice.Version, ct);
					// Replacing the invoice keeps the next share and the balance section working
					// from the new PaidMinor and Version.
					open.Invoice = updated;
					left -= share;
				}
				supplierVersements++;
				supplierPaid += amount - left;
				supplierAdvances += left;
			}
			// Counts both payments made at purchase time and later supplier versements.
			if (supplierPayments + supplierVersements > 0)
			{
				ctx.Counts.Add(new RepriseCount("Règlements aux fournisseurs / التسديدات للموردين", supplierPayments + supplierVersements, supplierPaid));
			}

			// Soldes des fournisseurs
			long expectedSuppliers = 0;
			var supplierOpenings = 0;
			var expectedBySupplier = new Dictionary<Guid, long>();
			foreach (var (tiersId, supplier) in run.suppliers)
			{
				var open = openInvoices.GetValueOrDefault(supplier.Id) ?? [];
				var detail = open.Sum(o => o.Due);
				// For a customer who is also a supplier, Solde belongs to the customer side, so
				// the expected supplier balance is just the detail and no gap or warning can come
				// up.
				var balance = run.dualSuppliers.Contains(tiersId) ? detail : Math.Max(0, tiers[tiersId].Minor("Solde"));
				// A gap adds an order and an unpaid invoice named "ANC-SOLDE-" plus the code, with
				// no receipt.
				if (balance > detail)
				{
					var gap = balance - detail;
					var free = await run.FreeProductAsync();
					var orderId = Id("solde-fournisseur-commande", tiersId);
					var at = first.HasValue ? WinDevRow.At(first.Value, new TimeOnly(0, 0)) : now;
					var number = "ANC-SOLDE-" + supplier.Code;
					await run.tx.AddPurchaseOrderAsync(new PurchaseOrder(orderId, number, supplier.Id, supplier.Name, at, "Received", 1,
						[new PurchaseOrderLine(free.Id, free.Reference, "Solde antérieur (reprise)", free.Unit, 1000, gap, 0)],
						null), ct);
					var invoice = new SupplierInvoice(Id("solde-fournisseur", tiersId), number, supplier.Id, orderId, at, at, "Unpaid", 1,
						[new SupplierInvoiceLine(free.Id, 1000, gap, 0, gap, 0, gap)],
						gap, 0, null, null, null, 0);
					await run.tx.AddSupplierInvoiceAsync(invoice, ct);
					open.Add(new OpenInvoice(invoice));
					supplierOpenings++;
				}
				else if (balance < detail)
				{
					// A supplier detail above the Solde is only warned about; unlike customers,
					// nothing is changed to cancel it.
					ctx.Warn($"Fournisseur {supplier.Code} : solde de {Money(balance)} dans l’ancien logiciel, mais {Money(detail)} d’après le détail des achats et versements. Vérifiez son relevé. / المورد {supplier.Code}: رصيد {Money(balance)} في البرنامج القديم، لكن {Money(detail)} حسب تفاصيل المشتريات والدفعات. تحقق من كشف حسابه.");
				}
				expectedSuppliers += balance;
				expectedBySupplier[supplier.Id] = balance;
			}
			if (supplierOpenings > 0)
			{
				ctx.Info($"{supplierOpenings} fournisseur(s) avaient un solde sans détail suffisant : il est repris en « Solde antérieur ». / {supplierOpenings} مورد كان لهم رصيد بدون تفاصيل كافية: استُرجع كـ « Solde antérieur ».");
			}
			if (supplierAdvances > 0)
			{
				ctx.Warn(Money(supplierAdvances) + " de versements aux fournisseurs dépassaient les achats à crédit : ces avances ne sont pas reprises. / " + Money(supplierAdvances) + " من الدفعات للموردين كانت تتجاوز المشتريات بالدين: هذه التسبيقات لم تسترجع.");
			}

			// Bons d'entrée et de sortie
			if (tables.Contains("stock_documents"))
			{
				// Each voucher is stored as history, and only when the stock_documents table
				// exists.
				var stockDocs = 0;
				// Type 2 is a stock entry and Type 4 a stock exit.
				foreach (var row in documents.Where(d => d.Id("Type") is 2 or 4).OrderBy(d => d.S("Date")).ThenBy(d => d.Id("IDDocument")))
				{
					var entry = row.Id("Type") == 2;
					var at = WinDevRow.At(row.Date("Date") ?? DateOnly.FromDateTime(now.UtcDateTime), row.Time("Heure"));
					var docLines = new List<StockDocumentLine>();
					foreach (var line in run.lines.GetValueOrDefault(row.Id("IDDocument")) ?? [])
					{
						var qty = line.Milli("Qté");
						// Only lines with a positive quantity and a known product are kept. The
						// quantity is negative for exits, so 3000 out becomes -3000.
						if (qty > 0 && run.products.TryGetValue(line.Id("IDProduit"), out var product))
						{
							docLines.Add(new StockDocumentLine(product.Id, product.Reference, product.Name, product.Unit, 1, 0, 0, 0, entry ? qty : -qty));
						}
					}
					// A voucher with no usable line is skipped and not counted.
					if (docLines.Count == 0)
					{
						continue;
					}
					await run.tx.AddStockDocumentAsync(new StockDocument(Id("bon-stock", row.Id("IDDocument")), entry ? "Receipt" : "Issue", at, ImportUser, scope.DeviceId,
						$"Ancien Evsaria — bon {(entry ? "d’entrée" : "de sortie")} n° {row.Id("Numéro")}",
						docLines, null, null, null), ct);
					stockDocs++;
				}
				if (stockDocs > 0)
				{
					ctx.Counts.Add(new RepriseCount("Bons d’entrée et de sortie de stock (historique) / وصولات دخول وخروج المخزون (السجل)", stockDocs, null));
				}
			}

			// Factures et devis
			var invoices = x["Facture"];
			// Invoice lines are grouped by IDFacture and kept in NuméroOrdre order.
			var invoiceLines = x["LigneFacture"].GroupBy(r => r.Id("IDFacture")).ToDictionary(g => g.Key, g => g.OrderBy(l => l.Id("NuméroOrdre")).ToList());
			var quotes = 0;
			var notRecreated = new List<string>();
			var quoteNumbers = new HashSet<string>();
			foreach (var row in invoices.OrderBy(f => f.S("Date")).ThenBy(f => f.Id("IDFacture")))
			{
				var kind = Clip(row.S("Type_facture"), 30);
				// Only rows whose Type_facture key starts with "devis" or "proforma" become
				// quotes. Every other invoice is listed as not recreated, with its number, date
				// and TotalTTC.
				if (!WinDevRow.Key(kind).StartsWith("devis") && !WinDevRow.Key(kind).StartsWith("proforma"))
				{
					notRecreated.Add($"{(kind.Length > 0 ? kind : "Facture")} n° {row.S("Numéro")} du {row.Date("Date"):dd/MM/yyyy} ({Money(row.Minor("TotalTTC"))})");
					continue;
				}
				if (!tables.Contains("quotes"))
				{
					// break ends the whole loop, so when there is no quotes table, rows after the
					// first quote are neither imported nor listed.
					break;
				}
				// Quotes are matched on IDClient. A quote whose client was not imported is listed
				// and skipped.
				var customer = run.customers.GetValueOrDefault(row.Id("IDClient"));
				if (customer is null)
				{
					notRecreated.Add("Devis n° " + row.S("Numéro") + " (client inconnu)");
					continue;
				}
				// Quotes get a fixed noon time on their date.
				var at = WinDevRow.At(row.Date("Date") ?? DateOnly.FromDateTime(now.UtcDateTime), new TimeOnly(12, 0));
				var lines = new List<SaleLine>();
				foreach (var line in invoiceLines.GetValueOrDefault(row.Id("IDFacture")) ?? [])
				{
					var qty = line.Milli("Qté");
					if (qty <= 0)
					{
						continue;
					}
					// Unknown products fall back to the free product, and the line keeps its
					// Désignation when that is not empty.
					var product = run.products.TryGetValue(line.Id("IDProduit"), out var known) ? known : await run.FreeProductAsync();
					var total = line.Minor("TotalHT");
					var label = Clip(line.S("Désignation"), 180);
					lines.Add(new SaleLine(product.Id, product.Reference, label.Length > 0 ? label : product.Name, product.Unit, qty, line.Minor("PrixVente"), 0, total, 0, total, product.TrackStock, null, 0, null, 0, 0, null, null, null, null, null));
				}
				// A quote with no line of positive quantity is dropped without a note.
				if (lines.Count == 0)
				{
					continue;
				}
				// Line totals come from TotalHT, while the quote header uses TotalTTC for both
				// amounts.
				var totalTtc = row.Minor("TotalTTC");
				var number = $"{Prefix}D{row.Id("Numéro"):00000}";
				if (!quoteNumbers.Add(number))
				{
					number = number + "-" + row.Id("IDFacture");
					quoteNumbers.Add(number);
				}
				// The quote is Issued and valid for 30 days from its date.
				await run.tx.AddQuoteAsync(new Quote(Id("devis", row.Id("IDFacture")), number, 1, "Issued", customer.Id, customer.Name, at, at.AddDays(30),
					lines.Select(l => new BasketLine(l.ProductId, l.QuantityMilli, 1, null, 0, null, 0, null, null, null)).ToList(),
					lines, new QuoteTotals(totalTtc, 0, totalTtc, null),
					null, null, null, null, null, null, null, null, null, null, null, null, null,
					false, null, null, null, null, 0), ct);
				quotes++;
			}
			if (quotes > 0)
			{
				ctx.Counts.Add(new RepriseCount("Devis", quotes, null));
			}
			if (notRecreated.Count > 0)
			{
				// Up to 12 invoices are named in the note, followed by an ellipsis when there are
				// more.
				ctx.NotImported.Add($"Factures imprimées séparément ({notRecreated.Count}) : leurs ventes sont déjà reprises ; les factures elles-mêmes ne sont pas recréées — "
					+ string.Join(" ; ", notRecreated.Take(12))
					+ (notRecreated.Count > 12 ? " ; …" : "")
					+ $". / فواتير مطبوعة على حدة ({notRecreated.Count}): مبيعاتها مسترجعة، لكن الفواتير نفسها لا يعاد إنشاؤها.");
			}

			// Dépenses
			if (tables.Contains("expenses"))
			{
				// Category labels by id. Unknown or empty ones fall back to "Divers".
				var chargeTypes = x["TypeCharge"].ToDictionary(r => r.Id("IDTypeCharge"), r => Clip(r.S("Libellé"), 80));
				var expenses = 0;
				long expensesTotal = 0;
				foreach (var row in x["Charge"].OrderBy(r => r.S("Date")).ThenBy(r => r.Id("IDCharge")))
				{
					// Expenses of zero or less are skipped.
					var amount = row.Minor("Montant");
					if (amount <= 0)
					{
						continue;
					}
					var day = row.Date("Date") ?? DateOnly.FromDateTime(now.UtcDateTime);
					var at = WinDevRow.At(day, row.Time("HeureAjout"));
					var type = chargeTypes.GetValueOrDefault(row.Id("IDTypeCharge"));
					var category = type is { Length: > 0 } ? type : "Divers";
					var label = Clip(row.S("Libellé"), 120);
					var note = Clip(row.S("Note"), 120);
					// The label (or the category when the label is empty) and the note are joined
					// with " — ", dropping empty parts and exact duplicates. An empty label,
					// category "Loyer" and note "Loyer" give "Loyer".
					var description = Clip(string.Join(" — ", new[] { label.Length > 0 ? label : category, note }.Where(z => z.Length > 0).Distinct()), 180);
					// Each expense is stored as already paid in cash, with Create, Approve and Pay
					// events all at the same moment.
					await run.tx.SaveExpenseAsync(new Expense(Id("depense", row.Id("IDCharge")), 3, description, category, amount, "Paid", "Cash", at,
						[
							new ExpenseEvent("Create", ImportUser, at, "Reprise ancien Evsaria", null, null),
							new ExpenseEvent("Approve", ImportUser, at, null, null, null),
							new ExpenseEvent("Pay", ImportUser, at, null, null, null)
						],
						day, null, null, null), ct);
					expenses++;
					expensesTotal += amount;
				}
				if (expenses > 0)
				{
					ctx.Counts.Add(new RepriseCount("Dépenses", expenses, expensesTotal));
				}
			}

			// Salariés
			if (tables.Contains("hr_employees"))
			{
				var employees = 0;
				var matricules = new HashSet<string>();
				foreach (var row in x["Employe"])
				{
					// The matricule is cut to 18 characters, uppercased, and only ASCII letters,
					// digits, '-' and '_' are kept.
					var matricule = new string(Clip(row.S("Matricule"), 18).ToUpperInvariant().Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_').ToArray());
					if (matricule.Length == 0)
					{
						// An empty matricule gets "E" plus the next employee number.
						matricule = "E" + (employees + 1);
					}
					// Leading E's are removed and a single E is put back, so "12" and "EE12" both
					// become "E12".
					matricule = "E" + matricule.TrimStart('E');
					if (matricule.Length > 20)
					{
						matricule = matricule.Substring(0, 20);
					}
					// A duplicate is cut to 17 characters and given "-" plus the set size. A
					// second "E12" when five matricules are taken becomes "E12-5", and the loop
					// tries again until the value is unique.
					while (!matricules.Add(matricule))
					{
						matricule = Clip(matricule, 17) + "-" + matricules.Count;
					}
					// The hire date falls back to the first imported document date, then to today.
					var hired = row.Date("DateEmbauche") ?? first ?? DateOnly.FromDateTime(now.UtcDateTime);
					// With no ETAT column every employee is active. An inactive employee is marked
					// Left as of today.
					var active = !row.Has("ETAT") || row.Flag("ETAT");
					var employeeId = Id("salarie", matricule);
					var children = row.Id("NombreEnfants");
					var cnas = Clip(row.S("CNAS"), 30);
					var firstName = Clip(row.S("Prenom"), 80);
					var lastName = Clip(row.S("Nom"), 80);
					var position = Clip(row.S("Poste"), 80);
					DateOnly? leftOn = active ? null : DateOnly.FromDateTime(now.UtcDateTime);
					// Child counts are kept only from 1 to 29; anything else is stored as null.
					int? childCount = children <= 0 || children >= 30 ? null : (int)children;
					await run.tx.SaveEmployeeAsync(new Employee(employeeId, 1, matricule,
						firstName is { Length: > 0 } ? firstName : "—",
						lastName is { Length: > 0 } ? lastName : "Salarié " + matricule,
						position is { Length: > 0 } ? position : null,
						null, null, hired, active ? "Active" : "Left", leftOn, 30, now,
						[new HrEvent("Create", ImportUser, now, "Reprise ancien Evsaria")],
						new EmployeeIdentity(null, row.Date("DateNaissance"), null, null, cnas.Length > 0 && cnas != "0" ? cnas : null, null, null, childCount, null)), ct);

					// The salary is the monthly salary, else the base salary, else the daily
					// salary × 26. A daily 2000 gives 52000.
					var salary = row.Minor("salaire_m") > 0 ? row.Minor("salaire_m")
						: row.Minor("SalaireDeBase") > 0 ? row.Minor("SalaireDeBase")
						: row.Minor("salaire_j") * 26;
					// A contract is created only for active employees with a positive salary when
					// the contracts table exists.
					if (active && salary > 0 && tables.Contains("hr_contracts"))
					{
						// daily is true only when the salary came from the daily rate, and it adds
						// a note asking for a check.
						var daily = row.Minor("salaire_m") <= 0 && row.Minor("SalaireDeBase") <= 0;
						await run.tx.SaveContractAsync(new EmploymentContract(Id("contrat", matricule), 1, employeeId, "CDI",
							position is { Length: > 0 } ? position : "Salarié", hired, null, salary, "Active", now,
							[new HrEvent("Create", ImportUser, now, "Reprise ancien Evsaria" + (daily ? " (salaire journalier × 26)" : ""))]), ct);
						if (daily)
						{
							ctx.Info($"Salarié {matricule} : payé à la journée dans l’ancien logiciel ; le salaire mensuel du contrat est le salaire journalier × 26 jours. Vérifiez-le. / الموظف {matricule}: كان يتقاضى أجرا يوميا في البرنامج القديم؛ الأجر الشهري في العقد هو الأجر اليومي × 26 يوما. تحقق منه.");
						}
					}
					employees++;
				}
				if (employees > 0)
				{
					ctx.Counts.Add(new RepriseCount("Salariés", employees, null));
				}
			}

			// Non repris
			var misc = payments.Where(run.IsOtherPayment).ToList();
			// Payments that are neither customer nor supplier payments, as run.IsOtherPayment
			// decides, are only summed into a note, with negative amounts counted as 0.
			if (misc.Count > 0)
			{
				ctx.NotImported.Add($"Versements divers sans client ni fournisseur ({misc.Count}, {Money(misc.Sum(v => Math.Max(0, v.Minor("Montant"))))}) : apports, retraits ou remboursements de caisse. Ils restent consultables dans l’ancien logiciel. / دفعات متنوعة بدون زبون ولا مورد ({misc.Count}، {Money(misc.Sum(v => Math.Max(0, v.Minor("Montant"))))}): إيداعات أو سحوبات أو تعويضات من الصندوق. تبقى قابلة للاطلاع في البرنامج القديم.");
			}
			if (x["POINTAGE"].Count > 0)
			{
				ctx.NotImported.Add($"Pointages des salariés ({x["POINTAGE"].Count} jour(s)). / تسجيلات حضور الموظفين ({x["POINTAGE"].Count} يوم).");
			}
			if (x["zakat"].Count > 0)
			{
				ctx.NotImported.Add($"Calculs de zakat ({x["zakat"].Count}). / حسابات الزكاة ({x["zakat"].Count}).");
			}
			if (x["Utilisateur"].Count > 0)
			{
				ctx.NotImported.Add("Comptes utilisateurs et mots de passe de l’ancien logiciel : créez les comptes dans Réglages › Utilisateurs. / حسابات المستخدمين وكلمات السر في البرنامج القديم: أنشئ الحسابات في الإعدادات › المستخدمون.");
			}
			if (freeDocs > 0)
			{
				ctx.Info($"{freeDocs} document(s) avaient des lignes sans article ou un total sans détail : ces montants sont sur l’article « Article libre (reprise) ». / {freeDocs} وثيقة كانت فيها أسطر بدون مادة أو مجموع بدون تفاصيل: هذه المبالغ على المادة « Article libre (reprise) ».");
			}
			// Counted over every LigneDocument row, whatever the type of its document.
			var freeLines = x["LigneDocument"].Count(run.IsFreeLine);
			if (freeLines > 0)
			{
				ctx.Info($"{freeLines} ligne(s) de documents portaient un article libre ou supprimé : elles gardent leur désignation, sur l’article « Article libre (reprise) ». / {freeLines} سطر في الوثائق كان يحمل مادة حرة أو محذوفة: تحتفظ بتسميتها، على المادة « Article libre (reprise) ».");
			}
			// Lists the tables run.IsOtherTable reports, with French and Arabic names taken from
			// the run.
			var others = x.Tables.Where(run.IsOtherTable).ToList();
			if (others.Count > 0)
			{
				ctx.NotImported.Add("Autres tables non reprises : " + string.Join(", ", others.Select(run.TableFr)) + ". / جداول أخرى لم تسترجع: " + string.Join("، ", others.Select(run.TableAr)) + ".");
			}

			// Contrôles
			long actualCustomers = 0;
			// Each customer's balance is worked out again from the store: for every sale, its
			// payments and active credits go through CustomerCreditRules.Due.
			var matchingCustomers = 0;
			foreach (var customer in run.customers.Values)
			{
				long due = 0;
				foreach (var sale in await run.tx.CustomerSalesAsync(customer.Id, ct))
				{
					var paid = (await run.tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
					var credited = hasCredits ? (await run.tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(z => z.TotalMinor) : 0;
					due += CustomerCreditRules.Due(sale, paid, credited);
				}
				actualCustomers += due;
				// A customer matches only when the recomputed due equals the expected balance
				// exactly.
				if (due == expectedByCustomer[customer.Id])
				{
					matchingCustomers++;
				}
			}
			long actualSuppliers = 0;
			var matchingSuppliers = 0;
			foreach (var supplier in run.suppliers.Values)
			{
				// A supplier's balance is invoice totals minus paid amounts, minus supplier
				// credits.
				var due = (await run.tx.SupplierInvoicesAsync(supplier.Id, ct)).Sum(i => i.TotalMinor - i.PaidMinor);
				var balance = due - (await run.tx.SupplierCreditsAsync(supplier.Id, ct)).Sum(z => z.AmountMinor);
				actualSuppliers += balance;
				if (balance == expectedBySupplier[supplier.Id])
				{
					matchingSuppliers++;
				}
			}
			long stockNow = 0;
			// The current stock is valued like the opening value (quantity × cost / 1000, with
			// overflow checks), using tracked products only.
			foreach (var product in run.products.Values)
			{
				if (!product.TrackStock)
				{
					continue;
				}
				stockNow += checked(await run.tx.StockAsync(product.Id, ct) * product.CostMinor) / 1000;
			}
			// Insert at 0 puts the revenue check ahead of any checks already in ctx.
			ctx.Checks.Insert(0, new RepriseCheck("Chiffre d’affaires des ventes / رقم أعمال المبيعات", salesExpected, salesImported, salesExpected == salesImported, null));
			ctx.Checks.Add(new RepriseCheck("Soldes des clients / أرصدة الزبائن", expectedCustomers, actualCustomers, matchingCustomers == run.customers.Count,
				$"{matchingCustomers} client(s) sur {run.customers.Count} au même solde / {matchingCustomers} زبون من {run.customers.Count} بنفس الرصيد"));
			ctx.Checks.Add(new RepriseCheck("Soldes des fournisseurs / أرصدة الموردين", expectedSuppliers, actualSuppliers, matchingSuppliers == run.suppliers.Count,
				$"{matchingSuppliers} fournisseur(s) sur {run.suppliers.Count} au même solde / {matchingSuppliers} مورد من {run.suppliers.Count} بنفس الرصيد"));
			ctx.Checks.Add(new RepriseCheck("Valeur du stock au prix d’achat / قيمة المخزون بسعر الشراء", stockValue, stockNow, stockValue == stockNow,
				"stock de départ = stock actuel de l’ancien logiciel (négatifs mis à 0) / المخزون الابتدائي = المخزون الحالي في البرنامج القديم (السالب جُعل 0)"));

			// The report states whether this was a trial and gives the first–last period, or null
			// when nothing was dated.
			var report = new RepriseReport(essai, !essai, now, ctx.Counts, ctx.Checks, ctx.Notes, ctx.NotImported,
				first.HasValue ? $"{first:dd/MM/yyyy} – {last:dd/MM/yyyy}" : null);
			// Only a real run writes the audit entry and commits. A trial returns the report and
			// leaves the transaction uncommitted when the using block ends.
			if (!essai)
			{
				await run.tx.AuditAsync("reprise.windev", Id("reprise", now.ToUnixTimeMilliseconds()), ct);
				await run.tx.CommitAsync(ct);
			}
			return report;
		}
	}

	private sealed partial class ImportRun
	{
		/// <summary>
		/// The export being imported, read by the helper methods.
		/// </summary>
		public readonly WinDevExport x;
		public readonly CancellationToken ct;
		/// <summary>
		/// Assigned in ImportAsync once the transaction is open; every write goes through it.
		/// </summary>
		public IUnitOfWork tx;
		/// <summary>
		/// First row per family id, read by Family.
		/// </summary>
		public Dictionary<long, WinDevRow> famRows;
		/// <summary>
		/// Imported products by legacy IDProduit, filled in the product loop.
		/// </summary>
		public Dictionary<long, Product> products;
		/// <summary>
		/// Cleared before the document sections; reached through FreeProductAsync.
		/// </summary>
		public Product free;
		public Dictionary<long, string> activity;
		/// <summary>
		/// Lines by IDDocument, in line order; read by LinesAsync and by the stock vouchers.
		/// </summary>
		public Dictionary<long, List<WinDevRow>> lines;
		/// <summary>
		/// Imported customers by legacy IDTiers; counter customers are left out.
		/// </summary>
		public Dictionary<long, Customer> customers;
		/// <summary>
		/// Suppliers by legacy IDTiers, added through AddSupplierAsync.
		/// </summary>
		public Dictionary<long, Supplier> suppliers;
		/// <summary>
		/// Starts empty before the tiers loop, in which Code is called.
		/// </summary>
		public HashSet<string> codes;
		/// <summary>
		/// Customers also imported as suppliers; their supplier balance follows the purchase
		/// detail.
		/// </summary>
		public HashSet<long> dualSuppliers;

		/// <summary>
		/// Sets only the export and the token. Every other field stays null until ImportAsync fills
		/// it, so helpers must not run before their section.
		/// </summary>
		public ImportRun(WinDevExport x, CancellationToken ct)
		{
			this.x = x;
			this.ct = ct;
		}
	}
}
