/*
 * Immutable record holding only a batch Guid, compared by value.
 */
namespace Evsaria.Application;

public sealed record PostProductionBatch(Guid BatchId);
