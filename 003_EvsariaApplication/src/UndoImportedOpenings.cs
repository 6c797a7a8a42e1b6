/*
 * Record carrying a kind string and a read-only list of partner Guids.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed record UndoImportedOpenings(string Kind, IReadOnlyList<Guid> PartnerIds);
