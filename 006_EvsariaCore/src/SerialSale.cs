using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Everything needed to complete one sale: the document data
/// shared by all its lines plus, per line, what is left to attach and what is
/// already attached.
/// </summary>
public sealed record SerialSale(
    System.Guid SaleId,
    string Number,
    string Status,
    IReadOnlyList<SaleToComplete> Lines,
    IReadOnlyList<SerialNumber> Attached);
