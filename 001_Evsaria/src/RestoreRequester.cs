/*
 * Holds one shared ClaimsPrincipal in a static field, initially null.
 */
using System.Security.Claims;

static class RestoreRequester
{
    public static ClaimsPrincipal? Principal;
}
