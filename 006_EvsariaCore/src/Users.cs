using System.Text.RegularExpressions;

namespace Evsaria.Core;

/// <summary>Account view for the UI: no password hash, with the assignable permissions and the profile presets.</summary>
public sealed record UsersView(bool Installed, IReadOnlyList<AppUser> Users, IReadOnlyList<string> BuiltIn,
    IReadOnlyList<string>? Grantable = null, IReadOnlyDictionary<string, string[]>? Profiles = null);

/// <summary>Business rules for user accounts (PRD §8): simple but verified login identifiers, roles, passwords.</summary>
public static partial class UserRules
{
    /// <summary>
    /// Role strings are matched exactly and case-sensitively; "Manager" is also compared literally
    /// in PermissionRules.Normalize, so renaming it here breaks that check.
    /// </summary>
    public static readonly string[] Roles = ["Manager", "Seller"];

    /// <summary>
    /// First character must be a lowercase letter or digit, then 2 to 39 more, so 3 to 40 in all;
    /// \A and \z anchor the whole string, so a trailing newline never matches.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9][a-z0-9._-]{2,39}\z")]
    private static partial Regex NameRx();

    /// <summary>
    /// Checked after normalization, so "Admin " is refused like "admin".
    /// </summary>
    public static readonly string[] Reserved = ["responsable", "vendeur", "admin", "administrateur", "root", "system"];

    /// <summary>Identifiers are normalized (trimmed, lower case) and must not be reserved.</summary>
    public static string Username(string? v)
    {
        // Normalizing before matching lets "  Nadia.K " pass and come back as "nadia.k"; null
        // becomes empty and fails the pattern.
        var n = (v ?? "").Trim().ToLowerInvariant();
        if (!NameRx().IsMatch(n))
        {
            throw new RuleException("INVALID_USERNAME",
                "Identifiant : 3 à 40 caractères, lettres minuscules sans accent, chiffres, point, tiret ou soulignement " +
                "(ex. nadia.k). / المعرف: من 3 إلى 40 حرفا، حروف لاتينية صغيرة بدون نبرات، أرقام، نقطة، شرطة أو خط سفلي " +
                "(مثلا nadia.k).", 422);
        }
        // Only exact matches are reserved; "admin1" or "root.x" are accepted.
        if (Reserved.Contains(n))
        {
            throw new RuleException("INVALID_USERNAME",
                "Cet identifiant est réservé : choisissez-en un autre. / هذا المعرف محجوز: اختر معرفا آخر.", 422);
        }
        return n;
    }

    public static string Display(string? v) => Rules.Text(v, "Nom affiché", 80);

    /// <summary>
    /// Null or any other casing, such as "manager", is refused with INVALID_ROLE.
    /// </summary>
    public static string Role(string? v) => Roles.Contains(v)
        ? v!
        : throw new RuleException("INVALID_ROLE",
            "Rôle inconnu : responsable ou vendeur. / دور غير معروف: المسؤول أو البائع.", 422);

    /// <summary>A password is required and holds at most 128 characters.</summary>
    public static void Password(string? p, string username)
    {
        // Only emptiness and length are checked; username is accepted but not used in the check.
        if (string.IsNullOrEmpty(p) || p.Length > 128)
        {
            throw new RuleException("WEAK_PASSWORD",
                "Mot de passe requis (128 caractères au plus). / كلمة السر مطلوبة (128 حرفا على الأكثر).", 422);
        }
    }

    /// <summary>Builds a new account from a request, throwing <see cref="RuleException"/> on illegal input.</summary>
    public static AppUser Create(NewAppUser r, DateTimeOffset now)
    {
        // An empty Guid is refused so every account carries a caller-supplied, non-default id.
        if (r is null || r.Id == Guid.Empty)
        {
            throw new RuleException("INVALID_ID", "Compte requis. / الحساب مطلوب.", 422);
        }
        // Identifier validated first (deliberate order — one failure aborts the whole creation).
        var username = Username(r.Username);
        // Runs before Role, so a request with both a bad password and a bad role reports
        // WEAK_PASSWORD.
        Password(r.Password, username);
        var role = Role(r.Role);
        return new AppUser(
            Id: r.Id,
            Username: username,
            DisplayName: Display(r.DisplayName),
            Role: role,
            Active: true,
            Version: 1,
            CreatedAt: now,
            MustChangePassword: false,
            LastLoginAt: null,
            // A Seller's assignable permissions: validated (assignable ones only), sorted, unique. A Manager keeps none —
            // the role carries everything.
            Permissions: PermissionRules.Normalize(r.Permissions, role));
    }
}
