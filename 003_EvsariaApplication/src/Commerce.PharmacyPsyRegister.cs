/*
 * Implements commerce commands and helpers for trade documents: pending dispensings, the
 * psychotropic-register rule, closure reopening, kiosk handoff, archiving and one-time kiosk
 * discounts, plus key uniqueness checks and canonical JSON forms. Each public command checks its
 * request before any transaction. It then runs through ExecuteAsync under Permission.SellStock
 * with the caller's command id and a command name. Inside the transaction it opens TdBegin,
 * requires trade documents, and reads or writes versioned TdItem rows as parsed JsonObject trees.
 * TdKeyVal, TdNumKey, TdCanon and HaStrip turn JSON values into strings, so equal values written
 * with different formatting compare equal.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evsaria.Core;
namespace Evsaria.Application;

public sealed partial class Commerce {
  public Task<
  EntityResult> SaPendingAsync(
  Scope scope,
  Guid commandId,
  SaPending request,
  CancellationToken ct = default) {
    // Only a missing inner request is rejected here; the patient and line checks run later, inside
    // the transaction.
    if (request?.Request == null)
      throw new RuleException(
      "INVALID_REQUEST",
      "Délivrance en attente incomplète. / الصرف المعلق ناقص.",
      422);
    return ExecuteAsync(
    scope,
    Permission.SellStock,
    commandId,
    "sa.pending",
    request,
    async tx => {
      using var cx = TdBegin(scope, false);
      await RequireTradeDocsAsync(tx, ct);
      // Locks the dispensing kinds before the existence checks below, so two concurrent calls for
      // the same sale cannot both find no pending document and both create one.
      await TdLocksAsync(tx, SaDispKinds, ct);
      var sale  =await SaSaleAsync(tx, request.Sale, ct);
      var id  = SaPendingId(sale.Number);
      // The id comes from the sale number, so a second call for the same sale finds this row and
      // returns its current version without writing anything.
      var prev  =await DocAsync<
TdItem>(tx, "sa.pending", id, true, ct);
      if (prev != null)
        return (new EntityResult(id, prev .Version), id);
      var ordos  =await AllAsync(tx, "sa.ordo", ct);
      // If an ordo already references this sale (sale numbers compared case-insensitively),
      // nothing is stored and version 0 is returned. Such a call also skips the patient and line
      // validation below.
      if (ordos.Any(o => string.Equals(HaS(o, "vente"), sale.Number, StringComparison.OrdinalIgnoreCase)))
        return (
        new EntityResult(id, 0),
        id);
      // Requires a non-blank patient and from 1 to 40 lines.
      if (string.IsNullOrWhiteSpace(request.Request.Patient)
      ||
      request.Request.Lines is not {Count: >0
      and <=40 })
        throw RuleError(
        "INVALID_REQUEST",
        "Délivrance en attente : patient et médicaments. / الصرف المعلق: المريض والأدوية.");
      // Lines are kept as compact [med, qty] pairs. The full request is also stored under "req",
      // with DryRun forced to false, so it can later be replayed as a real dispensing.
      JsonObject doc =new(){
        ["sale"]=sale .Number,
        ["saleAt"]=IsoNorm (sale .PostedAt),
        ["status"]="pending",
        ["patient"]=request.Request.Patient.Trim(),
        ["lines"]=new JsonArray(
        [
          .. request.Request.Lines.Select(
          l =>
          new JsonArray((JsonNode)l
          .Med, (
          JsonNode)l.Qty))]),
        ["req"]=JsonNode.Parse(JsonSerializer.Serialize(request.Request
        with {DryRun=false}, Wire.Json))
      };
      TdStamp(doc, scope, await TdUserAsync(tx, scope));
      // Written as version 1 against an expected version of 0, which makes this a create-only
      // save.
      await tx.SaveTradeDocAsync(
      "sa.pending",
      id,
      1,
      JsonSerializer.Serialize(new TdItem(id, 1, TdEl(doc)), Wire.Json),
      0,
      ct);
      return (new EntityResult(id, 1), id);
    },
    ct);
  }

  static Task SaOrdoPsyRulesAsync(IUnitOfWork tx, List<TdChange> ch, CancellationToken ct) {
    // Skipped entirely while TdImport is set.
    if (TdImport)
      return Task.CompletedTask;
    var outs = Cx;
    // For every ordo in NewOrdoPsy, each SKU key must have a matching "ordo|sku" entry in
    // OutsDone. Any SKU without one aborts the whole operation with a 409.
    foreach (var (o, mm) in outs.NewOrdoPsy)
    foreach (var sku in mm.Keys)
      if (!outs.OutsDone.Contains(o + "|"+ sku))
        throw RuleError(
        "PSY_OUT_REQUIRED",
        "Ordonnancier : un psychotrope délivré s’inscrit au registre des psychotropes dans la même opération (sortie liée à l’enregistrement). / سجل الوصفات: المؤثر العقلي المصروف يسجل في سجل المؤثرات العقلية في نفس العملية (خروج مرتبط بالتسجيل).",
        409);
    return Task.CompletedTask;
  }

  public Task<
  EntityResult> RsReopenClosureAsync(
  Scope scope,
  Guid commandId,
  RsReopen request,
  CancellationToken ct = default) {
    if (request == null
    ||string.IsNullOrWhiteSpace(request.Key))
      throw new RuleException(
      "INVALID_REQUEST",
      "Clôture à rouvrir manquante. / الإقفال المراد إعادة فتحه ناقص.",
      422);
    // A null reason counts as empty; at least 5 characters must remain after trimming.
    if ((request.Reason ?? "").Trim().Length <5)
      throw RuleError(
      "NOTE_REQUIRED",
      "Réouverture : motif obligatoire (5 caractères au moins). / إعادة الفتح: السبب إجباري (5 أحرف على الأقل).");
    return ExecuteAsync(
    scope,
    Permission.SellStock,
    commandId,
    "rs.closure.reopen",
    request,
    async tx => {
      // The role check runs inside ExecuteAsync, so an owner is needed on top of the SellStock
      // permission.
      if (scope.Role
      != Role.Owner)
        throw new RuleException(
        "FORBIDDEN",
        "Réouverture d’une clôture : réservée au responsable. / إعادة فتح الإقفال: من صلاحية المسؤول.",
        403);
      using var cx =TdBegin(scope, false);
      await RequireTradeDocsAsync(tx, ct);
      // All closures live in one document under SingleId, in the "v" object keyed by closure key.
      var cur  =await DocAsync<
TdItem>(tx, "rs.closures", SingleId, true, ct) ??throw new RuleException(
        "NOT_FOUND",
        "Aucune clôture enregistrée. / لا يوجد أي إقفال مسجل.",
        404);
      var root  =JsonNode.Parse(cur .Data.GetRawText()).AsObject();
      var v =root["v"]as JsonObject;
      // A key that is already gone gives 404, so a reopen repeated from a stale screen fails
      // instead of logging twice.
      if (v ==null
      ||!v.ContainsKey(request.Key))
        throw new RuleException(
        "NOT_FOUND",
        "Clôture introuvable (déjà rouverte ?) : rechargez. / الإقفال غير موجود (أعيد فتحه مسبقا؟): أعد التحميل.",
        404);
      // The clone is a parentless copy that can be placed in the log entry, because a JsonNode
      // cannot have two parents.
      var closure=v[request.Key]!.DeepClone();
      v.Remove(request.Key);
      var log =root["log"]as JsonArray??new JsonArray();
      var entry =new JsonObject {["key"]=request.Key,["reason"]=request.Reason.Trim(), ["closure"]=closure};
      TdStamp(entry, scope, await TdUserAsync(tx, scope));
      log.Add(entry);
      root["log"]=log;
      // TdPutAsync receives the loaded row, and the result version is taken from the row it
      // returns.
      var row =await TdPutAsync(tx, "rs.closures", cur , root, ct);
      return (new EntityResult(SingleId, row.Version), SingleId);
    },
    ct);
  }
  public Task<
  RsHandoffResult> RsKioskHandoffAsync(
  Scope scope,
  Guid commandId,
  RsHandoff request,
  CancellationToken ct = default) {
    if (request==null
    ||request.No<1)
      throw new RuleException(
      "INVALID_REQUEST",
      "Commande de borne manquante. / طلبية جهاز الطلب الذاتي ناقصة.",
      422);
    return ExecuteAsync(
    scope,
    Permission.SellStock,
    commandId,
    "rs.kiosk.handoff",
    request,
    t => RsKioskHandoffTxAsync(t, scope, request, ct),
    ct);
  }

  IReadOnlyList<
  TdItem>TdMinimise(
  Scope scope,
  string kind,
  IReadOnlyList<
  TdItem>list) {
    // Callers with SeeMoney get the list unchanged; all others get the per-kind filter below.
    if (scope.Can(Permission.SeeMoney))
      return list;
    var day =Today().ToString("yyyy-MM-dd",
    Inv);
    var d30=Today().AddDays(-30).ToString("yyyy-MM-dd",
    Inv);
    // Dates are compared on their first 10 characters, the yyyy-MM-dd part, using ordinal
    // comparison, which follows date order for that format. Jobs stay visible while not finished
    // or cancelled, whatever their promised date. Furniture is limited to today. Other kinds pass
    // through unfiltered.
    return kind switch {
      "sa.ordo"or"sp.goldBuys"=> list
      .Where(
      x =>string.CompareOrdinal(
      TdKeyVal(x .Data,
      "date")[..10],
      d30)>=0)
      .ToList(),
      "sa.claims"=> list
      .Where(
      x =>string.CompareOrdinal(
      TdKeyVal(x .Data,
      "date")[..10],
      d30)>=0)
      .ToList(),
      "sa.jobs"=> list
      .Where(
      x =>string.CompareOrdinal(
      TdKeyVal(x .Data,
      "promised")[..10],
      d30)>=0
      ||
      (TdKeyVal(x .Data,
      "status")!="finished"
      &&TdKeyVal(x .Data,
      "status")!="cancelled"))
      .ToList(),
      "sp.furniture"=> list
      .Where(
      x =>TdKeyVal(x .Data,
      "date")[..10]
      ==day)
      .ToList(),
      _=> list
    };
  }

  /// <summary>
  /// Both modes run the same checks, so a call with consume false can test a discount before a
  /// later consuming call marks it as used.
  /// </summary>
  async Task<
  bool>KioskComboDiscountAsync(
  IUnitOfWork tx,
  string reason,
  long minor,
  bool consume,
  CancellationToken ct) {
    var m =KioskDiscRx.Match(reason ?? "");
    if (!m.Success)
      return false;
    try {
      // A store without trade-document support counts as "no discount" rather than an error.
      if (!await tx.TradeDocsReadyAsync(ct))
        return false;
    }
    catch (NotSupportedException) {
      return false;
    }
    // The lock is taken only when consuming, before the read, so two sales cannot both use the
    // same order's discount.
    if (consume)
      await tx.LockAsync("td:rs.kiosk",
      ct);
    var row =await DocAsync<
TdItem>(tx, "rs.kiosk", SingleId, consume, ct);
    if (row==null)
      return false;
    var root=JsonNode.Parse(row .Data.GetRawText()).AsObject();
    // Capture group 1 of KioskDiscRx is read as the order number and matched against each order's
    // "no".
    var no =decimal.Parse(m.Groups[1].Value,
    Inv);
    var order =(root["v"]?["orders"]as JsonArray)?
    .OfType<
    JsonObject>()
    .FirstOrDefault(
    x =>Dn(x["no"])
    ==no);
    // The order must be in status "cuisine", have a ticket and a positive disc, and minor must not
    // exceed disc × 100. For example, disc 5 allows up to 500 minor units.
    if (order ==null
    ||Sn(order["status"])
    !="cuisine"
    ||Sn(order["ticket"]).Length==0
    ||Dn(order["disc"])<=0
    ||minor >Dn(order["disc"])*100)
      return false;
    if (order["discUsed"]is JsonValue u
    &&u.TryGetValue<
    bool>(out var used)
    &&used)
      return false;
    // Marks the discount as used and timestamps it, so any later call returns false.
    if (consume) {
      order["discUsed"]=true;
      order["discAt"]=IsoNorm (_timeProvider .GetUtcNow());
      await TdPutAsync(tx, "rs.kiosk", row , root, ct);
    }
    return true;
  }
  public Task<
  EntityResult> RsKioskArchiveAsync(
  Scope scope,
  Guid commandId,
  RsKioskArchive request,
  CancellationToken ct = default) {
    // Only yyyy-MM with a month of 01 to 12 is accepted; the year is not checked beyond having
    // four digits.
    if (request==null
    ||!Regex.IsMatch(request.Month??"",
    @"^\d{4}-(0[1-9]|1[0-2])$"))
      throw new RuleException(
      "INVALID_REQUEST",
      "Mois à archiver (AAAA-MM). / الشهر المراد أرشفته (AAAA-MM).",
      422);
    return ExecuteAsync(
    scope,
    Permission.SellStock,
    commandId,
    "rs.kiosk.archive",
    request,
    tx => RsKioskArchiveTxAsync(tx, scope, request, ct),
    ct);
  }

  static bool TdDeferDemand(string kind)
  =>
  kind is"ha.models"or"sp.goldStock"or"sp.articles";
  /// <summary>
  /// A missing key gives "". Strings are trimmed, numbers are normalised through TdNumKey, and any
  /// other value keeps its raw JSON text.
  /// </summary>
  static string TdKeyVal(
  JsonElement e,
  string key) {
    if (Jr
    .Get(e, key)
    is not{} v)
      return "";
    return v.ValueKind
    ==JsonValueKind
    .String ?
    v.GetString().Trim() : v.ValueKind ==JsonValueKind.Number ?

    TdNumKey(v) : v.GetRawText()
    ;
  }
  /// <summary>
  /// Dividing a decimal by 1 with 28 fractional zeros drops trailing zeros, so 2.50 gives "2.5" and
  /// 3.0 gives "3". Numbers outside the decimal range that are whole and below 1e15 in magnitude
  /// are written as longs; anything else stays raw.
  /// </summary>
  static string TdNumKey(
  JsonElement v)
  =>
  v.TryGetDecimal(out var d)
  ?(d / 1.0000000000000000000000000000m)
  .ToString(CultureInfo.InvariantCulture):v.TryGetDouble(out var f)
  &&f ==Math.Floor(f)
  &&Math.Abs(f) <1e15 ?
  ((long)f).ToString(CultureInfo.InvariantCulture) : v.GetRawText();

  /// <summary>
  /// Kinds with no Key skip every check. Passing the same cache across calls lets several changes
  /// of one kind share one index and one lock.
  /// </summary>
  static async Task TdKeyCheckAsync(
  IUnitOfWork tx,
  string kindName,
  TdKind kind,
  Guid id,
  JsonElement data,
  JsonElement? before,
  Dictionary<
  string, Dictionary<
  string,
  Guid>>?cache = null,
  CancellationToken ct = default) {
    var key =kind .Key;
    if (key==null)
      return;
    var nv =TdKeyVal(data, key);
    Dictionary<
    string,
    Guid>?idx=null;
    // When an update keeps its old key, both the id format check and the duplicate check below are
    // skipped.
    var same=before is {
    }b &&TdKeyVal(b, key)==nv;
    if (cache==null
    ||!cache .TryGetValue(kindName, out idx)) {
      // The lock is taken only while building the index. A cached index is reused without taking
      // it again.
      await tx.LockAsync(
      "tdkey:"+
      kindName,
      ct);
      idx=new();
      foreach (var o in await DocsAsync<
TdItem>(tx, kindName, ct)) {
        var k =TdKeyVal(o .Data, key);
        // The first document with a key wins, except that the current document always takes its
        // own key. This way a pre-existing duplicate is not reported against the document itself.
        if (!idx .ContainsKey(k)
        ||o .Id==id)
          idx[k]=o.Id;
      }
      if (cache !=null)
        cache[kindName]=idx;
    }
    // Ids of sa., sp. and rs. kinds must match TdIdRx. The error message shows at most 40
    // characters of the rejected value.
    if (!same
    &&key=="id"
    &&(kindName .StartsWith("sa.")
    ||kindName .StartsWith("sp.")
    ||kindName .StartsWith("rs.")
    )
    &&!TdIdRx.IsMatch(nv ))
      throw new RuleException(
      "INVALID_ID",
      $"Identifiant « {
        (nv .Length>40 ?
        nv [..40] : nv)
      } » : lettres, chiffres et tirets seulement. / المعرف « {
        (nv .Length>40 ?
        nv [..40] : nv)
      } »: حروف وأرقام وشرطات فقط.",
      400);
    if (!same
    &&idx .TryGetValue(nv, out var o2)
    &&o2 !=id)
      throw new RuleException(
      "DUPLICATE_KEY",
      $"Identifiant « {
        nv
      } » déjà utilisé (créé entre-temps sur un autre poste) : les données sont rechargées, recommencez. / المعرف « {
        nv
      } » مستعمل مسبقا (أنشئ في الأثناء على جهاز آخر): أعيد تحميل البيانات، أعد المحاولة.",
      409);
    // On a key change, the old key is released only if it still points to this document, so the
    // next change in the same batch can take it.
    if (before is {
    }b2
    &&!same) {
      var o =TdKeyVal(b2, key);
      if (idx .TryGetValue(o, out var o3)
      &&o3 ==id)
        idx .Remove(o);
    }
    if (!idx .ContainsKey(nv))
      idx[nv]=id;
  }

  /// <summary>
  /// HaLinksGuardAsync always runs first; each rule group then runs only when the batch contains
  /// one of its kinds.
  /// </summary>
  async Task TdAfterAsync(
  IUnitOfWork tx,
  Scope scope,
  List<
  TdChange>changes,
  CancellationToken ct) {
    await HaLinksGuardAsync(tx, changes, ct);
    if (changes.Any(
    c =>
    c .Kind is"ha.models"or"ha.orders"or"ha.transfers"))
      await HaRulesAsync(tx, scope, changes, ct);
    if (changes.Any(
    c =>
    c .Kind is"al.tsales"or"al.arrivals"))
      await AlRulesAsync(tx, changes, ct);
    if (changes.Any(
    c =>c .Kind.StartsWith("sa.")
    ||c .Kind.StartsWith("sp.")
    ||c .Kind.StartsWith("rs.")))
      await Td3AfterAsync(tx, scope, changes, ct);
  }
  /// <summary>
  /// Accepts only JSON numbers that are whole and at most 1,000,000 in magnitude. Anything else
  /// fails with 422, naming the label.
  /// </summary>
  static int HaInt(JsonElement v, string label) => v.ValueKind ==JsonValueKind.Number
  &&v.TryGetDecimal(out var d)
  &&d ==Math.Floor(d)
  &&Math.Abs(d) <=1000000 ?
  (int)d : throw (new RuleException(
  "INVALID_VALUE",
  label +
  " : nombre entier attendu. / " +
  label +
  ": يجب إدخال عدد صحيح.",
  422));
  /// <summary>
  /// Non-string and missing values both give "".
  /// </summary>
  static string HaS(JsonElement e, string k)
  =>
  Jr.Get(e, k)
  is {
  }v && v.ValueKind ==JsonValueKind.String
  ?v.GetString() : "";
  /// <summary>
  /// Reads "st" as color → rows → cells and keeps only non-zero quantities. For example,
  /// {"st":{"red":[[0,2],[1]]}} gives (red,0,1)=2 and (red,1,0)=1. A missing model, or an "st" that
  /// is not an object, gives an empty map. Non-array rows or cells, or non-integer quantities, give
  /// 422.
  /// </summary>
  static Dictionary<
  (
  string color,
  int row,
  int col
  ),
  int>HaStock(JsonElement?m
  ) {
    var r =new Dictionary<
    (string, int, int),
    int>();
    if (m
    is not{} mv
    ||Jr.Get(mv, "st")
    is not{ValueKind:
    JsonValueKind.Object} st)
      return r;
    foreach (var c in st.EnumerateObject())
      if (c .Value.ValueKind!=JsonValueKind.Array)
        throw new RuleException(
        "INVALID_VALUE",
        "Stock du modèle illisible. / مخزون الموديل غير مقروء.",
        422);
      else {
        var row =0;
        foreach (var wr in c .Value.EnumerateArray()) {
          if (wr.ValueKind !=JsonValueKind.Array)
            throw new RuleException(
            "INVALID_VALUE",
            "Stock du modèle illisible. / مخزون الموديل غير مقروء.",
            422);
          var col =0;
          foreach (var cell in wr .EnumerateArray()) {
            var q =
HaInt(cell, "Stock");
            if (q !=0)
              r[(c
              .Name, row,
              col)] = q;
            ++col;
          }
          ++row;
        }
      }
    return r;
  }
  /// <summary>
  /// Object keys are sorted ordinally while array order is kept, and numbers lose trailing zeros.
  /// So {"b":1.0,"a":"x"} and {"a":"x","b":1} give the same string.
  /// </summary>
  static string TdCanon(JsonElement e) => e.ValueKind switch {
    JsonValueKind.Object=>
    "{"+string.Join(",",
    e .EnumerateObject()
    .OrderBy(p =>p.Name,
    StringComparer
    .Ordinal)
    .Select(p =>JsonSerializer
    .Serialize(p .Name)
    +":"+TdCanon(p.Value)))
    +"}",
    JsonValueKind.Array=>
    "["+string.Join(",",
    e.EnumerateArray()
    .Select(TdCanon))
    +"]",
    JsonValueKind.String=>
    JsonSerializer.Serialize(
    e.GetString()),
    JsonValueKind.Number=>
    e.TryGetDecimal(out var d)
    ?
    (d / 1.0000000000000000000000000000m)
    .ToString(CultureInfo.InvariantCulture): e.GetRawText(),
    _=> e.GetRawText()
  };
  /// <summary>
  /// Properties named in skip, and properties whose value is null, are left out, so an explicit
  /// null and an absent property compare equal. The element must be an object.
  /// </summary>
  static string HaStrip(
  JsonElement e,
  params string[]skip) => "{"+string.Join(",",
  e .EnumerateObject()
  .Where(p =>!skip
  .Contains(p.Name) &&p.Value.ValueKind !=JsonValueKind.Null)
  .OrderBy(p =>p.Name,
  StringComparer
  .Ordinal)
  .Select(p =>JsonSerializer
  .Serialize(p .Name)
  +":"+TdCanon(p.Value)))
  +"}";
}
