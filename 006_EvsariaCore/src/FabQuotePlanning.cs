namespace Evsaria.Core;

// ===== DEVIS — PLANNING D'INSTALLATION (FAB) =====================================================
// Le planning d'installation d'un devis/chantier est défini par chaque FAB à partir de templates
// pré-codés : ordre des étapes, étapes incluses/exclues et acompte.

/// <summary>Une étape du planning (libellé FR + AR).</summary>
public sealed record FabStep(string Key, string Label, string LabelAr, bool Active = true);
/// <summary>Acompte/versement À LA SIGNATURE du devis : pourcentage, forfait, ou avant une étape (jalon).</summary>
public sealed record FabDeposit(string Mode, int Bps = 0, long AmountMinor = 0, string? BeforeStep = null);

/// <summary>Template PRÉ-CODÉ : liste ordonnée d'étapes.</summary>
public sealed record FabTemplate(string Key, string Label, string LabelAr, IReadOnlyList<FabStep> Steps);

/// <summary>
/// Réglages effectifs du FAB : template choisi, étapes ordonnées et acompte.
/// </summary>
public sealed record FabSettings(
    int Version,
    string Template,
    IReadOnlyList<FabStep> Steps,                     // ordre choisi (les inactives restent présentes)
    FabDeposit Deposit,
    DateTimeOffset? UpdatedAt = null, Guid? UpdatedBy = null);
