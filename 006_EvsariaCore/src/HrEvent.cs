/*
 * Declares an immutable record of a user action, its time and an optional reason.
 */
namespace Evsaria.Core;

using System.Security.Cryptography;

public sealed record HrEvent(string Action, Guid UserId, DateTimeOffset At, string? Reason);
