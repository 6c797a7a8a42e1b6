/*
 * Bundles an expected version with optional template, steps and deposit values.
 */
namespace Evsaria.Core;

/// <summary>
/// Only ExpectedVersion is required; the others default to null.
/// </summary>
public sealed record ChangeFabSettings(
    int ExpectedVersion,
    string? Template = null,
    IReadOnlyList<FabStep>? Steps = null,
    FabDeposit? Deposit = null);
