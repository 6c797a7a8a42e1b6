using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>Les faits qu'un reçu de paiement imprime, d'un seul tenant.</summary>
public sealed record ReceiptView(
    string Number,
    DateTimeOffset At,
    string CustomerName,
    string CustomerCode,
    string Method,
    string Reference,
    long AmountMinor,
    long StampMinor,
    IReadOnlyList<ReceiptAllocation> Allocations,
    long? DueBeforeMinor,
    long? DueAfterMinor);

/// <summary>La part d'un versement imputée à une vente, et ce qui reste dû ensuite.</summary>
public sealed record ReceiptAllocation(
    string SaleNumber,
    long AmountMinor,
    long DueAfterMinor);

/// <summary>Un versement tel qu'il s'imprime : date, mode, montant, part de
/// timbre et référence.</summary>
public sealed record PrintPayment(
    DateTimeOffset At,
    string Kind,
    long AmountMinor,
    long StampMinor,
    string Reference = null);
