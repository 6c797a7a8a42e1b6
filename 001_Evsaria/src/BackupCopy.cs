using System;

/// <summary>
/// A backup, as the Backups page lists it: when it was taken, its kind, its size, how many rows it
/// holds — and whether it has been read back.
/// </summary>
public sealed record BackupCopy(string Name, DateTimeOffset At, string Kind, long Bytes, long Rows, bool RestoreTested,
    string? Type = null, bool Verified = false);
