using System.IO.Compression;
using System.Net.Mail;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Evsaria.Documents;
using Microsoft.Win32;
using Npgsql;
using NpgsqlTypes;


namespace Evsaria.ReceivableServer;

/// <summary>Vue de la tâche de sauvegarde (Backup.cs) / Live view of the backup job.</summary>
public sealed record BackupJobView(string Kind, DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt, int? ExitCode, bool Running);

/// <summary>Vue de l'onglet Sauvegardes (sous-ensemble ToBackup) / Backups tab view.</summary>
public sealed record BackupActionsView(bool Available, string Reason, string Folder,
    BackupJobView? Job, IReadOnlyList<string> Journal, IReadOnlyList<BackupCopy> Copies,
    bool Scheduled, string? ScheduleTime = null, int Keep = 30,
    string Mode = "script",
    DateTimeOffset? LastSuccess = null,
    DateTimeOffset? LastAuto = null, string? LastError = null,
    DateTimeOffset? LastErrorAt = null, bool LastAutoFailed = false,
    string? Warning = null, DateTimeOffset? NextRun = null,
    string? CopyTo = null, string? LowDisk = null, string? JobMessage = null,
    IReadOnlyList<OldDatabase>? OldDatabases = null, string? RestoreNotice = null,
    bool? CloseCopy = null);

/// <summary>Requête d’heure de sauvegarde auto / Auto-backup schedule request.</summary>
public sealed record BackupScheduleRequest(string? Heure);

/// <summary>Requête de restauration d’une copie (copie + confirmation explicite) / Restore request.</summary>
public sealed record RestoreBackupRequest(string? Copy, string? Confirm, string? MotDePasse = null);
