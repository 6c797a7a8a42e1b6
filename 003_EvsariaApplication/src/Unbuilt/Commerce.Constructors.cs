// Left out of the build (Evsaria.Application.csproj, Compile Remove). The constructor parameter
// lists and fields below stood on partial declarations of Commerce, next to the one constructor
// that is built (Commerce.ChequeRepresentation.cs: IStore, TimeProvider, IFaultProbe?). Their names now point at
// the canonical members (Commerce.Joins.cs). Kept unchanged, file by file.
// Commerce.FabricationOrders.cs
public sealed partial class Commerce(IStore store, TimeProvider clock)
// Commerce.HaSaleIntents.cs
public sealed partial class Commerce(IDolibarrProvider db, IEvsariaReadModelStore? readModelStore = null)
// Commerce.PcDepositSave.cs
public sealed partial class Commerce(IDb db, ILedger ledger, IJournalBatch batches, IJournalReference refs)
// Commerce.RegularizationResolution.cs
public sealed partial class Commerce(IUnitOfWorkFactory database, CashierObservers cashier, ExpenseObservers expenses, Accounting ledger, SectorModes sectorModes, SettlementTotalizer settlementTotaliser, ModeIdentity modeIdentity, HaLocalGuard haGuard, IRemoteExecutor remote, ICameraCatalog cameras, IClock clock, INumberAllocator? store = null, PreparationLifecycle? preparation = null, AuditSignature? auditSignature = null, StoredFileValidator? storedFiles = null, IProductCodeAllocator? codes = null, ExchangeReposting? exchanges = null)
// Commerce.CreditNotePreview.cs
public sealed partial class Commerce(IUnitOfWorkFactory uow, IRandom random, IClock clock, Dictionary<string, IImportCodec> codecs)
// Commerce.ReturnIdentityApply.cs
public sealed partial class Commerce(IClock clock, TenantQuota? quota = null, IEmployeePaymentWallet? employeePaymentWallet = null, IMailService? mailService = null, IDocumentArchive? documentArchive = null, IFaultInjector? faults = null, ILotCostProvider? lotCost = null)
    private readonly IClock _clock = clock;
    private readonly TenantQuota? _quota = quota;
    private readonly IEmployeePaymentWallet? _employeePaymentWallet = employeePaymentWallet;
    private readonly IMailService? _mailService = mailService;
    private readonly IDocumentArchive? _documentArchive = documentArchive;
    private readonly IFaultInjector _faults = faults ?? Evsaria.Core.FaultInjector.Disabled;
    private readonly ILotCostProvider? _lotCost = lotCost;
// Commerce.SupplierInvoicePayments.cs
    private IStore _store;
    private TimeProvider _time;
// Commerce.PriceChangeEditing.cs
  private IStore Store;
  private TimeProvider Clock;
