/*
 * Record bundling three flags with read-only lists of line details and lots.
 */
using Evsaria.Core;

namespace Evsaria.Documents;

public sealed record LineOptions(bool Weight, bool Variant, bool Expiry,
    IReadOnlyList<LineDetail> Details, IReadOnlyList<LineLot> Lots);
