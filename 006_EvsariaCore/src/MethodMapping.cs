/*
 * Immutable record that ties a method string to an account Id from an effective date, and records
 * who set it and when.
 */
namespace Evsaria.Core;

public sealed record MethodMapping(string Method, Guid AccountId, DateOnly EffectiveFrom,
    Guid SetBy, DateTimeOffset SetAt);
