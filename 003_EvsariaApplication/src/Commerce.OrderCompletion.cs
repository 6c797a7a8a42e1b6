using Evsaria.Core;

using System.Text.Json;

namespace Evsaria.Application;

public sealed partial class Commerce
{
  /// <summary>Le résultat d'une commande selon ce qui est demandé : la commande seule, sa livraison, ou sa facture
  /// (depuis la livraison, ou directement depuis la commande). / نتيجة الطلبية: الطلبية وحدها، أو تسليمها، أو فاتورتها.</summary>
  private async Task<SalesDocumentResult> CompleteSalesDocumentAsync(IUnitOfWork tx, Scope scope, string kind, CustomerOrder order, Guid? quoteId, bool deliver, string? reference, DocumentIssue? issue, Guid? containerSource, IReadOnlyList<ContainerPreference>? preferences, IReadOnlyList<SaleSerial>? serials, long received, string? mode, CancellationToken ct)
  {
    // An order kind returns here without delivering or invoicing, even when deliver is set.
    if (kind == "Order")
      return new SalesDocumentResult(kind, order.Id, order.Number, null, null, null, null, quoteId);
    if (kind == "Delivery" || deliver)
    {
      // Le numéro demandé n'appartient à la livraison que si c'est elle qu'on émet.
      DocumentIssue? deliveryIssue = issue is null ? null : issue with { Number = kind == "Delivery" ? issue.Number : null };
      CustomerDelivery delivery = await DeliverAllAsync(tx, scope, order, reference, ct, deliveryIssue, containerSource, preferences, serials);
      if (kind == "Delivery")
        return new SalesDocumentResult(kind, order.Id, order.Number, delivery.Id, delivery.Number, null, null, quoteId);
      // The invoice is built from the delivery just made, so it covers what was delivered.
      Sale fromDelivery = await InvoiceDeliveryCoreAsync(tx, scope, new InvoiceCustomerDelivery(delivery.Id, received, false, mode), ct, issue);
      return new SalesDocumentResult(kind, order.Id, order.Number, delivery.Id, delivery.Number, fromDelivery.Id, fromDelivery.Number, quoteId);
    }
    // The order is read again so the invoice carries its current version, not the one held by the
    // caller.
    CustomerOrder current = await tx.CustomerOrderAsync(order.Id, true, ct)
      ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
    Sale invoiced = await InvoiceOrderCoreAsync(tx, scope, new InvoiceCustomerOrder(order.Id, current.Version, received, false, mode), ct, issue);
    return new SalesDocumentResult(kind, order.Id, order.Number, null, null, invoiced.Id, invoiced.Number, quoteId);
  }

  /// <summary>Un brouillon de la corbeille, relu sous verrou avec sa version : refusé s'il n'y est plus, s'il a
  /// dépassé trente jours, ou si l'appelant ne peut pas y toucher. / مسودة من سلة المحذوفات مع نسختها.</summary>
  private async Task<(int Version, CorbeilleEntry Entry)> LoadCorbeilleEntryAsync(IUnitOfWork tx, Scope scope, Guid id, CancellationToken ct)
  {
    await RequireTradeDocsAsync(tx, ct);
    // The bin is locked before the read, so a concurrent restore or delete cannot act on the same
    // entry between this check and the caller's write.
    await tx.LockAsync("corbeille", ct);
    (int, string)? stored = await tx.TradeDocAsync("corbeille", id, true, ct);
    if (!stored.HasValue)
      throw new RuleException("NOT_FOUND", "Ce brouillon n’est plus dans la corbeille (restauré, supprimé ou effacé après 30 jours). / لم تعد هذه المسودة في سلة المحذوفات (استُرجعت أو حُذفت أو مُسحت بعد 30 يوما).", 404);
    (int version, string json) = stored.Value;
    CorbeilleEntry entry = JsonSerializer.Deserialize<CorbeilleEntry>(json, Wire.Json);
    // An entry still stored past thirty days is refused as if it were gone.
    if (CorbeilleRules.Expired(entry, clock.GetUtcNow()))
      throw new RuleException("NOT_FOUND", "Ce brouillon a dépassé 30 jours dans la corbeille : il est effacé. / تجاوزت هذه المسودة 30 يوما في سلة المحذوفات: مُسحت.", 404);
    // The permission for the entry's space and type is demanded before the responsible-or-deleter
    // check.
    scope.Demand(CorbeilleRules.PermissionFor(entry.Space, entry.Type));
    if (!CorbeilleRules.Visible(entry, scope))
      throw new RuleException("FORBIDDEN", "Seul le responsable, ou la personne qui l’a supprimé, peut toucher à ce brouillon. / فقط المسؤول، أو من حذفها، يمكنه التصرف في هذه المسودة.", 403);
    return (version, entry);
  }
}
