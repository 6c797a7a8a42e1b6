/*
 * Immutable record pairing a document id and number with a sale id and amount.
 */
using System;

namespace Evsaria.Core;

public sealed record DocumentCreditRef(Guid Id, string Number, Guid SaleId, long AmountMinor);
