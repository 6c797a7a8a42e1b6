using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Couche fiscale de lecture, jointe à la levée lors d'une bascule. Installed est VRAI
/// en lecture seule ; CanEdit/NeedConfirm pilotent la bascule.</summary>
public sealed record FiscalView(
    bool Installed,
    FiscalRegimeEntry? Current,
    IReadOnlyList<FiscalRegimeEntry> History,
    IReadOnlyList<FiscalParamView> Params,
    // Affectation pricing+vat (FiscalParamHistoryStore), séparée volontairement
    // de l'affectation taux de TVA (ParamHistory, invariant immuable) — historique affiché,
    // jamais fusionné/réécrit.
    IReadOnlyList<FiscalParamView> ParamHistory,
    // Articles exclus du créditeur, nécessaires côté client pour cocher sans second
    // aller-retour (source unique IFiscalArticles.ExcludedIds).
    IReadOnlyList<string> Excluded,
    // Dernier jour heure Paris portant des ventes (borne basse du champ de la bascule) ; null si aucune vente.
    DateOnly? LastSaleDay,
    // CanEdit couvre l'EDITION des articles exclus et de l'affectation pricing+vat
    // (historisee). N'alimente plus NeedConfirm : l'anti-drift metier porte desormais par
    // ValidateEdit, visible quand CanEdit=false.
    bool CanEdit,
    // NeedConfirm couvre la bascule de regime porteuse d'un drapeau irreversible
    // (stamp duty et/ou timbre tickets). Necessaire pour distinguer les deux cas
    // anti-drift quand les bascules irreversibles sont grisees cote UI.
    bool NeedConfirm,
    // Côté client, même dérivation que le timbre article (versement libératoire OU RF+SSI) ;
    // pricing 4 exonere suspend la formalité de stamp duty → désactivé.
    bool StampDuty,
    // Timbre tickets (toggle distinct du stamp duty) : RF actif seul, le SSI exclut ce régime
    // (statut local Services Mauritius) — désactivé pour un régime SSI.
    bool StampTickets,
    // Mode de pricing du régime courant ("inclusive" | "exclusive_10" | "exclusive_15" | "real")
    // — conditionne l'étape de captation des HT référence ET l'alerte
    // candidatebypricing côté socle, et informe côté client.
    string PricingMode,
    bool IrreversibleLocked,
    // Articles sans HT référence TVA, pour la somme globale demandée à la basculée — l'étape 1
    // de l'écran ne s'applique qu'au mode real et
    // quitte vers l'étape 2 quand le champ n'est pas vide. Vide dans tous les autres cas.
    IReadOnlyList<FiscalArticle>? ZeroNoRef = null,
    // Valeur brute de la forme juridique de l'entreprise, pour savoir si le bouton
    // contextuel "Maintenir les HT" s'affiche — PM uniquement.
    string? CompanyLegalForm = null,
    bool CompanyIsPm = false,
    // Lit `pricing_regime_entry.pricing_exempt` (backfill upload),
    // important pour calibrer la garde : "real" bloque uniquement sur ce flag,
    // preserve le vrai regime pour un client exempt "real" legacy sans ref TVA capturee.
    bool PricingExemptUnderReal = false,
    // Modif future : le régime effectif enregistré en base ET la vérité unique
    // pour détecter un écart avec `Current` (changement non encore ratifié par le journal).
    // `Pending` = tous les régimes arrivant dans le futur ; `PendingDuplicates` = doublons
    // d'`effective_from` dans le passé (MAX(updated_at) gagne).
    IReadOnlyList<FiscalRegimeEntry>? Pending = null,
    int PendingDuplicates = 0,
    // Plan de ticketstamp différé, au cas -1 identifié par la fiche défensive :
    // nullable = absent (UI historique inchangée et
    // champ omis du JSON), record = flux planifié, fixé côté serveur.
    PlannedTicketStamp? TicketStampPlanned = null
);

/// <summary>Le plan de ticketstamp différé que `SetFiscal` crée : la colonne
/// `tax_ticket_stamp_active_ht` de l'article lié porte ce même seuil `From` (la colonne existe
/// déjà, sans aucun rebranchement hors de l'application). `Regime` est nommé — le code
/// stocké — sans, l'endpoint lecture-seule de la fiche ajouterait à `Repertoire.Regimes` un trou
/// qu'il dénonce. Les champs identifiants (`RegimeId`, `From`) trouvent l'article via l'article
/// fiscal ; `N` (les articles concernés) n'appartient PAS à cet enregistrement — porté en
/// paramètre à part, au motif du contrat SQL et de la fiche (`sp_set_product_fiscal_params` ne
/// prend pas de liste d'articles ; passer des cibles individuellement déclencherait le trigger
/// d'historique une fois par article, ce qui est refusé).</summary>
public sealed record PlannedTicketStamp(Guid RegimeId, string Regime, DateOnly From, bool On);

/// <summary>Article exclu du créditeur TVA : identité exacte (Id) plus
/// libellés pour l'affichage.</summary>
public sealed record FiscalArticle(Guid Id, string Reference, string Name);
