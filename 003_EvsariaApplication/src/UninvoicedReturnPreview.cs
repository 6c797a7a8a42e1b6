using System.Collections.Generic;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// معاينة مرتجع غير مفوتر: التسليم، الكميات المتبقية، هويات المنتجات المرتجعة ولقطة المرتجع.
/// </summary>
public sealed record UninvoicedReturnPreview(
    CustomerDelivery Delivery,
    IReadOnlyList<DeliveryQuantity> Remaining,
    IReadOnlyList<ReturnProductIdentity> ReturnIdentities,
    string ReturnSnapshot,
    bool IdentificationComplete)
{
    /// <summary>
    /// Constant 1 on every instance; as a computed body property it has no field, so equality and
    /// deconstruction ignore it.
    /// </summary>
    public int UninvoicedReturnsVersion => 1;
}
