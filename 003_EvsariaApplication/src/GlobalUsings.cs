// Usings for every file of Evsaria.Application. The aliases are the other names some Commerce
// files give the canonical types (see Commerce.Joins.cs).
global using Evsaria.Core;
global using AccessScope = Evsaria.Core.Scope;
global using RequestScope = Evsaria.Core.Scope;
global using TenantScope = Evsaria.Core.Scope;
global using CallerScope = Evsaria.Core.Scope;
global using UserScope = Evsaria.Core.Scope;
global using IUserScope = Evsaria.Core.Scope;
global using IAccessScope = Evsaria.Core.Scope;
global using PermissionScope = Evsaria.Core.Scope;
global using CashierScope = Evsaria.Core.Scope;
global using OperationScope = Evsaria.Core.Scope;
global using UnitScope = Evsaria.Core.Scope;
global using TdScope = Evsaria.Core.Scope;
global using IClock = System.TimeProvider;
global using IFaultInjector = Evsaria.Application.IFaultProbe;
global using Store = Evsaria.Application.IStore;
global using ICommerceTransaction = Evsaria.Application.IUnitOfWork;
global using IStoreTransaction = Evsaria.Application.IUnitOfWork;
global using Transaction = Evsaria.Application.IUnitOfWork;
global using InvoiceTicketsRequest = Evsaria.Core.CreateTicketInvoice;
global using HabillementStockCommand = Evsaria.Core.HabillementStockSelection;
