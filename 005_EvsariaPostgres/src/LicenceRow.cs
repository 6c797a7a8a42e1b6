using System.Security.Cryptography;
using Evsaria.Application;
using Npgsql;
using NpgsqlTypes;

namespace Evsaria.Postgres;

/// <summary>
/// État de licence d'une installation : essai, activation et accès en ligne.
/// </summary>
public sealed record LicenceRow(Guid InstallId, DateTimeOffset TrialStartedAt, string ActivationCode,
    DateTimeOffset? ActivatedAt, string OnlineUrl, string? OnlineKey = null, DateTimeOffset? MaxSeenAt = null,
    bool TrialPending = false, DateTimeOffset? ResetAt = null);
