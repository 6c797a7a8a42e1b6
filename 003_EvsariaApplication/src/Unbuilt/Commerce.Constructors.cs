// Left out of the build (Evsaria.Application.csproj, Compile Remove). The constructor parameter
// lists and fields below stood on partial declarations of Commerce, next to the one constructor
// that is built (Commerce.13.cs: IStore, TimeProvider, IFaultProbe?). Their names now point at
// the canonical members (Commerce.Joins.cs). Kept unchanged, file by file.
// Commerce.24.cs
public sealed partial class Commerce(IStore store, TimeProvider clock)
// Commerce.92.cs
public sealed partial class Commerce(IDolibarrProvider db, IEvsariaReadModelStore? readModelStore = null)
// Commerce.102.cs
public sealed partial class Commerce(IDb db, ILedger ledger, IJournalBatch batches, IJournalReference refs)
// Commerce.106.cs
public sealed partial class Commerce(IUnitOfWorkFactory database, CashierObservers cashier, ExpenseObservers expenses, Accounting ledger, SectorModes sectorModes, SettlementTotalizer settlementTotaliser, ModeIdentity modeIdentity, HaLocalGuard haGuard, IRemoteExecutor remote, ICameraCatalog cameras, IClock clock, INumberAllocator? store = null, PreparationLifecycle? preparation = null, AuditSignature? auditSignature = null, StoredFileValidator? storedFiles = null, IProductCodeAllocator? codes = null, ExchangeReposting? exchanges = null)
// Commerce.177.cs
public sealed partial class Commerce(IUnitOfWorkFactory uow, IRandom random, IClock clock, Dictionary<string, IImportCodec> codecs)
// Commerce.151.cs
public sealed partial class Commerce(IClock clock, TenantQuota? quota = null, IEmployeePaymentWallet? employeePaymentWallet = null, IMailService? mailService = null, IDocumentArchive? documentArchive = null, IFaultInjector? faults = null, ILotCostProvider? lotCost = null)
    private readonly IClock _clock = clock;
    private readonly TenantQuota? _quota = quota;
    private readonly IEmployeePaymentWallet? _employeePaymentWallet = employeePaymentWallet;
    private readonly IMailService? _mailService = mailService;
    private readonly IDocumentArchive? _documentArchive = documentArchive;
    private readonly IFaultInjector _faults = faults ?? Evsaria.Core.FaultInjector.Disabled;
    private readonly ILotCostProvider? _lotCost = lotCost;
// Commerce.53.cs
    private IStore _store;
    private TimeProvider _time;
// Commerce.8.cs
  private IStore Store;
  private TimeProvider Clock;
