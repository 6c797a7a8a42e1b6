/*
 * Immutable record holding one reason string, compared by value.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed record SaPsyUnsplit(string Reason);
