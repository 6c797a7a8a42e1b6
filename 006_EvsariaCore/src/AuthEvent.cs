namespace Evsaria.Core;

/// <summary>
/// Persistable part of a security event: the action and its detail.
/// </summary>
public sealed record AuthEvent(string Action, string? Detail);
