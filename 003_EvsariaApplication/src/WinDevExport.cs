using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Evsaria.Application;

/// <summary>One file written by the old app's exporter: its name (Table.xml) and its bytes.</summary>
public sealed record RepriseFile(string Name, byte[] Bytes);

/// <summary>
/// The old Evsaria's tables as its WinDev exporter writes them: one Table.xml a table,
/// &lt;WINDEV_TABLE&gt;&lt;Table&gt;&lt;Column&gt;value&lt;/Column&gt;…&lt;/Table&gt;…&lt;/WINDEV_TABLE&gt;.
/// A table the export lacks reads as empty; a file that cannot be read becomes a problem of the report.
/// </summary>
public sealed class WinDevExport
{
    private readonly Dictionary<string, List<WinDevRow>> tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What could not be read, shown as warnings of the takeover report.</summary>
    public List<string> Problems { get; } = [];

    public IEnumerable<string> Tables => tables.Keys;

    public IReadOnlyList<WinDevRow> this[string table] => tables.TryGetValue(table, out var rows) ? rows : [];

    public static WinDevExport Load(IEnumerable<RepriseFile> files)
    {
        var x = new WinDevExport();
        foreach (var file in files.Where(f => f.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            var table = Path.GetFileNameWithoutExtension(file.Name);
            try
            {
                using var stream = new MemoryStream(file.Bytes);
                var root = XDocument.Load(stream).Root;
                var rows = root is null ? [] : root.Elements().Select(r => new WinDevRow(
                    r.Elements().GroupBy(c => c.Name.LocalName).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase))).ToList();
                x.tables[table] = rows;
            }
            catch (System.Xml.XmlException e)
            {
                x.Problems.Add($"Table {table} illisible ({e.Message}) : elle n’est pas reprise. / الجدول {table} غير مقروء: لم يسترجع.");
            }
        }
        return x;
    }
}

/// <summary>One record of an exported table; every reader gives a neutral value (0, "", null) for a missing or empty column.</summary>
public sealed class WinDevRow(IReadOnlyDictionary<string, string> values)
{
    private static readonly string[] DateFormats = ["yyyyMMdd", "yyyy-MM-dd", "dd/MM/yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyyMMddHHmmss", "yyyyMMddHHmmssfff"];
    private static readonly string[] TimeFormats = ["HHmmss", "HHmmssff", "HHmmssfff", "HHmm", "HH:mm:ss", "HH:mm", "HH:mm:ss.fff"];

    public bool Has(string column) => values.ContainsKey(column);

    public string S(string column) => values.TryGetValue(column, out var v) ? v.Trim() : "";

    private decimal Number(string column)
    {
        var s = S(column).Replace(" ", "").Replace("\u00a0", "").Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    public long Id(string column) => (long)decimal.Truncate(Number(column));

    /// <summary>An amount in minor units (centimes): "350.00" gives 35000.</summary>
    public long Minor(string column) => (long)decimal.Round(Number(column) * 100, MidpointRounding.AwayFromZero);

    /// <summary>A quantity in thousandths: "24" gives 24000.</summary>
    public long Milli(string column) => (long)decimal.Round(Number(column) * 1000, MidpointRounding.AwayFromZero);

    public bool Flag(string column) => S(column).ToLowerInvariant() is "1" or "true" or "vrai" or "oui" or "-1";

    public DateOnly? Date(string column)
    {
        var s = S(column);
        if (s.Length == 0 || s.Trim('0').Length == 0) return null;
        return DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? DateOnly.FromDateTime(d) : null;
    }

    public TimeOnly Time(string column) =>
        TimeOnly.TryParseExact(S(column), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : new TimeOnly(0, 0);

    /// <summary>A label as a comparison key: lower case, no accents, letters and digits only ("Pro-forma" gives "proforma").</summary>
    public static string Key(string text) =>
        new string(text.Normalize(NormalizationForm.FormD).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>An old day and time, in the shop's time (Algeria, UTC+1).</summary>
    public static DateTimeOffset At(DateOnly day, TimeOnly time) => new(day.ToDateTime(time), CashDayRules.Algiers);
}

/// <summary>The half of the takeover that reads the export: ids, texts, report and the run's lookups.</summary>
public sealed partial class RepriseWinDev(IStore factory, TimeProvider clock)
{
    /// <summary>Every number the takeover creates starts with this, so old documents stay told apart.</summary>
    private const string Prefix = "ANC-";

    /// <summary>The author of every imported record.</summary>
    private static readonly Guid ImportUser = Id("utilisateur", "reprise-windev");

    /// <summary>The same old record always gives the same id, so a trial and the real run agree.</summary>
    private static Guid Id(string kind, object key) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes($"windev:{kind}:{Convert.ToString(key, CultureInfo.InvariantCulture)}")));

    private static string Clip(string? value, int max)
    {
        var t = new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return t.Length <= max ? t : t[..max].TrimEnd();
    }

    private static string Money(long minor) => (minor / 100m).ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " DA";

    private static bool IsCounterCustomer(WinDevRow row) => Rules.Normalize(row.S("Nom")).Contains("COMPTOIR", StringComparison.Ordinal);

    /// <summary>A payment goes first to the sales made before it, then to the later ones.</summary>
    private static int PaymentOrder(Open o, DateTimeOffset paidAt) => o.At <= paidAt ? 0 : 1;

    private sealed class Open(Guid saleId, string number, DateTimeOffset at, long due)
    {
        public Guid SaleId { get; } = saleId;
        public string Number { get; } = number;
        public DateTimeOffset At { get; } = at;
        public long Due { get; set; } = due;
    }

    private sealed class OpenInvoice(SupplierInvoice invoice)
    {
        public SupplierInvoice Invoice { get; set; } = invoice;
        public long Due => Invoice.TotalMinor - Invoice.PaidMinor;
    }

    /// <summary>The report being built: counts, checks, notes and what is left out.</summary>
    private sealed class Ctx
    {
        public List<RepriseCount> Counts { get; } = [];
        public List<RepriseCheck> Checks { get; } = [];
        public List<RepriseNote> Notes { get; } = [];
        public List<string> NotImported { get; } = [];
        public void Warn(string text) => Notes.Add(new RepriseNote("warn", text));
        public void Info(string text) => Notes.Add(new RepriseNote("info", text));
    }

    private sealed partial class ImportRun
    {
        /// <summary>Tables the takeover reads or reports on by name.</summary>
        private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
        {
            "ActiviteClient", "Charge", "CodeBarre", "Document", "Employe", "Facture", "FamilleProduit", "LigneDocument",
            "LigneFacture", "Liste_code_barre", "POINTAGE", "Produit", "Tiers", "TypeCharge", "TypeTarif_Produit",
            "TypeTarifs", "Unité", "Utilisateur", "VersementTiers", "zakat",
        };

        public string? Family(long id) =>
            id != 0 && famRows.TryGetValue(id, out var row) && Clip(row.S("Libellé"), 80) is { Length: > 0 } name ? name : null;

        /// <summary>The old code when it is free, else prefix plus the old id ("CL0042").</summary>
        public string Code(string old, string prefix, long id)
        {
            var code = Clip(old, 30);
            if (code.Length == 0 || !codes.Add(Rules.Normalize(code)))
            {
                code = $"{prefix}{id:0000}";
                while (!codes.Add(Rules.Normalize(code))) code = $"{prefix}{id:0000}-{codes.Count}";
            }
            return code;
        }

        public PartnerDetails? Contact(WinDevRow row)
        {
            string? Pick(params string[] columns) => columns.Select(c => Clip(row.S(c), 120)).FirstOrDefault(v => v.Length > 0 && v != "0");
            var d = new PartnerDetails(Phone: Pick("Téléphone", "Telephone", "Tel", "Mobile"), Address: Pick("Adresse"),
                Email: Pick("Email", "EMail", "Mail"), Activity: activity.GetValueOrDefault(row.Id("IDActivitéClient")),
                RegistrationNumber: Pick("RC", "NumRC"), TaxId: Pick("NIF"), StatisticalId: Pick("NIS"), ArticleId: Pick("AI", "NumArticle"));
            return d == new PartnerDetails() ? null : d;
        }

        public async Task AddSupplierAsync(long tiersId, WinDevRow row, string name)
        {
            var details = Contact(row);
            var supplier = new Supplier(Id("fournisseur", tiersId), Code(row.S("Codeclient"), "FR", tiersId),
                name.Length > 0 ? name : "Fournisseur n° " + tiersId, details?.TaxId ?? "", details?.Phone ?? "", details?.Address, 1, true, details);
            await tx.AddSupplierAsync(supplier, ct);
            suppliers[tiersId] = supplier;
        }

        /// <summary>The lines of an old document, priced at their sale (or purchase) price; a line on an
        /// unknown product goes to the free product and keeps its old label.</summary>
        public async Task<List<SaleLine>> LinesAsync(long docId, bool purchase)
        {
            var result = new List<SaleLine>();
            foreach (var line in lines.GetValueOrDefault(docId) ?? [])
            {
                var qty = line.Milli("Qté");
                if (qty <= 0) continue;
                var product = products.TryGetValue(line.Id("IDProduit"), out var known) ? known : await FreeProductAsync();
                var price = Math.Max(0, line.Minor(purchase && line.Has("PrixAchat") ? "PrixAchat" : "PrixVente"));
                var total = Math.Max(0, line.Has("Total") ? line.Minor("Total") : line.Has("TotalHT") ? line.Minor("TotalHT")
                    : (long)decimal.Round((decimal)qty * price / 1000, MidpointRounding.AwayFromZero));
                var label = Clip(line.S("Désignation"), 180);
                result.Add(new SaleLine(product.Id, product.Reference, label.Length > 0 ? label : product.Name, product.Unit, qty, price, 0, total, 0, total,
                    product.TrackStock, null, 0, null, 0, 0, null, null, null, null, null));
            }
            return result;
        }

        /// <summary>"Article libre (reprise)": the untracked product that carries amounts without an article.</summary>
        public async Task<Product> FreeProductAsync()
        {
            if (free is not null) return free;
            free = new Product(Id("produit", "libre"), Prefix + "LIBRE", "Article libre (reprise)", "pièce", false, 0, 0, 0, 1,
                [new Identifier("legacy", "libre", "windev")]);
            await tx.AddProductAsync(free, ct);
            return free;
        }

        public bool IsCustomerPayment(WinDevRow row) => customers.ContainsKey(row.Id("IDTiers"));

        /// <summary>A customer who is also a supplier keeps its payments on the customer side.</summary>
        public bool IsSupplierPayment(WinDevRow row) => !IsCustomerPayment(row) && suppliers.ContainsKey(row.Id("IDTiers"));

        public bool IsOtherPayment(WinDevRow row) => !IsCustomerPayment(row) && !IsSupplierPayment(row);

        public bool IsFreeLine(WinDevRow line) => !products.ContainsKey(line.Id("IDProduit"));

        public bool IsOtherTable(string table) => !Known.Contains(table) && x[table].Count > 0;

        public string TableFr(string table) => $"{table} ({x[table].Count})";

        public string TableAr(string table) => $"{table} ({x[table].Count})";
    }
}
