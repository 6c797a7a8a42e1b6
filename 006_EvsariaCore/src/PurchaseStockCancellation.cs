using System;

namespace Evsaria.Core;

/// Résultat d’annulation d’un document achats ou stock.
public sealed record PurchaseStockCancellation(
    string Kind,
    Guid DocumentId,
    string Number,
    DocCancel Cancel,
    string MessageFr,
    string MessageAr);
