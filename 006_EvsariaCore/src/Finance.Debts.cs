namespace Evsaria.Core;

// Répartition d'un montant impayé selon l'échéance. Mêmes positions
// que le cumul du fonds de roulement, ventilées poste par poste.
public sealed record DebtAmounts(long DueMinor, long OverdueMinor, long DueTodayMinor, long FutureMinor, long UnscheduledMinor);

// Une facture client encore impayée, prête à afficher. La première table de
// FinanceController mélangeait avoir et dette dans un même FinanceInvoiceView ;
// un type dédié garde le sens d'un tiers (tri sur Dû, pas premier Futur) et
// rend le compilateur responsable des champs non renseignés.
public sealed record DebtInvoice(
	Guid SaleId, string Number, DateTimeOffset PostedAt, DebtAmounts Amounts, DateOnly? NextDueOn);
