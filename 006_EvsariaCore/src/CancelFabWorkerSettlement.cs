/*
 * Immutable record holding the worker, expected version, payment and reason for a cancellation.
 */
namespace Evsaria.Core;

public sealed record CancelFabWorkerSettlement(Guid WorkerId, int ExpectedVersion, Guid PaymentId, string Reason);
