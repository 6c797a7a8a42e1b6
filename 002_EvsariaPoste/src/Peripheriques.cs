/*
 * Handles local hardware settings, cash drawer triggering and second-screen discovery for the
 * station. PeripheriquesReglages stores the chosen printer and a boolean option as JSON in the
 * data folder. Tiroir lists the installed printers and sends a raw ESC/POS pulse through the
 * Windows spooler to the named one. Ecrans computes where a second monitor lies on the virtual
 * desktop.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Text.Json;

namespace Evsaria.Poste;

/// <summary>Préférences matérielles du poste, stockées localement.</summary>
public sealed record PeripheriquesReglages(
    string? Imprimante = null, bool OuvrirEnEspeces = false)
{
    private static string Chemin => Path.Combine(Program.DataFolder, "peripheriques.json");

    public static PeripheriquesReglages Lire()
    {
        try
        {
            // A missing file, a file holding JSON null, or an I/O, access or parse failure each
            // fall back to default settings, and other exceptions propagate.
            return File.Exists(Chemin)
                ? JsonSerializer.Deserialize<PeripheriquesReglages>(File.ReadAllText(Chemin))
                  ?? new PeripheriquesReglages() : new PeripheriquesReglages();
        } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new PeripheriquesReglages();
        }
    }

    public void Enregistrer()
    {
        // The data folder is created first because WriteAllText fails when the directory is
        // absent, and write errors propagate to the caller.
        Directory.CreateDirectory(Program.DataFolder);
        File.WriteAllText(Chemin, JsonSerializer.Serialize(this));
    }
}

public static class Tiroir
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string nom, out nint gestionnaire, nint valeurs);
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint gestionnaire);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(nint gestionnaire, int niveau, ref DocInfo info);
    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint gestionnaire);
    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint gestionnaire);
    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint gestionnaire);
    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint gestionnaire, byte[] octets, int nombre, out int écrits);

    /// <summary>Impulsion ESC p reconnue par les imprimantes ticket ESC/POS.</summary>
    private static readonly byte[] Impulsion = [27, (byte)'p', 0, 25, 250];

    /// <summary>Imprimantes installées sur le poste, triées par nom.</summary>
    public static IReadOnlyList<string> Imprimantes()
    {
        try
        {
            using System.Printing.LocalPrintServer serveur = new();
            // Lists local and connection queues by FullName, sorted case-insensitively in the
            // current culture, and returns an empty list on print-system or COM failures.
            return serveur.GetPrintQueues(
                    [System.Printing.EnumeratedPrintQueueTypes.Local,
                     System.Printing.EnumeratedPrintQueueTypes.Connections])
                .Select(q => q.FullName)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToArray();
        } catch (Exception e) when (e is System.Printing.PrintSystemException or InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            return [];
        }
    }

    /// <summary>Envoie l'impulsion brute à l'imprimante indiquée. Renvoie null en cas de succès, le motif sinon.</summary>
    public static string? Ouvrir(string imprimante)
    {
        if (string.IsNullOrWhiteSpace(imprimante))
        {
            return "Choisissez l’imprimante ticket reliée au tiroir (menu ☰ › Tiroir-caisse et afficheur).";
        }
        // The name must exactly match one returned by Imprimantes, so a printer removed since it
        // was chosen is reported before any spooler call.
        if (!Imprimantes().Contains(imprimante))
        {
            return $"Imprimante « {imprimante} » introuvable sur ce poste.";
        }
        if (!OpenPrinter(imprimante, out nint gestionnaire, nint.Zero))
        {
            return $"Impossible d’ouvrir l’imprimante ({Marshal.GetLastWin32Error()}).";
        }
        // The nested finally blocks end the document before the handle is closed on every return
        // after a successful open; a StartDocPrinter refusal skips EndDocPrinter but still closes
        // the handle.
        try
        {
            // The RAW data type makes the spooler pass the pulse bytes to the printer unchanged,
            // and a null output file sends them to the device.
            DocInfo info = new() { pDocName = "Evsaria — tiroir", pOutputFile = null, pDataType = "RAW" };
            if (!StartDocPrinter(gestionnaire, 1, ref info))
            {
                return $"L’imprimante refuse l’envoi brut ({Marshal.GetLastWin32Error()}).";
            }
            try
            {
                StartPagePrinter(gestionnaire);
                // Success requires the write call to return true and to report every byte of the
                // pulse as written.
                bool envoyé = WritePrinter(gestionnaire, Impulsion, Impulsion.Length, out int écrits) && écrits == Impulsion.Length;
                EndPagePrinter(gestionnaire);
                return envoyé ? null : "Envoi à l’imprimante incomplet.";
            } finally { EndDocPrinter(gestionnaire); }
        } finally { ClosePrinter(gestionnaire); }
    }

    /// <summary>
    /// Three Unicode string fields in sequential layout match the DOC_INFO_1 structure that
    /// StartDocPrinter expects at level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public string? pDocName, pOutputFile, pDataType;
    }
}

/// <summary>Découverte des écrans supplémentaires pour l'afficheur client.</summary>
public static class Ecrans
{
    /// <summary>Zone du deuxième écran en pixels WPF, false si le poste n'a qu'un seul écran.</summary>
    public static bool Second(out Rect zone)
    {
        double totalLargeur = SystemParameters.VirtualScreenWidth,
            principaleLargeur = SystemParameters.PrimaryScreenWidth;
        // The station counts as single-screen unless the virtual desktop is more than one pixel
        // wider than the primary screen.
        if (totalLargeur <= principaleLargeur + 1)
        {
            zone = default;
            return false;
        }
        // A negative virtual left means the extra screen sits left of the primary. A primary 1920
        // wide in a virtual width of 3840 from left 0 gives x 1920 and width 1920. A virtual left
        // of -1280 with width 3200 gives x -1280 and width 1280.
        double gauche = SystemParameters.VirtualScreenLeft < 0
            ? SystemParameters.VirtualScreenLeft : principaleLargeur;
        zone = new Rect(gauche, SystemParameters.VirtualScreenTop,
            totalLargeur - principaleLargeur, SystemParameters.VirtualScreenHeight);
        return true;
    }
}
