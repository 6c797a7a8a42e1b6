using System;

namespace Evsaria.Core;

/// Demande d’annulation d’un document achats ou stock : le document et son motif.
/// أمر الإلغاء: الوثيقة وسببها فقط.
public sealed record CancelPurchaseStockDocument(
    string Kind,
    Guid Id,
    string Reason);
