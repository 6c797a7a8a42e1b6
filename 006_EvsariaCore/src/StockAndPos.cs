/*
 * Holds the stock document, ledger and resolution records, plus guards and builders for stock
 * counts. The guards throw RuleException with a code and a 422 or 409 status when review keys,
 * counts, product versions or stock revisions are invalid or stale. Line and Snapshot then copy
 * product and balance fields into records.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// The three optional members are left out of JSON output when they are null.
/// </summary>
public sealed record StockDocument(Guid Id, string Kind, DateTimeOffset At, Guid UserId, Guid DeviceId, string Reason, IReadOnlyList<StockDocumentLine> Lines, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DocCancel? Cancel = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ReversalOf = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] StockIssueIdentities? Identities = null);
public sealed record StockLedgerEntry(Movement Movement, string Reason, Guid? UserId);
public sealed record StockLedger(StockSnapshot Current, IReadOnlyList<StockLedgerEntry> Entries, bool Truncated);
public sealed record StockDocuments(IReadOnlyList<StockDocument> Items, bool Truncated);
public sealed record ResolveStockCommand(Guid OriginalCommandId);
public sealed record StockResolution(Guid Id, bool Applied, StockDocument Document);
public static class StockRules
{
 public const long MaxRevision = 9_000_000_000_000_000L;
 /// <summary>
 /// Accepts only a non-empty id, a product version of at least 1, and a revision from 0 to
 /// MaxRevision inclusive; anything else fails with 422.
 /// </summary>
 public static void Review(Guid id,int productVersion,long revision){if(id==Guid.Empty||productVersion<1||revision<0||revision>MaxRevision)throw new RuleException("INVALID_STOCK_REVIEW","Rechargez une situation de stock valide. / أعد تحميل وضعية مخزون صالحة.", 422);}
 public static void Count(long value){if(value<0||value>Rules.MaxQuantity)throw new RuleException("INVALID_COUNT","Quantité comptée requise, positive ou nulle, dans les limites du laboratoire. / الكمية المعدودة مطلوبة، موجبة أو صفر، وفي الحدود المسموحة.", 422);}
 /// <summary>
 /// A product that does not track stock fails with 422 first. After that, a product version
 /// mismatch and then a stock revision mismatch each fail with 409, so a stale count is refused.
 /// </summary>
 public static void Match(Product p,StockBalance s,int version,long revision){if(!p.TrackStock)throw new RuleException("SERVICE_STOCK","Une prestation ne possède pas de stock physique. / الخدمة ليس لها مخزون فعلي.", 422);if(p.Version!=version)throw new RuleException("PRODUCT_CHANGED","La fiche article a changé : rechargez puis vérifiez votre saisie. / تغيرت بطاقة المادة: أعد التحميل ثم تحقق من إدخالك.", 409);if(s.Revision!=revision)throw new RuleException("STOCK_CHANGED","Un mouvement est intervenu depuis le relevé. Recomptez puis rechargez, aucun écrasement automatique. / حدثت حركة منذ الكشف. أعد العد ثم أعد التحميل، لا يوجد استبدال تلقائي.", 409);}
 /// <summary>
 /// The last field is after minus before, computed checked so overflow throws; for example, before
 /// 5000 and after 3500 gives -1500.
 /// </summary>
 public static StockDocumentLine Line(Product p,StockBalance before,long after)=>new(p.Id,p.Reference,p.Name,p.Unit,p.Version,before.Revision,before.QuantityMilli,after,checked(after-before.QuantityMilli));
 public static StockSnapshot Snapshot(Product p,StockBalance b)=>new(p.Id,p.Reference,p.Name,p.Unit,p.Version,b.QuantityMilli,b.Revision);
}
