/*
 * Declares immutable positional records that only hold data; the record type gives them
 * value-based equality, and nothing here validates their fields.
 */
using System;

namespace Evsaria.Core;

public sealed record SvAppt(
    DateOnly Date, string Time, int Dur,
    Guid Staff, Guid Client, Guid Service,
    decimal Price, string Status, bool Rem);

public sealed record SvSale(
    DateOnly Date, Guid Staff, string Product, decimal Qty, decimal Price);

public sealed record SvClientProfile(
    Guid Customer, string Lang, bool Optout,
    DateOnly? Birth, string Note);

public sealed record SvTemplate(
    string Name, string Ar, string Use, string Fr, string ArT);

public sealed record SvSmsLog(
    DateTimeOffset At, Guid Client, string To, Guid Tpl, string Lang,
    int Seg, decimal Cost, string St, Guid? Appt);
