/*
 * Immutable record of one backup run, including whether restore was tested.
 */
namespace Evsaria.Core;

public sealed record BackupRun(Guid Id, DateTimeOffset At, string Status, string Kind, long Bytes, int Tables, long Rows, string Folder, string? Message, bool RestoreTested, DateTimeOffset RecordedAt);
