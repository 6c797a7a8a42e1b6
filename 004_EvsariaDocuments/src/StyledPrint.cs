using Evsaria.Core;

namespace Evsaria.Documents;

/// <summary>
/// L'aperçu à l'écran d'un document, produit par le même code que l'impression.
/// </summary>
public static class StyledPrint
{
    /// <summary>La ligne d'archive bilingue : l'aperçu, ou l'identifiant du document et sa date de génération (heure d'Alger).</summary>
    public static string Archive(PrintJob j) => j.Id == Guid.Empty
        ? (j.Style?.Lang == "ar" ? "معاينة على الشاشة" : "Aperçu à l’écran")
        : (j.Style?.Lang == "ar"
            ? $"وثيقة {j.Id:N} · حررت في {j.CreatedAt.ToOffset(CashDayRules.Algiers):dd/MM/yyyy HH:mm}"
            : $"Document {j.Id:N} · généré le {j.CreatedAt.ToOffset(CashDayRules.Algiers):dd/MM/yyyy HH:mm}");

    /// <summary>L'aperçu à l’écran, même code que l’impression.</summary>
    public static string Html(PrintJob j)
    {
        // The same snapshot feeds both the ticket and the full-page layouts; only the paper size
        // chooses between them.
        var s = j.Snapshot;
        // The two ticket widths take the compact ticket renderer; every other paper goes through
        // the full sale layout.
        if (j.Style.Paper is "ticket80" or "ticket58")
        {
            // From edition 8 onward a ticket is rendered as archived and its archive line is left
            // out.
            var archived = j.Edition >= PrintParts.TicketWithoutArchiveFooter;
            // A null archive tells the ticket builder to print no archive line.
            var archive = archived ? null : Archive(j);
            var ticket = StyledBuilders.Ticket(s, j.Identity, j.Cashier, j.InvoicedBy, j.Duplicate, archive, j.Style.Lang, j.Details, j.Style.NameAr, j.Serials);
            // The fingerprint is set on the built model rather than passed to the builder, so it
            // must be copied before rendering.
            ticket.Fingerprint = j.Fingerprint;
            return StyledDocs.RenderTicket(ticket, j.Style, toolbar: true, localizedFooter: archived, edition: j.Edition);
        }
        // Weight, variant and expiry columns come from the layout, while details and lots come
        // from the job itself.
        var options = new LineOptions(j.Layout.ShowWeight, j.Layout.ShowVariant, j.Layout.ShowExpiry, j.Details, j.Lots);
        var model = StyledBuilders.Sale(s, j.Identity, j.Terms, j.Style, j.Extras, j.OrderNumber, j.DeliveryNumber, j.Packs,
            j.Serials, j.Recap, j.Duplicate, Archive(j), options, j.Payments, j.PaymentsRest);
        model.Fingerprint = j.Fingerprint;
        return StyledDocs.Render(model, j.Style, toolbar: true, edition: j.Edition);
    }
}
