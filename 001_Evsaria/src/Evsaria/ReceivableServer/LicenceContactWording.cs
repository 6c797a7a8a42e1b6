using Evsaria.ReceivableServer;

namespace Evsaria.ReceivableServer
{
    /// <summary>Trace du serveur : une ligne datée sur la sortie d'erreur (journal du service).</summary>
    public static class Logger
    {
        public static void Trace(string message) => Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
    }
}

namespace Evsaria.Modules.Application
{
    /// <summary>Coordonnées livrées quand aucun matricule de contact n'est posé pour la série.</summary>
    public static class LicenceContactWording
    {
        public static readonly LicenceContact Default = new("0555 00 00 00", "", "", "", "");
    }
}
