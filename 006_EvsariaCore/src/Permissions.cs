/*
 * Defines the two session roles and the rights a session can hold, and maps the many other names
 * used for them onto those values. Role and Permission are plain enums, and only their member
 * names parse as names. RoleAliases and PermissionAliases add static extension properties on the
 * enum types, so source can write Role.Gerant or Permission.CatalogWrite and get the canonical
 * value back. Because aliases are properties rather than enum members, they exist only in source:
 * ToString always gives the canonical name. Permission numbers follow declaration order, and the
 * three sections are consecutive runs.
 */
namespace Evsaria.Core;

/// <summary>
/// Session role. The stored role strings are <see cref="UserRules.Roles"/> ("Manager", "Seller") and the session
/// scope parses them with <c>Enum.Parse&lt;Role&gt;</c>. 0 stays undefined so that an unset role fails
/// <see cref="Scope.Demand"/>. The other names the parts use stand in <see cref="RoleAliases"/>.
/// </summary>
public enum Role
{
    /// <summary>
    /// Enum.Parse&lt;Role&gt; matches on member names, so a stored "Manager" reads as 1. Renaming a
    /// member stops the old stored string from parsing.
    /// </summary>
    Manager = 1,
    /// <summary>
    /// Enum.Parse also accepts numeric strings, so "7" parses to an undefined Role 7. A successful
    /// parse alone does not prove a defined role.
    /// </summary>
    Seller = 2,
}

/// <summary>The other names the parts give the two roles.</summary>
public static class RoleAliases
{
    /// <summary>
    /// A C# extension block over the Role type itself. These are static properties reached as
    /// Role.Admin and so on, not enum members, so Enum.Parse&lt;Role&gt;("Admin") fails and
    /// Role.Admin.ToString() gives "Manager".
    /// </summary>
    extension(Role)
    {
        // If Role gained a real member with one of these names, ordinary member lookup would find
        // it first, and the alias here would no longer be reached.
        public static Role Admin => Role.Manager;
        public static Role Administrateur => Role.Manager;
        public static Role Gerant => Role.Manager;
        public static Role Owner => Role.Manager;
        public static Role Responsable => Role.Manager;
        public static Role Supervisor => Role.Manager;
        public static Role MagasinManager => Role.Manager;
        // Guichetier and Garage give the Seller value (2). Pointing either at Manager would raise
        // every caller that names it.
        public static Role Guichetier => Role.Seller;
        public static Role Garage => Role.Seller;
    }
}

/// <summary>
/// Rights. Everything up to <see cref="StockConfirm"/> is granted to every session; the rights of
/// <see cref="PermissionRules.Grantable"/> follow, then the rights kept to the manager alone. The parts name one right
/// under several names: those stand as aliases of the same value (<see cref="PermissionAliases"/>), so that each
/// value keeps one name for <c>ToString()</c>, <c>Enum.Parse</c> and the stored grants.
/// </summary>
public enum Permission
{
    // ── Base rights: every session ──
    None = 0,
    /// <summary>
    /// With None at 0, the base rights take 1 through 13 in order: Read 1, Sell 2, Write 3, and so
    /// on to Account 11, Access 12 and StockConfirm 13.
    /// </summary>
    Read, Sell, Write, Returns, Production, Delivery, OrderCreate, Activities, CreateChats, PrintPriceLabels, Account,
    Access,
    /// <summary>
    /// StockConfirm (13) closes the base run. A new base right belongs before it to keep the run
    /// consecutive, and inserting it shifts every later value up by one.
    /// </summary>
    StockConfirm,

    // ── Grantable to a seller (PermissionRules.Grantable) ──
    CancelSale, ApplyDiscount, ManageCustomers, CollectReceivables, ManageQuotes, ManageCustomerOrders, ManageCatalog,
    /// <summary>
    /// The grantable run spans CancelSale 14 to PayWorkers 26; ManageStock, first on this line, is
    /// 21.
    /// </summary>
    ManageStock, ManagePurchases, ReadCosts, ManageTreasury, ManageFiscal, PayWorkers,

    // ── Manager only ──
    Settings, ManageUsers, Hr, BackupManage, ManageFiscalControls, ReturnsFullControl, CustomerCreditSet, SalesRead,
    /// <summary>
    /// Manager-only rights start at Settings 27; on this line ReportsRead is 35 and SeeMoney 42.
    /// </summary>
    ReportsRead, ProductionManage, KitchenMaintain, ManageServers, PosManage, LoyaltyAdjust, Stripe, SeeMoney,
    ExpectedStock, DebtRead, PartyBalanceView, CustomerCreditRead, ManageCommerce, ManageStatements, PrepareStocktakes,
    /// <summary>
    /// Staff is the last value, 51. A right appended after it lands in the manager-only run as 52.
    /// </summary>
    PtArchive, Staff,
}

/// <summary>The other names the parts give a right: each reads as the one right it stands for.</summary>
public static class PermissionAliases
{
    /// <summary>
    /// Each alias is a static extension property on Permission that returns one canonical member.
    /// Enum.Parse&lt;Permission&gt; and ToString know only the canonical names, so
    /// Permission.ReadCore.ToString() is "Read".
    /// </summary>
    extension(Permission)
    {
        // ── Aliases: base ──
        public static Permission ReadCore => Permission.Read;
        // Every alias from here to PurchasesView resolves to Read (1), a base right, so code that
        // names any of them gets the same value as Read.
        public static Permission ReadCommerce => Permission.Read;
        public static Permission CommerceRead => Permission.Read;
        public static Permission DocumentsRead => Permission.Read;
        public static Permission ReadSelf => Permission.Read;
        public static Permission ArchiveRead => Permission.Read;
        public static Permission AgendaRead => Permission.Read;
        public static Permission CaisseRead => Permission.Read;
        public static Permission CashRead => Permission.Read;
        public static Permission Navigate => Permission.Read;
        public static Permission ArticlesView => Permission.Read;
        public static Permission ViewProducts => Permission.Read;
        public static Permission ProductsRead => Permission.Read;
        public static Permission ProductRead => Permission.Read;
        public static Permission CatalogRead => Permission.Read;
        public static Permission CatalogueRead => Permission.Read;
        public static Permission CatalogView => Permission.Read;
        public static Permission ViewCatalog => Permission.Read;
        public static Permission ReadCatalog => Permission.Read;
        public static Permission InventoryViewCatalog => Permission.Read;
        // StockRead and StockView stay at base Read, while StockWrite and the other stock editing
        // names further down resolve to the grantable ManageStock.
        public static Permission StockRead => Permission.Read;
        public static Permission StockView => Permission.Read;
        public static Permission LotRead => Permission.Read;
        public static Permission PriceRead => Permission.Read;
        public static Permission PrixView => Permission.Read;
        public static Permission SaleRead => Permission.Read;
        public static Permission ReadSales => Permission.Read;
        public static Permission ViewSales => Permission.Read;
        public static Permission SalesView => Permission.Read;
        public static Permission CustomersRead => Permission.Read;
        public static Permission BusinessDirectoryRead => Permission.Read;
        public static Permission TradeRead => Permission.Read;
        public static Permission ProductionRead => Permission.Read;
        public static Permission PcLookup => Permission.Read;
        public static Permission KitchenView => Permission.Read;
        // SeeRetailPrice resolves to base Read, while the cost names below (ViewCosts, Margins and
        // the rest) resolve to the grantable ReadCosts.
        public static Permission SeeRetailPrice => Permission.Read;
        public static Permission PurchasesView => Permission.Read;
        // From here to SaleWrite every name resolves to Sell (2), including the write-style names
        // SalesWrite, SALES_WRITE and SaleWrite.
        public static Permission Sale => Permission.Sell;
        public static Permission Sales => Permission.Sell;
        public static Permission SaleCreate => Permission.Sell;
        public static Permission CreateSale => Permission.Sell;
        public static Permission CreateSales => Permission.Sell;
        public static Permission SalesCreate => Permission.Sell;
        public static Permission PosSell => Permission.Sell;
        public static Permission SellAtCounter => Permission.Sell;
        public static Permission CommerceSell => Permission.Sell;
        public static Permission OperateSales => Permission.Sell;
        public static Permission Ventes => Permission.Sell;
        public static Permission Cashier => Permission.Sell;
        public static Permission Caisse => Permission.Sell;
        public static Permission Cash => Permission.Sell;
        public static Permission HabillementSale => Permission.Sell;
        public static Permission SellStock => Permission.Sell;
        public static Permission SalesAccess => Permission.Sell;
        public static Permission PosUse => Permission.Sell;
        public static Permission UseWorkstation => Permission.Sell;
        public static Permission Boutique => Permission.Sell;
        public static Permission SalesWrite => Permission.Sell;
        public static Permission SALES_WRITE => Permission.Sell;
        public static Permission SaleWrite => Permission.Sell;
        // CommerceWrite and partenaire_traiter at the end of the block are the only aliases of
        // Write (3).
        public static Permission CommerceWrite => Permission.Write;
        // These three return names map to base Returns, whereas CustomerReturnsWrite further down
        // maps to ManageStock.
        public static Permission AcceptsReturns => Permission.Returns;
        public static Permission PosReturns => Permission.Returns;
        public static Permission ReturnsWrite => Permission.Returns;
        // KitchenPrep and WorkersUse resolve to base Production, while ProductionWrite and the
        // fabrication edit names resolve to the manager-only ProductionManage.
        public static Permission KitchenPrep => Permission.Production;
        public static Permission WorkersUse => Permission.Production;
        public static Permission DispatchOrders => Permission.Delivery;
        // ── Aliases: grantable ──
        public static Permission SaleCancel => Permission.CancelSale;
        // SaleCancel and SaleDelete both give CancelSale (14), the first grantable right.
        public static Permission SaleDelete => Permission.CancelSale;
        public static Permission Discount => Permission.ApplyDiscount;
        public static Permission Client => Permission.ManageCustomers;
        public static Permission Clients => Permission.ManageCustomers;
        public static Permission CustomerManage => Permission.ManageCustomers;
        public static Permission CustomersWrite => Permission.ManageCustomers;
        public static Permission Encaissements => Permission.CollectReceivables;
        public static Permission PaymentReceive => Permission.CollectReceivables;
        public static Permission ReceivablesWrite => Permission.CollectReceivables;
        public static Permission PaymentWrite => Permission.CollectReceivables;
        // PaymentRead resolves to CollectReceivables (17), a grantable right, not to base Read.
        public static Permission PaymentRead => Permission.CollectReceivables;
        public static Permission SalesPosting => Permission.CollectReceivables;
        public static Permission CreditsWrite => Permission.CollectReceivables;
        public static Permission SaleSchedule => Permission.CollectReceivables;
        public static Permission Devis => Permission.ManageQuotes;
        public static Permission QuotesWrite => Permission.ManageQuotes;
        public static Permission CreateQuote => Permission.ManageQuotes;
        public static Permission SalesQuote => Permission.ManageQuotes;
        public static Permission TradeCreate => Permission.ManageQuotes;
        public static Permission CommandesClient => Permission.ManageCustomerOrders;
        public static Permission CustomerOrdersWrite => Permission.ManageCustomerOrders;
        public static Permission SalesDocumentWrite => Permission.ManageCustomerOrders;
        public static Permission SalesDocumentsWrite => Permission.ManageCustomerOrders;
        // InvoiceValidate and the sale edit and manage names resolve to ManageCustomerOrders (19).
        public static Permission InvoiceValidate => Permission.ManageCustomerOrders;
        public static Permission SaleEdit => Permission.ManageCustomerOrders;
        public static Permission SalesEdit => Permission.ManageCustomerOrders;
        public static Permission ManageSales => Permission.ManageCustomerOrders;
        public static Permission SalesManage => Permission.ManageCustomerOrders;
        public static Permission PreviousSalesCreate => Permission.ManageCustomerOrders;
        // The catalogue, pricing and grid names down to ReorderManage resolve to ManageCatalog
        // (20).
        public static Permission ManageCatalogue => Permission.ManageCatalog;
        public static Permission Catalog => Permission.ManageCatalog;
        public static Permission Catalogue => Permission.ManageCatalog;
        public static Permission CatalogWrite => Permission.ManageCatalog;
        public static Permission CatalogueWrite => Permission.ManageCatalog;
        public static Permission EditCatalog => Permission.ManageCatalog;
        public static Permission ProductsWrite => Permission.ManageCatalog;
        public static Permission ProductEdit => Permission.ManageCatalog;
        public static Permission SaveProduct => Permission.ManageCatalog;
        public static Permission CreateProducts => Permission.ManageCatalog;
        public static Permission ArticlesManage => Permission.ManageCatalog;
        public static Permission Edit => Permission.ManageCatalog;
        public static Permission MasterdataEdit => Permission.ManageCatalog;
        public static Permission CatalogueGrosStandard => Permission.ManageCatalog;
        public static Permission Pricing => Permission.ManageCatalog;
        public static Permission Prices => Permission.ManageCatalog;
        public static Permission PrixEdit => Permission.ManageCatalog;
        // Parameters maps to ManageCatalog, whereas ManageSettings, Setup and the other
        // configuration names below resolve to the manager-only Settings.
        public static Permission Parameters => Permission.ManageCatalog;
        public static Permission ManageFormation => Permission.ManageCatalog;
        public static Permission HabillementGrids => Permission.ManageCatalog;
        public static Permission ProductNatureEdit => Permission.ManageCatalog;
        public static Permission ReorderManage => Permission.ManageCatalog;
        // Stock, inventory, serial-number and trade-mutation names resolve to ManageStock (21).
        public static Permission Stock => Permission.ManageStock;
        public static Permission StockWrite => Permission.ManageStock;
        public static Permission StockAdjust => Permission.ManageStock;
        public static Permission StockAdjustApply => Permission.ManageStock;
        public static Permission AdjustStock => Permission.ManageStock;
        public static Permission Adjust => Permission.ManageStock;
        public static Permission StockManage => Permission.ManageStock;
        public static Permission StockManagement => Permission.ManageStock;
        public static Permission StockMove => Permission.ManageStock;
        public static Permission StockEdit => Permission.ManageStock;
        public static Permission StockDocuments => Permission.ManageStock;
        public static Permission Inventory => Permission.ManageStock;
        public static Permission ManageInventory => Permission.ManageStock;
        public static Permission HabillementStock => Permission.ManageStock;
        public static Permission HABILLEMENT_STOCK_TRANSFER => Permission.ManageStock;
        public static Permission HabillementStockLinks => Permission.ManageStock;
        public static Permission PtInventory => Permission.ManageStock;
        public static Permission UseSerials => Permission.ManageStock;
        public static Permission SerialsCorrect => Permission.ManageStock;
        public static Permission CustomerReturnsWrite => Permission.ManageStock;
        public static Permission TradeWrite => Permission.ManageStock;
        public static Permission TradeMutation => Permission.ManageStock;
        // Purchasing and supplier names resolve to ManagePurchases (22). SettingsManage at the end
        // of this run also resolves here, not to Settings.
        public static Permission Achats => Permission.ManagePurchases;
        public static Permission Purchases => Permission.ManagePurchases;
        public static Permission PurchasesWrite => Permission.ManagePurchases;
        public static Permission PurchaseWrite => Permission.ManagePurchases;
        public static Permission PurchasesManage => Permission.ManagePurchases;
        public static Permission PurchaseCommand => Permission.ManagePurchases;
        public static Permission PurchaseReceive => Permission.ManagePurchases;
        public static Permission PurchasesReceive => Permission.ManagePurchases;
        public static Permission ProcurementCreate => Permission.ManagePurchases;
        public static Permission Procurement => Permission.ManagePurchases;
        public static Permission CreatePurchases => Permission.ManagePurchases;
        public static Permission ManageSupplierInvoices => Permission.ManagePurchases;
        public static Permission SuppliersWrite => Permission.ManagePurchases;
        public static Permission Suppliers => Permission.ManagePurchases;
        public static Permission PurchaseCatalogEdit => Permission.ManagePurchases;
        public static Permission SettingsManage => Permission.ManagePurchases;
        // Cost and finance read names resolve to ReadCosts (23). PurchaseRead and Purchase land
        // here too, apart from the ManagePurchases names above.
        public static Permission ViewCosts => Permission.ReadCosts;
        public static Permission ViewCost => Permission.ReadCosts;
        public static Permission CostsView => Permission.ReadCosts;
        public static Permission SeeCost => Permission.ReadCosts;
        public static Permission ShowCosts => Permission.ReadCosts;
        public static Permission Margins => Permission.ReadCosts;
        public static Permission CataloguePrices => Permission.ReadCosts;
        public static Permission Finance => Permission.ReadCosts;
        public static Permission FinanceRead => Permission.ReadCosts;
        // Commerce is only a property name here. It gives ReadCosts and is unrelated to the
        // ManageCommerce right (47) that BoEkam resolves to.
        public static Permission Commerce => Permission.ReadCosts;
        public static Permission ManageCosts => Permission.ReadCosts;
        public static Permission SetCosts => Permission.ReadCosts;
        public static Permission PurchaseRead => Permission.ReadCosts;
        public static Permission Purchase => Permission.ReadCosts;
        public static Permission FabInvoice => Permission.ReadCosts;
        // Treasury, expense, accounting and day-close names resolve to ManageTreasury (24).
        // TreasuryRead, ExpensesRead and ReadAccounting need that grantable right as well.
        public static Permission Treasury => Permission.ManageTreasury;
        public static Permission TreasuryRead => Permission.ManageTreasury;
        public static Permission TreasuryReconcile => Permission.ManageTreasury;
        public static Permission CashManage => Permission.ManageTreasury;
        public static Permission Expenses => Permission.ManageTreasury;
        public static Permission ExpensesRead => Permission.ManageTreasury;
        public static Permission RecordExpense => Permission.ManageTreasury;
        public static Permission PaymentEdit => Permission.ManageTreasury;
        public static Permission FinanceEdit => Permission.ManageTreasury;
        public static Permission Accounting => Permission.ManageTreasury;
        public static Permission AccountingWrite => Permission.ManageTreasury;
        public static Permission ReadAccounting => Permission.ManageTreasury;
        public static Permission CashDayClose => Permission.ManageTreasury;
        // ManageFiscal (25) is reached through Fiscal, FiscalManage and EditCompanyStampDuty.
        // ManageFiscalControls (31) is a separate manager-only right with no alias in this block.
        public static Permission Fiscal => Permission.ManageFiscal;
        public static Permission FiscalManage => Permission.ManageFiscal;
        public static Permission EditCompanyStampDuty => Permission.ManageFiscal;
        // PayWorkers (26), the last grantable right, is reached through WorkersPay and also
        // through ContactsManage and CommercialDocumentsCreate.
        public static Permission WorkersPay => Permission.PayWorkers;
        public static Permission ContactsManage => Permission.PayWorkers;
        public static Permission CommercialDocumentsCreate => Permission.PayWorkers;
        // ── Aliases: manager only ──
        public static Permission ManageSettings => Permission.Settings;
        // Configuration and administration names resolve to Settings (27). Permission.Admin here
        // and Role.Admin above are separate extensions on different types.
        public static Permission Setup => Permission.Settings;
        public static Permission Configure => Permission.Settings;
        public static Permission ConfigManage => Permission.Settings;
        public static Permission Reglages => Permission.Settings;
        public static Permission ConfigureConnector => Permission.Settings;
        public static Permission ReceptionConfigure => Permission.Settings;
        public static Permission PosLayout => Permission.Settings;
        public static Permission TemplateManage => Permission.Settings;
        public static Permission ManageModules => Permission.Settings;
        public static Permission EditOwnCompanyProfile => Permission.Settings;
        public static Permission CompanyAdmin => Permission.Settings;
        public static Permission Administration => Permission.Settings;
        public static Permission Admin => Permission.Settings;
        // UsersWrite gives ManageUsers (28), and the HR and payroll names give Hr (29).
        public static Permission UsersWrite => Permission.ManageUsers;
        public static Permission HrManage => Permission.Hr;
        public static Permission HrPayroll => Permission.Hr;
        public static Permission PayrollWrite => Permission.Hr;
        // Reports, ViewReports and DASH give ReportsRead (35). SalesRead (34), DebtRead and
        // CustomerCreditRead have no aliases in this block.
        public static Permission Reports => Permission.ReportsRead;
        public static Permission ViewReports => Permission.ReportsRead;
        public static Permission DASH => Permission.ReportsRead;
        // ProductionWrite and InventoryWrite resolve to ProductionManage (36), so InventoryWrite
        // is a different right from Inventory, which resolves to ManageStock.
        public static Permission ProductionWrite => Permission.ProductionManage;
        public static Permission InventoryWrite => Permission.ProductionManage;
        public static Permission ManageFabrication => Permission.ProductionManage;
        public static Permission FabricationEdit => Permission.ProductionManage;
        // BoEkam is the only alias of ManageCommerce (47).
        public static Permission BoEkam => Permission.ManageCommerce;
        // partenaire_total resolves to Settings, the same value as Admin, so it carries a
        // manager-only right.
        public static Permission partenaire_total => Permission.Settings;
        // Paint-shop (pt.*) documents: tinting work is everyday work, the product list is the catalogue.
        public static Permission partenaire_traiter => Permission.Write;
        // partenaire_commander gives the grantable ManageCatalog (20), the same value as
        // CatalogWrite.
        public static Permission partenaire_commander => Permission.ManageCatalog;
    }
}
