/*
 * Allows installation only after the caller's checks pass and a registry lookup, in the 64-bit
 * view, finds no recorded EvsariaNG install location.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Evsaria.Poste;

public static class PostUpdatePolicy
{
    /// <summary>
    /// Needs an authority and a 64-bit system, and no install location recorded for EvsariaNG.
    /// </summary>
    public static bool CanInstall(string? authority, bool is64Bit, Func<string?> serverLocation) => authority is not null && is64Bit &&
        string.IsNullOrEmpty(implanté(serverLocation));

    static string? implanté(Func<string?> serverLocation)
    {
        // A lookup that fails with an I/O, access or security error returns "?", which counts as
        // an existing install and blocks CanInstall.
        try { return serverLocation(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException) { return "?"; }
    }

    public static string? ServerLocation()
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? server = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsariaNG");
        // Returns null when the key is absent or the value is not a string.
        return server?.GetValue("InstallLocation") as string;
    }
}
