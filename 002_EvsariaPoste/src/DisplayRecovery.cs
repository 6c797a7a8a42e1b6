using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Evsaria.Poste;

/// <summary>
/// Récupération de l'affichage.
///
/// Quand l'affichage ne part pas, on ne veut pas d'un écran noir sans explication. Et
/// pour réparer, on ne veut pas nous-mêmes plus de boutons que nécessaire.
///
/// Ce module trouve les moteurs WebView2 orphelins — ceux qu'une fermeture brutale
/// (coupure de courant, fermeture forcée du poste) a laissés sur le dossier de
/// l'affichage : ils le tiennent, et tant qu'ils le tiennent l'affichage ne part pas. On
/// lit leurs lignes de commande dans leur mémoire ; on n'en ferme que ceux qui y portent
/// le même dossier. Un moteur qui sert encore, lui, est épinglé : on ne ferme rien à sa
/// place. Il y a aussi le cas d'une autre fenêtre du logiciel ouverte maintenant — dans
/// ce cas on ne répare pas par-dessous elle, on prend le repli.
/// </summary>
public static class DisplayRecovery
{
    /// <summary>
    /// Step labels carried in Opened.Step and so in the incident report: Usual for the main folder
    /// at the first try, Repaired for the main folder after cleanup, Spare for the spare folder.
    /// </summary>
    public const string Usual = "habituel";
    public const string Repaired = "repare";
    public const string Spare = "secours";

    /// <summary>Ce que l'affichage jette au fond quand son dossier est tenu ailleurs.</summary>
    public const int InvalidState = unchecked((int)0x8007139F);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass,
        IntPtr buffer, int length, out int returned);

    /// <summary>Le dossier de l'affichage, celui du réglage si l'environnement le prescrit.</summary>
    public static string EffectiveFolder(string folder, string? forced)
        => !string.IsNullOrWhiteSpace(forced) ? forced.Trim() : folder;

    /// <summary>
    /// Le moteur porte <c>EBWebView</c> du dossier, suivi s'il y a lieu d'une fin de
    /// dossier : que le dossier se répète au mot près dans un autre comptant ne le prend pas.
    /// Rien dans la ligne de commande : le moteur est muet sur le compte.
    /// </summary>
    public static bool UsesProfile(string? commandLine, string profileFolder)
    {
        // Without a folder to compare against, nothing matches, so an empty profile never makes
        // every engine an orphan.
        if (string.IsNullOrEmpty(commandLine) || string.IsNullOrWhiteSpace(profileFolder)) return false;
        // For "C:\data\" the expected value is "C:\data\EBWebView"; trimming first keeps a
        // trailing separator from doubling.
        var expected = profileFolder.TrimEnd('\\', '/') + "\\EBWebView";
        var start = commandLine.IndexOf("--user-data-dir=", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return false;
        // The argument runs to the end of the line. The leading quote is dropped and slashes are
        // normalised so that quoted and forward-slash forms compare the same.
        var argument = commandLine[(start + "--user-data-dir=".Length)..].TrimStart('"').Replace('/', '\\');
        // The boundary check stops "C:\data\EBWebView2" from counting as "C:\data\EBWebView".
        // After the name, only the end of the line, a space, a quote or a subfolder is accepted.
        return argument.StartsWith(expected, StringComparison.OrdinalIgnoreCase)
            && (argument.Length == expected.Length || argument[expected.Length] is ' ' or '"' or '\\');
    }

    /// Le moteur de tête d'une arborescence : ce que seul le moteur porte.
    public static bool IsBrowserRoot(string? commandLine)
        => commandLine != null && !commandLine.Contains(" --type=", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Le moteur porte qu'il a été démarré pour l'exécutable de quel nom : après une
    /// lecture de l'exécutable, une même machine peut avoir les deux familles.
    /// </summary>
    public static bool StartedFor(string? commandLine, string exeName)
    {
        // Callers pass only lines already accepted by UsesProfile, so the line is not null here.
        // With no exe-name argument the engine is treated as ours to judge.
        var start = commandLine!.IndexOf("--webview-exe-name=", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return true;
        var tail = commandLine[(start + "--webview-exe-name=".Length)..].TrimStart('"');
        return tail.StartsWith(exeName, StringComparison.OrdinalIgnoreCase)
            && (tail.Length == exeName.Length || tail[exeName.Length] is ' ' or '"');
    }

    /// <summary>
    /// Root is true for an engine without "--type=", the one that owns the group. ParentId is 0
    /// when it could not be read.
    /// </summary>
    public sealed record Holder(int Id, int ParentId, bool Root, string? CommandLine);

    // === Le choix ===

    public sealed record Opened(CoreWebView2Environment Environment, string Step, string Detail);

    /// <summary>
    /// Le moteur qui tient <c>EBWebView</c> du dossier, sans les siens, sur la session.
    /// </summary>
    public static IReadOnlyList<Holder> Orphans(IEnumerable<Holder> engines,
        string profileFolder, string exeName, int ownProcessId)
    {
        // Both tests must hold: same profile folder and same executable name.
        var holders = engines.Where(h =>
            UsesProfile(h.CommandLine, profileFolder) && StartedFor(h.CommandLine, exeName)).ToList();
        // Ceux du nôtre et ce dont ils sont les ancêtres : ils sont à nous.
        var ownRoots = holders.Where(h => h.Root && h.ParentId == ownProcessId)
            .Select(h => h.Id).ToHashSet();
        // Children of our own roots are excluded by their parent id. Grandchildren are not reached
        // by this test.
        return holders
            .Where(h => !ownRoots.Contains(h.Id) && !ownRoots.Contains(h.ParentId))
            // Le moteur de tête meurt avec tout son groupe ; ses fils gardent sinon
            // le dossier, çà et là.
            .OrderByDescending(h => h.Root)
            .ToList();
    }

    /// <summary>
    /// Le dossier principal, puis l'affichage de repli s'il manque. Repli aussi en cas
    /// de cloche : une autre fenêtre du logiciel est alors ouverte maintenant.
    /// </summary>
    /// <param name="attach">Réinstalle les abonnements sur le nouvel affichage.</param>
    /// <param name="reset">Quitte l'écran pour le garder ; pas de garde avant la réparation.</param>
    /// <param name="forcedFolder">Le dossier du réglage d'environnement ; tombe sinon dessus.</param>
    /// <param name="preferSpare">
    /// Sur demande : le dossier de secours d'abord ; le dossier habituel est essayé
    /// ensuite s'il ne s'ouvre pas.
    /// </param>
    /// <param name="cancelled">L'ouverture a-t-elle été abandonnée en cours.</param>
    public static async Task<Opened> OpenAsync(
        string mainFolder,
        string spareFolder,
        Func<CoreWebView2Environment, Task> attach,
        Action reset,
        Func<Exception, bool> recoverable,
        Func<bool>? otherWindowOpen = null,
        string? forcedFolder = null,
        bool preferSpare = false,
        Func<bool>? cancelled = null)
    {
        // attach runs on every new environment, so subscriptions follow whichever folder finally
        // opens.
        async Task<CoreWebView2Environment> CreateAndAttachAsync(string folder)
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, folder);
            await attach(environment);
            return environment;
        }

        // The environment variable overrides the folder given to CreateAsync, so the forced folder
        // is the one actually held. With it set, the spare folder is never tried.
        forcedFolder ??= Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
        otherWindowOpen ??= OtherWindowOpen;
        cancelled ??= () => false;
        var forced = !string.IsNullOrWhiteSpace(forcedFolder);

        // When the spare open fails, it falls through to the normal sequence. A missing runtime is
        // rethrown because no folder can fix it.
        if (preferSpare && !forced)
        {
            try { return new(await CreateAndAttachAsync(spareFolder), Spare, "session de secours reprise"); }
            catch (WebView2RuntimeNotFoundException) { throw; }
            catch (Exception ex) when (recoverable(ex))
            {
                // A cancelled open stops here with the spare failure rather than going on to the
                // main folder.
                if (cancelled()) throw;
                try { reset(); } catch (Exception ex2) when (recoverable(ex2)) { }
            }
        }

        // The first main-folder failure is the one finally thrown. Later failures only appear in
        // its description.
        Exception firstFailure;
        try { return new(await CreateAndAttachAsync(mainFolder), Usual, ""); }
        catch (WebView2RuntimeNotFoundException) { throw; }
        catch (Exception ex) when (recoverable(ex)) { firstFailure = ex; }

        var other = false;
        var found = 0; var closed = 0;
        string? second = null; string? third = null;

        // This rethrows the first failure with its original stack. Attaching the summary to Data
        // makes it reach whoever logs the exception.
        void abandoned()
        {
            firstFailure.Data["evsaria"] = Describe(firstFailure, found, closed, other,
                second, third ?? (forced ? "non essayé" : null));
            ExceptionDispatchInfo.Capture(firstFailure).Throw();
        }
        if (cancelled()) abandoned();

        var openFolder = EffectiveFolder(mainFolder, forcedFolder);

        // If the process list cannot be read, another window is assumed, so nothing is closed
        // underneath it.
        try { other = otherWindowOpen(); }
        catch (Exception ex2) when (ex2 is InvalidOperationException or System.ComponentModel.Win32Exception)
        { other = true; }

        // Engines are closed only for the locked-folder error and only when no other window of the
        // program is open. Other errors go straight to the retry.
        if (!other && firstFailure.HResult == InvalidState)
            (found, closed) = await CloseHoldersAsync(openFolder);
        // The pause happens only when nothing was closed. After a kill, CloseHolders has already
        // waited for the exits.
        if (closed == 0) await Task.Delay(1500); // après la décision, pas une pause inconditionnelle
        if (cancelled()) abandoned();

        // reset runs before each retry so the screen drops the failed display before a new one is
        // attached.
        try { reset(); return new(await CreateAndAttachAsync(mainFolder), Repaired,
            Describe(firstFailure, found, closed, other, null, null)); }
        catch (Exception ex2) when (recoverable(ex2)) { second = Code(ex2); }

        if (!forced && !cancelled())
        {
            // At most two spare tries: the second comes only after a locked-folder error that
            // closing spare-folder engines actually cured.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try { reset(); return new(await CreateAndAttachAsync(spareFolder), Spare,
                    Describe(firstFailure, found, closed, other, second, null)); }
                catch (Exception ex2) when (recoverable(ex2))
                {
                    third = Code(ex2);
                    if (attempt == 1 || other || ex2.HResult != InvalidState || cancelled()
                        || (await CloseHoldersAsync(spareFolder)).Closed == 0)
                        break;
                }
            }
        }
        // abandoned always throws. The throw below only satisfies the compiler's return analysis.
        abandoned();
        throw firstFailure;
    }

    private static string Code(Exception ex) => $"{ex.GetType().Name} 0x{ex.HResult:X8}";

    private static string Describe(Exception first, int found, int closed, bool other,
        string? second, string? third)
    {
        string runtime;
        // The version lookup can fail when the runtime is missing, and the report must still be
        // built.
        try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString() ?? "?"; }
        catch (Exception) { runtime = "?"; }
        return $"{Code(first)} · WebView2 {runtime} · restes vus {found}, fermés {closed} · "
             + $"autre fenêtre {(other ? "oui" : "non")} · administrateur {(Environment.IsPrivilegedProcess ? "oui" : "non")}"
             + (second == null ? "" : $" · 2e essai {second}")
             + (third == null ? "" : $" · secours {third}");
    }

    /// Une autre fenêtre du logiciel est ouverte dans la même session.
    private static bool OtherWindowOpen()
    {
        using var me = Process.GetCurrentProcess();
        var others = Process.GetProcessesByName(me.ProcessName);
        // Only the same session counts; the same program run by another user does not block
        // repair.
        try { return others.Any(p => p.Id != me.Id && p.SessionId == me.SessionId); }
        finally { foreach (var p in others) p.Dispose(); }
    }

    /// <summary>
    /// Ferme les moteurs WebView2 orphelins : ceux qui portent <c>EBWebView</c> du
    /// dossier, dans notre session, sans être les nôtres.
    /// </summary>
    public static (int Found, int Closed) CloseHolders(string profileFolder)
    {
        int ourSession, ourProcess;
        using (var me = Process.GetCurrentProcess()) { ourSession = me.SessionId; ourProcess = me.Id; }
        // The fallback name is used only when the process path is unknown.
        var exeName = Path.GetFileName(Environment.ProcessPath) ?? "Evsaria.exe";

        var byId = new Dictionary<int, Process>();
        var engines = new List<Holder>();
        // Process objects are kept open until the end so that Kill and WaitForExit act on the same
        // handles. The rest are disposed at once.
        foreach (var p in Process.GetProcessesByName("msedgewebview2"))
        {
            var keep = false;
            try
            {
                // An engine whose line cannot be read is skipped and never closed.
                if (p.SessionId == ourSession && CommandLine(p) is { } line)
                {
                    engines.Add(new(p.Id, ParentId(p), IsBrowserRoot(line), line));
                    byId[p.Id] = p;
                    keep = true;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or System.ComponentModel.Win32Exception or NotSupportedException) { }
            if (!keep) p.Dispose();
        }

        var orphans = Orphans(engines, profileFolder, exeName, ourProcess);
        foreach (var h in orphans)
            try { if (!byId[h.Id].HasExited) byId[h.Id].Kill(); }
            catch (Exception ex) when (ex is InvalidOperationException
                or System.ComponentModel.Win32Exception or NotSupportedException) { }

        // On attend qu'ils aient fini de s'en aller : sinon l'ouverture retrouve encore
        // le dossier pris. Trois secondes au plus, pour ne pas geler face à un moteur
        // dont on s'est pas débarrassé.
        var closed = 0;
        // One 3000 ms budget is shared by all waits. For example, if the first wait uses 2500 ms,
        // the next ones get at most 500 ms.
        var clock = Stopwatch.StartNew();
        foreach (var h in orphans)
            try { if (byId[h.Id].WaitForExit((int)Math.Max(0, 3000 - clock.ElapsedMilliseconds))) closed++; }
            catch (Exception ex) when (ex is InvalidOperationException
                or System.ComponentModel.Win32Exception or NotSupportedException) { }

        // Every kept process is disposed, killed or not.
        foreach (var p in byId.Values) p.Dispose();
        return (orphans.Count, closed);
    }

    /// <summary>La ligne de commande d'un processus, lue dans sa mémoire.</summary>
    private static string? CommandLine(Process p)
    {
        // Class 60 returns a UNICODE_STRING header followed by the text. The first call only asks
        // for the size, and more than 1 MiB is refused.
        var handle = p.Handle;
        NtQueryInformationProcess(handle, 60, IntPtr.Zero, 0, out var needed);
        if (needed <= 0 || needed > 1 << 20) return null;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (NtQueryInformationProcess(handle, 60, buffer, needed, out _) != 0) return null;
            // Length is in bytes, hence divided by two for characters. The pointer sits one
            // pointer-size into the buffer, after padding.
            var length = (ushort)Marshal.ReadInt16(buffer);
            var pointer = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            return pointer == IntPtr.Zero ? null : Marshal.PtrToStringUni(pointer, length / 2);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Le processus créateur, champ du PROCESS_BASIC_INFORMATION.</summary>
    private static int ParentId(Process p)
    {
        // PROCESS_BASIC_INFORMATION has six pointer-size fields; the parent id is the sixth.
        var size = 6 * IntPtr.Size;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            return NtQueryInformationProcess(p.Handle, 0, buffer, size, out _) == 0
                ? (int)Marshal.ReadIntPtr(buffer, 5 * IntPtr.Size)
                : 0;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// Dans un fil à part : le moteur met parfois un moment à s'en aller.
    internal static async Task<(int Found, int Closed)> CloseHoldersAsync(string folder)
    {
        // These errors count as nothing found, so the retry still goes ahead.
        try { return await Task.Run(() => CloseHolders(folder)); }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException) { return (0, 0); }
    }
}
