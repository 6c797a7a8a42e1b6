/*
 * Immutable record pairing a product's expected versions, revision and ExpectedUnassignedMilli
 * with a reason and a read-only list of container entries.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace Evsaria.Core;

public sealed record DeclareStockContainers(
    Guid ProductId,
    int ExpectedProductVersion,
    long ExpectedRevision,
    long ExpectedUnassignedMilli,
    string Reason,
    IReadOnlyList<ContainerEntry> Items);
