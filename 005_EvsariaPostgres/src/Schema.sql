-- Base schema of a lab database (embedded as Evsaria.Postgres.Schema.sql, run once by
-- PostgresStore.InitializeLabAsync inside its transaction). The modules' *Schema classes add the rest.
-- Columns a row is written without (the document tables that PgUnit inserts as a bare payload) are
-- generated from the payload, so the columns the queries filter and join on stay equal to the JSON.
CREATE SCHEMA evsaria_l0;

CREATE TABLE evsaria_l0.schema_version(version integer PRIMARY KEY);
INSERT INTO evsaria_l0.schema_version VALUES(23);

CREATE TABLE evsaria_l0.commands(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,hash text NOT NULL,result_json jsonb NOT NULL,
  PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.outbox(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,kind text NOT NULL,entity_id uuid NOT NULL,
  at timestamptz NOT NULL,state text NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.audit(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,user_id uuid NOT NULL,device_id uuid NOT NULL,
  action text NOT NULL,entity_id uuid NOT NULL,at timestamptz NOT NULL DEFAULT now(),PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.locks(kind text NOT NULL,token text NOT NULL,expires_at timestamptz NOT NULL,PRIMARY KEY(kind,token));

-- Yearly counters: the first call of a year inserts 1, the next ones add 1 (ON CONFLICT of the key).
CREATE TABLE evsaria_l0.counters(tenant_id uuid NOT NULL,site_id uuid NOT NULL,year integer NOT NULL,last_number bigint NOT NULL,
  PRIMARY KEY(tenant_id,site_id,year));
CREATE TABLE evsaria_l0.customer_order_counters(tenant_id uuid NOT NULL,site_id uuid NOT NULL,kind text NOT NULL,year integer NOT NULL,
  last_number bigint NOT NULL,PRIMARY KEY(tenant_id,site_id,kind,year));
CREATE TABLE evsaria_l0.production_counters(tenant_id uuid NOT NULL,site_id uuid NOT NULL,year integer NOT NULL,last_number bigint NOT NULL,
  PRIMARY KEY(tenant_id,site_id,year));
CREATE TABLE evsaria_l0.quote_counters(tenant_id uuid NOT NULL,site_id uuid NOT NULL,year integer NOT NULL,last_number bigint NOT NULL,
  PRIMARY KEY(tenant_id,site_id,year));

-- Catalogue and stock (products, customers and suppliers are shared by the sites of a tenant).
CREATE TABLE evsaria_l0.products(tenant_id uuid NOT NULL,id uuid NOT NULL,reference_norm text NOT NULL,name_norm text NOT NULL,payload jsonb NOT NULL,
  PRIMARY KEY(tenant_id,id),UNIQUE(tenant_id,reference_norm));
CREATE TABLE evsaria_l0.identifiers(tenant_id uuid NOT NULL,product_id uuid NOT NULL,kind text NOT NULL,value_norm text NOT NULL,context_norm text);
CREATE UNIQUE INDEX unique_barcode ON evsaria_l0.identifiers(tenant_id,value_norm) WHERE kind='barcode';
CREATE TABLE evsaria_l0.stocks(tenant_id uuid NOT NULL,site_id uuid NOT NULL,product_id uuid NOT NULL,quantity_milli bigint NOT NULL,
  revision bigint NOT NULL DEFAULT 0,PRIMARY KEY(tenant_id,site_id,product_id));
CREATE TABLE evsaria_l0.movements(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,product_id uuid NOT NULL,source_id uuid NOT NULL,
  kind text NOT NULL,quantity_milli bigint NOT NULL,at timestamptz NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.stock_documents(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,at timestamptz NOT NULL,kind text NOT NULL,
  payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));

-- Sales.
CREATE TABLE evsaria_l0.customers(tenant_id uuid NOT NULL,id uuid NOT NULL,code_norm text NOT NULL,payload jsonb NOT NULL,
  PRIMARY KEY(tenant_id,id),UNIQUE(tenant_id,code_norm));
CREATE TABLE evsaria_l0.drafts(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,version integer NOT NULL,payload jsonb NOT NULL,
  PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.sales(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,draft_id uuid,number text NOT NULL,
  posted_at timestamptz NOT NULL,payload jsonb NOT NULL,
  customer_id uuid GENERATED ALWAYS AS ((payload->>'customerId')::uuid) STORED,
  quote_id uuid GENERATED ALWAYS AS ((payload->>'quoteId')::uuid) STORED,
  customer_order_id uuid GENERATED ALWAYS AS ((payload->>'customerOrderId')::uuid) STORED,
  customer_delivery_id uuid GENERATED ALWAYS AS ((payload->>'customerDeliveryId')::uuid) STORED,
  PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.payments(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,sale_id uuid NOT NULL,amount_minor bigint NOT NULL,
  kind text NOT NULL,at timestamptz NOT NULL,batch_id uuid,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.customer_payment_batches(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,customer_id uuid NOT NULL,
  at timestamptz NOT NULL,amount_minor bigint NOT NULL,method text NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.customer_payment_reversals(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,
  id uuid GENERATED ALWAYS AS ((payload->>'id')::uuid) STORED,
  sale_id uuid GENERATED ALWAYS AS ((payload->>'saleId')::uuid) STORED,
  payment_id uuid GENERATED ALWAYS AS ((payload->>'paymentId')::uuid) STORED,
  number text GENERATED ALWAYS AS (payload->>'number') STORED,
  PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,payment_id));
CREATE TABLE evsaria_l0.customer_schedules(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,
  sale_id uuid GENERATED ALWAYS AS ((payload->>'saleId')::uuid) STORED,
  PRIMARY KEY(tenant_id,site_id,sale_id));
CREATE TABLE evsaria_l0.customer_schedule_revisions(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,
  sale_id uuid GENERATED ALWAYS AS ((payload->'plan'->>'saleId')::uuid) STORED,
  version integer GENERATED ALWAYS AS ((payload->>'version')::integer) STORED,
  PRIMARY KEY(tenant_id,site_id,sale_id,version));
CREATE TABLE evsaria_l0.customer_credits(tenant_id uuid NOT NULL,site_id uuid NOT NULL,reference_norm text NOT NULL,payload jsonb NOT NULL,
  id uuid GENERATED ALWAYS AS ((payload->>'id')::uuid) STORED,
  sale_id uuid GENERATED ALWAYS AS ((payload->>'saleId')::uuid) STORED,
  number text GENERATED ALWAYS AS (payload->>'number') STORED,
  PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,sale_id,reference_norm));
CREATE TABLE evsaria_l0.customer_credit_reversals(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,
  id uuid GENERATED ALWAYS AS ((payload->>'id')::uuid) STORED,
  sale_id uuid GENERATED ALWAYS AS ((payload->>'saleId')::uuid) STORED,
  credit_id uuid GENERATED ALWAYS AS ((payload->>'creditId')::uuid) STORED,
  number text GENERATED ALWAYS AS (payload->>'number') STORED,
  PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.customer_refunds(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,
  id uuid GENERATED ALWAYS AS ((payload->>'id')::uuid) STORED,
  sale_id uuid GENERATED ALWAYS AS ((payload->>'saleId')::uuid) STORED,
  PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.pos_returns(tenant_id uuid NOT NULL,site_id uuid NOT NULL,reference_norm text NOT NULL,payload jsonb NOT NULL,
  id uuid GENERATED ALWAYS AS ((payload->>'id')::uuid) STORED,
  sale_id uuid GENERATED ALWAYS AS ((payload->>'saleId')::uuid) STORED,
  number text GENERATED ALWAYS AS (payload->>'number') STORED,
  PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,sale_id,reference_norm));
CREATE TABLE evsaria_l0.pos_return_reversals(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,
  id uuid GENERATED ALWAYS AS ((payload->>'id')::uuid) STORED,
  sale_id uuid GENERATED ALWAYS AS ((payload->>'saleId')::uuid) STORED,
  return_id uuid GENERATED ALWAYS AS ((payload->>'returnId')::uuid) STORED,
  number text GENERATED ALWAYS AS (payload->>'number') STORED,
  PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,return_id));

-- Quotes, customer orders, deliveries and returns.
CREATE TABLE evsaria_l0.quotes(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,customer_id uuid NOT NULL,number text NOT NULL,
  version integer NOT NULL,status text NOT NULL,payload jsonb NOT NULL,draft_id uuid,sale_id uuid,
  order_id uuid GENERATED ALWAYS AS ((payload->>'orderId')::uuid) STORED,
  PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.customer_orders(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,customer_id uuid NOT NULL,number text NOT NULL,
  version integer NOT NULL,status text NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.customer_deliveries(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,order_id uuid NOT NULL,number text NOT NULL,
  reference_norm text NOT NULL,delivered_at timestamptz NOT NULL,payload jsonb NOT NULL,
  PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,order_id,reference_norm));
CREATE TABLE evsaria_l0.customer_returns(tenant_id uuid NOT NULL,site_id uuid NOT NULL,reference_norm text NOT NULL,payload jsonb NOT NULL,
  id uuid GENERATED ALWAYS AS ((payload->>'id')::uuid) STORED,
  delivery_id uuid GENERATED ALWAYS AS ((payload->>'deliveryId')::uuid) STORED,
  number text GENERATED ALWAYS AS (payload->>'number') STORED,
  PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,delivery_id,reference_norm));
CREATE TABLE evsaria_l0.customer_return_reversals(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,
  id uuid GENERATED ALWAYS AS ((payload->>'id')::uuid) STORED,
  delivery_id uuid GENERATED ALWAYS AS ((payload->>'deliveryId')::uuid) STORED,
  return_id uuid GENERATED ALWAYS AS ((payload->>'returnId')::uuid) STORED,
  number text GENERATED ALWAYS AS (payload->>'number') STORED,
  PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,return_id));

-- Purchasing.
CREATE TABLE evsaria_l0.suppliers(tenant_id uuid NOT NULL,id uuid NOT NULL,code_norm text NOT NULL,payload jsonb NOT NULL,
  PRIMARY KEY(tenant_id,id),UNIQUE(tenant_id,code_norm));
CREATE TABLE evsaria_l0.purchase_orders(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,supplier_id uuid NOT NULL,number text NOT NULL,
  version integer NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.purchase_receipts(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,order_id uuid NOT NULL,reference text NOT NULL,
  received_at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.supplier_invoices(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,supplier_id uuid NOT NULL,order_id uuid,
  number text NOT NULL,version integer NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,supplier_id,number));
CREATE TABLE evsaria_l0.supplier_payments(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,supplier_id uuid NOT NULL,invoice_id uuid,
  at timestamptz NOT NULL,amount_minor bigint NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.supplier_credits(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,supplier_id uuid NOT NULL,invoice_id uuid,
  number text NOT NULL,at timestamptz NOT NULL,amount_minor bigint NOT NULL,payload jsonb NOT NULL,
  PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,supplier_id,number));
CREATE TABLE evsaria_l0.supplier_returns(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,supplier_id uuid NOT NULL,receipt_id uuid NOT NULL,
  reference text NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,receipt_id,reference));

-- Production.
CREATE TABLE evsaria_l0.production_recipes(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,product_id uuid NOT NULL,version integer NOT NULL,
  payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,product_id));
CREATE TABLE evsaria_l0.production_batches(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,recipe_id uuid NOT NULL,
  created_at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE evsaria_l0.production_reversals(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,batch_id uuid NOT NULL,number text NOT NULL,
  at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));

-- purchases: numbered records of the lot portions a document (a supplier return) took out of its lots.
CREATE TABLE IF NOT EXISTS evsaria_l0.lot_allocations(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,source_id uuid NOT NULL,kind text NOT NULL,
  number bigint NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));

-- credit: the register of archived pages that issued documents are dated against (Commerce.22 RequireIssueClockAsync).
CREATE TABLE IF NOT EXISTS evsaria_l0.historical_pages(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,book text NOT NULL,
  issued_at timestamptz NOT NULL,barred boolean NOT NULL DEFAULT false,PRIMARY KEY(tenant_id,site_id,id));
