/*
 * Carries one requested warranty action with the record id and the version the caller expects.
 */
namespace Evsaria.Core;

public sealed record PcWarrantyAction(Guid Id, int ExpectedVersion, string Action);
