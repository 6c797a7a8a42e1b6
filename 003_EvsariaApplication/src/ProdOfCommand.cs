/*
 * Record bundling an action string, a Guid, an expected version and raw JSON data.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed record ProdOfCommand(string Action, Guid Id, int ExpectedVersion, JsonElement Data);
