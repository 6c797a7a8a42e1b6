/*
 * Wraps an internal barcode as a record around a single string.
 */
namespace Evsaria.Core;

public sealed record InternalBarcode(string Code);
