/*
 * Pairs a cash session view with a long CreditMinor value.
 */
namespace Evsaria.Core;

public sealed record BoCashSession(CashSessionView View, long CreditMinor);
