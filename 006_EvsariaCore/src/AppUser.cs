namespace Evsaria.Core;

/// <summary>Публичный профиль пользователя без секрета.</summary>
public sealed record AppUser(
    Guid Id,
    string Username,
    string DisplayName,
    string Role,
    bool Active,
    int Version,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastLoginAt = null,
    bool MustChangePassword = false,
    DateTimeOffset? PasswordChangedAt = null,
    IReadOnlyList<string>? Permissions = null);

/// <summary>Входные данные создания пользователя.</summary>
public sealed record NewAppUser(
    Guid Id,
    string Username,
    string DisplayName,
    string Role,
    string Password,
    IReadOnlyList<string>? Permissions = null);

/// <summary>Правки профиля без смены пароля.</summary>
public sealed record EditAppUser(
    Guid Id,
    int ExpectedVersion,
    string DisplayName,
    string Role,
    bool Active,
    IReadOnlyList<string>? Permissions = null);

/// <summary>Сброс пароля администратором.</summary>
public sealed record ResetAppUserPassword(
    Guid Id,
    int ExpectedVersion,
    string Password);


/// <summary>Самостоятельная смена пароля текущего пользователя.</summary>
public sealed record ChangeOwnPassword(
    string Current,
    string Next);
