/*
 * Immutable record of a scanned code with its product, milli quantity and minor-unit totals; the
 * label price may be null.
 */
using System.Text.Json;

namespace Evsaria.Core;

public sealed record ScaleScan(
    string Code,
    int Plu,
    ProductView Product,
    long QuantityMilli,
    long? LabelPriceMinor,
    long LineTotalMinor);
