/*
 * Sends the process's standard output and standard error into a UTF-8 log file under the given
 * root, rotates that file by size, and reads back its last lines. Start wraps one Rotating writer
 * in a synchronized TextWriter and installs it as both Console.Out and Console.Error. It then
 * writes a startup line and hooks unhandled-exception and process-exit handlers that write through
 * the same writer. Rotating opens or rotates the file lazily, on the first write that needs it.
 * Tail opens the file with shared access, so it can read while the writer still holds it.
 */
using System.Text;

namespace Evsaria.Server;

/// <summary>
/// Journal du SERVICE (événements de l’application) : la console est redirigée
/// vers journaux/serveur.log, qui tourne à 5 Mo vers serveur-precedent.log.
/// </summary>
static class ServiceLog
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; the size is checked before each write, so the file can
    /// pass this size by up to one write.
    /// </summary>
    const long MaxBytes = 5 * 1024 * 1024;

    public static string PathIn(string root) => Path.Combine(root, "journaux", "serveur.log");

    public static void Start(string root)
    {
        try
        {
            var path = PathIn(root);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Rotating swaps its Writer field without a lock, so the synchronized wrapper is what
            // keeps concurrent console writes from racing on rotation; Out and Error share it so
            // they also share one file.
            var writer = TextWriter.Synchronized(new Rotating(path));
            Console.SetOut(writer);
            Console.SetError(writer);
            writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Démarrage du serveur Evsaria {Updater.CurrentVersion} (service).");
            // Both handlers swallow their own errors, because at crash or exit time the file may
            // already be closed.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                try { writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ARRÊT : erreur non gérée : {e.ExceptionObject}"); writer.Flush(); }
                catch (Exception) { }
            };
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Arrêt du serveur."); writer.Flush(); }
                catch (Exception) { }
            };
        }
        catch (Exception) { }  // le journal ne casse jamais le serveur
    }

    /// <summary>Dernières lignes du journal (64 Ko au plus lus).</summary>
    public static string[] Tail(string root, int lines)
    {
        try
        {
            var path = PathIn(root);
            if (!File.Exists(path)) return [];
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 64 KiB (65,536 bytes) is read, so the first line returned may be cut
            // partway, possibly in the middle of a multi-byte character.
            if (stream.Length > 64 * 1024) stream.Seek(-64 * 1024, SeekOrigin.End);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var all = reader.ReadToEnd().Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // With 10 lines and lines = 3, the range is 7..10; if lines exceeds the count,
            // Math.Max clamps the start to 0 and every line is returned.
            return all[Math.Max(0, all.Length - lines)..];
        }
        catch (Exception) { return []; }
    }

    sealed class Rotating : TextWriter
    {
        readonly string Path;
        StreamWriter? Writer;

        public Rotating(string path) => Path = path;

        public override Encoding Encoding => Encoding.UTF8;

        StreamWriter Current()
        {
            // The open writer is reused while its stream is still under the limit.
            if (Writer is not null && Writer.BaseStream.Length < MaxBytes) return Writer;
            if (Writer is not null)
            {
                // The writer is closed before the move so that the file is no longer open when it
                // is renamed; overwrite keeps only one older generation.
                Writer.Dispose();
                Writer = null;
                File.Move(Path, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "serveur-precedent.log"), overwrite: true);
            }
            else if (File.Exists(Path) && new FileInfo(Path).Length >= MaxBytes)
            {
                // Runs when no writer is open yet, for example on the first write after startup,
                // so a file already too large from an earlier run is archived before appending.
                File.Move(Path, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "serveur-precedent.log"), overwrite: true);
            }
            // Append keeps earlier lines, UTF8Encoding(false) writes no BOM, and AutoFlush pushes
            // each write to disk; ReadWrite|Delete sharing lets Tail read and rotation rename it.
            Writer = new StreamWriter(new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false)) { AutoFlush = true };
            return Writer;
        }

        public override void Write(char value) { try { Current().Write(value); } catch (Exception) { } }
        public override void Write(string? value) { try { Current().Write(value); } catch (Exception) { } }
        public override void WriteLine(string? value) { try { Current().WriteLine(value); } catch (Exception) { } }
        /// <summary>
        /// Flush never opens or rotates the file; it does nothing before the first write.
        /// </summary>
        public override void Flush() { try { Writer?.Flush(); } catch (Exception) { } }
    }
}
