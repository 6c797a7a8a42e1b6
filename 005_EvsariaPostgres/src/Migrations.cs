/*
 * Creates and updates the evsaria_l0 PostgreSQL tables for company profiles, document numbering
 * and document payment transfers, and reads or adjusts the stored company profile. Each
 * InstallAsync opens a connection, starts a transaction and takes a transaction-scoped advisory
 * lock with its own key, so concurrent installers of the same schema wait for each other. Each
 * then runs its DDL and commits. The DDL uses IF NOT EXISTS or catalog checks, so running it again
 * is harmless. The transfer schema references sales, payments and quotes, so those tables must
 * exist before it is installed.
 */
namespace Evsaria.Postgres;
using System; using System.Threading; using System.Threading.Tasks;
using System.Text.Json; using Npgsql;
/// <summary>
/// Holds one JSON profile per tenant and site, with optional logo and stamp images and their
/// content types.
/// </summary>
public static class CompanySchema {
 /// <summary>
 /// The ALTER step gives a table that already exists without stamp columns the same shape as a
 /// newly created one.
 /// </summary>
 public const string Sql="CREATE TABLE IF NOT EXISTS evsaria_l0.company_profile(\r\n tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,logo bytea NULL,logo_type text NULL,PRIMARY KEY(tenant_id,site_id));\r\nALTER TABLE evsaria_l0.company_profile ADD COLUMN IF NOT EXISTS stamp bytea NULL,ADD COLUMN IF NOT EXISTS stamp_type text NULL;";
 /// <summary>
 /// Writes trialMode=false into every profile row where the flag is true or missing; rows already
 /// false are not touched.
 /// </summary>
 public static async Task ClearTrialModeAsync(NpgsqlDataSource source,CancellationToken ct=default){
  // coalesce(...,true) treats a missing or JSON-null trialMode as true, so such rows get an
  // explicit false. The to_regclass guard cannot stop the parse-time lookup of the table, so a
  // missing table still fails with 42P01.
  await using var c=source.CreateCommand("UPDATE evsaria_l0.company_profile SET payload=jsonb_set(payload,'{trialMode}','false'::jsonb) WHERE to_regclass('evsaria_l0.company_profile') IS NOT NULL AND coalesce((payload->>'trialMode')::boolean,true)");
  // A missing table (42P01) makes the call a no-op; any other database error propagates.
  try{await c.ExecuteNonQueryAsync(ct);}catch(PostgresException ex)when(ex.SqlState=="42P01"){}
 }
 /// <summary>Returns the display name and email of the first profile, or null when there is none.</summary>
 public static async Task<(string?Name,string?Email)?> ReadProfileAsync(NpgsqlDataSource source,CancellationToken ct=default){
  // The table name is resolved when the query is parsed, so a missing table raises 42P01, read as null;
  // ORDER BY on the key makes the same profile come back each time.
  await using var c=source.CreateCommand("SELECT CASE WHEN to_regclass('evsaria_l0.company_profile') IS NULL THEN NULL ELSE (SELECT payload::text FROM evsaria_l0.company_profile ORDER BY tenant_id,site_id LIMIT 1) END");
  // A missing table makes the method return null.
  object? r;try{r=await c.ExecuteScalarAsync(ct);}catch(PostgresException ex)when(ex.SqlState=="42P01"){return null;}
  // A table with no rows yields SQL NULL, which arrives as DBNull rather than a string, so the
  // method returns null.
  if(r is not string json)return null;
  // A property counts only if it is a JSON string with at least one character; numbers, nulls and
  // empty strings all read as null.
  using var d=JsonDocument.Parse(json);static string?Read(string k,JsonDocument d)=>d.RootElement.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.String&&v.GetString() is {Length:>0}s?s:null;
  // A row always gives a tuple, even one with both parts null. For example,
  // {"name":"","legalName":"Acme"} yields ("Acme", null) because the empty name falls back to
  // legalName.
  return(Read("name",d)??Read("legalName",d),Read("email",d));
 }
 public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default){
  // The lock, the DDL and the commit all share one transaction, so the lock is held until the DDL
  // is committed.
  await using var connection=await source.OpenConnectionAsync(ct); await using var tx=await connection.BeginTransactionAsync(ct);
  // pg_advisory_xact_lock blocks until it is granted and is released automatically at commit or
  // rollback. The key differs per schema class, so different schemas do not block each other.
  await using var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062609)",connection,tx);await gate.ExecuteNonQueryAsync(ct);
  // If the DDL throws, the transaction is disposed without a commit and rolls back, which also
  // releases the lock.
  await using var command=new NpgsqlCommand(Sql,connection,tx); await command.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct);
 }
}
/// <summary>
/// Stores a versioned numbering configuration per tenant and site, plus the last number used per
/// document kind and period.
/// </summary>
public static class DocumentNumberingSchema {
 /// <summary>
 /// version must be positive. Counters are keyed by kind and period, and both period and
 /// last_number must be zero or greater.
 /// </summary>
 public const string Sql="CREATE TABLE IF NOT EXISTS evsaria_l0.document_numbering(\r\n tenant_id uuid NOT NULL,site_id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,\r\n PRIMARY KEY(tenant_id,site_id));\r\nCREATE TABLE IF NOT EXISTS evsaria_l0.document_counters(\r\n tenant_id uuid NOT NULL,site_id uuid NOT NULL,kind text NOT NULL,period integer NOT NULL CHECK(period>=0),\r\n last_number bigint NOT NULL CHECK(last_number>=0),PRIMARY KEY(tenant_id,site_id,kind,period));";
 public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default){
  await using var connection=await source.OpenConnectionAsync(ct); await using var tx=await connection.BeginTransactionAsync(ct);
  // Same lock, DDL and commit sequence as the company schema, using a different advisory key.
  await using var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100300)",connection,tx);await gate.ExecuteNonQueryAsync(ct);
  await using var command=new NpgsqlCommand(Sql,connection,tx); await command.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct);
 }
 /// <summary>
 /// Maps document codes to table names. The lookup is ordinal, so it is case-sensitive, and several
 /// codes share a table: "F" and "V" map to sales, and "DV" and "ANN" map to quotes.
 /// </summary>
 internal static readonly System.Collections.Generic.IReadOnlyDictionary<string,string> Tables=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal){
  ["F"]="sales",["V"]="sales",["DV"]="quotes",["CC"]="customer_orders",["BL"]="customer_deliveries",["AC"]="customer_credits",["RC"]="customer_returns",["RP"]="pos_returns",["CF"]="purchase_orders",["FAB"]="production_batches",["ZC"]="cash_sessions",["SAV"]="repair_orders",["OF"]="workshop_orders",["EA"]="customer_credit_reversals",["ERC"]="customer_return_reversals",["ERP"]="pos_return_reversals",["EPC"]="customer_payment_reversals",["ANN"]="quotes"};
 /// <summary>
 /// Every entry here also appears as a value in Tables.
 /// </summary>
 internal static readonly string[]CancelTables=["quotes","customer_orders","customer_deliveries"];
}
/// <summary>
/// Records transfers of payment between two sales, cheque re-presentations, reversals of transfers
/// and chain corrections, and tightens the checks on quotes and payments.
/// </summary>
public static class DocumentTransfersSchema {
 /// <summary>
 /// Each payment leg belongs to at most one transfer. The DO block then drops any unique constraint
 /// on source_id or target_id alone, so one invoice pair can hold several transfers, and plain
 /// indexes keep those lookups fast. The quote and payment checks are rebuilt only when their
 /// marker text is absent, added NOT VALID and then validated. For example, a Cancelled quote with
 /// an order_id passes only if it has no fabOrderId, has replacedById or chainClosed set, and has a
 /// non-empty cancellationReason. The triggers make four tables reject UPDATE and DELETE.
 /// </summary>
 public const string Sql="CREATE TABLE IF NOT EXISTS evsaria_l0.document_payment_transfers(\ntenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,source_id uuid NOT NULL,target_id uuid NOT NULL,\nout_payment_id uuid NOT NULL,in_payment_id uuid NOT NULL,payload jsonb NOT NULL,\nPRIMARY KEY(tenant_id,site_id,id),\nUNIQUE(tenant_id,site_id,out_payment_id),UNIQUE(tenant_id,site_id,in_payment_id),\nCHECK(source_id<>target_id AND out_payment_id<>in_payment_id),\nFOREIGN KEY(tenant_id,site_id,source_id) REFERENCES evsaria_l0.sales(tenant_id,site_id,id),\nFOREIGN KEY(tenant_id,site_id,target_id) REFERENCES evsaria_l0.sales(tenant_id,site_id,id));\n-- Repeated cheque representations add immutable allocation events to the same invoice pair.\nDO $$ DECLARE c record; BEGIN\nFOR c IN SELECT conname FROM pg_constraint WHERE conrelid='evsaria_l0.document_payment_transfers'::regclass AND contype='u' AND (pg_get_constraintdef(oid)='UNIQUE (tenant_id, site_id, source_id)' OR pg_get_constraintdef(oid)='UNIQUE (tenant_id, site_id, target_id)') LOOP\nEXECUTE format('ALTER TABLE evsaria_l0.document_payment_transfers DROP CONSTRAINT %I',c.conname); END LOOP; END $$;\nCREATE INDEX IF NOT EXISTS document_transfer_source ON evsaria_l0.document_payment_transfers(tenant_id,site_id,source_id);\nCREATE INDEX IF NOT EXISTS document_transfer_target ON evsaria_l0.document_payment_transfers(tenant_id,site_id,target_id);\nCREATE TABLE IF NOT EXISTS evsaria_l0.cheque_representations(\ntenant_id uuid NOT NULL,site_id uuid NOT NULL,previous_payment_id uuid NOT NULL,id uuid NOT NULL,new_payment_id uuid NOT NULL,allocation_payment_id uuid NULL,payload jsonb NOT NULL,\nPRIMARY KEY(tenant_id,site_id,previous_payment_id),UNIQUE(tenant_id,site_id,new_payment_id),\nFOREIGN KEY(tenant_id,site_id,previous_payment_id) REFERENCES evsaria_l0.payments(tenant_id,site_id,id),\nFOREIGN KEY(tenant_id,site_id,new_payment_id) REFERENCES evsaria_l0.payments(tenant_id,site_id,id),\nFOREIGN KEY(tenant_id,site_id,allocation_payment_id) REFERENCES evsaria_l0.payments(tenant_id,site_id,id));\nCREATE TABLE IF NOT EXISTS evsaria_l0.document_payment_transfer_reversals(\ntenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,transfer_id uuid NOT NULL,root_payment_id uuid NOT NULL,\nout_payment_id uuid NOT NULL,in_payment_id uuid NOT NULL,payload jsonb NOT NULL,\nPRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,transfer_id,root_payment_id),\nUNIQUE(tenant_id,site_id,out_payment_id),UNIQUE(tenant_id,site_id,in_payment_id),CHECK(out_payment_id<>in_payment_id),\nFOREIGN KEY(tenant_id,site_id,transfer_id) REFERENCES evsaria_l0.document_payment_transfers(tenant_id,site_id,id));\nCREATE TABLE IF NOT EXISTS evsaria_l0.document_chain_corrections(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));\n-- A replaced commercial quote keeps its original order link for history. Other closed quote states remain forbidden.\nDO $$ DECLARE c record; BEGIN\nIF NOT EXISTS(SELECT 1 FROM pg_constraint WHERE conrelid='evsaria_l0.quotes'::regclass AND contype='c' AND pg_get_constraintdef(oid) LIKE '%chainClosed%') THEN\nFOR c IN SELECT conname FROM pg_constraint WHERE conrelid='evsaria_l0.quotes'::regclass AND contype='c' AND pg_get_constraintdef(oid) LIKE '%draft_id%' AND pg_get_constraintdef(oid) LIKE '%order_id IS NOT NULL%' LOOP\nEXECUTE format('ALTER TABLE evsaria_l0.quotes DROP CONSTRAINT %I',c.conname); END LOOP;\nALTER TABLE evsaria_l0.quotes ADD CONSTRAINT quotes_check CHECK(\n(status IN ('Issued','Cancelled') AND draft_id IS NULL AND sale_id IS NULL AND order_id IS NULL)\nOR (status='Accepted' AND draft_id IS NOT NULL AND sale_id IS NULL AND order_id IS NULL)\nOR (status='Converted' AND draft_id IS NOT NULL AND sale_id IS NOT NULL AND order_id IS NULL)\nOR (status='Ordered' AND draft_id IS NULL AND sale_id IS NULL AND (order_id IS NOT NULL OR (payload->>'fabOrderId') IS NOT NULL))\nOR (status='Cancelled' AND draft_id IS NULL AND sale_id IS NULL AND order_id IS NOT NULL AND (payload->>'fabOrderId') IS NULL AND (NULLIF(payload->>'replacedById','') IS NOT NULL OR COALESCE(payload->>'chainClosed'='true',false)) AND NULLIF(payload->>'cancellationReason','') IS NOT NULL)) NOT VALID;\nALTER TABLE evsaria_l0.quotes VALIDATE CONSTRAINT quotes_check;\nEND IF; END $$;\nCREATE OR REPLACE FUNCTION evsaria_l0.document_transfer_immutable() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'Document settlement allocations are immutable'; END $$;\nDO $$ BEGIN IF NOT EXISTS(SELECT 1 FROM pg_trigger WHERE tgrelid='evsaria_l0.document_chain_corrections'::regclass AND tgname='document_chain_immutable') THEN CREATE TRIGGER document_chain_immutable BEFORE UPDATE OR DELETE ON evsaria_l0.document_chain_corrections FOR EACH ROW EXECUTE FUNCTION evsaria_l0.document_transfer_immutable(); END IF; END $$;\nDO $$ BEGIN IF NOT EXISTS(SELECT 1 FROM pg_trigger WHERE tgrelid='evsaria_l0.cheque_representations'::regclass AND tgname='cheque_representation_immutable') THEN CREATE TRIGGER cheque_representation_immutable BEFORE UPDATE OR DELETE ON evsaria_l0.cheque_representations FOR EACH ROW EXECUTE FUNCTION evsaria_l0.document_transfer_immutable(); END IF; END $$;\nDO $$ BEGIN IF NOT EXISTS(SELECT 1 FROM pg_trigger WHERE tgrelid='evsaria_l0.document_payment_transfers'::regclass AND tgname='document_transfer_immutable') THEN CREATE TRIGGER document_transfer_immutable BEFORE UPDATE OR DELETE ON evsaria_l0.document_payment_transfers FOR EACH ROW EXECUTE FUNCTION evsaria_l0.document_transfer_immutable(); END IF; END $$;\nDO $$ BEGIN IF NOT EXISTS(SELECT 1 FROM pg_trigger WHERE tgrelid='evsaria_l0.document_payment_transfer_reversals'::regclass AND tgname='document_transfer_reversal_immutable') THEN CREATE TRIGGER document_transfer_reversal_immutable BEFORE UPDATE OR DELETE ON evsaria_l0.document_payment_transfer_reversals FOR EACH ROW EXECUTE FUNCTION evsaria_l0.document_transfer_immutable(); END IF; END $$;\nDO $$ DECLARE c record; BEGIN\nIF NOT EXISTS(SELECT 1 FROM pg_constraint WHERE conrelid='evsaria_l0.payments'::regclass AND contype='c' AND pg_get_constraintdef(oid) LIKE '%CreditTransfer%') THEN\nFOR c IN SELECT conname FROM pg_constraint WHERE conrelid='evsaria_l0.payments'::regclass AND contype='c' AND pg_get_constraintdef(oid) LIKE '%CreditRefund%' LOOP\nEXECUTE format('ALTER TABLE evsaria_l0.payments DROP CONSTRAINT %I',c.conname); END LOOP;\nALTER TABLE evsaria_l0.payments ADD CONSTRAINT payments_kind_check CHECK((kind IN ('Cash','Transfer','Cheque','Voucher','Advance') AND amount_minor>0) OR (kind IN ('Refund','CreditRefund','PaymentReversal') AND amount_minor<0) OR (kind='CreditTransfer' AND amount_minor<>0)) NOT VALID;\nALTER TABLE evsaria_l0.payments VALIDATE CONSTRAINT payments_kind_check;\nEND IF; END$$;";
 /// <summary>
 /// The lock statement is placed before the DDL in the same command text and transaction, so it is
 /// acquired before any DDL statement runs.
 /// </summary>
 public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default){await using var c=await source.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(ct);await using var cmd=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062645);"+Sql,c,tx);await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}
}
