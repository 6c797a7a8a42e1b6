using System.Data.Common;
using System.Net.Sockets;
using Npgsql;

namespace Evsaria.Server;

/// <summary>
/// Attente de démarrage de PostgreSQL : délai accordé, erreurs passagères,
/// refus de connexion et message affiché quand la base ne répond pas.
/// </summary>
public static class PgReady
{
        /// <summary>Délai d'attente de PostgreSQL : EVSARIA_PG_ATTENTE_S (de 1 à 900 s) s'il est posé, sinon la valeur par défaut.</summary>
        public static TimeSpan Limit(int defaultSeconds)
        {
                // A value outside 1 to 900 or one that does not parse falls back to the default;
                // for example "0" or "abc" gives defaultSeconds.
                return int.TryParse(Environment.GetEnvironmentVariable("EVSARIA_PG_ATTENTE_S"), out var s) && s is >= 1 and <= 900
                        ? TimeSpan.FromSeconds(s) : TimeSpan.FromSeconds(defaultSeconds);
        }

        /// <summary>Le prochain essai peut valoir : la base n'est pas joignable maintenant, elle peut l'être dans quelques secondes.</summary>
        public static bool IsTransient(Exception e)
        {
                switch (e)
                {
                        // SQLSTATE de cycle de vie et de connexion uniquement ; un mot de passe refusé (28P01) n'en fait pas partie.
                        case PostgresException p:
                                // Only shutdown, cannot-connect-now and 08xxx connection states
                                // are retried; any other SQL state, such as a rejected password,
                                // ends the wait at once.
                                return p.SqlState is PostgresErrorCodes.AdminShutdown or PostgresErrorCodes.CrashShutdown or PostgresErrorCodes.CannotConnectNow or "08001" or "08003" or "08004" or "08006";
                        // Npgsql wraps socket, I/O and timeout failures, so the inner cause
                        // decides whether the error is transient.
                        case NpgsqlException { InnerException: SocketException or IOException or TimeoutException }:
                        case SocketException or TimeoutException or IOException:
                                return true;
                        default:
                                return false;
                }
        }

        /// <summary>Refus net de la connexion : rien n'écoute à l'adresse de la base.</summary>
        public static bool IsRefused(Exception e)
        {
                // Checks the exception itself, then its direct cause only; a refusal nested deeper
                // is not detected.
                return (e as SocketException ?? e.InnerException as SocketException) is { SocketErrorCode: SocketError.ConnectionRefused };
        }

        static string TooLong(TimeSpan limit, string why)
        {
                // The limit is printed rounded to whole seconds, so 90.4 s reads "90 s".
                return $"PostgreSQL ne répond toujours pas après {limit.TotalSeconds:0} s ({why}). Redémarrez l'ordinateur puis relancez Evsaria ; vos données ne sont pas touchées. Si cela recommence, appelez le 0555 00 00 00. / قاعدة البيانات PostgreSQL لم تستجب بعد {limit.TotalSeconds:0} ثانية. أعد تشغيل الحاسوب ثم أعد تشغيل Evsaria، بياناتك لم تُمس. إذا تكرر ذلك، اتصل بالرقم 0555 00 00 00.";
        }

        /// <summary>Le code PostgreSQL et son message, sinon le message de la cause ou de l'erreur elle-même.</summary>
        static string Describe(Exception e)
        {
                // A PostgreSQL error shows its SQL state first, e.g. "57P03 the database system is
                // starting up".
                return e is PostgresException p ? $"{p.SqlState} {p.MessageText}" : e.InnerException?.Message ?? e.Message;
        }

        /// <summary>
        /// Attend que PostgreSQL accepte une connexion : les erreurs passagères sont réessayées chaque
        /// seconde ; un refus net relance PostgreSQL (restart) au plus toutes les 30 s ; au-delà du
        /// délai, TimeoutException avec le message affiché.
        /// </summary>
        public static async Task WaitAsync(string connection, Action<string> say, TimeSpan limit, Func<Task>? restart = null, CancellationToken ct = default)
        {
                var started = DateTime.UtcNow;
                var lastRestart = DateTime.UtcNow;
                var lastSaid = DateTime.MinValue;
                var b = new NpgsqlConnectionStringBuilder(connection) { Timeout = 5, Pooling = false };
                while (true)
                {
                        try
                        {
                                await using var c = new NpgsqlConnection(b.ConnectionString);
                                await c.OpenAsync(ct);
                                await using var q = new NpgsqlCommand("SELECT 1", c);
                                await q.ExecuteScalarAsync(ct);
                                return;
                        }
                        catch (Exception e) when (e is not OperationCanceledException && (IsTransient(e) || IsRefused(e)))
                        {
                                if (DateTime.UtcNow - started > limit)
                                        throw new TimeoutException(TooLong(limit, Describe(e)));
                                if (DateTime.UtcNow - lastSaid > TimeSpan.FromSeconds(10))
                                {
                                        say("PostgreSQL pas encore prêt : " + Describe(e));
                                        lastSaid = DateTime.UtcNow;
                                }
                                if (restart is not null && IsRefused(e) && DateTime.UtcNow - lastRestart > TimeSpan.FromSeconds(30))
                                {
                                        lastRestart = DateTime.UtcNow;
                                        await restart();
                                }
                        }
                        await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }
        }
}
