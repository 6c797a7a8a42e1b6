namespace Evsaria.Application;

/// <summary>No-sale/drawer-open container opening: who opened it, when, why, in which
/// session, and whether the physical drawer was opened.</summary>
public sealed record DrawerOpening(
    Guid Id, DateTimeOffset At, Guid UserId, string UserName, string Reason,
    Guid? SessionId, bool Physical);
