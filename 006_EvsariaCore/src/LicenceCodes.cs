using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Le modèle licence de Evsaria, en clair. Deux codes s'échangent à la main,
/// sans réseau.
///
/// <para>Le <b>code d'installation</b> identifie la machine serveur : 70 bits
/// du SHA-256 de son identifiant d'installation, en 14 caractères de l'alphabet,
/// suivis d'un caractère de contrôle (3 groupes de 5).</para>
///
/// <para>Le <b>code d'activation</b> (30 caractères, 6 groupes de 5) porte une
/// charge utile suivie d'un HMAC-SHA256 tronqué à 80 bits. Le HMAC lie
/// <i>installationCode</i> : un code ne vaut pas pour une autre machine.</para>
///
/// <para>Charge utile, depuis le bit de poids faible : 1 (DPAPI) + 24 + 15
/// (epoch 2026-01-01, jours, 0 = sans date) + 4 + 6 + 17 (modules, le dernier
/// bit = « tout ») puis la version du code (1 à 4).</para>
/// </summary>
public static class LicenceCodes
{
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes(
        "Evsaria-NG|licence|v1|LICENCE_KEY_PLACEHOLDER"));
    public static readonly DateOnly Epoch = new(2026, 1, 1);
    public const int TrialDays = 7;

    /// <summary>
    /// Modules codés dans le masque d'activation : le bit i est le module
    /// ModuleBits[i] ; le bit suivant le dernier module signifie « complet ».
    /// </summary>
    public static readonly string[] ModuleBits =
    [
        "pos", "superette", "credit", "purchases", "warehouses", "lots", "serials",
        "labels", "production", "treasury", "expenses", "hr", "packaging", "variants",
        "repairs", "workshop",
    ];

    // ----------------------------- base 32 personnalisée

    private static string Encode(BigInteger value, int chars)
    {
        var buffer = new char[chars];
        // Characters are written from the last one back, so the most significant digit comes
        // first. Any bits above 5*chars are dropped.
        for (int i = chars - 1; i >= 0; i--)
        { buffer[i] = Alphabet[(int)(value & 31)]; value >>= 5; }
        return new string(buffer);
    }

    private static BigInteger Decode(string s)
    {
        BigInteger value = 0;
        foreach (char c in s)
        {
            int i = Alphabet.IndexOf(c);
            if (i < 0) throw new RuleException("LICENCE_CODE", $"Caractère « {c} » impossible dans un code : les codes n’utilisent ni 0, 1, O ni I. / الحرف « {c} » غير ممكن في الرمز: الرموز لا تستعمل 0 ولا 1 ولا O ولا I.", 422);
            value = (value << 5) | i;
        }
        return value;
    }

    /// <summary>
    /// A null input becomes empty, so the length checks that follow reject it rather than failing
    /// on null. Dashes and spaces are ignored, and letters are matched in upper case.
    /// </summary>
    public static string Clean(string? code)
        => new((code ?? "").ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());

    /// <summary>
    /// Only whole groups of five are kept. A trailing remainder would be dropped, but the callers
    /// pass lengths of 15 or 30.
    /// </summary>
    private static string Group(string s)
        => string.Join("-", Enumerable.Range(0, s.Length / 5).Select(i => s.Substring(i * 5, 5)));

    // ------------------------------------------------------- code d'installation

    /// <summary>70 bits d'empreinte (14 caractères) + un caractère de contrôle.</summary>
    public static string InstallationCode(Guid installId)
    {
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes("DNG-INST|" + installId.ToString("N")));
        // Taking 9 bytes (72 bits) and shifting right by 2 leaves exactly 70 bits, which fill 14
        // five-bit characters with nothing lost.
        string body = Encode(new BigInteger(h.AsSpan(0, 9), isUnsigned: true, isBigEndian: true) >> 2, 14);
        return Group(body + Check(body));
    }

    /// <summary>Somme de contrôle pondérée par la position, modulo 32.</summary>
    private static char Check(string body)
    {
        int s = 0;
        for (int i = 0; i < body.Length; i++) s += (i + 1) * Alphabet.IndexOf(body[i]);
        // Each character is weighted by its position, so swapping two different adjacent
        // characters usually changes the check character. A plain sum would not catch that.
        return Alphabet[s % 32];
    }

    /// <summary>Valide la somme de contrôle ; renvoie le code normalisé.</summary>
    public static string NormalizeInstallation(string? code)
    {
        string c = Clean(code);
        if (c.Length != 15) throw new RuleException("LICENCE_INSTALLATION", "Le code d’installation compte 15 caractères (3 groupes de 5). / رمز التثبيت يتكون من 15 حرفا (3 مجموعات من 5).", 422);
        // The decoded value is not used. The call only rejects characters outside the alphabet
        // before the checksum is computed.
        Decode(c);
        if (Check(c[..14]) != c[14])
            throw new RuleException("LICENCE_INSTALLATION", "Code d’installation mal recopié : vérifiez chaque caractère. / رمز التثبيت منسوخ بشكل خاطئ: تحقق من كل حرف.", 422);
        return Group(c);
    }

    // ------------------------------------------------------- code d'activation

    private static byte[] Mac(string installation, BigInteger payload)
        => [.. HMACSHA256.HashData(Key,
            Encoding.ASCII.GetBytes("DNG-LIC1|" + Clean(installation) + "|" + payload.ToString("x"))).AsSpan(0, 10)];

    /// <summary>
    /// Lit un code d’activation contre <see cref="InstallationCode"/> pour
    /// contrôle : le HMAC lie le code d’installation, l’alphabet est vérifié
    /// par Decode. Machine différente ou caractère mal recopié donnent le même
    /// message d’erreur.
    /// </summary>
    public static LicenceGrant Read(string installation, string activation)
    {
        string a = Clean(activation);
        if (a.Length != 30) throw new RuleException("LICENCE_CODE", "Le code d’activation compte 30 caractères (6 groupes de 5). / رمز التفعيل يتكون من 30 حرفا (6 مجموعات من 5).", 422);
        BigInteger all = Decode(a);
        // 30 characters carry 150 bits: the low 80 are the truncated HMAC and the high 70 are the
        // payload. The payload fields take 1+24+15+4+6+17 = 67 bits, which leaves 3 bits for the
        // version.
        BigInteger mac = all & ((BigInteger.One << 80) - 1);
        BigInteger b = all >> 80;
        BigInteger expected = new BigInteger(Mac(installation, b), isUnsigned: true, isBigEndian: true);
        if (mac != expected)
            throw new RuleException("LICENCE_INVALID", "Ce code ne correspond pas à ce poste serveur : vérifiez le code d’installation dicté et chaque caractère du code d’activation. / هذا الرمز لا يطابق جهاز الخادم هذا: تحقق من رمز التثبيت المملى ومن كل حرف في رمز التفعيل.", 422);

        bool dpapi = (int)(b & 1) == 1; b >>= 1;
        int minor = (int)(b & 0xFFFFFF); b >>= 24;
        // A value of 0 means no date. Otherwise it counts days from Epoch, up to 32767.
        int days = (int)(b & 0x7FFF); b >>= 15;
        int chk = (int)(b & 0xF); b >>= 4;
        int kind = (int)(b & 0x3F); b >>= 6;
        int mask = (int)(b & 0x1FFFF);
        b >>= 17;
        // A 3-bit version can hold 0 to 7. Only 1 to 4 are accepted, and 0 means the high bits
        // were empty.
        if (b < 1 || b > 4)
            throw new RuleException("LICENCE_VERSION", "Code d’activation d’une autre version : demandez un nouveau code. / رمز تفعيل لنسخة أخرى: اطلب رمزا جديدا.", 422);
        var modules = ModuleBits.Where((m, i) => (mask & (1 << i)) != 0).ToArray();
        // The "complete" flag is the bit just after the last module: bit 16 while ModuleBits has
        // 16 entries. Adding a module moves this bit, and the 17-bit mask has no room left for it.
        bool full = (mask & (1 << ModuleBits.Length)) != 0;
        return new LicenceGrant(minor,
            full, modules, kind, chk, days == 0 ? null : Epoch.AddDays(days), dpapi,
            b == 1 || b == 3, b >= 3);
    }

    /// <summary>
    /// Keys from Modules.All that are not in ModuleBits are always granted. Only the modules listed
    /// in ModuleBits are controlled by the mask.
    /// </summary>
    public static IReadOnlySet<string> Licensed(LicenceGrant g)
        => g.AllModules
            ? ModuleBits.Concat(Modules.All.Select(m => m.Key)).ToHashSet()
            : g.Modules.Concat(Modules.All.Select(m => m.Key).Where(k => !ModuleBits.Contains(k))).ToHashSet();
}

public static class LicencePolicy
{
    /// <summary>
    /// Until the host assigns these hooks, no module set is reported and the licence reads as
    /// absent.
    /// </summary>
    public static Func<IReadOnlySet<string>?> LicensedModules { get; set; } = () => null;
    public static Func<bool> Licensed { get; set; } = () => false;
}
public sealed record LineSerial(Guid ProductId, string Serial,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Serial2 = null);
public sealed record LineLot(Guid ProductId, string Number, DateOnly? ExpiryDate, long QuantityMilli);
public sealed record LineDetail(Guid ProductId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? WeightGrams = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Model = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Axes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Values = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NameAr = null);
