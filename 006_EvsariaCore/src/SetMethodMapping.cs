/*
 * Immutable record giving the cash, transfer and cheque account Ids that apply from one effective
 * date.
 */
namespace Evsaria.Core;

public sealed record SetMethodMapping(
    DateOnly EffectiveFrom,
    Guid CashAccountId,
    Guid TransferAccountId,
    Guid ChequeAccountId);
