using Npgsql;
namespace Evsaria.Postgres;

/// <summary>Atelier Fabrication. Les commandes ont un numéro propre et un legacy_id facultatif pour
/// les lignes historiques. Les paiements sont append-only et signés (acompte positif, annulation et
/// remboursement négatifs), avec reversal_of unique. Les contrôles des tables existantes s'étendent
/// par des blocs DO idempotents.</summary>
public static class FabricationSchema
{
    /// <summary>
    /// The sign of amount_minor depends on kind: Deposit is positive, Reversal and Refund are
    /// negative, and Legacy may be either sign but never zero. The partial unique index on
    /// reversal_of allows a payment to be reversed at most once. Partial unique indexes allow any
    /// number of rows with a NULL legacy_id or reversal_of. Each DO block first checks for a marker
    /// in the text of existing CHECK constraints, so it runs only once. It then drops the older
    /// checks it finds by the same kind of text match and adds the wider check. Because that check
    /// is added NOT VALID and then validated, any existing row that breaks it makes the install
    /// fail and roll back. The ::regclass casts fail if evsaria_l0.payments or evsaria_l0.quotes
    /// does not exist yet, so those tables must be created first. For quotes, Ordered is the only
    /// status allowed to carry a fabOrderId in its payload in place of order_id.
    /// </summary>
    public const string Sql="""
CREATE TABLE IF NOT EXISTS evsaria_l0.fab_orders(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,
 status text NOT NULL CHECK(status IN ('InProgress','Ready','Delivered','Cancelled')),
 created_at timestamptz NOT NULL,customer_id uuid NOT NULL,promised date NULL,legacy_id uuid NULL,search text NOT NULL,
 version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
CREATE UNIQUE INDEX IF NOT EXISTS fab_orders_number ON evsaria_l0.fab_orders(tenant_id,site_id,number);
CREATE UNIQUE INDEX IF NOT EXISTS fab_orders_legacy ON evsaria_l0.fab_orders(tenant_id,site_id,legacy_id) WHERE legacy_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS fab_orders_status ON evsaria_l0.fab_orders(tenant_id,site_id,status,created_at);
CREATE INDEX IF NOT EXISTS fab_orders_customer ON evsaria_l0.fab_orders(tenant_id,site_id,customer_id);
CREATE INDEX IF NOT EXISTS fab_orders_quote ON evsaria_l0.fab_orders(tenant_id,site_id,((payload->>'quoteId'))) WHERE payload->>'quoteId' IS NOT NULL;
CREATE TABLE IF NOT EXISTS evsaria_l0.fab_steps_log(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,order_id uuid NOT NULL,at timestamptz NOT NULL,
 step_key text NOT NULL,action text NOT NULL CHECK(action IN ('done','back','added')),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),FOREIGN KEY(tenant_id,site_id,order_id) REFERENCES evsaria_l0.fab_orders(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS fab_steps_log_order ON evsaria_l0.fab_steps_log(tenant_id,site_id,order_id,at);
CREATE INDEX IF NOT EXISTS fab_steps_log_at ON evsaria_l0.fab_steps_log(tenant_id,site_id,at);
CREATE TABLE IF NOT EXISTS evsaria_l0.fab_payments(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,order_id uuid NOT NULL,number text NOT NULL,at timestamptz NOT NULL,
 amount_minor bigint NOT NULL CHECK(amount_minor<>0),method text NOT NULL CHECK(method IN ('Cash','Cheque','Transfer')),
 kind text NOT NULL CHECK((kind='Deposit' AND amount_minor>0) OR (kind IN ('Reversal','Refund') AND amount_minor<0) OR kind='Legacy'),
 account_id uuid NULL,reversal_of uuid NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),FOREIGN KEY(tenant_id,site_id,order_id) REFERENCES evsaria_l0.fab_orders(tenant_id,site_id,id));
CREATE UNIQUE INDEX IF NOT EXISTS fab_payments_number ON evsaria_l0.fab_payments(tenant_id,site_id,number);
CREATE UNIQUE INDEX IF NOT EXISTS fab_payments_reversal ON evsaria_l0.fab_payments(tenant_id,site_id,reversal_of) WHERE reversal_of IS NOT NULL;
CREATE INDEX IF NOT EXISTS fab_payments_order ON evsaria_l0.fab_payments(tenant_id,site_id,order_id,at);
CREATE INDEX IF NOT EXISTS fab_payments_at ON evsaria_l0.fab_payments(tenant_id,site_id,at);
CREATE TABLE IF NOT EXISTS evsaria_l0.fab_settings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id));
DO $$
DECLARE c record;
BEGIN
  IF NOT EXISTS(SELECT 1 FROM pg_constraint WHERE conrelid='evsaria_l0.payments'::regclass AND contype='c'
                AND pg_get_constraintdef(oid) LIKE '%Advance%') THEN
    FOR c IN SELECT conname FROM pg_constraint WHERE conrelid='evsaria_l0.payments'::regclass AND contype='c'
             AND pg_get_constraintdef(oid) LIKE '%CreditRefund%' LOOP
      EXECUTE format('ALTER TABLE evsaria_l0.payments DROP CONSTRAINT %I',c.conname);
    END LOOP;
    ALTER TABLE evsaria_l0.payments ADD CONSTRAINT payments_kind_check
      CHECK((kind IN ('Cash','Transfer','Cheque','Voucher','Advance') AND amount_minor>0) OR (kind IN ('Refund','CreditRefund','PaymentReversal') AND amount_minor<0) OR (kind='CreditTransfer' AND amount_minor<>0)) NOT VALID;
    ALTER TABLE evsaria_l0.payments VALIDATE CONSTRAINT payments_kind_check;
  END IF;
END$$;
-- Un devis transformé en commande de fabrication passe à « Ordered » sans commande client (order_id vide),
-- avec le lien fabOrderId dans son contenu : contrôle des états du devis élargi à ce seul cas (les autres cas inchangés).
DO $$
DECLARE c record;
BEGIN
  IF NOT EXISTS(SELECT 1 FROM pg_constraint WHERE conrelid='evsaria_l0.quotes'::regclass AND contype='c'
                AND pg_get_constraintdef(oid) LIKE '%fabOrderId%') THEN
    FOR c IN SELECT conname FROM pg_constraint WHERE conrelid='evsaria_l0.quotes'::regclass AND contype='c'
             AND pg_get_constraintdef(oid) LIKE '%draft_id%' AND pg_get_constraintdef(oid) LIKE '%order_id IS NOT NULL%' LOOP
      EXECUTE format('ALTER TABLE evsaria_l0.quotes DROP CONSTRAINT %I',c.conname);
    END LOOP;
    ALTER TABLE evsaria_l0.quotes ADD CONSTRAINT quotes_check CHECK(
      (status IN ('Issued','Cancelled') AND draft_id IS NULL AND sale_id IS NULL AND order_id IS NULL)
      OR (status='Accepted' AND draft_id IS NOT NULL AND sale_id IS NULL AND order_id IS NULL)
      OR (status='Converted' AND draft_id IS NOT NULL AND sale_id IS NOT NULL AND order_id IS NULL)
      OR (status='Ordered' AND draft_id IS NULL AND sale_id IS NULL AND (order_id IS NOT NULL OR (payload->>'fabOrderId') IS NOT NULL))) NOT VALID;
    ALTER TABLE evsaria_l0.quotes VALIDATE CONSTRAINT quotes_check;
  END IF;
END$$;
""";
    public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
    { await using var connection=await source.OpenConnectionAsync(ct);await using var tx=await connection.BeginTransactionAsync(ct);
      // This install uses its own lock number, so it queues only behind other installs of this
      // same schema.
      await using(var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406105000)",connection,tx))await gate.ExecuteNonQueryAsync(ct);
      // The tables, the indexes and both DO blocks run as a single command inside the transaction,
      // so a failure leaves no partial schema.
      await using(var cmd=new NpgsqlCommand(Sql,connection,tx))await cmd.ExecuteNonQueryAsync(ct);
      await tx.CommitAsync(ct);}
}
