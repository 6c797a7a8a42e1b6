namespace Evsaria.ReceivableServer;

public static partial class RepriseAncien
{
    // Un dossier de l'ancien Evsaria (avec son sous-dossier Data) : taille, nombre et date des fichiers.
    private static AncienDossier Reconnaitre(string dir)
    {
        var files = new DirectoryInfo(Path.Combine(dir, "Data")).EnumerateFiles("*", SearchOption.TopDirectoryOnly).ToList();
        var newest = files.Count == 0 ? Directory.GetLastWriteTimeUtc(dir) : files.Max(f => f.LastWriteTimeUtc);
        return new AncienDossier(dir, new DateTimeOffset(newest, TimeSpan.Zero), files.Sum(f => f.Length), files.Count);
    }
}
