/*
 * Holds the lookup data and small query helpers used when checking whether a product is still in
 * use and when planning container moves. ProductOwned lists the product's own tables, and
 * UseLabels gives a bilingual label for each table that can still refer to a product. Has tells
 * whether a table exists, so a check can skip it, and Count runs a caller's count query for one
 * product. FormatMilli turns thousandth-based quantities into text, and the two nested classes
 * carry the mutable state of a container correction or a preferred-container plan.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
        /// <summary>
        /// Tables that hold the product's own rows, as opposed to the referencing tables keyed in
        /// UseLabels below.
        /// </summary>
        static readonly HashSet<string> ProductOwned = new()
        {
            "products", "identifiers", "stocks", "warehouse_stocks", "lot_products",
            "serial_products", "reorder_rules", "product_models", "product_wholesale"
        };

        /// <summary>
        /// Maps a table name to the bilingual French / Arabic label shown when a product is still
        /// referenced there; keys must match table names in evsaria_l0.
        /// </summary>
        static readonly Dictionary<string, string> UseLabels = new()
        {
            ["movements"]           = "mouvements de stock / حركات المخزون",
            ["sales"]               = "ventes ou factures / مبيعات أو فواتير",
            ["quotes"]              = "devis / عروض أسعار",
            ["customer_orders"]     = "commandes client / طلبيات الزبائن",
            ["customer_deliveries"] = "bons de livraison / وصولات التسليم",
            ["purchase_orders"]     = "commandes fournisseur / طلبيات الشراء",
            ["purchase_receipts"]   = "réceptions / استلامات",
            ["purchase_requests"]   = "demandes d’achat / طلبات الشراء",
            ["supplier_invoices"]   = "factures fournisseur / فواتير الموردين",
            ["supplier_returns"]    = "retours fournisseur / إرجاعات إلى الموردين",
            ["production_recipes"]  = "recettes / وصفات",
            ["production_batches"]  = "fabrications / دفعات التصنيع",
            ["stocktake_lines"]     = "inventaires / جرود",
            ["drafts"]              = "paniers de caisse / سلال الصندوق",
            ["document_drafts"]     = "documents en préparation / وثائق قيد التحضير",
            ["lots"]                = "lots / حصص",
            ["serial_numbers"]      = "numéros de série / أرقام تسلسلية",
            ["sale_costs"]          = "coûts de vente / تكاليف البيع",
            ["warehouse_documents"] = "transferts entre dépôts / تحويلات بين المستودعات",
            ["stock_documents"]     = "documents de stock / وثائق المخزون",
            ["customer_returns"]    = "retours client / إرجاعات الزبائن",
            ["pos_returns"]         = "retours en caisse / إرجاعات في الصندوق",
            ["customer_credits"]    = "avoirs / إشعارات دائنة"
        };

        /// <summary>
        /// Divides by 1000 as a decimal and prints up to three decimals with French formatting and
        /// no grouping, so 1500 gives "1,5", 1234567 gives "1234,567" and 2000 gives "2".
        /// </summary>
        internal static string FormatMilli(long milli) =>
            (milli / 1000m).ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));

        /// <summary>
        /// Tracks one correction of container movements. Returned and Carried start empty, and
        /// Replacement and ReturnId stay null until the code that fills them sets them.
        /// </summary>
        private sealed class ContainerCorrection
        {
            public ContainerCorrection(Guid source, string returnKind, Dictionary<Guid, ContainerMovement[]> allocations)
            { Source = source; ReturnKind = returnKind; Allocations = allocations; Returned = new HashSet<Guid>(); Carried = new HashSet<Guid>(); }
            public Guid Source { get; }
            public string ReturnKind { get; }
            public Dictionary<Guid, ContainerMovement[]> Allocations { get; }
            public HashSet<Guid> Returned { get; }
            public HashSet<Guid> Carried { get; }
            public Guid? Replacement { get; set; }
            public Guid? ReturnId { get; set; }
        }

        /// <summary>
        /// Walks a ContainerPlan. Takes is a private queue copied from plan.Takes, so dequeuing
        /// does not change the plan. Remaining starts at the requested thousandths and
        /// TakenFromHead starts at 0.
        /// </summary>
        private sealed class PreferredContainers
        {
            public PreferredContainers(Guid source, string kind, Guid chosen, ContainerPlan plan)
            {
                Source = source; Kind = kind; Chosen = chosen;
                Takes = new Queue<ContainerTake>(plan.Takes);
                Remaining = plan.RequestedMilli;
            }
            public Guid Source { get; }
            public string Kind { get; }
            public Guid Chosen { get; }
            public Queue<ContainerTake> Takes { get; }
            public long Remaining { get; set; }
            public long TakenFromHead { get; set; }
        }

        /// <summary>
        /// True when the table exists in schema evsaria_l0; to_regclass returns null instead of
        /// failing for an unknown name.
        /// </summary>
        async Task<bool> Has(string table, CancellationToken ct)
        {
            // The name is qualified with the schema before lookup, and IS NOT NULL always yields a
            // boolean, so the cast below cannot see null.
            await using var c = Cmd("SELECT to_regclass(@name) IS NOT NULL", ("name", "evsaria_l0." + table));
            return (bool)(await c.ExecuteScalarAsync(ct))!;
        }

        async Task<long> Count(string sql, Guid productId, CancellationToken ct)
        {
            // The product id is bound twice, as a Guid (@p) and as text (@ps), so the SQL can
            // compare it with uuid columns or with ids stored inside text or JSON.
            await using var c = Cmd(sql, ("p", productId), ("ps", productId.ToString()));
            var v = await c.ExecuteScalarAsync(ct);
            // A null result, such as a SUM over no rows, counts as 0. Convert.ToInt64 accepts
            // bigint, int or numeric scalars alike.
            return v is null or DBNull ? 0L : Convert.ToInt64(v);
        }
}
