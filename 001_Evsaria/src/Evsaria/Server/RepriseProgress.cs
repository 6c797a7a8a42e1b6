using Evsaria.Core;

namespace Evsaria.Server;

/// <summary>L'avancement de la reprise, lu par la page de connexion pendant qu'elle tourne. Un statut
/// en mémoire seule.</summary>
public static class RepriseProgress
{
    private static string? etape;
    private static string? detail;
    private static DateTimeOffset debut, depuis;
    private static bool enCours;
    private static readonly object g = new();

    /// <summary>
    /// debut and depuis are set together, so at the start the elapsed time of the whole run and of
    /// the current step are equal.
    /// </summary>
    public static void Start(string e) { lock (g) { enCours = true; debut = depuis = DateTimeOffset.UtcNow; etape = e; detail = null; } }
    public static void Step(string e, string? d = null) { lock (g) { etape = e; detail = d; depuis = DateTimeOffset.UtcNow; } }
    public static void Detail(string d) { lock (g) detail = d; }
    /// <summary>
    /// The times are left as they were; View reports 0 for both whenever enCours is false.
    /// </summary>
    public static void End() { lock (g) { enCours = false; etape = null; detail = null; } }

    /// <summary>L'état courant : l'étape, son détail, le temps écoulé depuis le début de la reprise et
    /// depuis le début de l'étape (en secondes).</summary>
    public static object View()
    {
        // The snapshot is taken under the lock, so the step, its detail and the times always
        // belong to the same moment, even while Step runs on another thread.
        lock (g) return new
        {
            enCours,
            etape,
            detail,
            ecoule = enCours ? (int)(DateTimeOffset.UtcNow - debut).TotalSeconds : 0,
            depuis = enCours ? (int)(DateTimeOffset.UtcNow - depuis).TotalSeconds : 0
        };
    }
}
