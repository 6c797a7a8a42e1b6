/*
 * Declares immutable records for a catalogue filter with paging, and for a board of catalogue
 * totals.
 */
namespace Evsaria.Core;

public sealed record CatalogueQuery(
	string Search = null, string Family = null, string Spec1 = null,
	string Spec2 = null, string Spec3 = null, bool Unclassified = false,
	int Offset = 0, int Limit = 25,
	string Archived = null, string State = null,
	int MarginBps = 0, bool ExtractVat = false);

/// <summary>
/// NoCost and LowMargin are nullable, so a board may leave them unset.
/// </summary>
public sealed record CatalogueBoard(
	long Active, long Archived, long Unclassified, long Services, long OutOfStock,
	long? NoCost, long? LowMargin, int MarginBps);
