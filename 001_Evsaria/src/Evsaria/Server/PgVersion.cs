using System.Text.RegularExpressions;
using Npgsql;

namespace Evsaria.Server;

/// <summary>
/// Seuil dur sur la version du serveur PostgreSQL : le serveur refuse de
/// démarrer sous PostgreSQL 17.
/// </summary>
public static class PgVersion
{
    /// <summary>PostgreSQL 17.0 — le plancher.</summary>
    public const int Minimum = 170000;

    /// <summary>Message d’arrêt quand la version du serveur est sous le plancher,
    /// sinon null. Pur : aucune I/O (la détection vit dans <see cref="RequireAsync"/>).
    /// Le message est bilingue.</summary>
    public static string? Problem(int serverVersionNum)
    {
        // Exactly 170000 (17.0) passes. 160004 yields the message naming "16.4".
        if (serverVersionNum >= Minimum) return null;
        return $"PostgreSQL {Describe(serverVersionNum)} trouvé : Evsaria NG demande " +
               $"PostgreSQL 17 ou plus récent. Réinstallez Evsaria avec son installeur " +
               $"(il fournit la bonne version), ou appelez votre installateur. " +
               $"Vos données ne sont pas touchées. / " +
               $"تم العثور على PostgreSQL {Describe(serverVersionNum)} : يتطلب Evsaria " +
               $"PostgreSQL 17 أو أحدث. أعد تثبيت Evsaria بمثبّته أو اتصل بمن قام " +
               $"بالتثبيت. بياناتك لم تُمس.";
    }

    /// <summary>
    /// From version 10 on, server_version_num is major*10000 + minor, so 170002 gives "17.2". Older
    /// values like 90605 read as "9.6".
    /// </summary>
    static string Describe(int n) => n < 100000 ? $"{n / 10000}.{n / 100 % 100}" : $"{n / 10000}.{n % 10000}";

    /// <summary>Interroge le serveur et refuse le démarrage (exit 3) si la version
    /// est sous le plancher. Si le serveur est injoignable, le contrôle est sauté ;
    /// un refus s’imprime sur la sortie d’erreur avant l’arrêt.</summary>
    public static async Task RequireAsync(string connection)
    {
        int version;
        var test = Environment.GetEnvironmentVariable("EVSARIA_INSTALL_ROOT");
        var forced = Environment.GetEnvironmentVariable("EVSARIA_PG_VERSION_TEST");
        // La version simulée ne sert que si EVSARIA_INSTALL_ROOT n’est pas posé.
        if (string.IsNullOrEmpty(test) && int.TryParse(forced, out var simulee)) version = simulee;
        else
        {
            // Only connection-type failures skip the check. Any other exception propagates out of
            // startup.
            try
            {
                // Pooling is off so the probe leaves no pooled connection. Timeout allows 15
                // seconds to connect.
                await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connection)
                {
                    Pooling = false, Timeout = 15
                }.ConnectionString);
                await conn.OpenAsync();
                await using var cmd = new NpgsqlCommand("SELECT current_setting('server_version_num')::int", conn);
                version = (int)(await cmd.ExecuteScalarAsync())!;
            }
            catch (Exception e) when (e is NpgsqlException or TimeoutException or InvalidOperationException)
            {
                return;  // PG absent pour l’instant : le contrôle est sauté
            }
        }
        var problem = Problem(version);
        if (problem is not null)
        {
            // If ServiceLog.Start ran, standard error goes to the log file.
            Console.Error.WriteLine(problem);
            Environment.Exit(3);
        }
    }

    /// <summary>Majeur extrait du retour de la commande psql
    /// (« psql (PostgreSQL) 17.7 »), null si illisible. Pur : testable sans psql.</summary>
    public static int? MajorOf(string? versionOutput)
    {
        // The closing parenthesis is optional, so "PostgreSQL 17" and "psql (PostgreSQL) 17.7"
        // both give 17. Null input gives null.
        var m = Regex.Match(versionOutput ?? "", @"PostgreSQL\)?\s+(\d+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : null;
    }
}
