using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>Résultat d'une correction : la facture avant et après, les changements,
/// les avertissements et, le cas échéant, la correction tracée.</summary>
public sealed record InvoiceCorrectionResult(
    Sale Before, Sale Sale,
    IReadOnlyList<string> Changes,
    IReadOnlyList<CorrectionWarning> Warnings,
    SaleCorrection? Correction = null);
