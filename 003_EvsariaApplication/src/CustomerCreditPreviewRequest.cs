using Evsaria.Core;
namespace Evsaria.Application;
/// <summary>Which quantity the credit sets aside, arriving at the headquarters without a delivery
/// slip. The return arrives first; the delivery slip of the same shipment does not
/// deduct again. <paramref name="Lines"/> is the quantity by package — given, it replaces
/// the whole return and is the conversion of a customer return signed on a bordereau,
/// checked line by line against what is left to return. Without it the whole line is returned, the
/// quantity is the branch's goods account, and Restock decides in the same stroke
/// whether they go back to stock again. Identification is the receipted return: its
/// quantity is checked against what is left to return, and it is captured with whatever had to be
/// identified at the headquarters.</summary>
public sealed record CustomerCreditPreviewRequest(
    Guid SaleId,
    IReadOnlyList<DeliveryQuantity>? Lines = null,
    bool Restock = false,
    ReturnIdentification? Identification = null);
