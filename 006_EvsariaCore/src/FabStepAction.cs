/*
 * Immutable record pairing an Action string with Id and ExpectedVersion; the remaining fields
 * default to null or false.
 */
namespace Evsaria.Core;

using System;

public sealed record FabStepAction(
        System.Guid Id, int ExpectedVersion,
        string Action, string? Worker = null, string? Note = null, bool Approve = false,
        string? ApprovalPin = null,
        Guid? WorkerId = null);
