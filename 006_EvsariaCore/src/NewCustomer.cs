/*
 * Carries the identifier, code and name of a new customer.
 */
namespace Evsaria.Core;

public sealed record NewCustomer(Guid Id, string Code, string Name);
