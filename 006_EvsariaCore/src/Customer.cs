/*
 * Immutable customer record for System.Text.Json; a Version of 0, an Archived of false and a null
 * Details or PreferredTariffName are left out when writing, so a plain customer serializes only
 * Id, Code and Name.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record Customer(Guid Id, string Code, string Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Version = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PartnerDetails? Details = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PreferredTariffName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Archived = false);
