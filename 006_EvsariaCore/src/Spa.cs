using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/* A price scale - exchange rates by currency, tiered price lists, and the
   currency the tiers are stated in. */
public sealed record SvScale(IReadOnlyDictionary<string, decimal> Rates, IReadOnlyList<IReadOnlyList<decimal>> Tiers, string From);

/* A staff payout for one month. */
public sealed record SvPaid(string Month, Guid Staff, DateOnly Date);

/* A kind of carnet: a prepaid line of N treatments of one service, kept fresh Days. */
public sealed record SvPackage(string Name, string Ar, Guid Service, int N, decimal Price, int Days, bool Active = true);

/* A booking redeemed against one carnet. */
public sealed record SvUse(DateOnly D, Guid S);

/* One line written in the carnet's own story. */
public sealed record SvLog(DateOnly D, string T);

/* A prepaid carnet - N treatments bought once, redeemed across bookings until
   Exp. */
public sealed record SvCarnet(string Number, Guid Cl, Guid Pkg, DateOnly Buy, DateOnly Exp, int Total, IReadOnlyList<SvUse> Used, decimal Price, decimal Paid, string Mode, string Note, bool Ext, IReadOnlyList<SvLog> Log);
