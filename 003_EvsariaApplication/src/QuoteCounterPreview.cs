/*
 * Record pairing a CaissePriced price with a pricing mode, quote id and draft version.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed record QuoteCounterPreview(CaissePriced Price, string PricingMode, Guid QuoteId, int DraftVersion);
