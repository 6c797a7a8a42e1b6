/*
 * Computes fiscal revenue for one tenant and site over a time window, either as a signed list of
 * events whose VAT rates and natures are read from each ticket or credit, or as two net totals
 * worked out directly in SQL. ContextAsync is called first to build a Ctx, which holds the
 * excluded products, the default nature for each product and each customer's tax id; Excluded,
 * Rates and Natures all read it. EventsAsync marks sales and credit reversals +1 and cancellations
 * and credits -1, so a sale posted and cancelled in the same window nets to zero.
 */
using System.Globalization;
using System.Text.Json;
using Evsaria.Core;
using Npgsql;
namespace Evsaria.Postgres;

/// <summary>Recettes fiscales aux taux effectivement appliqués, non cumulables parce que les totaux du ticket font foi.</summary>
internal static class FiscalRevenue
{
  public const string RepriseFree="REPRISE-LIBRE";
  /// <summary>
  /// The SQL twin of the product checks in ContextAsync: zero-rated, untracked deposit products and
  /// the opening-balance or free-takeback references, matched case-insensitively. It is used as the
  /// ex CTE in NetAsync.
  /// </summary>
  const string ExcludedIds="SELECT p.id FROM evsaria_l0.products p WHERE p.tenant_id=@t AND ((p.payload->'classification'->>'family'='Consignes' AND NOT coalesce((p.payload->>'trackStock')::boolean,true) AND coalesce((p.payload->>'taxBps')::int,0)=0) OR upper(p.payload->>'reference') IN ('SOLDE-INITIAL','SOLDE-INITIAL-CLIENT','REPRISE-LIBRE'))";
  /// <summary>
  /// Gives UTC with no offset, in the same text form as the JSON timestamps, so the text bounds can
  /// be compared with plain string ordering.
  /// </summary>
  static string Iso(DateTimeOffset d)=>d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture);
  static NpgsqlCommand Q(NpgsqlConnection c,NpgsqlTransaction tx,Guid t,Guid s,string sql,params(string n,object v)[] ps)
  { var q=new NpgsqlCommand(sql,c,tx){CommandTimeout=0}; q.Parameters.AddWithValue("t",t); q.Parameters.AddWithValue("s",s); foreach(var p in ps)q.Parameters.AddWithValue(p.n,p.v); return q; }
  /// <summary>
  /// to_regclass returns NULL for a missing table, so callers can leave out the reversal queries
  /// when customer_credit_reversals does not exist.
  /// </summary>
  static async Task<bool> Has(NpgsqlConnection c,NpgsqlTransaction tx,string table,CancellationToken ct)
  { var exists=new NpgsqlCommand("SELECT to_regclass('evsaria_l0."+table+"') IS NOT NULL",c,tx);await using(exists)return(bool)await exists.ExecuteScalarAsync(ct); }
  /// <summary>
  /// Reads every product of the tenant, with no site filter, plus every customer's taxId, which is
  /// null when the JSON key is absent.
  /// </summary>
  public static async Task<Ctx> ContextAsync(NpgsqlConnection c,NpgsqlTransaction tx,Guid t,Guid s,CancellationToken ct)
  {
    var ex=new HashSet<Guid>();var nat=new Dictionary<Guid,string>();var nif=new Dictionary<Guid,string?>();
    var q=Q(c,tx,t,s,"SELECT id,payload::text FROM evsaria_l0.products WHERE tenant_id=@t");
    await using(q){await using var rd=await q.ExecuteReaderAsync(ct);
    while(await rd.ReadAsync(ct)){var p=JsonSerializer.Deserialize<Product>(rd.GetString(1),Wire.Json)!;var id=rd.GetGuid(0);
      // A product is excluded if it is a deposit, is not trade, or carries the free-takeback
      // reference.
      if(DepositRules.IsDeposit(p)||OpeningBalanceRules.NotTrade(p.Reference)||string.Equals(p.Reference,RepriseFree,StringComparison.OrdinalIgnoreCase))ex.Add(id);
      nat[id]=FiscalNatures.Of(p);}
    }
    q=Q(c,tx,t,s,"SELECT id,payload->'details'->>'taxId' FROM evsaria_l0.customers WHERE tenant_id=@t");
    await using(q){await using var rd=await q.ExecuteReaderAsync(ct);while(await rd.ReadAsync(ct))nif[rd.GetGuid(0)]=rd.IsDBNull(1)?null:rd.GetString(1);}
    return new(){Excluded=ex,Natures=nat,Nif=nif};
  }
  /// <summary>
  /// The reference is checked again on the line itself, so a line is excluded even when its own
  /// reference alone marks it, whatever its product.
  /// </summary>
  public static bool Excluded(Ctx x,SaleLine l)=>x.Excluded.Contains(l.ProductId)||OpeningBalanceRules.NotTrade(l.Reference)||string.Equals(l.Reference,RepriseFree,StringComparison.OrdinalIgnoreCase);

  public static async Task<List<Ev>> EventsAsync(NpgsqlConnection c,NpgsqlTransaction tx,Guid t,Guid s,DateTimeOffset f,DateTimeOffset to,CancellationToken ct)
  {
    // Bounds are moved to UTC before they are bound as timestamptz parameters and turned into the
    // one-day-widened text bounds.
    f=f.ToUniversalTime();to=to.ToUniversalTime();
    // Les dates locales JSON sont comparées de façon lexicographique, avec un jour de marge pour Pacifique/Kiritimati.
    var fs=Iso(f.AddDays(-1));var ts=Iso(to.AddDays(1));
    var z=new List<Ev>();
    var nt=" AND NOT "+NotTradeSql.OnlySale("sales");
    // Posted and Cancelled sales both count as positive at their posting time. The matching
    // negative event comes from the next query.
    var q=Q(c,tx,t,s,"SELECT payload::text FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND posted_at>=@f AND posted_at<@to AND payload->>'status' IN ('Posted','Cancelled')"+nt+" ORDER BY posted_at,number",("f",f),("to",to));
    await using(q){await using var rd=await q.ExecuteReaderAsync(ct);while(await rd.ReadAsync(ct)){var sa=JsonSerializer.Deserialize<Sale>(rd.GetString(0),Wire.Json)!;z.Add(new(Kind.Sale,sa.PostedAt,1,sa,null));}}
    // The text range on cancelledAt narrows rows cheaply, and the timestamptz cast then applies
    // the exact bounds. When cancelledAt is missing, the posting time stands in for it.
    q=Q(c,tx,t,s,$@"SELECT payload::text FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND payload->>'status'='Cancelled'
  AND ((payload->>'cancelledAt'>=@fs AND payload->>'cancelledAt'<@ts AND (payload->>'cancelledAt')::timestamptz>=@f AND (payload->>'cancelledAt')::timestamptz<@to)
    OR (payload->>'cancelledAt' IS NULL AND posted_at>=@f AND posted_at<@to))"+nt,
      ("f",f),("to",to),("fs",fs),("ts",ts));
    // The same null fallback applies here, so the event is dated at PostedAt.
    await using(q){await using var rd=await q.ExecuteReaderAsync(ct);while(await rd.ReadAsync(ct)){var sa=JsonSerializer.Deserialize<Sale>(rd.GetString(0),Wire.Json)!;z.Add(new(Kind.Cancel,sa.CancelledAt??sa.PostedAt,-1,sa,null));}}
    q=Q(c,tx,t,s,@"SELECT payload::text FROM evsaria_l0.customer_credits WHERE tenant_id=@t AND site_id=@s
  AND payload->>'at'>=@fs AND payload->>'at'<@ts AND (payload->>'at')::timestamptz>=@f AND (payload->>'at')::timestamptz<@to",
      ("f",f),("to",to),("fs",fs),("ts",ts));
    await using(q){await using var rd=await q.ExecuteReaderAsync(ct);while(await rd.ReadAsync(ct)){var cr=JsonSerializer.Deserialize<CustomerCredit>(rd.GetString(0),Wire.Json)!;z.Add(new(Kind.Credit,cr.At,-1,null,cr));}}
    if(await Has(c,tx,"customer_credit_reversals",ct)){
      q=Q(c,tx,t,s,@"SELECT c.payload::text,x.payload::text FROM evsaria_l0.customer_credit_reversals x JOIN evsaria_l0.customer_credits c ON c.tenant_id=x.tenant_id AND c.site_id=x.site_id AND c.id=x.credit_id
WHERE x.tenant_id=@t AND x.site_id=@s AND (x.payload->>'at')::timestamptz>=@f AND (x.payload->>'at')::timestamptz<@to",("f",f),("to",to));
      // A reversal uses the original credit's lines but is dated at the reversal and signed +1, so
      // it undoes the credit's -1.
      await using(q){await using var rd=await q.ExecuteReaderAsync(ct);while(await rd.ReadAsync(ct)){var cr=JsonSerializer.Deserialize<CustomerCredit>(rd.GetString(0),Wire.Json)!;var rv=JsonSerializer.Deserialize<CustomerCreditReversal>(rd.GetString(1),Wire.Json)!;z.Add(new(Kind.Reversal,rv.At,1,null,cr,rv.Number));}}
    }
    // OrderBy is stable, so events with equal timestamps stay in the order they were read: sales
    // first, then cancellations, credits and reversals.
    return[.. z.OrderBy(e=>e.At)];
  }
  /// <summary>
  /// Uses the ticket's total rates when there are any; otherwise, and always for credits, it uses
  /// the lines. Each excluded line is then added back negated. For example, a 20% total with net
  /// 1000 plus an excluded 20% line with net 200 gives 1000 and -200, so 800 net. Every amount is
  /// multiplied by Sign.
  /// </summary>
  public static IEnumerable<(string Code,int TaxBps,long NetMinor,long TaxMinor)> Rates(Ev e,Ctx x)
  {var ls=e.Sale?.Lines??e.Credit!.Lines;var r=new List<(string,int,long,long)>();
    if(e.Sale?.Totals?.Rates is {Count:>0}rates)r.AddRange(rates.Select(r=>(r.Code,r.TaxBps,r.NetMinor,r.TaxMinor)));
    else r.AddRange(ls.Select(l=>(l.TaxCode,l.TaxBps,l.NetMinor,l.TaxMinor)));
    // Les lignes exclues ne suivent pas le ratio du total ; on les corrige au taux propre de la ligne.
    foreach(var l in ls.Where(l=>Excluded(x,l)))r.Add((l.TaxCode,l.TaxBps,-l.NetMinor,-l.TaxMinor));
    return r.Select(r=>(r.Item1,r.Item2,e.Sign*r.Item3,e.Sign*r.Item4));}
  /// <summary>
  /// A line's own nonempty FiscalNature wins; otherwise the product's nature is used, and "bien"
  /// when the product is unknown.
  /// </summary>
  public static IEnumerable<(string Nature,long NetMinor)> Natures(Ev e,Ctx x)
    =>(e.Sale?.Lines??e.Credit!.Lines).Where(l=>!Excluded(x,l)).Select(l=>(l.FiscalNature is{Length:>0}n?n:x.Natures.TryGetValue(l.ProductId,out var f)?f:"bien",e.Sign*l.NetMinor));
  public static long Net(Ev e,Ctx x)=>Rates(e,x).Sum(r=>r.NetMinor);
  /// <summary>
  /// Sums netMinor over lines whose reference is an opening balance or free takeback, or whose
  /// product is in the ex CTE. This makes 0 when nothing matches.
  /// </summary>
  static string ExNet(string alias)=>"(SELECT coalesce(sum((l->>'netMinor')::bigint),0) FROM jsonb_array_elements("+alias+".payload->'lines') l WHERE upper(coalesce(l->>'reference','')) IN ('SOLDE-INITIAL','SOLDE-INITIAL-CLIENT','REPRISE-LIBRE') OR (l->>'productId')::uuid IN (SELECT id FROM ex))";
  /// <summary>
  /// Returns two values. The first is the net of sales posted in the window minus the net of
  /// cancellations falling in it. The second is the net of credit lines, minus reversals in the
  /// window when that table exists. Both leave out excluded lines, and each sum is 0 when no rows
  /// match.
  /// </summary>
  public static async Task<(long Net,long Tax)> NetAsync(NpgsqlConnection c,NpgsqlTransaction tx,Guid t,Guid s,DateTimeOffset f,DateTimeOffset to,CancellationToken ct)
  {
    f=f.ToUniversalTime();to=to.ToUniversalTime();
    var fs=Iso(f.AddDays(-1));var ts=Iso(to.AddDays(1));
    // Reversals are not filtered with a text prefilter, only with the timestamptz cast.
    var subRev=await Has(c,tx,"customer_credit_reversals",ct)
      ?"-coalesce((SELECT sum((SELECT coalesce(sum((l->>'netMinor')::bigint),0) FROM jsonb_array_elements(x.payload->'lines') l)-"+ExNet("x")+") FROM evsaria_l0.customer_credit_reversals r JOIN evsaria_l0.customer_credits x ON x.tenant_id=r.tenant_id AND x.site_id=r.site_id AND x.id=r.credit_id"
      + "                  WHERE r.tenant_id=@t AND r.site_id=@s AND (r.payload->>'at')::timestamptz>=@f AND (r.payload->>'at')::timestamptz<@to),0)::bigint"
      :"";
    var q=Q(c,tx,t,s,$@"WITH ex AS ({ExcludedIds})
SELECT
 coalesce((SELECT sum((x.payload->'totals'->>'netMinor')::bigint-{ExNet("x")}) FROM evsaria_l0.sales x WHERE x.tenant_id=@t AND x.site_id=@s AND x.posted_at>=@f AND x.posted_at<@to AND x.payload->>'status' IN ('Posted','Cancelled')),0)::bigint
-coalesce((SELECT sum((x.payload->'totals'->>'netMinor')::bigint-{ExNet("x")}) FROM evsaria_l0.sales x WHERE x.tenant_id=@t AND x.site_id=@s AND x.payload->>'status'='Cancelled'
     AND ((x.payload->>'cancelledAt'>=@fs AND x.payload->>'cancelledAt'<@ts AND (x.payload->>'cancelledAt')::timestamptz>=@f AND (x.payload->>'cancelledAt')::timestamptz<@to)
       OR (x.payload->>'cancelledAt' IS NULL AND x.posted_at>=@f AND x.posted_at<@to))),0)::bigint,
 coalesce((SELECT sum((SELECT coalesce(sum((l->>'netMinor')::bigint),0) FROM jsonb_array_elements(x.payload->'lines') l)-{ExNet("x")}) FROM evsaria_l0.customer_credits x WHERE x.tenant_id=@t AND x.site_id=@s
     AND x.payload->>'at'>=@fs AND x.payload->>'at'<@ts AND (x.payload->>'at')::timestamptz>=@f AND (x.payload->>'at')::timestamptz<@to),0)::bigint
{subRev}", ("f",f),("to",to),("fs",fs),("ts",ts));
    // The SELECT has no FROM clause, so it always yields exactly one row.
    await using(q){await using var rd=await q.ExecuteReaderAsync(ct);await rd.ReadAsync(ct);return(rd.GetInt64(0),rd.GetInt64(1));}
  }
  internal enum Kind { Sale, Cancel, Credit, Reversal }
  /// <summary>
  /// Sign is +1 or -1 and scales every amount. Sale is set for Sale and Cancel; Credit is set for
  /// Credit and Reversal. Ticket is another name for Sale.
  /// </summary>
  internal sealed record Ev(Kind Kind,DateTimeOffset At,int Sign,Sale? Sale,CustomerCredit? Credit,string? ReversalNumber=null){public Sale? Ticket=>Sale;}
  internal sealed class Ctx{public required HashSet<Guid> Excluded;public required Dictionary<Guid,string> Natures;public required Dictionary<Guid,string?> Nif;}
}
