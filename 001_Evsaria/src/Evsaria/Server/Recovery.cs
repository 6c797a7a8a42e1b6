using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Evsaria.Core;

namespace Evsaria.Server;

/// <summary>Le module de récupération du mot de passe : une clé propre à ce serveur, protégée par ce
/// poste Windows (DPAPI). S'il ne peut plus la lire, on le dit (il a changé de Windows ou de PC), au
/// lieu de refaire silencieusement une clé neuve comme s'il n'était jamais initialisé.</summary>
public sealed class Recovery(string? keyDirectory, IDataProtectionProvider? protection = null)
{
    /// <summary>Chiffre de la maison, sans les lettres ni les chiffres à confusion possible.</summary>
    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>Trop d'essais avec un code sans jamais le bon : la demande est jetée, on repart d'une
    /// demande neuve — un code ne peut pas se cuisiner à force d'essayer.</summary>
    private const int MaxAttempts = 5;

    private readonly string? _dir = keyDirectory;
    private const string Protected = "dp1:"; // DPAPI : la clé ne se lit que sur ce poste Windows
    private readonly IDataProtector? _protector = protection is not null && OperatingSystem.IsWindows()
        ? protection.CreateProtector("Evsaria.Recuperation.Cle") : null;
    private bool _unreadable; // la clé protégée ne se lit plus sur ce PC ≠ jamais initialisé
    private readonly object _gate = new();

    public bool Available => _dir is not null;

    private void Unreadable()
    {
        _unreadable = true;
        UnreadableSecrets.Report(null, "récupération : clé protégée", null);
    }

    private string KeyPath => Path.Combine(_dir!, "recuperation.key");
    private string ChallengePath => Path.Combine(_dir!, "recuperation-demande.json");

    /// <summary>La clé du module, stockée sur CE PC (créée au premier besoin) : chaque SERVEUR a la
    /// sienne, un code venu d'ailleurs n'ouvre pas ici. La clé du fichier est protégée par ce Windows
    /// (DPAPI) : le copier sur un autre PC ne l'ouvre pas (repli en clair sur un autre système).</summary>
    public byte[]? Secret()
    {
        if (_dir is null) return null;
        lock (_gate)
        try
        {
            if (File.Exists(KeyPath))
            {
                var raw = File.ReadAllText(KeyPath).Trim();
                if (raw.StartsWith(Protected, StringComparison.Ordinal))
                {
                    if (_protector is null)
                    {
                        Console.Error.WriteLine("Récupération : clé protégée illisible sur ce système."); Unreadable(); return null;
                    }
                    var k = Convert.FromBase64String(_protector.Unprotect(raw[Protected.Length..]));
                    // A protected key that decrypts but is not 32 bytes gives null rather than a
                    // fresh key, so a protected key file is never overwritten here.
                    return k.Length == 32 ? k : null; // protégée : jamais remplacée
                }
                // An unprefixed file is a plain Base64 key; when a protector exists it is
                // rewritten protected before being returned, and a wrong length falls through to
                // making a new key.
                var secret = Convert.FromBase64String(raw);
                if (secret.Length == 32)
                {
                    if (_protector is not null)
                        Write(KeyPath, Protected + _protector.Protect(Convert.ToBase64String(secret))); // on durcit au passage
                    return secret;
                }
            }
            // Reached when the file is missing or holds a plain key of the wrong length; a fresh
            // 32-byte key replaces it, so codes issued under the old key stop matching.
            Directory.CreateDirectory(_dir);
            var fresh = RandomNumberGenerator.GetBytes(32);
            Write(KeyPath, _protector is null
                ? Convert.ToBase64String(fresh)
                : Protected + _protector.Protect(Convert.ToBase64String(fresh)));
            return fresh;
        }
        catch (CryptographicException) // Data Protection : clé d'un autre PC/compte/réinstallation
        { Console.Error.WriteLine("Récupération : clé protégée illisible sur ce poste."); Unreadable(); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        { return null; }
    }

    public string? SecretBase64() => Secret() is { } s ? Convert.ToBase64String(s) : null;

    /// <summary>
    /// The text is written to a .tmp file and then moved over the target, so a crash mid-write
    /// leaves the old file whole; off Windows the file is limited to owner read and write.
    /// </summary>
    private static void Write(string path, string text)
    { var tmp = path + ".tmp"; File.WriteAllText(tmp, text); File.Move(tmp, path, overwrite: true); if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead); }

    private static readonly TimeSpan Validity = TimeSpan.FromHours(24);

    /// <summary>La demande en cours affichée par le poste distant : créée au besoin, renouvelée après
    /// 24 h ou après trop d'essais. rand(7 octets) est masqué à 50 bits (10 caractères base32).</summary>
    public RecoveryChallenge Current(DateTimeOffset now, bool renew = false)
    {
        if (_dir is null) throw new RuleException("RECOVERY_UNAVAILABLE",
            "La récupération du mot de passe n’est pas disponible sur ce serveur. / استرجاع كلمة السر غير متاح على هذا الخادم.", 409);
        lock (_gate)
        {
            RecoveryChallenge? c = null;
            // An unreadable or corrupt challenge file counts as absent and a new challenge is
            // made, rather than failing the request.
            try { if (!renew && File.Exists(ChallengePath)) c = JsonSerializer.Deserialize<RecoveryChallenge>(File.ReadAllText(ChallengePath)); }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            // The challenge is renewed when missing, older than 24 h, or after MaxAttempts wrong
            // codes, so a locked challenge is replaced on the next call.
            if (c is null || now - c.Created > Validity || c.Attempts >= MaxAttempts)
            {
                // Seven random bytes give 56 bits; the mask keeps the low 50, which Encode writes
                // as exactly 10 base32 characters of 5 bits each, so the value can never overflow
                // the 10 characters.
                var no = Encode(new BigInteger(RandomNumberGenerator.GetBytes(7), isUnsigned: true, isBigEndian: false) & ((BigInteger.One << 50) - 1), 10);
                c = new RecoveryChallenge(no, now, 0);
                Directory.CreateDirectory(_dir);
                Write(ChallengePath, JsonSerializer.Serialize(c));
            }
            return c;
        }
    }

    /// <summary>Le code du poste distant, calculé pour l'identifiant de l'installation et la demande en
    /// cours. Un bon code jette la demande ; chaque mauvais code compte un essai, et le dernier essai
    /// permis est signalé : la prochaine demande sera neuve.</summary>
    public bool Check(string? installation, string? unlock, DateTimeOffset now)
    {
        var secret = Secret();
        if (secret is null)
        {   // Pas de dossier : rien à ouvrir. S'il y avait un dossier mais que sa clé DPAPI ne se lit
            // plus (changement de Windows/de PC, données copiées), on dit pourquoi.
            if (_unreadable) throw new RuleException("RECOVERY_KEY_UNREADABLE",
                "La clé de récupération du mot de passe ne peut plus être lue sur ce PC (Windows réinstallé ou données venues d'un autre PC). Appelez l'éditeur (0500 00 00 00) pour retrouver l'accès. / مفتاح استرجاع كلمة السر لم يعد مقروءا على هذا الحاسوب (أعيد تثبيت ويندوز أو بيانات من حاسوب آخر). اتصل بالناشر (0500 00 00 00) لاسترجاع الدخول.", 409);
            throw new RuleException("RECOVERY_UNAVAILABLE", "La récupération du mot de passe n’est pas disponible sur ce serveur. / استرجاع كلمة السر غير متاح على هذا الخادم.", 409);
        }
        lock (_gate)
        {
            // Current takes the same lock again; C# locks are re-entrant, so this does not
            // deadlock, and the check runs against the challenge as it stands now.
            var c = Current(now);
            var typed = LicenceCodes.Clean(unlock);
            // The format is checked before any attempt is counted, so badly typed input returns
            // 422 without using up one of the five attempts.
            if (typed.Length != 10 || typed.Any(ch => Alphabet.IndexOf(ch) < 0)) // 5 + 5, sans O/0/I/1 : tout autre texte est un mauvais code
                throw new RuleException("RECOVERY_CODE", "Le code de déblocage compte 10 caractères (2 groupes de 5), sans 0, 1, O ni I. / رمز فك الحظر يتكون من 10 أحرف (مجموعتان من 5)، دون 0 و1 وO وI.", 422);
            var expected = UnlockCode(secret, installation!, c.Code);
            // Both sides are cleaned and compared in constant time, so how long a wrong code takes
            // does not show how many leading characters matched.
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(LicenceCodes.Clean(expected)), Encoding.ASCII.GetBytes(typed)))
            {
                // A correct code deletes the challenge, so it cannot be reused; a failed delete is
                // ignored and the same code stays valid until the challenge expires.
                try { File.Delete(ChallengePath); } catch (IOException) { }
                return true;
            }
            // The attempt count is persisted before throwing, so the fifth wrong code is saved and
            // the next Current call replaces the challenge.
            var updated = c with { Attempts = c.Attempts + 1 };
            Write(ChallengePath, JsonSerializer.Serialize(updated));
            if (updated.Attempts >= MaxAttempts)
                throw new RuleException("RECOVERY_LOCKED", "Trop d’essais : une nouvelle demande a été créée. Rappelez votre fournisseur avec la nouvelle demande. / محاولات كثيرة جدا: تم إنشاء طلب جديد. اتصل بمزودك مرة أخرى بالطلب الجديد.", 409);
            return false;
        }
    }

    /// <summary>Tout à zéro pour recommencer : la demande en cours est jetée. La clé du serveur reste
    /// (les codes déjà donnés aux postes distants aussi).</summary>
    public void Discard()
    {
        if (_dir is null) return;
        lock (_gate)
        {
            try { File.Delete(ChallengePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>La dernière réinitialisation faite sur ce poste-ci (avec ou sans le code).</summary>
    private string DonePath => Path.Combine(_dir!, "recuperation-derniere.json");

    /// <summary>Une réinitialisation faite sur ce poste-ci reste rappelée une semaine.</summary>
    public static readonly TimeSpan ReminderFor = TimeSpan.FromDays(7);

    /// <summary>Note que le mot de passe vient d’être réinitialisé depuis ce poste — pour le rappeler
    /// à la prochaine connexion de ce même poste.</summary>
    public void NoteDone(DateTimeOffset now, bool sansCode)
    {
        if (_dir is null) return;
        lock (_gate)
        try
        {
            Directory.CreateDirectory(_dir);
            Write(DonePath, JsonSerializer.Serialize(new RecoveryDone(now, sansCode)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        // Le mot de passe, lui, a bien été changé : juste le rappel qui ne sera pas affiché.
        { Console.Error.WriteLine("Récupération : rappel de la réinitialisation non enregistré (" + ex.Message + ")."); }
    }

    /// <summary>La dernière réinitialisation depuis ce poste, encore dans les 7 jours (null sinon). Un
    /// horaire dans le futur (horloge réglée puis dérive) ne rappelle rien plus longtemps.</summary>
    public RecoveryDone? LastDone(DateTimeOffset now)
    {
        if (_dir is null) return null;
        lock (_gate)
        try
        {
            if (!File.Exists(DonePath)) return null;
            var d = JsonSerializer.Deserialize<RecoveryDone>(File.ReadAllText(DonePath));
            // The reminder lasts 7 days, and a timestamp more than 5 minutes in the future is
            // ignored, so a clock set back cannot stretch the reminder out.
            return d is not null && now - d.At <= ReminderFor && d.At <= now.AddMinutes(5) ? d : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>50 bits d'un HMAC-SHA256 (les 7 premiers octets, en entier non signé gros boutiste,
    /// décalés de 6 bits), écrits en base32 de la maison sur 10 caractères, en deux groupes de 5.
    /// Message signé : "DNG-RECUP1|" + identifiant de l'installation + "|" + code de la demande.</summary>
    public static string UnlockCode(byte[] secret, string installation, string challenge)
    {
        var hash = HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes("DNG-RECUP1|" + LicenceCodes.Clean(installation) + "|" + LicenceCodes.Clean(challenge)));
        // Reading 7 bytes big-endian gives 56 bits and the shift by 6 leaves 50, so Encode's 10
        // characters of 5 bits cover the value exactly with nothing truncated.
        var work = new BigInteger(hash.AsSpan(0, 7), isUnsigned: true, isBigEndian: true) >> 6;
        return Group(Encode(work, 10));
    }

    private static string Encode(BigInteger value, int chars)
    {
        var sb = new char[chars];
        for (var i = chars - 1; i >= 0; i--)
        { sb[i] = Alphabet[(int)(value & 31)]; value >>= 5; }
        return new string(sb);
    }

    /// <summary>Des groupes de 5 séparés par un tiret.</summary>
    public static string Group(string s) =>
        string.Join('-', Enumerable.Range(0, s.Length / 5).Select(i => s.Substring(i * 5, 5)));

    /// <summary>« Je change de PC » : la clé de CETTE installation est gardée de côté et la demande en
    /// cours est jetée ; la prochaine clé est neuve. Renvoie l'identifiant de la nouvelle clé, ou null
    /// si la récupération n'est pas disponible.</summary>
    public string? Rotate(string stamp)
    {
        if (_dir is null) return null;
        lock (_gate)
        {
            // The old key is renamed, not deleted, so it can still be recovered; the next Secret
            // call then finds no file and creates a new key.
            try { if (File.Exists(KeyPath)) File.Move(KeyPath, KeyPath + ".avant-changement-pc-" + stamp, overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            try { if (File.Exists(ChallengePath)) File.Delete(ChallengePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Fingerprint is called outside the lock; it calls Secret, which makes and stores the new
        // key.
        return Fingerprint();
    }

    /// <summary>L’identifiant de CETTE installation, sur 10 caractères en deux groupes de 5, tiré du
    /// SHA-256 de la clé. null si la récupération n’est pas disponible sur ce serveur. Ce n’est pas un
    /// secret.</summary>
    public string? Fingerprint()
    {
        var secret = Secret();
        // Built like UnlockCode, with 50 bits from the first 7 bytes of the key's SHA-256, so it
        // identifies the key without revealing it.
        return secret is null ? null : Group(Encode(new BigInteger(SHA256.HashData(secret).AsSpan(0, 7), isUnsigned: true, isBigEndian: true) >> 6, 10));
    }
}
