// Evsaria — Catalogue pièces détachées : enregistrements du domaine.

namespace Evsaria.Core;

/// <summary>Véhicule compatible : code, marque, modèle, motorisation,
/// années (Y1, Y2 optionnel), carburant et nom arabe.</summary>
public sealed record PcVehicle(
    Guid Id,
    int Version,
    string? Code,
    string Brand,
    string Model,
    string Engine,
    int Y1,
    int? Y2,
    string Fuel,
    string NameAr);

/// <summary>Équivalence de pièce : référence OEM, marque, référence,
/// qualité et note.</summary>
public sealed record PcEquiv(
    Guid Id,
    int Version,
    string? Oem,
    string? Brand,
    string Ref,
    string Quality,
    string Note);

/// <summary>Données catalogue complémentaires d'un article : référence OEM,
/// garantie en mois (optionnelle) et véhicules compatibles.</summary>
public sealed record PcArticleExtra(
    Guid Id,
    int Version,
    string? Oem,
    int? WarrantyMonths,
    IReadOnlyList<string> Vehicles);
