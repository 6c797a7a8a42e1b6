/*
 * Stores and serves printable documents for sales, credit notes, quotes, returns, customer
 * statements and styled commercial papers in a PostgreSQL schema, and filters every query by the
 * caller's tenant and site. Issuing paths go through Command, which locks the request key. A
 * repeated key with the same payload hash gets its stored result back; a new key runs the work and
 * records the result in the same transaction. Rendered HTML is hashed when a document is issued,
 * and the hash and identity columns are checked again each time an archive is read back. Styled
 * documents go through ArchiveAsync, which reprints the first archived rendering for the same
 * number instead of rendering again. InitializeAsync must create or confirm the schema first, and
 * EnsureReadyAsync rejects any schema version other than 6.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Npgsql;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
namespace Evsaria.Documents;
/// <summary>
/// The data source, commerce service and clock are required. Command is the only caller of the
/// optional callback, which it invokes between writing the command record and committing.
/// </summary>
public sealed class DocumentStore(NpgsqlDataSource source,Commerce commerce,TimeProvider clock,Action<string>? fault=null)
{
 /// <summary>
 /// The data-source field is named s, the same as the Scope parameter most methods take. Methods
 /// therefore reach the database through this.s and the scope through s.
 /// </summary>
 NpgsqlDataSource s=source; Commerce pos=commerce; TimeProvider time=clock; Action<string>? failure=fault;

 /// <summary>
 /// Issues a credit-note print job and archives it. The key makes the call idempotent: repeating
 /// the key with the same request returns the stored job instead of printing again.
 /// </summary>
 public async Task<CreditPrintJob> IssueCreditAsync(Scope s,Guid key,IssueCreditDocument request,CancellationToken ct=default)
 {
  s.Demand(Permission.SalesRead);
  // The ids and the template version are checked before the commerce scope call, so malformed
  // input fails without any database work.
  if(request.SaleId==Guid.Empty||request.CreditId==Guid.Empty||request.TemplateId==Guid.Empty||request.TemplateVersion<1)throw new RuleException("DOCUMENT_INVALID","Avoir, facture et version du modèle obligatoires. / الإشعار الدائن والفاتورة ونسخة النموذج إلزامية.");
  // The commerce scope callback supplies the sale, the credit and whether the credit is reversed.
  // The idempotent command runs inside that callback, so its transaction opens only after both
  // records have resolved.
  var job=await pos.WithCreditDocumentScopeAsync(s,request.SaleId,request.CreditId,async(sale,credit,reversed)=>
      await Command(s,key,"customer.credit.document.issued",request,async(c,tx)=>
      {
       if(request.SaleId==Guid.Empty||request.CreditId==Guid.Empty||request.TemplateId==Guid.Empty||request.TemplateVersion<1)throw new RuleException("DOCUMENT_INVALID","Avoir, facture et version du modèle obligatoires. / الإشعار الدائن والفاتورة ونسخة النموذج إلزامية.");
       var template=await Version(c,tx,s,request.TemplateId,request.TemplateVersion,ct);
       // This check comes after the template lookup, so an unknown template version is reported
       // before a reversed credit. A reversed credit can still be reprinted from its archived
       // editions.
       if(reversed)throw new RuleException("CREDIT_REVERSED","Cet avoir est extourné. Consultez ses éditions archivées. / هذا الإشعار الدائن ملغى. راجع نسخه المؤرشفة.");
       // The job id and timestamp are fixed before rendering, so the same values appear in the
       // HTML and in the stored row.
       var id=Guid.NewGuid(); var at=time.GetUtcNow();
       var identity=await pos.PrintIdentityAsync(s,sale.CustomerId,null,ct);
       var terms=await pos.QuoteTermsAsync(s,sale.CustomerId,ct);
       var html=PrintParts.Ed(PrintParts.CurrentEdition,()=>CreditRenderer.Render(sale,credit,template,id,at,identity,terms));
       // The job keeps the hash of the exact rendered HTML together with the edition it was
       // rendered under.
       var printed=new CreditPrintJob(id,sale,credit,template,at,s.UserId,html,TemplateRules.Hash(html),identity,terms,PrintParts.CurrentEdition);
       // Values are inserted by position, so they must follow the credit_jobs column order:
       // tenant, site, id, sale_id, credit_id, created_at, data.
       await using var image=Q(c,tx,s,"INSERT INTO evsaria_documents.credit_jobs VALUES(@tenant,@site,@id,@sale,@credit,@at,@data::jsonb)",("id",id),("sale",sale.Id),("credit",credit.Id),("at",at),("data",Json(printed)));await image.ExecuteNonQueryAsync(ct);return printed;
      },ct),ct);
  // Verification also runs on a replayed job, which comes back deserialized from the commands
  // table rather than freshly built.
  CreditRenderer.Verify(job);return job;
 }
 /// <summary>
 /// Renders a credit note without archiving it. No command record or job row is written, the
 /// document id is Guid.Empty, and the trailing true is passed to the renderer.
 /// </summary>
 public async Task<string> CreditPreviewAsync(Scope s,IssueCreditDocument request,CancellationToken ct=default)
 {
  s.Demand(Permission.SalesRead);if(request is null||request.SaleId==Guid.Empty||request.CreditId==Guid.Empty||request.TemplateId==Guid.Empty||request.TemplateVersion<1)throw new RuleException("DOCUMENT_INVALID","Avoir, facture et version du modèle obligatoires. / الإشعار الدائن والفاتورة ونسخة النموذج إلزامية.");
  return await pos.WithCreditDocumentScopeAsync(s,request.SaleId,request.CreditId,async(sale,credit,reversed)=>
  {
   if(reversed)throw new RuleException("CREDIT_REVERSED","Cet avoir est extourné. Consultez ses éditions archivées. / هذا الإشعار الدائن ملغى. راجع نسخه المؤرشفة.");
   // A plain connection with no transaction is enough here, because this path only reads the
   // template version.
   await using var c=await this.s.OpenConnectionAsync(ct);var template=await Version(c,null,s,request.TemplateId,request.TemplateVersion,ct);
   var identity=await pos.PrintIdentityAsync(s,sale.CustomerId,ct:ct);var terms=await pos.QuoteTermsAsync(s,sale.CustomerId,ct);
   return PrintParts.Ed(PrintParts.CurrentEdition,()=>CreditRenderer.Render(sale,credit,template,Guid.Empty,time.GetUtcNow(),identity,terms,true));
  },ct);
 }
 /// <summary>
 /// Loads one archived credit edition. The stored JSON is verified again, and its embedded id must
 /// equal the requested row id; otherwise the call fails with 409.
 /// </summary>
 public async Task<CreditPrintJob> CreditJobAsync(Scope s,Guid id,CancellationToken ct=default)
 {
  s.Demand(Permission.SalesRead);await using var c=await this.s.OpenConnectionAsync(ct);
  await using var q=Q(c,null,s,"SELECT data::text FROM evsaria_documents.credit_jobs WHERE tenant=@tenant AND site=@site AND id=@id",("id",id));
  // A missing row and a NULL data column both give 404, because the pattern only matches a string.
  if(await q.ExecuteScalarAsync(ct)is not string data)throw new RuleException("DOCUMENT_NOT_FOUND","Édition d’avoir introuvable. / نسخة الإشعار الدائن غير موجودة.",404);
  var value=Parse<CreditPrintJob>(data);CreditRenderer.Verify(value);if(value.Id!=id)throw new RuleException("DOCUMENT_ALTERED","Identité de l’archive incohérente. / هوية الأرشيف غير متطابقة.",409);return value;
 }
 /// <summary>
 /// Lists a credit's archived editions, newest first. The credit must first appear among the sale's
 /// credits, so a credit id paired with the wrong sale gives 404 before any archive is read.
 /// </summary>
 public async Task<IReadOnlyList<CreditJobSummary>> CreditJobsAsync(Scope s,Guid saleId,Guid creditId,CancellationToken ct=default)
 {
  s.Demand(Permission.SalesRead);
  if(!(await pos.CustomerCreditsAsync(s,saleId,ct)).Any(x=>x.Id==creditId))throw new RuleException("CREDIT_NOT_FOUND","Avoir introuvable pour cette facture. / لا يوجد إشعار دائن لهذه الفاتورة.",404);
  // Rows with the same created_at are ordered by id, which keeps the listing order stable.
  await using var c=await this.s.OpenConnectionAsync(ct);await using var q=Q(c,null,s,"SELECT data::text FROM evsaria_documents.credit_jobs WHERE tenant=@tenant AND site=@site AND sale_id=@sale AND credit_id=@credit ORDER BY created_at DESC,id DESC",("sale",saleId),("credit",creditId));await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<CreditJobSummary>();
  while(await r.ReadAsync(ct)){var j=Parse<CreditPrintJob>(r.GetString(0));CreditRenderer.Verify(j);if(j.Sale.Id!=saleId||j.Credit.Id!=creditId)throw new RuleException("DOCUMENT_ALTERED","Origine de l’archive incohérente. / مصدر الأرشيف غير متطابق.",409);rows.Add(new CreditJobSummary(j.Id,j.Sale.Id,j.Credit.Id,j.Credit.Number,j.Template.Layout.Name,j.Template.Version,j.CreatedAt,j.Sha256));}return rows;
 }
 /// <summary>
 /// Delegates to the shared PostgreSQL guard. InitializeAsync and EnsureReadyAsync both call it
 /// before touching the database.
 /// </summary>
 public static void RequireLab(string connection)=>PostgresStore.RequireLabDatabase(connection);
 /// <summary>
 /// Full DDL for a fresh schema. It has no IF NOT EXISTS guards, so it runs only when the meta
 /// table is absent. The meta row is pinned to id 1 by its CHECK and records version 6, the value
 /// EnsureReadyAsync requires. Each table leads its key with tenant and site, matching the filters
 /// that Q binds.
 /// </summary>
 const string SchemaSql=
  "CREATE SCHEMA IF NOT EXISTS evsaria_documents;\n"
  +"CREATE TABLE evsaria_documents.meta(id integer PRIMARY KEY CHECK(id=1),version integer NOT NULL);\n"
  +"INSERT INTO evsaria_documents.meta VALUES(1,6);\n"
  +"CREATE TABLE evsaria_documents.heads(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,version integer NOT NULL CHECK(version>0),PRIMARY KEY(tenant,site,id));\n"
  +"CREATE TABLE evsaria_documents.versions(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,version integer NOT NULL,data jsonb NOT NULL,PRIMARY KEY(tenant,site,id,version));\n"
  +"CREATE TABLE evsaria_documents.commands(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,hash text NOT NULL,data jsonb NOT NULL,PRIMARY KEY(tenant,site,id));\n"
  +"CREATE TABLE evsaria_documents.jobs(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,sale_id uuid NOT NULL,created_at timestamptz NOT NULL,data jsonb NOT NULL,PRIMARY KEY(tenant,site,id));\n"
  +"CREATE TABLE evsaria_documents.quote_jobs(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,quote_id uuid NOT NULL,created_at timestamptz NOT NULL,data jsonb NOT NULL,PRIMARY KEY(tenant,site,id));\n"
  +"CREATE TABLE evsaria_documents.credit_jobs(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,sale_id uuid NOT NULL,credit_id uuid NOT NULL,created_at timestamptz NOT NULL,data jsonb NOT NULL,PRIMARY KEY(tenant,site,id));\n"
  +"CREATE TABLE evsaria_documents.return_jobs(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,kind text NOT NULL CHECK(kind IN ('Pos','Delivery')),origin_id uuid NOT NULL,return_id uuid NOT NULL,created_at timestamptz NOT NULL,data jsonb NOT NULL,PRIMARY KEY(tenant,site,id));\n"
  +"CREATE INDEX return_jobs_listing ON evsaria_documents.return_jobs(tenant,site,kind,origin_id,return_id,created_at DESC,id DESC);\n"
  +"CREATE TABLE evsaria_documents.statement_archives(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,customer_id uuid NOT NULL,created_at timestamptz NOT NULL,data jsonb NOT NULL,PRIMARY KEY(tenant,site,id));\n"
  +"CREATE INDEX statement_archives_listing ON evsaria_documents.statement_archives(tenant,site,customer_id,created_at DESC,id DESC);\n"
  +"CREATE INDEX credit_jobs_listing ON evsaria_documents.credit_jobs(tenant,site,sale_id,credit_id,created_at DESC);\n"
  +"CREATE INDEX quote_jobs_listing ON evsaria_documents.quote_jobs(tenant,site,quote_id,created_at DESC);\n"
  +"CREATE INDEX jobs_listing ON evsaria_documents.jobs(tenant,site,created_at DESC);";
 /// <summary>
 /// Creates the schema on the first run, or tops up an existing one. A transaction-scoped advisory
 /// lock serializes this across processes, so two starting instances cannot both find the schema
 /// missing and both run the DDL.
 /// </summary>
 public async Task InitializeAsync(CancellationToken ct=default)
 {
  RequireLab(s.ConnectionString);await using var c=await s.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(ct);
  await using(var lockCmd=new NpgsqlCommand("SELECT pg_advisory_xact_lock(84412601)",c,tx))await lockCmd.ExecuteNonQueryAsync(ct);
  await using(var probe=new NpgsqlCommand("SELECT to_regclass('evsaria_documents.meta')::text",c,tx))
  {
   // to_regclass yields NULL when the table does not exist, so a non-null result means the schema
   // is already there. In that case only the idempotent styled-jobs DDL is applied, and the
   // version is checked after commit.
   if(await probe.ExecuteScalarAsync(ct)is not (null or DBNull))
   {
    await using(var styled=new NpgsqlCommand(StyledJobsSql,c,tx))await styled.ExecuteNonQueryAsync(ct);
    await tx.CommitAsync(ct);await EnsureReadyAsync(ct);return;
   }
  }
  // On a fresh database, the base schema and the styled-jobs table are created in one transaction,
  // so a failure rolls back the whole DDL and leaves no partial schema.
  await using var schema=new NpgsqlCommand(SchemaSql+StyledJobsSql,c,tx);await schema.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);
 }
 /// <summary>
 /// Reads the meta version. A missing row gives null, which Convert.ToInt32 turns into 0, so it
 /// fails with DOC_SCHEMA (503) like any version other than 6.
 /// </summary>
 public async Task EnsureReadyAsync(CancellationToken ct=default){RequireLab(s.ConnectionString);await using var cmd=s.CreateCommand("SELECT version FROM evsaria_documents.meta WHERE id=1");if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct))!=6)throw new RuleException("DOC_SCHEMA","Version du module d’impression non prise en charge. / نسخة وحدة الطباعة غير مدعومة.",503);}
 static NpgsqlCommand Q(NpgsqlConnection c,NpgsqlTransaction? tx,Scope s,string sql,params (string,object)[] args){var q=new NpgsqlCommand(sql,c,tx);q.Parameters.AddWithValue("tenant",s.TenantId);q.Parameters.AddWithValue("site",s.SiteId);foreach(var(p,v)in args)q.Parameters.AddWithValue(p,v);return q;}
 /// <summary>
 /// Expects the scalar to be a string, which is why the queries select data::text. The
 /// null-forgiving result means a JSON null comes back as null.
 /// </summary>
 static T Parse<T>(object value)=>JsonSerializer.Deserialize<T>((string)value,Wire.Json)!;
 static string Json<T>(T value)=>JsonSerializer.Serialize(value,Wire.Json);
 /// <summary>
 /// Lists the current version of each template by joining heads to versions on the head version.
 /// Results are ordered by layout name, then id, and capped at 200.
 /// </summary>
 public async Task<IReadOnlyList<TemplateVersion>> TemplatesAsync(Scope s,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);await using var c=await this.s.OpenConnectionAsync(ct);await using var q=Q(c,null,s,"SELECT v.data::text FROM evsaria_documents.heads h JOIN evsaria_documents.versions v USING(tenant,site,id,version) WHERE h.tenant=@tenant AND h.site=@site ORDER BY v.data->'layout'->>'name',h.id LIMIT 200");
  await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<TemplateVersion>();while(await r.ReadAsync(ct))rows.Add(Parse<TemplateVersion>(r.GetString(0)));return rows;
 }
 /// <summary>
 /// Returns every stored version of one template, newest first, capped at 200. An unknown id gives
 /// an empty list.
 /// </summary>
 public async Task<IReadOnlyList<TemplateVersion>> HistoryAsync(Scope s,Guid id,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);await using var c=await this.s.OpenConnectionAsync(ct);await using var q=Q(c,null,s,"SELECT data::text FROM evsaria_documents.versions WHERE tenant=@tenant AND site=@site AND id=@id ORDER BY version DESC LIMIT 200",("id",id));
  await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<TemplateVersion>();while(await r.ReadAsync(ct))rows.Add(Parse<TemplateVersion>(r.GetString(0)));return rows;
 }
 /// <summary>
 /// Fetches one exact template version within the scope. Issued documents pin this version, so
 /// later template saves do not change them.
 /// </summary>
 static async Task<TemplateVersion> Version(NpgsqlConnection c,NpgsqlTransaction? tx,Scope s,Guid id,int version,CancellationToken ct)
 {
  await using var q=Q(c,tx,s,"SELECT data::text FROM evsaria_documents.versions WHERE tenant=@tenant AND site=@site AND id=@id AND version=@v",("id",id),("v",version));
  return await q.ExecuteScalarAsync(ct)is string data?Parse<TemplateVersion>(data):throw new RuleException("TEMPLATE_NOT_FOUND","Cette version du modèle n’existe pas dans cet établissement. / نسخة النموذج هذه غير موجودة في هذه المؤسسة.",404);
 }
 /// <summary>
 /// Idempotency wrapper shared by every issuing and saving path. Example: the first call with key K
 /// runs the work, stores its result under K with the hash, and commits. A retry with K and the
 /// same action, user and request returns the stored result, deserialized. K sent with different
 /// values gives IDEMPOTENCY_CONFLICT (409).
 /// </summary>
 async Task<T> Command<T>(Scope s,Guid key,string action,object request,Func<NpgsqlConnection,NpgsqlTransaction,Task<T>> work,CancellationToken ct)
 {
  // A null request or a Guid.Empty key is rejected before any connection is opened.
  if(request is null)throw new RuleException("INVALID_REQUEST","Demande absente. / الطلب غير موجود.");if(key==Guid.Empty)throw new RuleException("COMMAND_REQUIRED","Demande incomplète : rechargez la page et recommencez. / الطلب ناقص: أعد تحميل الصفحة وأعد المحاولة.");
  // The hash covers the action name, the calling user and the request. The same key reused by
  // another user or for another action therefore counts as different values.
  var hash=TemplateRules.Hash(Json(new{action,s.UserId,request}));await using var c=await this.s.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
  try
  {
   // The key lock is taken before the lookup. A concurrent second call with the same key waits
   // until the first commits, then finds its stored result.
   await Lock(c,tx,s,"command:"+key,ct);
   await using(var q=Q(c,tx,s,"SELECT hash,data::text FROM evsaria_documents.commands WHERE tenant=@tenant AND site=@site AND id=@id",("id",key)))
   await using(var r=await q.ExecuteReaderAsync(ct))if(await r.ReadAsync(ct)){if(r.GetString(0)!=hash)throw new RuleException("IDEMPOTENCY_CONFLICT","Cette opération a déjà été envoyée avec d’autres valeurs. Rechargez la page avant de recommencer. / هذه العملية أرسلت من قبل بقيم أخرى. أعد تحميل الصفحة قبل إعادة المحاولة.",409);return Parse<T>(r.GetString(1));}
   // The result record is written in the same transaction as the work, so both persist or neither
   // does. The optional callback runs after that write and before commit, so an exception it
   // throws rolls everything back.
   var result=await work(c,tx);await using(var store=Q(c,tx,s,"INSERT INTO evsaria_documents.commands VALUES(@tenant,@site,@id,@hash,@data::jsonb)",("id",key),("hash",hash),("data",Json(result))))await store.ExecuteNonQueryAsync(ct);failure?.Invoke("before-commit");await tx.CommitAsync(ct);return result;
  }catch(PostgresException ex)when(ex.SqlState is PostgresErrorCodes.SerializationFailure or PostgresErrorCodes.DeadlockDetected){throw new RuleException("RETRY_LATER","Modification simultanée : rechargez l’archive puis recommencez. / تعديل متزامن: أعد تحميل الأرشيف ثم أعد المحاولة.",409);} }
 /// <summary>
 /// The tenant/site/key string is hashed by hashtextextended with seed 0 into the 64-bit key that
 /// pg_advisory_xact_lock takes, and the lock is released at commit or rollback. Prefixing tenant
 /// and site keeps equal keys from different scopes on separate locks.
 /// </summary>
 static async Task Lock(NpgsqlConnection c,NpgsqlTransaction tx,Scope s,string key,CancellationToken ct){await using var q=Q(c,tx,s,"SELECT pg_advisory_xact_lock(hashtextextended(@lock,0))",("lock",s.TenantId+"/"+s.SiteId+"/"+key));await q.ExecuteNonQueryAsync(ct);}
 /// <summary>
 /// Saves a new immutable template version using optimistic concurrency: the caller sends the
 /// version it last saw.
 /// </summary>
 public Task<TemplateVersion> SaveAsync(Scope s,Guid key,SaveTemplate request,CancellationToken ct=default)
 {
  TemplateRules.Manage(s);
  return Command(s,key,"template.saved",request,async(c,tx)=>
  {
   // ExpectedVersion 0 means the template does not exist yet. Values outside 0..100000 are
   // rejected.
   if(request.Id==Guid.Empty||request.ExpectedVersion<0||request.ExpectedVersion>100000)throw new RuleException("TEMPLATE_INVALID","Modèle ou version invalide. / النموذج أو النسخة غير صالحة.");
   // This second lock is on the template id, so two saves with different command keys still take
   // turns reading and advancing the head.
   var layout=TemplateRules.Validate(request.Layout);await Lock(c,tx,s,"template:"+request.Id,ct);
   // When there is no head row, previous stays at 0.
   var previous=0;await using(var q=Q(c,tx,s,"SELECT version FROM evsaria_documents.heads WHERE tenant=@tenant AND site=@site AND id=@id",("id",request.Id)))if(await q.ExecuteScalarAsync(ct)is {} head)previous=Convert.ToInt32(head);
   // Example: with the head at 2, ExpectedVersion 2 writes version 3. A stale caller still sending
   // 1 gets VERSION_CONFLICT (409).
   if(previous!=request.ExpectedVersion)throw new RuleException("VERSION_CONFLICT","Ce modèle a été modifié ailleurs. Rechargez sa dernière version. / تم تعديل هذا النموذج في مكان آخر. أعد تحميل آخر نسخة منه.",409);
   var result=new TemplateVersion(request.Id,previous+1,layout,time.GetUtcNow(),s.UserId);
   await using(var q=Q(c,tx,s,"INSERT INTO evsaria_documents.versions VALUES(@tenant,@site,@id,@v,@data::jsonb)",("id",request.Id),("v",result.Version),("data",Json(result))))await q.ExecuteNonQueryAsync(ct);
   // The version row is inserted before the head moves. The upsert creates the head on the first
   // save and advances it on later saves.
   await using(var q=Q(c,tx,s,"INSERT INTO evsaria_documents.heads VALUES(@tenant,@site,@id,@v) ON CONFLICT(tenant,site,id) DO UPDATE SET version=EXCLUDED.version",("id",request.Id),("v",result.Version)))await q.ExecuteNonQueryAsync(ct);
   return result;
  },ct);
 }
 /// <summary>
 /// Previews an unsaved layout against a real sale. Nothing is stored, and the template is a
 /// throwaway version 0 with a Guid.Empty id.
 /// </summary>
 public async Task<string> PreviewAsync(Scope s,PreviewDocument request,CancellationToken ct=default)
 {
  TemplateRules.Manage(s);if(request is null)throw new RuleException("INVALID_REQUEST","Demande absente. / الطلب غير موجود.");
  // Validate returns the layout actually used for rendering, not the raw layout from the request.
  var layout=TemplateRules.Validate(request.Layout);
  var sale=await pos.SaleAsync(s,request.SaleId,ct);var origin=await Origin(s,sale,ct);
  var identity=await pos.PrintIdentityAsync(s,sale.CustomerId,ct:ct);
  var terms=await pos.InvoiceTermsAsync(s,sale,ct);
  var packs=await pos.PackHintsAsync(s,sale.Lines.Select(l=>l.ProductId),ct);
  // Lots and serials are loaded only when the layout shows them. Throughout, empty collections are
  // passed to the renderer as null.
  var lots=layout.ShowLot?await pos.LineLotsAsync(s,sale,ct):null;
  var serials=layout.ShowSerial?await pos.LineSerialsAsync(s,sale,ct):null;
  // The last argument is true for any layout language other than fr.
  var details=await pos.LineDetailsAsync(s,sale.Lines.Select(l=>l.ProductId),layout.ShowWeight,layout.ShowVariant,ct,layout.Language!="fr");
  var shopDoc=await pos.DocSettingsAsync(s,ct);string? shopAr=shopDoc.Settings.NameAr;
  return PrintParts.Ed(PrintParts.CurrentEdition,()=>ReceiptRenderer.Render(sale,new TemplateVersion(Guid.Empty,0,layout,time.GetUtcNow(),s.UserId),Guid.Empty,time.GetUtcNow(),true,origin.Order,origin.Delivery,identity,false,terms,packs.Count>0?packs:null,lots is not null&&lots.Count>0?lots:null,serials is not null&&serials.Count>0?serials:null,details.Count>0?details:null,shopAr));
 }
 /// <summary>
 /// Issues a sale document under an idempotency key and stores the built job in the jobs table.
 /// That table's columns, in insert order, are tenant, site, id, sale_id, created_at, data.
 /// </summary>
 public Task<PrintJob> IssueAsync(Scope s,Guid key,IssueDocument request,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);
  return Command(s,key,"document.issued",request,async(c,tx)=>
  {
   var job=await BuildJobAsync(c,tx,s,request,false,ct);
   await using var q=Q(c,tx,s,"INSERT INTO evsaria_documents.jobs VALUES(@tenant,@site,@id,@sale,@at,@data::jsonb)",("id",job.Id),("sale",job.SaleId),("at",job.CreatedAt),("data",Json(job)));await q.ExecuteNonQueryAsync(ct);return job;
  },ct);
 }
 /// <summary>
 /// Builds the same job as IssueAsync but with preview set, so no id is assigned and nothing is
 /// written. Only the HTML is returned.
 /// </summary>
 public async Task<string> SalePreviewAsync(Scope s,IssueDocument request,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);if(request is null)throw new RuleException("INVALID_REQUEST","Demande absente. / الطلب غير موجود.");
  await using var c=await this.s.OpenConnectionAsync(ct);var preview=await BuildJobAsync(c,null,s,request,true,ct);return preview.Html;
 }
 /// <summary>
 /// Builds a sale print job with one of two renderers, chosen from the organisation's document
 /// style. The template is read inside the caller's transaction when one is given.
 /// </summary>
 async Task<PrintJob> BuildJobAsync(NpgsqlConnection c,NpgsqlTransaction? tx,Scope s,IssueDocument request,bool preview,CancellationToken ct)
 {
  if(request.SaleId==Guid.Empty||request.TemplateId==Guid.Empty||request.TemplateVersion<1)throw new RuleException("DOCUMENT_INVALID","Vente et version du modèle obligatoires. / البيع ونسخة النموذج إلزاميان.");
  var template=await Version(c,tx,s,request.TemplateId,request.TemplateVersion,ct);
  // A preview gets Guid.Empty as its id; an issued job gets a fresh id.
  var sale=await pos.SaleAsync(s,request.SaleId,ct);var at=time.GetUtcNow();var id=preview?Guid.Empty:Guid.NewGuid();
  var origin=await Origin(s,sale,ct);
  var identity=await pos.PrintIdentityAsync(s,sale.CustomerId,ct:ct);
  // Counts this sale's jobs created after its last correction, or after DateTimeOffset.MinValue
  // when the sale was never corrected. The bound value is a UTC DateTime.
  await using var q=Q(c,tx,s,"SELECT count(*) FROM evsaria_documents.jobs WHERE tenant=@tenant AND site=@site AND sale_id=@sale AND created_at>@since",("sale",sale.Id),("since",(sale.CorrectedAt??DateTimeOffset.MinValue).UtcDateTime));
  // Example: a sale printed twice before a correction, and not since, has a count of 0, so its
  // next print is not marked duplicate. After one print following the correction, later prints are
  // marked duplicate.
  var duplicate=Convert.ToInt64(await q.ExecuteScalarAsync(ct))>0;
  var terms=await pos.InvoiceTermsAsync(s,sale,ct);var packs=await pos.PackHintsAsync(s,sale.Lines.Select(l=>l.ProductId),ct);var lots=template.Layout.ShowLot?await pos.LineLotsAsync(s,sale,ct):null;var serials=template.Layout.ShowSerial?await pos.LineSerialsAsync(s,sale,ct):null;
  var details=await pos.LineDetailsAsync(s,sale.Lines.Select(l=>l.ProductId),template.Layout.ShowWeight,template.Layout.ShowVariant,ct,template.Layout.Language!="fr");
  var packsOut=packs.Count>0?packs:null;
  var lotsOut=lots is not null&&lots.Count>0?lots:null;
  var serialsOut=serials is not null&&serials.Count>0?serials:null;
  var detailsOut=details.Count>0?details:null;
  var shopDoc=await pos.DocSettingsAsync(s,ct);
  var recap=await pos.RecapAsync(s,sale.Id,ct);
  // A sale that has a recap never uses the actuel style. The settings copy is switched to
  // classique, which sends it into the styled branch below.
  if(shopDoc.Settings.Style=="actuel"&&recap is not null){ shopDoc=shopDoc with { Settings=shopDoc.Settings with { Style="classique"}}; }
  // Any style other than actuel uses the styled renderer and returns from inside this block.
  if(shopDoc.Settings.Style!="actuel")
  {
   // Styled document: format and guarantees come from the organisation's document settings.
   var paperRaw=template.Layout.Paper;
   // Paper is chosen in this order: a ticket paper on the template; else a request asking for a4
   // or a5; else a5 from the template; else the shop setting. Example: template a4, request null
   // and shop a5 give a5.
   var paper=paperRaw is "ticket80" or "ticket58"?paperRaw:(request.Paper is "a4" or "a5"?request.Paper : (paperRaw=="a5"?"a5":shopDoc.Settings.Paper));
   // Tickets keep the template language; page formats use the shop language.
   var lang=(paper is "ticket80" or "ticket58")?template.Layout.Language:shopDoc.Settings.Lang;
   var style=StyledDocs.Normalize(new DocStyle(shopDoc.Settings.Style,shopDoc.Settings.Color,shopDoc.Settings.Font,paper,lang,shopDoc.Settings.Words,
    shopDoc.Metier,shopDoc.Settings.NameAr,shopDoc.Settings.RecapTitle));
   var recapInfo=recap;
   var extras=Evsaria.Core.DocSettingsRules.Clean(request.Extras);
   // Serials are fetched even when the layout hides them, so the styled document receives any that
   // exist.
   var ser=serialsOut;if(ser is null){var fetched=await pos.LineSerialsAsync(s,sale,ct);ser=fetched is not null&&fetched.Count>0?fetched:null;}
   // Item2 of this sale's link is passed as InvoicedBy. A sale with no link gets null.
   var backs=await pos.TicketInvoiceLinksAsync(s,new[]{sale.Id},ct);var inv=backs.TryGetValue(sale.Id,out var link)?link.Item2:null;
   // Html and Sha256 start empty and are filled in after StyledPrint renders the complete job. A
   // cashier is looked up only for ticket papers.
   var job=new PrintJob(id,sale.Id,sale.Number,sale.Status,template.Id,template.Version,template.Layout,at,s.UserId,"","",sale,origin.Order,origin.Delivery,identity,duplicate,terms,packsOut,lotsOut,ser,detailsOut,PrintParts.CurrentEdition,Style:style,Extras:extras,Recap:recapInfo,
   Cashier:paper is "ticket80" or "ticket58"?await pos.SaleCashierAsync(s,sale.Id,ct):null,InvoicedBy:inv,
   Fingerprint:await pos.FingerprintAsync(s,sale.Id,ct));
   // Payments are added only on page formats, only for sales tied to a recap, customer order,
   // delivery or fab order number, and only when at least one payment comes back.
   if(paper is not ("ticket80" or "ticket58")&&(recap is not null||sale.CustomerOrderId is not null||sale.CustomerDeliveryId is not null||sale.FabOrderNumber is not null))
   {var (pays,rest)=await pos.SalePrintPaymentsAsync(s,sale,ct);if(pays.Count>0)job=job with{Payments=pays,PaymentsRest=rest};}
   // The hash is taken over the final HTML, after payments have been attached.
   var rendered=StyledPrint.Html(job);job=job with{Html=rendered,Sha256=TemplateRules.Hash(rendered)};return job;
  }
  // Classic branch: when the layout hides serials but the sale has some, they are loaded and the
  // layout copy is switched to show them.
  if(serialsOut is null&&!template.Layout.ShowSerial)
  {var found=await pos.LineSerialsAsync(s,sale,ct);if(found is not null&&found.Count>0){serialsOut=found;template=template with{Layout=template.Layout with{ShowSerial=true}};}}
  // The Arabic shop name is trimmed; null or empty becomes null.
  var nameAr=(await pos.DocSettingsAsync(s,ct)).Settings.NameAr;var shopAr=nameAr is { Length:>0 }?nameAr.Trim():null;
  var html=PrintParts.Ed(PrintParts.CurrentEdition,()=>ReceiptRenderer.Render(sale,template,id,at,preview,origin.Order,origin.Delivery,identity,duplicate,terms,packsOut,lotsOut,serialsOut,detailsOut,shopAr));
  // The trailing null arguments leave the styled-only fields unset for this renderer.
  return new PrintJob(id,sale.Id,sale.Number,sale.Status,template.Id,template.Version,template.Layout,at,s.UserId,html,TemplateRules.Hash(html),sale,origin.Order,origin.Delivery,identity,duplicate,terms,packsOut,lotsOut,serialsOut,detailsOut,PrintParts.CurrentEdition,null,null,null,null,null,null,null,null,shopAr);
 }
 /// <summary>
 /// Loads one issued sale document. If ReceiptRenderer.Verify returns false for the stored job, the
 /// call fails with DOCUMENT_ALTERED (409).
 /// </summary>
 public async Task<PrintJob> JobAsync(Scope s,Guid id,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);await using var c=await this.s.OpenConnectionAsync(ct);
  await using var q=Q(c,null,s,"SELECT data::text FROM evsaria_documents.jobs WHERE tenant=@tenant AND site=@site AND id=@id",("id",id));
  if(await q.ExecuteScalarAsync(ct)is not string data)throw new RuleException("DOCUMENT_NOT_FOUND","Document introuvable dans cet établissement. / الوثيقة غير موجودة في هذه المؤسسة.",404);
  var value=Parse<PrintJob>(data);if(!ReceiptRenderer.Verify(value))throw new RuleException("DOCUMENT_ALTERED","Le contrôle d’intégrité de ce document a échoué. / فشل فحص سلامة هذه الوثيقة.",409);return value;
 }
 /// <summary>
 /// Returns the latest 100 jobs for the scope, newest first, with id breaking ties. Rows are
 /// summarized without integrity verification.
 /// </summary>
 public async Task<IReadOnlyList<JobSummary>> JobsAsync(Scope s,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);await using var c=await this.s.OpenConnectionAsync(ct);await using var q=Q(c,null,s,"SELECT data::text FROM evsaria_documents.jobs WHERE tenant=@tenant AND site=@site ORDER BY created_at DESC,id DESC LIMIT 100");
  await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<JobSummary>();
  while(await r.ReadAsync(ct)){var j=Parse<PrintJob>(r.GetString(0));rows.Add(new(j.Id,j.SaleId,j.SaleNumber,j.Layout.Name,j.TemplateVersion,j.CreatedAt,j.Sha256));}return rows;
 }
 /// <summary>
 /// Lists a sale's documents since its last correction. SaleAsync runs first and supplies
 /// CorrectedAt.
 /// </summary>
 public async Task<IReadOnlyList<JobSummary>> SaleJobsAsync(Scope s,Guid saleId,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);var sale=await pos.SaleAsync(s,saleId,ct);
  await using var c=await this.s.OpenConnectionAsync(ct);
  // LIMIT 50 applies before the loop below drops ticket-paper jobs, so the list can hold fewer
  // than 50 page-format entries.
  await using var q=Q(c,null,s,"SELECT data::text FROM evsaria_documents.jobs WHERE tenant=@tenant AND site=@site AND sale_id=@sale AND created_at>@since ORDER BY created_at DESC,id DESC LIMIT 50",("sale",saleId),("since",(sale.CorrectedAt??DateTimeOffset.MinValue).UtcDateTime));
  await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<JobSummary>();
  while(await r.ReadAsync(ct)){var j=Parse<PrintJob>(r.GetString(0));if(j.Layout.Paper is not ("ticket80" or "ticket58"))rows.Add(new(j.Id,j.SaleId,j.SaleNumber,j.Layout.Name,j.TemplateVersion,j.CreatedAt,j.Sha256));}return rows;
 }
 /// <summary>
 /// Resolves the printable order and delivery numbers for a sale. Example: no order gives (null,
 /// null), and an order without a delivery gives (order number, null). With both, the delivery must
 /// appear exactly once among that order's deliveries, or Single throws.
 /// </summary>
 async Task<(string?Order,string?Delivery)> Origin(Scope scope,Sale sale,CancellationToken ct)
 {
  if(sale.CustomerOrderId is not {} id)return(null,null);var order=await pos.CustomerOrderProgressAsync(scope,id,ct);if(sale.CustomerDeliveryId is not {} did)return(order.Order.Number,null);
  var delivery=(await pos.CustomerDeliveriesAsync(scope,id,ct)).Single(d=>d.Id==did);return(order.Order.Number,delivery.Number);
 }
 /// <summary>
 /// Seeds default templates with fixed ids that double as command keys, each saved with
 /// ExpectedVersion 0. A rerun either replays the stored result or hits a conflict that
 /// IgnoreReplay swallows, and never creates a second version.
 /// </summary>
 public async Task SeedAsync(Scope s,CancellationToken ct=default)
 {
  // Two a4 layouts with their own names and footers, at ids ending in 5 and 4.
  foreach(var credit in new[]{(Guid.Parse("dddddddd-0000-4000-8000-000000000005"),"a4","Avoir A4","Conservez cet avoir avec la facture d’origine."),(Guid.Parse("dddddddd-0000-4000-8000-000000000004"),"a4","Devis A4","Proposition soumise à acceptation pendant sa période de validité.")})
   await IgnoreReplay(s,credit.Item1,new(credit.Item1,0,TemplateRules.Default(credit.Item2)with{Name=credit.Item3,Footer=credit.Item4}),ct);
  // Ids end in i+1 padded to 12 digits. The a4 template gets ...000000000001 and is renamed
  // Facture A4; the two ticket papers get 2 and 3 and keep their default names.
  var papers=new[]{"a4","ticket80","ticket58"};for(var i=0;i<papers.Length;i++){var id=Guid.Parse($"dddddddd-0000-4000-8000-{i+1:D12}");await IgnoreReplay(s,id,new(id,0,TemplateRules.Default(papers[i])with{Name=papers[i]=="a4"?"Facture A4":TemplateRules.Default(papers[i]).Name}),ct);}
 }

 // ─── Quote printing ─────────────────────────────
 public async Task<QuotePrintJob> IssueQuoteAsync(Scope s,Guid key,IssueQuoteDocument request,CancellationToken ct=default)
 {
  // The permission is demanded before the command; the request fields are validated inside it.
  s.Demand(Permission.DocumentsRead);
  var job=await Command(s,key,"quote.document.issued",request,async(c,tx)=>
  {
   // Validation happens inside the command, after the key lookup, so a replayed key returns its
   // stored job without being revalidated.
   if(request.QuoteId==Guid.Empty||request.TemplateId==Guid.Empty||request.TemplateVersion<1)throw new RuleException("DOCUMENT_INVALID","Devis et version du modèle obligatoires. / عرض السعر ونسخة النموذج إلزاميان.");
   var template=await Version(c,tx,s,request.TemplateId,request.TemplateVersion,ct);
   var quote=await pos.QuoteAsync(s,request.QuoteId,ct);
   var id=Guid.NewGuid();var at=time.GetUtcNow();
   var identity=await pos.PrintIdentityAsync(s,quote.CustomerId,ct:ct);
   var terms=await pos.QuoteTermsAsync(s,quote.CustomerId,ct);
   var packs=await pos.PackHintsAsync(s,quote.Lines.Select(l=>l.ProductId),ct);
   var details=await pos.LineDetailsAsync(s,quote.Lines.Select(l=>l.ProductId),template.Layout.ShowWeight,template.Layout.ShowVariant,ct);
   var packsOut=packs.Count>0?packs:null;
   var detailsOut=details.Count>0?details:null;
   // Rendered once at issuance, then reprinted from the archive.
   var html=PrintParts.Ed(PrintParts.CurrentEdition,()=>QuoteRenderer.Render(quote,template,id,at,identity,terms,packsOut,detailsOut));
   var printed=new QuotePrintJob(id,quote,template,at,s.UserId,html,TemplateRules.Hash(html),identity,terms,packsOut,detailsOut,PrintParts.CurrentEdition);
   // Inserted by position into quote_jobs: tenant, site, id, quote_id, created_at, data.
   await using var image=Q(c,tx,s,"INSERT INTO evsaria_documents.quote_jobs VALUES(@tenant,@site,@id,@quote,@at,@data::jsonb)",
    ("id",id),("quote",quote.Id),("at",at),("data",Json(printed)));await image.ExecuteNonQueryAsync(ct);
   return printed;
  },ct);
  // Verification covers both a fresh job and a replayed one.
  QuoteRenderer.Verify(job);return job;
 }
 /// <summary>
 /// Quote preview built from the same inputs as issuance, but with Guid.Empty as the id and the
 /// trailing true passed to the renderer. No row is stored.
 /// </summary>
 public async Task<string> QuotePreviewAsync(Scope s,IssueQuoteDocument request,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);if(request is null||request.QuoteId==Guid.Empty||request.TemplateId==Guid.Empty||request.TemplateVersion<1)throw new RuleException("DOCUMENT_INVALID","Devis et version du modèle obligatoires. / عرض السعر ونسخة النموذج إلزاميان.");
  await using var c=await this.s.OpenConnectionAsync(ct);
  var template=await Version(c,null,s,request.TemplateId,request.TemplateVersion,ct);
  var quote=await pos.QuoteAsync(s,request.QuoteId,ct);
  var at=time.GetUtcNow();
  var identity=await pos.PrintIdentityAsync(s,quote.CustomerId,ct:ct);
  var terms=await pos.QuoteTermsAsync(s,quote.CustomerId,ct);
  var packs=await pos.PackHintsAsync(s,quote.Lines.Select(l=>l.ProductId),ct);
  var details=await pos.LineDetailsAsync(s,quote.Lines.Select(l=>l.ProductId),template.Layout.ShowWeight,template.Layout.ShowVariant,ct);
  return PrintParts.Ed(PrintParts.CurrentEdition,()=>QuoteRenderer.Render(quote,template,Guid.Empty,at,identity,terms,packs.Count>0?packs:null,details.Count>0?details:null,true));
 }
 /// <summary>
 /// Returns one archived quote edition after QuoteRenderer.Verify has run on the stored job.
 /// </summary>
 public async Task<QuotePrintJob> QuoteJobAsync(Scope s,Guid id,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);await using var c=await this.s.OpenConnectionAsync(ct);
  await using var q=Q(c,null,s,"SELECT data::text FROM evsaria_documents.quote_jobs WHERE tenant=@tenant AND site=@site AND id=@id",("id",id));
  if(await q.ExecuteScalarAsync(ct)is not string data)throw new RuleException("DOCUMENT_NOT_FOUND","Édition de devis introuvable. / نسخة عرض السعر غير موجودة.",404);
  var value=Parse<QuotePrintJob>(data);QuoteRenderer.Verify(value);return value;
 }
 /// <summary>
 /// Lists a quote's editions, newest first. Each stored job is verified, then summarized from its
 /// quote snapshot.
 /// </summary>
 public async Task<IReadOnlyList<QuoteJobSummary>> QuoteJobsAsync(Scope s,Guid quoteId,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);await pos.QuoteAsync(s,quoteId,ct); // proves the quote belongs to this scope
  await using var c=await this.s.OpenConnectionAsync(ct);
  await using var q=Q(c,null,s,"SELECT data::text FROM evsaria_documents.quote_jobs WHERE tenant=@tenant AND site=@site AND quote_id=@quote ORDER BY created_at DESC,id DESC",("quote",quoteId));
  await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<QuoteJobSummary>();
  while(await r.ReadAsync(ct)){var j=Parse<QuotePrintJob>(r.GetString(0));QuoteRenderer.Verify(j);rows.Add(new(j.Id,j.Snapshot.Id,j.Snapshot.Number,j.Snapshot.Version,j.Snapshot.Status,j.Template.Layout.Name,j.Template.Version,j.CreatedAt,j.Sha256));}
  return rows;
 }

 // ─── Goods-return certificate printing ─────────────────
 public async Task<ReturnPrintJob> IssueReturnAsync(Scope s,Guid key,IssueReturnDocument request,
  CancellationToken ct=default)
 {
  // Return certificates need the PreviousSalesCreate permission, both for issuing and for reading.
  s.Demand(Permission.PreviousSalesCreate);
  // Only the template fields are checked here. Kind, origin and return ids are resolved by the
  // commerce scope call.
  if(request.TemplateId==Guid.Empty||request.TemplateVersion<1)
   throw new RuleException("DOCUMENT_INVALID",
    "Modèle et version obligatoires. / النموذج والنسخة إلزاميان.");
  // The scope callback supplies the return's origin and whether the return is still active. The
  // command runs inside that callback.
  var job=await pos.WithReturnDocumentScopeAsync(s,request.Kind,request.OriginId,request.ReturnId,
   async(origin,active)=>
    await Command(s,key,"customer.return.document.issued",request,async(c,tx)=>
    {
     // This is checked inside the command, so a replayed key returns the earlier job even if the
     // return has been reversed since.
     if(!active)throw new RuleException("RETURN_REVERSED",
      "Ce retour est extourné. Consultez les éditions archivées. / هذا الإرجاع ملغى. راجع النسخ المؤرشفة.");
     var template=await Version(c,tx,s,request.TemplateId,request.TemplateVersion,ct);
     var id=Guid.NewGuid();var at=time.GetUtcNow();
     // The customer comes from the origin sale, else from the origin delivery, else it is null.
     var identity=await pos.PrintIdentityAsync(s,origin.Sale?.CustomerId??origin.Delivery?.CustomerId,ct:ct);
     var html=PrintParts.Ed(PrintParts.CurrentEdition,()=>ReturnRenderer.Render(origin,template,id,at,identity));
     var printed=new ReturnPrintJob(id,origin,template,at,s.UserId,html,TemplateRules.Hash(html),
      identity,PrintParts.CurrentEdition);
     // Inserted by position into return_jobs. Kind must satisfy the table CHECK (Pos or Delivery),
     // and the return id is bound as @receipt into the return_id column.
     await using var image=Q(c,tx,s,
      "INSERT INTO evsaria_documents.return_jobs VALUES(@tenant,@site,@id,@kind,@origin,@receipt,@at,@data::jsonb)",
      ("id",id),("kind",request.Kind),("origin",request.OriginId),("receipt",request.ReturnId),
      ("at",at),("data",Json(printed)));
     await image.ExecuteNonQueryAsync(ct);
     return printed;
    },ct),ct);
  ReturnRenderer.Verify(job);return job;
 }
 /// <summary>
 /// Loads one return edition. The extra columns are selected so ReadReturnJob can compare them with
 /// the stored JSON.
 /// </summary>
 public async Task<ReturnPrintJob> ReturnJobAsync(Scope s,Guid id,CancellationToken ct=default)
 {
  s.Demand(Permission.PreviousSalesCreate);
  await using var c=await this.s.OpenConnectionAsync(ct);
  await using var q=Q(c,null,s,
   "SELECT data::text,id,kind,origin_id,return_id,created_at FROM evsaria_documents.return_jobs WHERE tenant=@tenant AND site=@site AND id=@id",
   ("id",id));
  await using var r=await q.ExecuteReaderAsync(ct);
  if(!await r.ReadAsync(ct))throw new RuleException("DOCUMENT_NOT_FOUND",
   "Bon de retour archivé introuvable. / وصل الإرجاع المؤرشف غير موجود.",404);
  return ReadReturnJob(r);
 }
 // The origin's print journal, newest first.
 public async Task<IReadOnlyList<ReturnPrintJob>> ReturnJobsAsync(Scope s,string kind,Guid originId,Guid returnId,
  CancellationToken ct=default)
  =>await pos.WithReturnDocumentScopeAsync(s,kind,originId,returnId,async(_,_)=>
  {
   // The callback ignores the active flag, so reversed returns still list their archived editions.
   // The scope call still resolves the origin and the return first.
   await using var c=await this.s.OpenConnectionAsync(ct);
   await using var q=Q(c,null,s,
    "SELECT data::text,id,kind,origin_id,return_id,created_at FROM evsaria_documents.return_jobs WHERE tenant=@tenant AND site=@site AND kind=@kind AND origin_id=@origin AND return_id=@receipt ORDER BY created_at DESC,id DESC",
    ("kind",kind),("origin",originId),("receipt",returnId));
   await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<ReturnPrintJob>();
   while(await r.ReadAsync(ct))
   {
    var job=ReadReturnJob(r);
    // Beyond the column checks in ReadReturnJob, each job's source must resolve to exactly the
    // requested kind, origin and return.
    if(ReturnRenderer.Identity(job.Source)!=(kind,originId,returnId))throw new RuleException("DOCUMENT_ALTERED",
     "Origine d’archive incohérente. / مصدر الأرشيف غير متطابق.",409);
    rows.Add(job);
   }
   return rows;
  },ct);
 // The stored body must agree with its hash and with the fetched columns before a job is served.
 private static ReturnPrintJob ReadReturnJob(NpgsqlDataReader reader)
 {
  var value=Parse<ReturnPrintJob>(reader.GetString(0));
  ReturnRenderer.Verify(value);
  // Identity derives the kind, origin and return from the job's stored source.
  var (kind,origin,receipt)=ReturnRenderer.Identity(value.Source);
  // created_at is compared with a one-microsecond tolerance. timestamptz keeps microseconds while
  // DateTimeOffset carries 100-nanosecond ticks, so a round-tripped value can differ by the
  // truncated ticks.
  if(value.Id!=reader.GetGuid(1)||kind!=reader.GetString(2)||origin!=reader.GetGuid(3)||receipt!=reader.GetGuid(4)
   ||(value.CreatedAt-reader.GetFieldValue<DateTimeOffset>(5)).Duration()>TimeSpan.FromMicroseconds(1))
   throw new RuleException("DOCUMENT_ALTERED",
    "Identité ou origine de l’archive incohérente. / هوية الأرشيف أو مصدره غير متطابق.",409);
  return value;
 }

 // ─── Customer statement document archive ───────────────
 public async Task<StatementArchive> ArchiveStatementAsync(Scope s,Guid key,ArchiveCustomerStatement request,
  CancellationToken ct=default)
 {
  // Statement archives need SalesRead, and the customer id is the only required field.
  s.Demand(Permission.SalesRead);
  if(request is null||request.CustomerId==Guid.Empty)throw new RuleException("DOCUMENT_INVALID",
   "Client obligatoire pour archiver un relevé. / الزبون إلزامي لأرشفة كشف الحساب.");
  var value=await Command(s,key,"customer.statement.archived",request,async(c,tx)=>
  {
   // The statement is computed inside the command transaction. The archive therefore captures it
   // as it stood at issue time, and a replay returns that earlier snapshot.
   var statement=await pos.CustomerStatementAsync(s,request.CustomerId,ct);
   // The archive's TenantId and SiteId are later compared with the reading scope on every read.
   var archive=StatementArchiveRules.Create(s,Guid.NewGuid(),statement,time.GetUtcNow());
   await using var q=Q(c,tx,s,
    "INSERT INTO evsaria_documents.statement_archives VALUES(@tenant,@site,@id,@customer,@at,@data::jsonb)",
    ("id",archive.Id),("customer",request.CustomerId),("at",archive.CreatedAt),("data",Json(archive)));
   await q.ExecuteNonQueryAsync(ct);
   return archive;
  },ct);
  // Validation runs after commit, on fresh and replayed archives alike.
  ValidateStatementArchive(s,value,request.CustomerId);return value;
 }
 /// <summary>
 /// Shared check for every statement read. The archive must pass StatementArchiveRules.Verify and
 /// belong to the scope and the expected customer; otherwise the call fails with
 /// STATEMENT_ARCHIVE_ALTERED (409).
 /// </summary>
 private static void ValidateStatementArchive(Scope scope,StatementArchive value,Guid customerId)
 {
  StatementArchiveRules.Verify(value);
  if(value.TenantId!=scope.TenantId||value.SiteId!=scope.SiteId||value.Statement.Customer.Id!=customerId)
   throw new RuleException("STATEMENT_ARCHIVE_ALTERED",
    "Origine de l’archive incohérente. / مصدر الأرشيف غير متطابق.",409);
 }
 public async Task<StatementArchive> StatementArchiveAsync(Scope s,Guid id,CancellationToken ct=default)
 {
  s.Demand(Permission.SalesRead);
  await using var c=await this.s.OpenConnectionAsync(ct);
  await using var q=Q(c,null,s,
   "SELECT data::text,customer_id FROM evsaria_documents.statement_archives WHERE tenant=@tenant AND site=@site AND id=@id",
   ("id",id));
  await using var r=await q.ExecuteReaderAsync(ct);
  if(!await r.ReadAsync(ct))throw new RuleException("DOCUMENT_NOT_FOUND",
   "Relevé archivé introuvable. / كشف الحساب المؤرشف غير موجود.",404);
  var value=Parse<StatementArchive>(r.GetString(0));
  // The stored customer_id column is used as the expected customer, so a body whose customer
  // differs from its own row is rejected.
  ValidateStatementArchive(s,value,r.GetGuid(1));
  // Internal body and column must agree before stored bytes are served.
  if(value.Id!=id)throw new RuleException("STATEMENT_ARCHIVE_ALTERED",
   "Identité de l’archive incohérente. / هوية الأرشيف غير متطابقة.",409);
  return value;
 }
 /// <summary>
 /// Lists a customer's archives, newest first. Each row is verified and its embedded id compared
 /// with the id column before it is summarized.
 /// </summary>
 public async Task<IReadOnlyList<StatementArchiveSummary>> StatementArchivesAsync(Scope s,Guid customerId,
  CancellationToken ct=default)
 {
  s.Demand(Permission.SalesRead);
  await using var c=await this.s.OpenConnectionAsync(ct);
  await using var q=Q(c,null,s,
   "SELECT id,data::text FROM evsaria_documents.statement_archives WHERE tenant=@tenant AND site=@site AND customer_id=@customer ORDER BY created_at DESC,id DESC",
   ("customer",customerId));
  await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<StatementArchiveSummary>();
  while(await r.ReadAsync(ct))
  {
   var value=Parse<StatementArchive>(r.GetString(1));
   ValidateStatementArchive(s,value,customerId);
   if(value.Id!=r.GetGuid(0))throw new RuleException("STATEMENT_ARCHIVE_ALTERED",
    "Identité de l’archive incohérente. / هوية الأرشيف غير متطابقة.",409);
   var statement=value.Statement;
   rows.Add(new(value.Id,customerId,statement.Customer.Code,statement.Customer.Name,
    statement.GeneratedAt,value.CreatedAt,statement.DueMinor,statement.RefundableMinor,value.Sha256));
  }
  return rows;
 }
 /// <summary>
 /// Idempotent DDL, run by InitializeAsync and run again lazily before the first styled archive.
 /// </summary>
 internal const string StyledJobsSql=
  "CREATE TABLE IF NOT EXISTS evsaria_documents.styled_jobs(tenant uuid NOT NULL,site uuid NOT NULL,id uuid NOT NULL,kind text NOT NULL,ref_id uuid NOT NULL,created_at timestamptz NOT NULL,data jsonb NOT NULL,PRIMARY KEY(tenant,site,id));"
  +"CREATE INDEX IF NOT EXISTS styled_jobs_ref ON evsaria_documents.styled_jobs(tenant,site,kind,ref_id,created_at);";
 /// <summary>
 /// Set only after the DDL succeeds, so a failed attempt is retried on the next call. The flag is
 /// per store instance.
 /// </summary>
 bool styledReady;
 async Task EnsureStyledJobsAsync(CancellationToken ct)
 {
  if(styledReady)return;
  await using var c=s.CreateCommand(StyledJobsSql); await c.ExecuteNonQueryAsync(ct);
  styledReady=true;
 }
 /// <summary>
 /// Takes the advisory lock, reuses the first archived job with the same printable number,
 /// and records a new immutable version (with a cancellation banner applied when given).
 /// </summary>
 async Task<string> ArchiveAsync(Scope s,string kind,Guid refId,string number,DocStyle o,Func<Task<string>> render,(string FrAr,string Ar,string Info)?cancel,CancellationToken ct)
 {
  // The table is ensured before the transaction opens, so it exists when the lock and the query
  // run.
  await EnsureStyledJobsAsync(ct);
  await using var c=await this.s.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(ct);
  // The lock is per kind and reference id, so concurrent prints of one document see the same first
  // edition.
  await Lock(c,tx,s,"styled:"+kind+":"+refId,ct);
  StyledJob? first=null;
  // Only rows whose stored number equals the printable number count. The oldest of them is the
  // edition every reprint copies.
  await using(var q=Q(c,tx,s,"SELECT data::text FROM evsaria_documents.styled_jobs WHERE tenant=@tenant AND site=@site AND kind=@k AND ref_id=@r AND data->>'number'=@n ORDER BY created_at LIMIT 1",("k",kind),("r",refId),("n",number)))
   if(await q.ExecuteScalarAsync(ct)is string d0)first=Parse<StyledJob>(d0);
  string html;
  // With no earlier edition, the document is rendered fresh; this is the only place the render
  // callback is invoked.
  if(first is null)html=await render();
  else
  {
   // The first edition's HTML must still match its stored hash before it is reused.
   if(TemplateRules.Hash(first.Html)!=first.Sha256)throw new RuleException("DOCUMENT_ALTERED","Le contrôle d’intégrité de ce document a échoué. / فشل فحص سلامة هذه الوثيقة.",409);
   // Reprints start from the first edition's HTML and style, with the cancellation banner added
   // when one is given.
   html=StyledDocs.Reprint(first.Html,first.Style,cancel?.FrAr,cancel?.Ar,cancel?.Info);
  }
  // Every call records a new row. The reprint flag is true when an earlier edition existed, and
  // the stored style is the first edition's, so later changes to the style settings leave reprints
  // unchanged.
  var job=new StyledJob(Guid.NewGuid(),kind,refId,number,time.GetUtcNow(),s.UserId,html,TemplateRules.Hash(html),first is not null,first?.Style??o);
  await using(var q=Q(c,tx,s,"INSERT INTO evsaria_documents.styled_jobs VALUES(@tenant,@site,@id,@k,@r,@at,@data::jsonb)",("id",job.Id),("k",kind),("r",refId),("at",job.CreatedAt),("data",Json(job))))await q.ExecuteNonQueryAsync(ct);
  // Only the HTML is returned; the new job's id is not exposed.
  await tx.CommitAsync(ct);return html;
 }
 /// <summary>
 /// Builds the document style from the settings. actuel becomes classique, and a requested a4 or a5
 /// overrides the settings paper, while any other value, including null, falls back to it.
 /// </summary>
 async Task<DocStyle> StyleAsync(Scope s,string paper,CancellationToken ct)
 {
  var v=await pos.DocSettingsAsync(s,ct);var d=v.Settings;
  var activity=d.Style=="actuel"?"classique":d.Style;var raw=new DocStyle(activity,d.Color,d.Font,paper is "a4" or "a5"?paper:d.Paper,d.Lang,d.Words,v.Metier,d.NameAr,d.RecapTitle);
  return StyledDocs.Normalize(raw);
 }
 /// <summary>
 /// Renders a quote's proforma through the archive, keyed by quote id and proforma number. A
 /// proforma without a stored quote hash skips the staleness comparison.
 /// </summary>
 public async Task<string> ProformaHtmlAsync(Scope s,Guid quoteId,string? paper,CancellationToken ct=default)
 {
  var q=await pos.QuotePrintAsync(s,quoteId,ct);
  var pf=await pos.ProformaAsync(s,quoteId,ct)??throw new RuleException("PROFORMA_NOT_FOUND","Ce devis n’a pas encore de facture proforma : créez-la d’abord. / ليس لعرض السعر هذا فاتورة شكلية بعد: أنشئها أولا.",404);
  // L’empreinte enregistrée et le devis réel doivent concorder.
  if(pf.QuoteHash is not null&&pf.QuoteHash!=Commerce.QuoteHash(q))throw new RuleException("PROFORMA_STALE","Le devis a changé depuis la proforma : faites une nouvelle proforma. / تغير عرض السعر: أنشئ فاتورة شكلية جديدة.",409);
  var o=await StyleAsync(s,paper,ct);
  return await ArchiveAsync(s,"proforma",quoteId,pf.Number,o,async()=>
  {
   var id=await pos.PrintIdentityAsync(s,q.CustomerId,ct:ct);
   var packs=await pos.PackHintsAsync(s,q.Lines.Select(l=>l.ProductId),ct);
   return StyledDocs.Render(StyledBuilders.Quote(q,pf,id,o,packs.Count>0?packs:null,(await pos.FiscalAtAsync(s,q.IssuedAt,ct)).Stamp),o);
  },null,ct);
 }
 /// <summary>
 /// Renders the quote in the styled format without archiving it, so each call renders from current
 /// data.
 /// </summary>
 public async Task<string> QuoteHtmlAsync(Scope s,Guid quoteId,string? paper,CancellationToken ct=default)
 {
  var q=await pos.QuotePrintAsync(s,quoteId,ct);var o=await StyleAsync(s,paper,ct);
  var id=await pos.PrintIdentityAsync(s,q.CustomerId,ct:ct);
  var packs=await pos.PackHintsAsync(s,q.Lines.Select(l=>l.ProductId),ct);
  return StyledDocs.Render(StyledBuilders.Quote(q,null,id,o,packs.Count>0?packs:null,(await pos.FiscalAtAsync(s,q.IssuedAt,ct)).Stamp),o);
 }
 /// <summary>
 /// Renders a delivery note through the archive. A cancellation supplies both the info passed to a
 /// fresh render and the banner used for reprints.
 /// </summary>
 public async Task<string> DeliveryHtmlAsync(Scope s,Guid deliveryId,string? paper,CancellationToken ct=default)
 {
  var (d,order)=await pos.DeliveryPrintAsync(s,deliveryId,ct);
  var o=await StyleAsync(s,paper,ct);
  // The note text is in Arabic when the style language is ar, and in French otherwise.
  var cancel=await pos.DeliveryCancellationAsync(s,deliveryId,ct);string? noteF= cancel is null?null:(o.Lang=="ar"?$"بتاريخ {StyledBuilders.Day(cancel.At)} — {cancel.CancelledByName} — السبب: {cancel.Reason}":$"le {StyledBuilders.Day(cancel.At)} — {cancel.CancelledByName} — Motif : {cancel.Reason}");
  return await ArchiveAsync(s,"bon-livraison",deliveryId,d.Number,o,async()=>
  {
   var id=await pos.PrintIdentityAsync(s,customerId:d.CustomerId,ct:ct);
   // The authorization line appears only when the customer exists and has a non-empty auth number.
   var customer=(await pos.CustomersAsync(s,ct)).FirstOrDefault(c=>c.Id==d.CustomerId);var auth=customer?.Details?.RecapAuthNumber;
   string? authF=auth is {Length:>0}?(o.Lang=="ar"?$"{auth} بتاريخ {customer!.Details!.RecapAuthDate:dd/MM/yyyy}":$"{auth} du {customer!.Details!.RecapAuthDate:dd/MM/yyyy}"):null;
   var packs=await pos.PackHintsAsync(s,d.Lines.Select(l=>l.ProductId),ct);
   return StyledDocs.Render(StyledBuilders.Delivery(d,order,id,o,authF,packs:packs.Count>0?packs:null,regime:(await pos.FiscalAtAsync(s,d.DeliveredAt,ct)).Regime,cancelInfo:noteF),o);
  },noteF is null?null:("BON DE LIVRAISON ANNULÉ","وصل تسليم ملغى",noteF),ct);
 }
 /// <summary>
 /// Renders a transfer note through the archive. The cancellation banner text is built once and
 /// reused for fresh renders and reprints.
 /// </summary>
 public async Task<string> TransferHtmlAsync(Scope s,Guid transferId,string? paper,CancellationToken ct=default)
 {
  var (doc,from,to,prices)=await pos.TransferPrintAsync(s,transferId,ct);var o=await StyleAsync(s,paper,ct);
  var cancel=doc.Cancel;
  (string FrAr,string Ar,string Info)? banner=cancel is null?null:("TRANSFERT ANNULÉ","تحويل ملغى",
   o.Lang=="ar"?"بتاريخ "+StyledBuilders.Day(cancel.At)+(cancel.ReversalNumber is null?"":" — "+cancel.ReversalNumber)+" — السبب: "+cancel.Reason
   :"le "+StyledBuilders.Day(cancel.At)+(cancel.ReversalNumber is null?"":" — "+cancel.ReversalNumber)+" — Motif : "+cancel.Reason);
  return await ArchiveAsync(s,"bon-transfert",transferId,doc.Number,o,async()=>
  {var id=await pos.PrintIdentityAsync(s,customerId:null,ct:ct);
   var html=StyledDocs.Render(StyledBuilders.Transfer(doc,from,to,id,o,prices),o);
   // The banner is spliced at the cancel marker only.
   return banner is {} b?html.Replace("<!--cancel-->",StyledDocs.CancelHtml(o,b.FrAr,b.Ar,b.Info)):html;
  },banner,ct);
 }
 /// <summary>
 /// Renders a credit note in the styled format through the archive, keyed by credit id and credit
 /// number. A reversal supplies the banner text.
 /// </summary>
 public async Task<string> CreditHtmlAsync(Scope s,Guid saleId,Guid creditId,string? paper,CancellationToken ct=default)
 {
  var (sale,credit,rev)=await pos.CreditPrintAsync(s,saleId,creditId,ct);var o=await StyleAsync(s,paper,ct);
  var id=await pos.PrintIdentityAsync(s,customerId:sale.CustomerId,ct:ct);
  var cancel=rev is null?null:(o.Lang=="ar"?$"بتاريخ {StyledBuilders.Day(rev.At)} — {rev.Number} — السبب: {rev.Reason}":$"le {StyledBuilders.Day(rev.At)} — {rev.Number} — Motif : {rev.Reason}");
  var fp=await pos.FingerprintAsync(s,creditId,ct);
  // The render callback is synchronous and wrapped in Task.FromResult. The fingerprint is fetched
  // beforehand and set on the model.
  return await ArchiveAsync(s,"avoir",creditId,credit.Number,o,()=>{var m=StyledBuilders.Credit(sale,credit,id,o,cancel);m.Fingerprint=fp;return Task.FromResult(StyledDocs.Render(m,o));},cancel is null?null:("AVOIR ANNULÉ","تخفيض ملغى",cancel),ct);
 }
 /// <summary>
 /// Renders an invoice that groups tickets, through the archive.
 /// </summary>
 public async Task<string> TicketInvoiceHtmlAsync(Scope s,Guid invoiceId,string? paper,CancellationToken ct=default)
 {
  var inv=await pos.TicketInvoiceAsync(s,invoiceId,ct);var o=await StyleAsync(s,paper,ct);
  var id=await pos.PrintIdentityAsync(s,customerId:inv.CustomerId,ct:ct);
  // This model is built without serials only to read its cancellation fields for the banner. The
  // fresh render builds another model that includes serials.
  var m0=StyledBuilders.TicketInvoice(inv,id,o,null);
  return await ArchiveAsync(s,"facture-tickets",invoiceId,inv.Number,o,async()=>
  {
   var ser=new List<LineSerial>();
   // Serials are gathered from every ticket's sale. A ticket whose sale or serial lookup raises
   // RuleException is skipped rather than failing the whole invoice.
   foreach(var tk in inv.Tickets){try{var sale=await pos.SaleAsync(s,tk.SaleId,ct);ser.AddRange(await pos.LineSerialsAsync(s,sale,ct));}catch(RuleException){}}
   // Duplicate product and serial pairs are removed, and no serials gives null.
   var m=StyledBuilders.TicketInvoice(inv,id,o,ser.Count>0?ser.DistinctBy(x=>(x.ProductId,x.Serial)).ToArray():null);
   m.Fingerprint=await pos.FingerprintAsync(s,invoiceId,ct);return StyledDocs.Render(m,o);
  },m0.CancelFr is null?null:(m0.CancelFr,m0.CancelAr??"",m0.CancelInfo!),ct);
 }
 /// <summary>
 /// Kinds accepted by StyledPreviewAsync; Sample dispatches on these names.
 /// </summary>
 public static readonly string[] PreviewKinds={"facture","facture-ifu","recapitulative","proforma","avoir","bon-livraison","bon-transfert","ticket-reel","ticket-ifu","metier-mecanique","metier-telephonie","metier-electromenager","metier-honoraires","metier-gros"};
 /// <summary>
 /// Renders a sample document in the given style from fictitious data. Only the shop's print
 /// identity is read, and nothing is written.
 /// </summary>
 public async Task<string> StyledPreviewAsync(Scope s,DocStyle style,string kind,CancellationToken ct=default)
 {
  s.Demand(Permission.DocumentsRead);
  if(!PreviewKinds.Contains(kind))throw new RuleException("PREVIEW_KIND","Sorte de document inconnue. / نوع الوثيقة غير معروف.");
  // The shop identity is kept, but its party is replaced with the sample party.
  var id=(await pos.PrintIdentityAsync(s,customerId:null,ct:ct))with{Party=StyledBuilders.SampleParty};
  var o=StyledDocs.Normalize(style);
  return Sample(kind,o,id);
 }
 /// <summary>
 /// Dispatches in this order: ticket kinds, recapitulative, proforma, avoir, bon-livraison,
 /// bon-transfert, metier- kinds, and otherwise a sale invoice.
 /// </summary>
 public static string Sample(string kind,DocStyle o,PrintIdentity id)
 {
  // Sample line helper. The quantity is scaled by 1000 into milli-units, the total is net plus
  // tax, and the tax code is TVA_19.
  static Evsaria.Core.SaleLine L(string re,string n,long q,long p,long net,long tax)=>new(Guid.Empty,re,n,"pièce",q*1000L,p,1900,net,tax,net+tax,true,null,0,null,0,0,null,"TVA_19",null,null,null);
  // Kinds ending in -ifu use IFU and all others REEL_PM. Ticket kinds get a ticket sample sale.
  var authMode=kind.EndsWith("-ifu")?"IFU":"REEL_PM";
  var c=StyledBuilders.SampleSale(authMode,kind.StartsWith("ticket")?"ticket":"facture");
  if(kind.StartsWith("ticket"))
  {
   var ticket=StyledBuilders.Ticket(c,id,o.Lang=="ar"?"أمين صندوق تجريبي":"Caissier fictif",null,false,o.Lang=="ar"?"معاينة — غير مؤرشفة":"Aperçu — non archivé",o.Lang);
   // A page paper in the style is replaced by ticket80 for ticket samples.
   var paper=o.Paper is "ticket58" or "ticket80"?o.Paper:"ticket80";var ticketStyle=o with{Paper=paper};
   return StyledDocs.RenderTicket(ticket,ticketStyle);
  }
  if(kind=="recapitulative")
  {
   // Line example: 60 × 86900 gives a net of 5,214,000, and Round(5,214,000 × 0.19) gives a tax of
   // 990,660.
   var lines=new[]{L("SUC-50","Sucre blanc 50 kg (fictif)",60,86900,60*86900L,Evsaria.Core.Rules.Round(60*86900m*0.19m)),
    L("HUI-5","Huile de table 5 L (fictif)",98,65000,98*65000L,Evsaria.Core.Rules.Round(98*65000m*0.19m)),
    L("CAF-1","Café moulu 1 kg (fictif)",50,88780,50*88780L,Evsaria.Core.Rules.Round(50*88780m*0.19m))};
   // Totals sum the lines. Net is 5,214,000 + 6,370,000 + 4,439,000 = 16,023,000, and tax is
   // 990,660 + 1,210,300 + 843,410 = 3,044,370.
   var net=lines.Sum(l=>l.NetMinor);var tax=lines.Sum(l=>l.TaxMinor);
   var t=new Evsaria.Core.Totals(net,tax,net+tax,0,0,0,net+tax,0,[new Evsaria.Core.TaxRateTotal(1900,"TVA_19",net,tax,net+tax)]);
   // Each sample delivery's net, tax and total repeat one line's figures, for example 5,214,000 +
   // 990,660 = 6,204,660, so the recap rows add up to the invoice totals.
   var r=new Evsaria.Core.RecapInfo(Guid.Empty,"F-2026-000094",Guid.Empty,new DateOnly(2026,9,1),new DateOnly(2026,9,30),
    "DCW Alger n° 2026/0187",new DateOnly(2026,1,15),new[]{
     new Evsaria.Core.RecapDelivery(Guid.Empty,Guid.Empty,"BL-2026-000301",new DateTimeOffset(2026,9,3,9,0,0,TimeSpan.Zero),5214000,990660,6204660),
     new Evsaria.Core.RecapDelivery(Guid.Empty,Guid.Empty,"BL-2026-000318",new DateTimeOffset(2026,9,12,9,0,0,TimeSpan.Zero),6370000,1210300,7580300),
     new Evsaria.Core.RecapDelivery(Guid.Empty,Guid.Empty,"BL-2026-000342",new DateTimeOffset(2026,9,24,9,0,0,TimeSpan.Zero),4439000,843410,5282410)},DateTimeOffset.UnixEpoch,Guid.Empty);
   // The sale keeps the sample header but takes the recap number, zero stamp duty, and these lines
   // and totals.
   var sale=c with {Number=r.Number,StampDutyMinor=0,Lines=lines,Totals=t};
   return StyledDocs.Render(StyledBuilders.Sale(sale,id,null,o,null,null,null,null,null,r,false,o.Lang=="ar"?"معاينة — غير مؤرشفة":"Aperçu — non archivé"),o);
  }
  if(kind=="proforma")
  {
   var q=new Evsaria.Core.Quote(Guid.Empty,"DV-2026-000213",1,"Issued",Guid.Empty,"Client fictif",c.PostedAt,c.PostedAt.AddDays(30),
    Array.Empty<Evsaria.Core.BasketLine>(),c.Lines,new Evsaria.Core.QuoteTotals(c.Totals.NetMinor,c.Totals.TaxMinor,c.Totals.TotalMinor,c.Totals.Rates),null,null,null,null,null,authMode);
   return StyledDocs.Render(StyledBuilders.Quote(q,new Evsaria.Core.Proforma(Guid.Empty,"PF-2026-00213",c.PostedAt,new DateOnly(2026,11,4),Guid.Empty,null),id,o),o);
  }
  if(kind=="avoir")
  {
   // The credit takes the first two sample lines at 4000 milli-units, which is 4 units. Net is 4 ×
   // price, tax is rounded at 0.19, and the credit total is the sum of the line totals.
   var lines=c.Lines.Take(2).Select(l=>l with{QuantityMilli=4000,NetMinor=4*l.PriceMinor,TaxMinor=Evsaria.Core.Rules.Round(4*l.PriceMinor*0.19m),TotalMinor=4*l.PriceMinor+Evsaria.Core.Rules.Round(4*l.PriceMinor*0.19m)}).ToArray();
   var cr=new Evsaria.Core.CustomerCredit(Guid.Empty,Guid.Empty,null,"AC-2026-000087","","Retour de marchandises endommagées",c.PostedAt.AddDays(3),
    Guid.Empty,lines,lines.Sum(l=>l.TotalMinor));
   return StyledDocs.Render(StyledBuilders.Credit(c,cr,id,o),o);
  }
  if(kind=="bon-livraison")
  {
   var order=new Evsaria.Core.CustomerOrder(Guid.Empty,"CC-2026-000451",Guid.Empty,"Client fictif",c.PostedAt,"Delivered",1,c.Lines,
    new Evsaria.Core.QuoteTotals(c.Totals.NetMinor,c.Totals.TaxMinor,c.Totals.TotalMinor,null));
   return StyledDocs.Render(StyledBuilders.Delivery(new Evsaria.Core.CustomerDelivery(Guid.Empty,Guid.Empty,Guid.Empty,"Client fictif","BL-2026-003321",
    "",c.PostedAt,c.Lines.Select(l=>new Evsaria.Core.CustomerDeliveryLine(l.ProductId,l.Reference,l.Name,l.Unit,l.QuantityMilli,l.TrackStock)).ToArray()),order,id,o,"DCW Alger n° 2026/0187"),o);
  }
  if(kind=="bon-transfert")
  {
   // Transfer lines carry the negated quantity. Prices are looked up by product id from the sample
   // lines.
   var doc=new Evsaria.Core.WarehouseDocument(Guid.Empty,"TR-2026-000412","Transfer",c.PostedAt,Guid.Empty,Guid.Empty,Guid.Empty,"Réassort du magasin",
    c.Lines.Select(l=>new Evsaria.Core.WarehouseDocumentLine(l.ProductId,l.Reference,l.Name,l.Unit,0,0,-l.QuantityMilli,null)).ToArray());
   var from=new Evsaria.Core.Warehouse(Guid.Empty,1,"DEP","Dépôt central","Zone d’activités, Rouiba",true,DateTimeOffset.UnixEpoch,[]);
   var to=new Evsaria.Core.Warehouse(Guid.Empty,1,"MAG","Magasin","Centre-ville, Alger",true,DateTimeOffset.UnixEpoch,[]);
   return StyledDocs.Render(StyledBuilders.Transfer(doc,from,to,id,o,c.Lines.ToDictionary(l=>l.ProductId,l=>l.PriceMinor),"Magasinier fictif"),o);
  }
  if(kind.StartsWith("metier-"))
  {
   // Trade variant: one family per context, fictitious data.
   var meta=kind[7..];var ds=o with{Activity=meta};
   // Extras by trade: mecanique and honoraires get their own sample fields, while telephonie,
   // electromenager and gros fall to the default twelve-month warranty.
   var extras=meta switch
   {
    "mecanique"=>new Evsaria.Core.DocExtras("Renault Symbol 1.5 dCi","01245-115-16","84 250","VF1LB000123456789","OR-2026-0233","03/10/2026","05/10/2026"),
    "honoraires"=>new Evsaria.Core.DocExtras(PeriodFrom:"01/09/2026",PeriodTo:"30/09/2026",Mission:"Dossier 2026/118 — recouvrement"),
    _=>new Evsaria.Core.DocExtras(WarrantyMonths:12)
   };
   // A sample serial goes on the first line only for telephonie and electromenager, and packaging
   // hints are added only for gros.
   var ser=meta is "telephonie" or "electromenager"?new List<Evsaria.Core.LineSerial>{new(c.Lines[0].ProductId,"356789104523871",null)}:null;
   var packs=meta=="gros"?c.Lines.Select(l=>new Evsaria.Core.PackHint(l.ProductId,new[]{new Evsaria.Core.ProductPackaging("carton",6000,null)})).ToArray():null;
   return StyledDocs.Render(StyledBuilders.Sale(c,id,null,ds,extras,null,null,packs,ser,null,false,o.Lang=="ar"?"معاينة — غير مؤرشفة":"Aperçu — non archivé"),ds);
  }
  // The remaining kinds, facture and facture-ifu, render a sale invoice with sample order and
  // delivery numbers.
  return StyledDocs.Render(StyledBuilders.Sale(c,id,null,o,null,"CC-2026-000466","BL-2026-003321",null,null,null,false,o.Lang=="ar"?"معاينة — غير مؤرشفة":"Aperçu — non archivé"),o);
 }

 /// <summary>
 /// Lets seeding treat an already-present template as success by swallowing these conflict codes.
 /// Other errors still propagate.
 /// </summary>
 async Task IgnoreReplay(Scope s,Guid key,SaveTemplate request,CancellationToken ct)
 {
  try{await SaveAsync(s,key,request,ct);}
  catch(RuleException ex)when(ex.Code is "IDEMPOTENCY_CONFLICT" or "VERSION_CONFLICT" or "TEMPLATE_CONFLICT"){}
 }
}
