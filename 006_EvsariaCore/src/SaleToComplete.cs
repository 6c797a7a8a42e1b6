namespace Evsaria.Core;

/// <summary>One line of a customer sale that still takes serials.</summary>
public sealed record SaleToComplete(
    System.Guid SaleId,
    string Number,
    System.DateTimeOffset PostedAt,
    string Customer,
    System.Guid ProductId,
    string Reference,
    string Name,
    int Sold,
    int Attached);
