namespace Evsaria.Application;

/// <summary>Request to open the cash drawer without a sale, with the reason given and
/// whether the physical drawer is opened.</summary>
public sealed record DrawerOpen(string Reason, bool Physical = true);
