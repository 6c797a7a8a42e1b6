using Evsaria.Core;

public sealed record RemoteAuto(string Nom);
public sealed record RemoteAccount(string Compte, bool Autorise);
public sealed record LicencePosteRelease(string Id);
public sealed record RepriseAncienRequest(string Dossier = "");

internal static class LabIds
{
    public static readonly Guid Tenant = Guid.Parse("11111111-1111-4111-8111-111111111111");
    public static readonly Guid Site = Guid.Parse("22222222-2222-4222-8222-222222222222");
    public static readonly Guid Manager = Guid.Parse("33333333-3333-4333-8333-333333333333");
    public static readonly Guid Seller = Guid.Parse("44444444-4444-4444-8444-444444444444");
    public static readonly Guid SeedDevice = Guid.Parse("55555555-5555-4555-8555-555555555555");
}

// The two built-in logins, `responsable` and `vendeur`. Their passwords may be overridden in a
// settings file holding only salts and hashes.
internal sealed class LabAccounts
{
    public const string DefaultManager = "1234";
    public const string DefaultSeller = "0000";

    private readonly Dictionary<string, (Role Role, byte[] Salt, byte[] Hash)> _accounts = new();
    private readonly Dictionary<string, bool> _stillDefault = new();
    private readonly string? _overridePath;
    private readonly object _gate = new();

    public bool Has(string name) => _accounts.ContainsKey(name);

    public LabAccounts(string manager, string seller, string? overridePath = null)
    {
        _overridePath = overridePath;
        Add("responsable", Role.Manager, manager);
        Add("vendeur", Role.Seller, seller);

        try
        {
            if (overridePath != null && File.Exists(overridePath))
                foreach (var (login, stored) in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Stored>>(File.ReadAllText(overridePath)) ?? new())
                    if (_accounts.TryGetValue(login, out var acc))
                    {
                        _accounts[login] = (acc.Role, Convert.FromBase64String(stored.Salt), Convert.FromBase64String(stored.Hash));
                        _stillDefault.Remove(login);
                    }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or FormatException)
        {
            Console.Error.WriteLine("Comptes de départ : fichier des mots de passe illisible, mots de passe d'origine utilisés.");
        }
    }

    public static bool IsBuiltIn(string name) => name is "responsable" or "vendeur";
    /// <summary>
    /// Any name other than responsable yields the seller default.
    /// </summary>
    public static string DefaultOf(string name) => name == "responsable" ? DefaultManager : DefaultSeller;

    public bool CanChange => _overridePath != null;

    /// <summary>True while the built-in account still signs in with its starting password.</summary>
    public bool StillDefault(string name) => _stillDefault.TryGetValue(name, out var still) && still;

    public void SetPassword(string name, string password)
    {
        if (_overridePath == null)
            throw new RuleException("BUILT_IN_ACCOUNT", "Le mot de passe de ce compte se règle dans la configuration du serveur. / كلمة سر هذا الحساب تضبط في إعدادات الخادم.", 409);
        lock (_gate)
        {
            var role = _accounts[name].Role;
            // A new 32-byte salt for every change, matching the length checked on import.
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var hash = Derive(password, salt);

            Dictionary<string, Stored> stored = new();
            // A file that cannot be read stops the change, so the other account's stored override
            // is never dropped from the rewritten file. A corrupt file, already ignored at start,
            // is treated as empty.
            try { if (File.Exists(_overridePath)) stored = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Stored>>(File.ReadAllText(_overridePath)) ?? new(); }
            catch (System.Text.Json.JsonException) { }
            stored[name] = new Stored(Convert.ToBase64String(salt), Convert.ToBase64String(hash), DateTimeOffset.Now.ToString("O"));

            Directory.CreateDirectory(Path.GetDirectoryName(_overridePath)!);
            var tmp = _overridePath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(stored));
            // The file is written whole to a temporary file and then moved over the old one, so a
            // crash leaves either the old file or the new one, never a half-written file.
            File.Move(tmp, _overridePath, overwrite: true);
            // The file is limited to owner read and write where Unix modes apply.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_overridePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);

            // Memory is only updated after the file is in place; if the write throws, the old
            // password keeps working.
            _accounts[name] = (role, salt, hash);
            _stillDefault.Remove(name);
        }
    }

    // The whole overrides file, as it stands. `null` when there is none.
    public string? ExportStored()
    {
        // Reading under the lock means an export never sees a file halfway through a change or
        // import.
        lock (_gate)
            try { return _overridePath != null && File.Exists(_overridePath) ? File.ReadAllText(_overridePath) : null; }
            catch (IOException) { return null; }
    }

    // Takes in the whole overrides file at once and replaces the one here. Keys that are not built-in
    // logins, or whose salt/hash are not 32 bytes, are ignored. There is no merging.
    // JSON in, count out, so the type the file is read back into stays private.
    public int ImportStored(string json)
    {
        if (_overridePath == null) return 0;
        // Filtering happens before the lock; a malformed Base64 value throws here and nothing is
        // written.
        var valid = (System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Stored>>(json) ?? new())
            .Where(x => IsBuiltIn(x.Key) && Convert.FromBase64String(x.Value.Salt).Length == 32 && Convert.FromBase64String(x.Value.Hash).Length == 32)
            .ToDictionary(x => x.Key, x => x.Value);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_overridePath)!);
            var tmp = _overridePath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(valid));
            File.Move(tmp, _overridePath, overwrite: true);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_overridePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // The import replaces the file wholesale, but a built-in login absent from it keeps
            // its current in-memory password until restart.
            foreach (var (login, stored) in valid)
                if (_accounts.TryGetValue(login, out var acc))
                {
                    _accounts[login] = (acc.Role, Convert.FromBase64String(stored.Salt), Convert.FromBase64String(stored.Hash));
                    _stillDefault.Remove(login);
                }
        }
        return valid.Count;
    }

    private void Add(string name, Role role, string password)
    {
        // Each start draws fresh salts, so the built-in hashes differ on every run even for the
        // same password.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        _accounts[name] = (role, salt, Derive(password, salt));
        _stillDefault[name] = password == DefaultOf(name);
    }

    private static byte[] Derive(string password, byte[] salt)
        => System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt, 600_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);

    // An unknown or empty name is still hashed against `responsable`, so the time taken does not
    // tell whether the login exists; it never signs in.
    public Role? Verify(string name, string password)
    {
        // Capping the length bounds the work an oversized password can force before hashing.
        if (password == null || password.Length > 256) return null;
        var have = _accounts.TryGetValue(name ?? "", out var acc);
        if (!have) acc = _accounts["responsable"];
        // The derivation runs even when the name is unknown, so both paths cost the same 600,000
        // iterations.
        var ok = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Derive(password, acc.Salt), acc.Hash);
        return have && ok ? acc.Role : null;
    }
    private sealed record Stored(string Salt, string Hash, string ChangedAt);
}
