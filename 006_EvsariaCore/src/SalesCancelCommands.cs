using System.Text.Json.Serialization;
using Evsaria.Core;

namespace Evsaria.Core
{
    /// <summary>BL client + OK en attente de livraison + sa facture éventuelle (numéro) + nombre de retours actifs + si
    /// la correspondante identifiée est encore annulable (pour le bouton « démarquer » qui annule la copie miroir). Le BL
    /// miroir/correspondant d’une facture n’a jamais de retour actif.</summary>
    public sealed record CustomerDeliveryView(CustomerDelivery Delivery,
        SalesCancellation? Cancellation, string? InvoiceNumber, int ActiveReturns,
        // Pilote l’état initial des cases « démarquer » (BL / facture identifiés) : annulables ⇒ cochées (annuler la
        // copie miroir par défaut) ; déjà annulée ⇒ décochées (ne pas la retoucher). N’a de sens que pour un BL
        // correspondant — jamais servi au client, donc absent du JSON.
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool CanCancelIdentified = false);

    public static class SalesCancellationRules
    {
        /// <summary>
        /// The reason goes through Rules.Text with the label used in messages and a limit of 240.
        /// </summary>
        public static string Reason(string? reason) => Rules.Text(reason, "Motif de l’annulation", 240);

        /// <summary>
        /// Uses the same number in both language halves and returns HTTP 409, like every refusal
        /// here.
        /// </summary>
        public static RuleException AlreadyCancelled(string number)
            => new("ALREADY_CANCELLED", number + " est déjà annulé. / " + number + " ملغى من قبل.", 409);

        // Retour / annulation SEMI-automatique : on ne touche JAMAIS seul au clos — la bonne action peut laisser le
        // client débiteur, un surplus de stock, ou dépenser un reçu de caisse déjà encaissé, sans bruit. Le refus guide
        // d’un mot vers l’opération correcte.
        public static RuleException Invoiced(string number, string invoice)
            => new("DELIVERY_INVOICED", $"Le bon de livraison {number} est déjà facturé ({invoice}) : il ne s’annule plus. Faites un avoir sur la facture (« Créer un avoir », case « Remettre les articles en stock »). / وصل التسليم {number} مفوتر من قبل ({invoice}): لا يمكن إلغاؤه. أنشئ إشعارا دائنا على الفاتورة (« إنشاء إشعار دائن »، خانة « إرجاع المواد إلى المخزون »).", 409);

        /// <summary>
        /// A delivery note with an active return is refused with 409; the message orders the steps:
        /// cancel the return first, then the note.
        /// </summary>
        public static RuleException HasReturn(string number)
            => new("DELIVERY_HAS_RETURN", $"Le bon de livraison {number} a un retour client : annulez d’abord ce retour, puis le BL. / لوصل التسليم {number} إرجاع زبون: ألغِ هذا الإرجاع أولا، ثم الوصل.", 409);

        /// <summary>
        /// Both halves of the bilingual message say a cancelled delivery note can no longer be
        /// invoiced or take a customer return, so callers on those paths refuse with this code.
        /// </summary>
        public static RuleException Cancelled(string number)
            => new("DELIVERY_CANCELLED", $"Le bon de livraison {number} est annulé : il ne se facture plus et n’accepte plus de retour. / وصل التسليم {number} ملغى: لا يفوتر ولا يقبل إرجاعا.", 409);

        /// <summary>
        /// An order that already has deliveries cannot be cancelled directly; the message names two
        /// ways out: cancel its delivery notes, or close the order so the rest is never delivered.
        /// </summary>
        public static RuleException OrderHasDeliveries(string number)
            => new("ORDER_HAS_DELIVERIES", $"La commande {number} a déjà des livraisons : annulez d’abord ses BL, ou « Clôturez » la commande pour ne pas livrer le reste. / للطلبية {number} تسليمات: ألغِ وصولات التسليم أولا، أو « أقفل » الطلبية حتى لا يُسلَّم الباقي.", 409);

        public static RuleException OrderInvoiced(string number, string invoice)
            => new("ORDER_INVOICED", $"La commande {number} est déjà facturée ({invoice}) : faites un avoir sur la facture. / الطلبية {number} مفوترة من قبل ({invoice}): أنشئ إشعارا دائنا على الفاتورة.", 409);

        /// <summary>
        /// Raised with 409 when the cancellation feature is absent from the database; only the
        /// French half names the update step to run.
        /// </summary>
        public static RuleException NotInstalled()
            => new("MODULE_NOT_INSTALLED", "Annulation des documents de vente non installée sur cette base : relancer la mise à jour (étape --init-sales-cancellations). / إلغاء وثائق البيع غير مثبت في هذه القاعدة.", 409);
    }
}
