using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;
using NpgsqlTypes;

namespace Evsaria.Documents;

/// <summary>The queue receipt of one styled document: the meta-log row together with the rendered
/// HTML and its content hash.</summary>
public sealed record StyledJob(
    Guid Id,
    string Kind,
    Guid RefId,
    string Number,
    DateTimeOffset CreatedAt,
    Guid CreatedBy,
    string Html,
    string Sha256,
    bool Duplicate,
    DocStyle Style);
