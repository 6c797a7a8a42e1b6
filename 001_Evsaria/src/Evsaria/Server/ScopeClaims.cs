/*
 * Builds the request's Scope from the signed-in principal's claims, with tenant and site fixed to
 * the lab's own ids.
 */
using System.Security.Claims;
using Evsaria.Core;

namespace Evsaria.Server;

/// <summary>Rebuilds the request scope from the lab cookie principal.</summary>
internal static class ScopeClaims
{
    /// <summary>
    /// Parse throws if the user, device or role claim is missing or malformed; an empty perm claim
    /// yields no permissions.
    /// </summary>
    public static Scope From(ClaimsPrincipal user) => new(
        LabIds.Tenant, LabIds.Site,
        Guid.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!),
        Guid.Parse(user.FindFirstValue("device")!),
        Enum.Parse<Role>(user.FindFirstValue(ClaimTypes.Role)!),
        PermissionRules.Parse((user.FindFirstValue("perm") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)))
    {
        // StockApproval stays null without its claim; StockConfirm is true only for the exact text
        // "1".
        StockApproval = user.FindFirstValue("evsaria-stock-approval"),
        StockConfirm = user.FindFirstValue("evsaria-stock-confirm") == "1"
    };
}
