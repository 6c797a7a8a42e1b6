/*
 * Checks the server at startup for a newer build of this workstation program. If one is announced,
 * it downloads the build to a temp folder, compares its SHA-256 with the announced value and
 * starts it with elevation. RunAsync drives the whole flow, and Client builds each HttpClient with
 * the per-server certificate rule. CanElevate decides whether the account can reach an
 * administrator token. AskedToday and MarkAsked share one marker file that limits the prompt for
 * non-admin accounts to once a day per version. Network, parsing, file and launch failures end in
 * false, so the program just opens as usual.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Evsaria.Poste;

/// <summary>
/// Mise à jour automatique du poste : au démarrage, on interroge le serveur et, si une
/// version plus récente est publiée, on la télécharge, on contrôle son empreinte SHA-256
/// et on lance l'installateur avec les droits d'administrateur.
/// Sur un compte sans droits d'installation, la proposition n'est faite qu'une fois par jour.
/// </summary>
public static class MiseAJour
{
    /// Version installée de ce poste (AssemblyVersion .NET).
    public static Version Current { get; } = typeof(MiseAJour).Assembly.GetName().Version ?? new Version(0, 0);

    /// Ce qu'annonce le serveur (mises-a-jour/poste.json, publié par le module).
    private sealed record Offer(string Version, string Nom, long Taille, string Sha256);

    /// <summary>
    /// The certificate is accepted when the platform reports no policy error, or else when the
    /// server object recognises that exact certificate. BaseAddress lets the calls below use paths
    /// relative to the server URL.
    /// </summary>
    private static HttpClient Client(ServerChoice server, TimeSpan timeout)
    {
        // Chaîne valide, ou bien certificat reconnu pour ce serveur précis.
        var gestionnaire = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None
             || (cert is not null && server.Trusts(cert))
        };
        return new HttpClient(gestionnaire) { Timeout = timeout, BaseAddress = new Uri(server.Url) };
    }

    /// <summary>
    /// These values are passed to GetTokenInformation: 18 requests the token elevation type, and 3
    /// is the limited (filtered) type that a UAC prompt can raise.
    /// </summary>
    private const int TokenElevationType = 18;
    private const int ElevationLimited = 3;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returned);

    /// Vérifie l'offre du serveur et l'installe si besoin. Retourne TRUE si l'installateur
    /// a été lancé (Evsaria NG va être relancé par lui). Hors ligne, rien n'est bloqué.
    public static async Task<bool> RunAsync(ServerChoice server)
    {
        // When the policy refuses this server authority, process bitness and location, the server
        // is not contacted at all.
        if (!PostUpdatePolicy.CanInstall(server.Authority, Environment.Is64BitProcess, PostUpdatePolicy.ServerLocation))
        {
            return false;
        }

        Offer? offer;
        try
        {
            // The short four-second timeout keeps an offline or slow server from holding up
            // startup.
            using var http = Client(server, TimeSpan.FromSeconds(4));
            var lecture = await http.GetAsync("mises-a-jour/poste.json");
            if (!lecture.IsSuccessStatusCode)
            {
                return false;
            }
            var json = await lecture.Content.ReadAsStringAsync();
            offer = JsonSerializer.Deserialize<Offer>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
        {
            return false;
        }

        if (offer is null || !Version.TryParse(offer.Version, out var v) || v <= Current)
        {
            return false;
        }

        // Compte sans droits d'Administrateur : une seule question par jour et par version.
        if (!CanElevate())
        {
            if (AskedToday(offer.Version))
            {
                return false;
            }
            // The marker is written before the answer is known, so after a refusal or a failed
            // install the same version is not proposed again that day.
            MarkAsked(offer.Version);
            var reponse = MessageBox.Show(
                "Une mise à jour de Evsaria (version " + offer.Version + ") est prête pour ce poste.\n\nCe compte Windows n'a pas le droit d'installer des programmes : demandez au responsable du magasin d'installer la mise à jour.\n\nLe responsable est là, avec le mot de passe administrateur de Windows ? « Oui » : installer maintenant.\n« Non » : Evsaria s'ouvre normalement (rappel demain).\n\nتحديث دوليسوفت (الإصدار " + offer.Version + ") جاهز لهذا الجهاز.\n\nحساب ويندوز هذا لا يملك حق تثبيت البرامج: اطلب من مسؤول المحل تثبيت التحديث.\n\nالمسؤول حاضر ومعه كلمة سر مسؤول ويندوز؟ « نعم »: التثبيت الآن. « لا »: يفتح دوليسوفت عاديا (تذكير غدا).",
                "Evsaria NG", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
            if (reponse != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        var bar = new ProgressBar { Height = 14,
            Margin = new Thickness(0, 14, 0, 0),
            Minimum = 0,   Maximum = 100 };
        var window = new Window
        {
            Title = "Evsaria NG",
            Width = 480, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                  new TextBlock
                  {
                      FontSize = 15, TextWrapping = TextWrapping.Wrap,
                      Text = $"Mise à jour de Evsaria sur ce poste (version {offer.Version})…\nتحديث دوليسوفت على هذا الجهاز (الإصدار {offer.Version})…"
                  },
                  bar
                }
            },
            Background = new SolidColorBrush(Color.FromRgb(243, 247, 248))
        };
        window.Show();
        try
        {
            var dossier = Path.Combine(Path.GetTempPath(), "Evsaria NG");
            Directory.CreateDirectory(dossier);
            // GetFileName keeps only the last segment of the announced name, so the file always
            // lands in the Evsaria NG temp folder.
            var file = Path.Combine(dossier, Path.GetFileName(offer.Nom));

            using (var http = Client(server, TimeSpan.FromMinutes(10)))
            await using (var src = await http.GetStreamAsync("mises-a-jour/poste.exe"))
            await using (var dst = File.Create(file))
            {
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    // Progress is bytes received over the announced size. For example, 500000 of
                    // 2000000 bytes gives 25. A size of 0 is divided as 1, and the result is
                    // capped at 100.
                    bar.Value = Math.Min(100, done * 100d / Math.Max(1L, offer.Taille));
                }
            }

            string hash;
            await using (var lu = File.OpenRead(file))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(lu)).ToLowerInvariant();
            }
            // Both sides are compared as lowercase hex, so the case used in the announcement does
            // not matter. On a mismatch the file is deleted, and the thrown exception is caught
            // below like any other failure.
            if (hash != offer.Sha256.ToLowerInvariant())
            {
                File.Delete(file);
                throw new InvalidDataException("empreinte");
            }

            const string arguments = "/S /RELANCER";
            // The runas verb requires UseShellExecute. A refused elevation prompt surfaces as a
            // Win32Exception, which the catch below turns into false.
            var lancement = new ProcessStartInfo(file, arguments) { UseShellExecute = true, Verb = "runas" };
            using var relance = Process.Start(lancement);
            window.Close();
            // The result is true only when a process was actually started, which tells the caller
            // the installer has taken over.
            return relance is not null;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is InvalidDataException || ex is Win32Exception)
        {
            window.Close();
            return false;
        }
    }

    /// Vrai si ce compte est administrateur ou peut le devenir par l'invite UAC.
    private static bool CanElevate()
    {
        try
        {
            using var identite = WindowsIdentity.GetCurrent();
            if (new WindowsPrincipal(identite).IsInRole(WindowsBuiltInRole.Administrator))
            {
                return true;
            }
            // Once the role check has failed, the account can elevate only if its token is the
            // limited kind. A failed GetTokenInformation call also counts as able to elevate.
            return !GetTokenInformation(identite.Token, TokenElevationType, out var type, 4, out _) || type == ElevationLimited;
        }
        catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is Win32Exception)
        {
            // When the check itself fails, elevation is assumed possible: the daily limit is
            // skipped and the launch goes straight to the UAC prompt.
            return true;
        }
    }

    /// <summary>
    /// This single file holds only the latest proposal, so a newer version offered on the same day
    /// no longer matches and is asked about again.
    /// </summary>
    private static string AskedFile => Path.Combine(ServerChoice.DataFolder, "mise-a-jour-proposee.txt");

    private static bool AskedToday(string version)
    {
        try
        {
            // The marker matches when it holds today's date as yyyy-MM-dd, then a space, then the
            // version. The date uses the invariant culture so the format does not depend on
            // regional settings.
            return File.Exists(AskedFile) && File.ReadAllText(AskedFile).Trim() == DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " " + version;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // An unreadable marker counts as not asked, so the prompt is shown again.
            return false;
        }
    }

    private static void MarkAsked(string version)
    {
        try
        {
            // The data folder may not exist yet on a fresh install.
            Directory.CreateDirectory(ServerChoice.DataFolder);
            File.WriteAllText(AskedFile, DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " " + version);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // marqueur ignoré : le prochain démarrage reproposera.
        }
    }
}
