/*
 * Sends a block of bytes unchanged to a Windows print queue through the winspool API, and lists
 * the local and connected queues. Send first checks the data size and that the name appears in
 * Printers(). It then opens the printer, starts a RAW document and page, copies the bytes to
 * unmanaged memory and writes them in a loop, then ends the page and the document. A failure
 * returns a RawTicketResult whose MayHavePrinted flag says whether bytes may already be in the
 * spooler, and the finally block aborts any job that was started but not finished.
 */
using System.Runtime.InteropServices;

namespace Evsaria.Poste;

/// <summary>Impression brute : une liste d’imprimantes et l’envoi d’un bloc de commandes (ESC/POS) au spooleur, tel quel.</summary>
public sealed record RawTicketResult(bool Ok, bool MayHavePrinted, string? Error = null, int JobId = 0);

public static class RawTicketPrinter
{
    /// <summary>
    /// Sequential Unicode layout matching the DOC_INFO_1 structure that StartDocPrinter reads at
    /// level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        /// <summary>
        /// Left null, so the job goes to the printer rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? Output;
        [MarshalAs(UnmanagedType.LPWStr)] public string Type;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    /// <summary>
    /// Returns the new job id, or zero on failure.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint handle, int level, ref DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool AbortPrinter(nint handle);

    /// <summary>
    /// May accept fewer bytes than requested; written reports how many were taken.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, nint buffer, int count, out int written);

    /// <summary>Les imprimantes locales et connectées, triées par nom.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA1031", Justification = "Un spooleur arrêté ou des pilotes capricieux ne doivent pas empêcher d’imprimer — la liste est vide, le choix du poste est dit.")]
    public static IReadOnlyList<TicketPrinterInfo> Printers()
    {
        try
        {
            using var queues = new System.Printing.LocalPrintServer().GetPrintQueues(
                [System.Printing.EnumeratedPrintQueueTypes.Local, System.Printing.EnumeratedPrintQueueTypes.Connections]
            );
            // A queue without a driver gets an empty driver name rather than null.
            return [.. queues
                .Select(q => new TicketPrinterInfo(q.FullName, q.QueueDriver?.Name ?? ""))
                .OrderBy(q => q.Name, StringComparer.CurrentCultureIgnoreCase)];
        }
        catch (Exception e) when (e is System.Printing.PrintSystemException or InvalidOperationException or COMException)
        {
            // With an empty list, Send rejects every printer name.
            return [];
        }
    }

    /// <summary>Envoie les octets tels quels au spooleur — RAW, sans PDF, sans pilote graphique. L’imprimante connaît son propre langage.</summary>
    public static RawTicketResult Send(string printer, byte[] data)
    {
        // Un ticket vide ou de plus de 4 000 000 octets est refusé d’emblée. Aucun vrai ticket n’approche ce plafond.
        if (data.Length is > 4_000_000 or 0 || !Printers().Any(p => p.Name == printer))
            return new(false, false, "Imprimante absente ou ticket invalide / الطابعة غير موجودة أو التذكرة غير صالحة");

        // No job exists yet, so nothing can have printed.
        if (!OpenPrinter(printer, out var handle, nint.Zero)) return Failure(false);

        var started = false;
        var wrote = false;
        var finished = false;
        try
        {
            var info = new DocInfo { Name = "Evsaria NG - Ticket", Type = "RAW" };
            var jobId = StartDocPrinter(handle, 1, ref info);
            started = jobId > 0;
            // If only StartPagePrinter fails, started is already true, so the finally block aborts
            // the job.
            if (!started || !StartPagePrinter(handle)) return Failure(false);

            var ptr = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, ptr, data.Length);
                var offset = 0;
                while (offset < data.Length)
                {
                    // Partial writes advance the offset. For example, with 1000 bytes and 600
                    // accepted, the next call asks for the remaining 400 starting at ptr + 600.
                    var ok = WritePrinter(handle, ptr + offset, data.Length - offset, out var written);
                    wrote |= written > 0;
                    // Once writing has begun, any failure is reported as possibly printed.
                    // Rejecting a written count above the remaining length keeps the offset inside
                    // the buffer.
                    if (!ok || written <= 0 || written > data.Length - offset) return Failure(true);
                    offset += written;
                }
            }
            finally { Marshal.FreeHGlobal(ptr); }

            // Here the doubt depends on whether any bytes were actually accepted.
            if (!EndPagePrinter(handle) || !EndDocPrinter(handle)) return Failure(wrote);
            finished = true;
            return new(true, true, null, jobId);
        }
        finally
        {
            // Un travail commencé mais pas terminé est annulé avant de refermer l’imprimante.
            if (started && !finished) AbortPrinter(handle);
            // Runs on every path after a successful OpenPrinter, including early returns.
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Reads the last Win32 error, so it must be called directly after the failing winspool call,
    /// before any other call can overwrite that error.
    /// </summary>
    private static RawTicketResult Failure(bool maybe) =>
        new(false, maybe, "Envoi à l’imprimante non confirmé (Windows " + Marshal.GetLastWin32Error()
            + "). Vérifiez le ticket avant de relancer. / لم يؤكد الإرسال إلى الطابعة. تحقق من التذكرة قبل إعادة الطباعة.");
}
