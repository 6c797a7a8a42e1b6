/*
 * Immutable records carry versioned JSON items, saves and deletes keyed by kind and id, plus
 * colorant stock data; none validates its fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Evsaria.Core;
public sealed record TdItem(Guid Id, int Version, JsonElement Data);
public sealed record TdSave(string Kind, Guid Id, int Version, JsonElement Data);
public sealed record TdDelete(string Kind, Guid Id, int Version);
public sealed record PtRefill(DateOnly Date, decimal Ml, string Lot);
/// <summary>
/// Refills is a read-only list of dated, lot-tagged additions.
/// </summary>
public sealed record PtColorant(string Code, string Name, string Ar, string Hex, int Cap, int Min, decimal Level, decimal Dens, decimal PriceL, decimal Factor, string Lot, bool Off, IReadOnlyList<PtRefill> Refills);
