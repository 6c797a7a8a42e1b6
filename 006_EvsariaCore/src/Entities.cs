namespace Evsaria.Core;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Diagnostics counters.</summary>
public sealed record Diagnostic(int Products, int Drafts, int Sales, int Movements, int Payments, int PendingEvents);

/// <summary>One outbox entry.</summary>
public sealed record QueueEntry(Guid Id, string Kind, Guid EntityId, DateTimeOffset At, string State = "Pending");

/// <summary>One command-log entry binding a hash to its result.</summary>
public sealed record CommandRecord(string Hash, string ResultJson);

/// <summary>Wire-format helpers.</summary>
public static class Wire
{
    /// <summary>Case-insensitive web options with camelCase enums.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
