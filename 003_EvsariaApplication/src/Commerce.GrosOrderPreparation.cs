using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
	async Task<(OrderLogistics, Guid)> DoLogisticsResolveAsync(IUnitOfWork tx, GrosPrepAction request, CancellationToken ct)
	{
		await RequireLogisticsAsync(tx, ct);

		// Take the lock before reading.
		await tx.LockAsync($"gros-order:{request.OrderId}", ct);

		// Read only after the lock, so the version check below sees the latest saved state.
		var l = await tx.OrderLogisticsAsync(request.OrderId, true, ct)
			?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
		// Optimistic check: a client that loaded version 4 while the row is now 5 gets a 409 and
		// must reload.
		if (l.Version != request.ExpectedVersion)
			throw new RuleException("VERSION_CONFLICT", "La commande a changé entre-temps. Rechargez la page. / تغيرت الطلبية في الأثناء. أعد تحميل الصفحة.", 409);
		if (l.Delivery != "wait")
			throw new RuleException("ORDER_CLOSED", "Cette commande est déjà livrée ou annulée. / هذه الطلبية سلمت أو ألغيت مسبقا.", 409);

		var order = await tx.CustomerOrderAsync(l.OrderId, false, ct)
			?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
		// The new record starts as a copy with Version + 1; the save passes l.Version as the
		// expected value.
		var l2 = l with { Version = l.Version + 1 };
		// A picker named in the request replaces the stored one; otherwise the stored picker,
		// possibly null, is kept.
		var pickerId = request.PickerId ?? l.PickerId;

		// only check when one is named
		if (request.PickerId is { } named)
		{
			var given = await PickerAsync(tx, named, ct);
			if (!given.Active)
				throw new RuleException("PICKER_ABSENT", "Ce préparateur est absent aujourd’hui. / هذا المحضّر غائب اليوم.", 409);
		}

		switch (request.Action)
		{
			case "start":
				if (l.Prep != "todo")
					throw new RuleException("PREP_STATE", "Préparation déjà commencée. / بدأ التحضير مسبقا.", 409);
				if (pickerId is null)
				{
					// No picker named: the present one with the fewest lines still to prepare.
					var logistics = await tx.LogisticsAsync(false, ct) ?? NoLogistics;
					var open = await tx.OrderLogisticsListAsync(Today().AddDays(-1), ct);
					// Lowest load wins: if A holds open orders with 3 and 2 picks (5) and B one
					// with 4, B is chosen. On a tie, OrderBy keeps list order, so the earlier
					// picker wins.
					var picker = logistics.Pickers
						.Where(p => p.Active)
						.OrderBy(p => open
							.Where(o => o.Delivery == "wait" && o.PickerId == p.Id && o.Prep is "todo" or "prep")
							.Sum(o => o.Picks.Count))
						.FirstOrDefault()
						?? throw new RuleException("NO_PICKER", "Aucun préparateur présent : ajoutez-en un. / لا يوجد أي محضّر حاضر: أضف محضّرا.", 409);
					pickerId = picker.Id;
				}

				l2 = l2 with { Prep = "prep", PickerId = pickerId };
				break;
			case "save":
				if (l.Prep is not "todo" and not "prep")
					throw new RuleException("PREP_STATE", "Commande déjà prête. / الطلبية جاهزة مسبقا.", 409);
				if (pickerId is null)
					throw new RuleException("NO_PICKER", "Choisissez le préparateur. / اختر المحضّر.", 409);

				// Saving keeps partial picks; lines without a quantity stay null.
				l2 = l2 with { Prep = "prep", PickerId = pickerId, Picks = SettledPicks() };
				break;
			case "ready":
				if (l.Prep is not "todo" and not "prep")
					throw new RuleException("PREP_STATE", "Commande déjà prête. / الطلبية جاهزة مسبقا.", 409);
				if (pickerId is null)
					throw new RuleException("NO_PICKER", "Choisissez le préparateur. / اختر المحضّر.", 409);

				var selection = SettledPicks();
				// Ready needs a quantity on every line: picks 0 and 3 pass, all zeros fail with
				// PICK_EMPTY.
				var missing = selection.Count(x => x.PickedMilli is null);
				if (missing > 0)
					throw new RuleException("PICK_MISSING", $"{missing} ligne(s) sans quantité préparée. / {missing} سطر بدون كمية محضرة.", 409);
				if (selection.All(x => x.PickedMilli == 0))
					throw new RuleException("PICK_EMPTY", "Rien n’a été préparé : annulez plutôt la commande. / لم يحضّر أي شيء: الأفضل إلغاء الطلبية.", 409);

				l2 = l2 with { Prep = "ready", PickerId = pickerId, Picks = selection };
				break;
			case "load":
				if (l.Prep is not "ready")
					throw new RuleException("PREP_STATE", "Seule une commande prête se charge. / لا تحمل إلا طلبية جاهزة.", 409);
				// Loading and unloading both need a tour still in "planif"; the returned tour is
				// not used here.
				await RequireOpenTourAsync(l);
				l2 = l2 with { Prep = "loaded" };
				break;
			case "unload":
				if (l.Prep is not "loaded")
					throw new RuleException("PREP_STATE", "Commande non chargée. / الطلبية غير محملة.", 409);
				await RequireOpenTourAsync(l);
				l2 = l2 with { Prep = "ready" };
				break;

			default:
				throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 422);
		}

		// The old version goes in as the expected one, so a concurrent change made after our read
		// is detected at save.
		await tx.SaveOrderLogisticsAsync(l2, l.Version, ct);
		return (l2, l.OrderId);

		// Quantity per product, taken from the order line; it must lie between 0
		// and the ordered quantity (INVALID_PICK).
		IReadOnlyList<OrderPick> SettledPicks()
		{
			var givenPicks = request.Picks ?? [];
			return order.Lines.Select(line =>
			{
				// Picks match lines by product id; the first match wins. Picks for products not on
				// the order are ignored.
				var picked = givenPicks.FirstOrDefault(x => x.ProductId == line.ProductId)?.PickedMilli;
				if (picked is { } v && (v < 0 || v > line.QuantityMilli))
					throw new RuleException("INVALID_PICK", "Quantité préparée : entre 0 et la quantité commandée. / الكمية المحضرة: بين 0 والكمية المطلوبة.", 422);
				return new OrderPick(line.ProductId, picked);
			}).ToArray();
		}

		// A tour must be named and still "planif".
		async Task<DeliveryTour> RequireOpenTourAsync(OrderLogistics x)
		{
			// A record with no TourId is treated the same as a tour that cannot be found.
			var tour = x.TourId is { } tourId ? await tx.TourAsync(tourId, false, ct) : null;
			if (tour is null)
				throw new RuleException("NO_TOUR", "Affectez d’abord la commande à une tournée (écran Tournées). / أسند الطلبية أولا إلى جولة توزيع (شاشة الجولات).", 409);
			if (tour.Status != "planif")
				throw new RuleException("TOUR_LEFT", "Camion déjà parti. / غادرت الشاحنة مسبقا.", 409);
			return tour;
		}
	}
}
