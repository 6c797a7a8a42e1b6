/*
 * Nested types that carry state for Commerce: a per-operation trade-document context, a disposable
 * that restores the previous context, a record of per-kind settings, and records for packing,
 * monthly JSON state, dispense plans and reconciliation. TdEnd captures the prior context, so
 * disposing nested scopes in reverse order unwinds them one level at a time.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    sealed class TdContext
    {
        public bool Import, Handoff, HaLinksLocked;
        public Scope Scope;
        public DateTimeOffset Now;
        public string User;
        /// <summary>
        /// Converts Now to UTC and adds milliseconds and a trailing Z, so a local time of
        /// 14:30:05.250 at +02:00 renders as 12:30:05.250Z. The invariant culture keeps the output
        /// the same whatever the thread culture is.
        /// </summary>
        public string NowIso => Now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        public readonly Dictionary<string, decimal> Next = new();
        public readonly Dictionary<string, string> OrdoMap = new();
        public readonly Dictionary<string, Dictionary<string, decimal>> NewOrdoPsy = new();
        public readonly HashSet<string> OutsDone = new();
        public readonly HashSet<string> Locked = new();
    }

    sealed class TdEnd(TdContext? prev) : IDisposable
    {
        /// <summary>
        /// Puts back the context that was active when this scope began, even if that was null, so
        /// the outer scope becomes current again.
        /// </summary>
        public void Dispose() => TdCx.Value = prev;
    }

    sealed partial record TdKind
    {
        private Func<JsonElement, IUnitOfWork, DateOnly, Guid, Task<JsonElement>> _validate = Validate;
        private bool _single = Single;
        private Func<IUnitOfWork, TdItem, Task>? _beforeDelete = BeforeDelete;
        private Permission? _read = Read;
        private Func<JsonElement, IUnitOfWork, DateOnly, Guid, Scope, Task<JsonElement>>? _scoped = Scoped;
        private string _key = Key!;
        /// <summary>
        /// Each property reads its backing field and its init accessor replaces it, so an object
        /// initializer overrides the default for that property only.
        /// </summary>
        public Func<JsonElement, IUnitOfWork, DateOnly, Guid, Task<JsonElement>> Validate { get => _validate; init => _validate = value; }
        public bool Single { get => _single; init => _single = value; }
        public Func<IUnitOfWork, TdItem, Task>? BeforeDelete { get => _beforeDelete; init => _beforeDelete = value; }
        public Permission? Read { get => _read; init => _read = value; }
        public Func<JsonElement, IUnitOfWork, DateOnly, Guid, Scope, Task<JsonElement>>? Scoped { get => _scoped; init => _scoped = value; }
        public string Key { get => _key; init => _key = value; }
    }

    sealed record PtPack(Dictionary<int, int> Combo, double Vol, double Cost);

    sealed class PsyState
    {
        public JsonObject Meta;
        public int MetaVer;
        /// <summary>
        /// The cast runs on every access: a missing key gives null, and a node of another JSON kind
        /// throws InvalidCastException.
        /// </summary>
        public JsonObject Bal => (JsonObject)Meta["bal"]!;
        public JsonObject Cnt => (JsonObject)Meta["cnt"]!;
        public JsonArray Ms => (JsonArray)Meta["months"]!;
        public readonly Dictionary<string, (JsonObject, int)> Months = new();
        public readonly HashSet<string> Dirty = new();
        public readonly Dictionary<string, Dictionary<string, JsonObject>> Index = new();
    }

    sealed record DispPlan(
        Dictionary<string, JsonElement> Meds,
        List<(TdItem it, decimal qty)> Takes,
        List<(string med, decimal miss)> Short,
        List<(string med, int qty)> Psy);

    sealed record HaLine(string Model, int Ci, string Size, int Q, int? Recv);

    sealed partial record ReconciliationState(
        Product Product,
        StockBalance Stock,
        bool Serials,
        bool Lots,
        IReadOnlyList<ReturnSerialOption> Devices,
        IReadOnlyList<Lot> Batches,
        IReadOnlyList<WarehouseReconciliationDepot> Warehouses,
        WarehouseIdentityMap Map,
        string Snapshot);
}
