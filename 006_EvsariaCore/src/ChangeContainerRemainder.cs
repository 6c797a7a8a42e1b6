/*
 * Immutable record carrying a product and container ID, expected versions and revision, a
 * RemainingMilli value, mode and reason.
 */
#nullable enable

using System;

namespace Evsaria.Core;

public sealed record ChangeContainerRemainder(
    Guid ProductId,
    Guid ContainerId,
    int ExpectedVersion,
    int ExpectedProductVersion,
    long ExpectedRevision,
    long RemainingMilli,
    string Mode,
    string Reason);
