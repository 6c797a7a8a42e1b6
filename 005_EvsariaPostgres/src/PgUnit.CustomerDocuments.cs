/*
 * Stores and reads customer documents (orders, deliveries, credits, refunds, returns, their
 * reversals, and customers) as JSON payloads in PostgreSQL tables filtered by the @t tenant and,
 * except for customers, the @s site. It also plans which stock containers an outgoing sale or
 * customer delivery draws from. PrepareContainerPreferencesAsync checks each requested container
 * preference and stores a plan per product in _containerPreferences. PreferredContainerPlan later
 * consumes that plan one stock movement at a time. Writers turn PostgreSQL unique violations
 * (SQLSTATE 23505) into 409 RuleExceptions, and conditional UPDATEs use their affected-row count
 * to detect concurrent changes.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

sealed partial class PgUnit : IPurchaseCancellationUnit {
    /// <summary>
    /// Rejects an empty source id, a kind other than Sale or CustomerDelivery, 0 or more than 500
    /// preferences, null entries, or two preferences for the same product. It also refuses to run
    /// while container corrections are pending in this unit.
    /// </summary>
    public async Task PrepareContainerPreferencesAsync(Guid sourceId,string kind,IReadOnlyList<ContainerPreference> preferences,IReadOnlyList<DeliveryQuantity> physical,CancellationToken ct) {
        if(sourceId==Guid.Empty || kind is not("Sale" or "CustomerDelivery") || preferences.Count is<1 or>500 || preferences.Any(x=>x==null)
            || preferences.Select(x=>x.ProductId).Distinct().Count()!=preferences.Count || _containerCorrections.Count!=0)
            throw ContainerRules.PreferenceInvalid();
        // Sums physical quantities per product, so two delivery lines of 1500 and 500 for one
        // product give a single required quantity of 2000.
        var quantities=physical.GroupBy(x=>x.ProductId).ToDictionary(x=>x.Key,x=>x.Sum(q=>q.QuantityMilli));
        // Products are processed in ascending id order whatever order the caller passed.
        foreach(var preference in preferences.OrderBy(x=>x.ProductId)) {
            // Each preferred product must have a positive physical quantity, and a product already
            // prepared in this unit cannot be prepared twice.
            if(!quantities.TryGetValue(preference.ProductId,out var quantity) || quantity<=0 || _containerPreferences.ContainsKey(preference.ProductId))
                throw ContainerRules.PreferenceInvalid();
            // A product that cannot be loaded is reported as Changed rather than as an invalid
            // preference.
            var product=await ProductAsync(preference.ProductId,true,ct)??throw ContainerRules.Changed();
            if(product.Archived || !product.TrackStock) throw ContainerRules.PreferenceInvalid();
            // Evaluates as (serials ready and serial tracking enabled) or lot tracked, so a
            // lot-tracked product is incompatible even when serials are not ready.
            if(await SerialsReadyAsync(ct)
                && (await SerialProductAsync(product.Id,ct))?.Enabled==true
                || await LotTrackedAsync(product.Id,ct)) throw ContainerRules.Incompatible();
            // Container state must be consistent before planning: same unit as the product,
            // remaining between 0 and capacity, and total remaining no greater than the stock
            // balance.
            var all=await StockContainersAsync(product.Id,ct);
            if(all.Any(x=>x.Unit!=product.Unit || x.RemainingMilli<0 || x.RemainingMilli>x.CapacityMilli)
                || all.Sum(x=>x.RemainingMilli)>(await StockBalanceAsync(product.Id,ct)).QuantityMilli) throw ContainerRules.Changed();
            // Any stock in the secondary warehouse blocks container preferences for this product.
            if(await SecondaryWarehouseQuantityAsync(product.Id,ct)!=0) throw ContainerRules.Depot();
            var plan=ContainerRules.Plan(product,all,quantity,preference);
            // The plan must be enabled and cover the whole physical quantity; a partial plan
            // (MissingMilli above 0) is rejected.
            if(!plan.Enabled || plan.MissingMilli!=0) throw ContainerRules.PreferenceInvalid();
            _containerPreferences.Add(product.Id,new(sourceId,kind,preference.ContainerId,plan));
        }
    }
    /// <summary>
    /// Returns null when no preference was prepared for the product. Otherwise it draws this
    /// movement's quantity from the head of the stored take queue and advances the shared cursor
    /// (TakenFromHead, Remaining), so later movements continue where this one stopped.
    /// </summary>
    ContainerPlan? PreferredContainerPlan(Product p,Movement movement,IReadOnlyList<StockContainer> all) {
        if(!_containerPreferences.TryGetValue(p.Id,out var next)) return null;
        // Outgoing movements carry negative quantities, so a movement of -2000 requires 2000.
        var required=-movement.QuantityMilli;
        // The movement must match the prepared source, trace, and kind, and must not ask for more
        // than the plan still holds.
        if(movement.SourceId!=next.Source || (movement.TraceId.HasValue && movement.TraceId!=next.Source) || movement.Kind!=next.Kind || required<=0 || required>next.Remaining) throw ContainerRules.Changed();
        var left=required;var takes=new List<ContainerTake>();
        // Example: the head take plans 3000 from a container that had 5000. A first movement of
        // 2000 uses 2000 and sets TakenFromHead to 2000. A second movement of 1500 uses 1000,
        // dequeues that take, and draws the last 500 from the next take.
        while(left>0) {
            if(!next.Takes.TryPeek(out var planned)) throw ContainerRules.Changed();
            var actual=all.SingleOrDefault(x=>x.Id==planned.Id)??throw ContainerRules.Changed();
            // The container's live remaining must equal its planned starting amount minus what
            // earlier movements took, otherwise stock changed after planning.
            if(actual.RemainingMilli!=planned.BeforeMilli-next.TakenFromHead) throw ContainerRules.Changed();
            var used=Math.Min(left,planned.QuantityMilli-next.TakenFromHead);
            // The last flag is true only when an unopened container is drawn partly, leaving some
            // quantity in it.
            takes.Add(new(actual.Id,actual.Label,actual.Kind,actual.RemainingMilli,used,actual.RemainingMilli-used,!actual.Opened && used<actual.RemainingMilli));
            next.TakenFromHead+=used;left-=used;
            // When a take is fully used, the queue advances and the per-take cursor resets.
            if(next.TakenFromHead==planned.QuantityMilli){next.Takes.Dequeue();next.TakenFromHead=0;}
        }
        next.Remaining-=required;
        return new(p.Id,p.Name,p.Unit,true,required,takes,0,next.Chosen);
    }
    /// <summary>
    /// Active credits are those with no reversal row sharing their tenant, site, and credit id.
    /// They are ordered by the payload timestamp, then number.
    /// </summary>
    public Task<IReadOnlyList<CustomerCredit>> ActiveCustomerCreditsAsync(Guid id,CancellationToken ct)=>Many<CustomerCredit>("SELECT c.payload::text FROM evsaria_l0.customer_credits c WHERE c.tenant_id=@t AND c.site_id=@s AND c.sale_id=@id AND NOT EXISTS(SELECT 1 FROM evsaria_l0.customer_credit_reversals r WHERE r.tenant_id=c.tenant_id AND r.site_id=c.site_id AND r.credit_id=c.id) ORDER BY (c.payload->>'at')::timestamptz,c.number",ct,("id",id));
    public Task<IReadOnlyList<CustomerCreditReversal>> CustomerCreditReversalsAsync(Guid id,CancellationToken ct)=>Many<CustomerCreditReversal>("SELECT payload::text FROM evsaria_l0.customer_credit_reversals WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY (payload->>'at')::timestamptz,number",ct,("id",id));
    public async Task AddCustomerCreditReversalAsync(CustomerCreditReversal value,CancellationToken ct)=>await Exec("INSERT INTO evsaria_l0.customer_credit_reversals(tenant_id,site_id,payload) VALUES(@t,@s,CAST(@json AS jsonb))",ct,("json",JsonSerializer.Serialize(value,Wire.Json)));
    public Task<IReadOnlyList<CustomerCredit>> CustomerCreditsAsync(Guid id,CancellationToken ct)=>Many<CustomerCredit>("SELECT payload::text FROM evsaria_l0.customer_credits WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY (payload->>'at')::timestamptz,number",ct,("id",id));
    public Task<IReadOnlyList<CustomerRefund>> CustomerRefundsAsync(Guid id,CancellationToken ct)=>Many<CustomerRefund>("SELECT payload::text FROM evsaria_l0.customer_refunds WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY id",ct,("id",id));
    /// <summary>
    /// The reference is stored normalized, so duplicates are detected after Rules.Normalize.
    /// </summary>
    public async Task AddCustomerCreditAsync(CustomerCredit value,CancellationToken ct) { try { await Exec("INSERT INTO evsaria_l0.customer_credits(tenant_id,site_id,reference_norm,payload) VALUES(@t,@s,@reference,CAST(@json AS jsonb))",ct,("reference",Rules.Normalize(value.Reference)),("json",JsonSerializer.Serialize(value,Wire.Json))); } catch(PostgresException ex) when(ex.SqlState=="23505") { throw new RuleException("DUPLICATE_CUSTOMER_CREDIT","Référence d’avoir déjà utilisée. / مرجع الإشعار الدائن مستعمل من قبل.",409); } }
    public async Task AddCustomerRefundAsync(CustomerRefund value,CancellationToken ct)=>await Exec("INSERT INTO evsaria_l0.customer_refunds(tenant_id,site_id,payload) VALUES(@t,@s,CAST(@json AS jsonb))",ct,("json",JsonSerializer.Serialize(value,Wire.Json)));

    public Task<CustomerDelivery> CustomerDeliveryAsync(Guid id,CancellationToken ct)=>One<CustomerDelivery>("SELECT payload::text FROM evsaria_l0.customer_deliveries WHERE tenant_id=@t AND site_id=@s AND id=@id",ct,("id",id));
    public Task<IReadOnlyList<Sale>> CustomerOrderInvoicesAsync(Guid orderId,CancellationToken ct)=>Many<Sale>("SELECT payload::text FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND customer_order_id=@id ORDER BY posted_at,id",ct,("id",orderId));
    /// <summary>
    /// With locked set, FOR UPDATE holds the order row until the surrounding transaction ends.
    /// </summary>
    public Task<CustomerOrder> CustomerOrderAsync(Guid id,bool locked,CancellationToken ct)=>One<CustomerOrder>("SELECT payload::text FROM evsaria_l0.customer_orders WHERE tenant_id=@t AND site_id=@s AND id=@id"+(locked?" FOR UPDATE":""),ct,("id",id));
    public Task<IReadOnlyList<CustomerOrder>> CustomerOrdersAsync(CancellationToken ct)=>Many<CustomerOrder>("SELECT payload::text FROM evsaria_l0.customer_orders WHERE tenant_id=@t AND site_id=@s ORDER BY number,id",ct);
    /// <summary>
    /// The extra filter comes from ActiveDeliverySqlAsync and is applied against the alias d.
    /// </summary>
    public async Task<IReadOnlyList<CustomerDelivery>> CustomerDeliveriesAsync(Guid orderId,CancellationToken ct) { var active=await ActiveDeliverySqlAsync("d",ct);return await Many<CustomerDelivery>("SELECT d.payload::text FROM evsaria_l0.customer_deliveries d WHERE d.tenant_id=@t AND d.site_id=@s AND d.order_id=@id"+active+" ORDER BY d.delivered_at,d.id",ct,("id",orderId)); }
    public async Task AddCustomerOrderAsync(CustomerOrder order,CancellationToken ct) { try { await Exec("INSERT INTO evsaria_l0.customer_orders(tenant_id,site_id,id,customer_id,number,version,status,payload) VALUES(@t,@s,@id,@customer,@number,@version,@status,CAST(@json AS jsonb))",ct,("id",order.Id),("customer",order.CustomerId),("number",order.Number),("version",order.Version),("status",order.Status),("json",JsonSerializer.Serialize(order,Wire.Json))); } catch(PostgresException ex) when(ex.SqlState=="23505") { throw new RuleException("DUPLICATE_CUSTOMER_ORDER","Cette commande ou ce devis est déjà enregistré. / هذه الطلبية أو عرض السعر هذا مسجل من قبل.",409); } }
    /// <summary>
    /// Optimistic concurrency: the update matches only the stored row at expectedVersion. Zero
    /// affected rows means another writer changed the order, reported as a 409 conflict.
    /// </summary>
    public async Task UpdateCustomerOrderAsync(CustomerOrder order,int expectedVersion,CancellationToken ct) { if(await Exec("UPDATE evsaria_l0.customer_orders SET number=@number,version=@version,status=@status,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@expected",ct,("id",order.Id),("number",order.Number),("version",order.Version),("status",order.Status),("json",JsonSerializer.Serialize(order,Wire.Json)),("expected",expectedVersion))!=1) throw new RuleException("VERSION_CONFLICT","La commande client a changé. / تغيرت طلبية الزبون.",409); }
    /// <summary>
    /// The insert lists no columns, so its values follow the table's column order.
    /// </summary>
    public async Task AddCustomerDeliveryAsync(CustomerDelivery delivery,CancellationToken ct) { try { await Exec("INSERT INTO evsaria_l0.customer_deliveries VALUES(@t,@s,@id,@order,@number,@reference,@at,CAST(@json AS jsonb))",ct,("id",delivery.Id),("order",delivery.OrderId),("number",delivery.Number),("reference",Rules.Normalize(delivery.Reference)),("at",delivery.DeliveredAt),("json",JsonSerializer.Serialize(delivery,Wire.Json))); } catch(PostgresException ex) when(ex.SqlState=="23505") { throw new RuleException("DUPLICATE_CUSTOMER_DELIVERY","Cette référence de livraison existe déjà pour la commande. / مرجع التسليم هذا موجود من قبل لهذه الطلبية.",409); } }
    /// <summary>
    /// Renames a delivery to cancelNumber only if it still carries currentNumber. The old number is
    /// kept in the payload as originalNumber, and the column and payload number change together.
    /// </summary>
    public async Task RenumberCustomerDeliveryAsync(Guid id,string currentNumber,string cancelNumber,CancellationToken ct) { if(await Exec("UPDATE evsaria_l0.customer_deliveries SET number=@n,payload=jsonb_set(jsonb_set(payload,'{number}',to_jsonb(@n::text)),'{originalNumber}',to_jsonb(@o::text)) WHERE tenant_id=@t AND site_id=@s AND id=@id AND number=@o",ct,("id",id),("n",cancelNumber),("o",currentNumber))!=1) throw new RuleException("VERSION_CONFLICT","Le bon de livraison a changé. / تغير وصل التسليم.",409); }
    /// <summary>
    /// Atomic counter per tenant, site, kind, and year. The first call inserts 1 and returns it,
    /// and each later call increments and returns the new value, so concurrent callers get distinct
    /// numbers.
    /// </summary>
    public async Task<long> NextCustomerDocumentNumberAsync(string kind,int year,CancellationToken ct) { await using var command=Cmd("INSERT INTO evsaria_l0.customer_order_counters VALUES(@t,@s,@kind,@year,1) ON CONFLICT(tenant_id,site_id,kind,year) DO UPDATE SET last_number=evsaria_l0.customer_order_counters.last_number+1 RETURNING last_number",("kind",kind),("year",year));return (long)(await command.ExecuteScalarAsync(ct)??throw new InvalidOperationException("Numérotation indisponible.")); }

    public Task<IReadOnlyList<CustomerReturnReversal>> CustomerReturnReversalsAsync(Guid deliveryId,CancellationToken ct)=>Many<CustomerReturnReversal>("SELECT payload::text FROM evsaria_l0.customer_return_reversals WHERE tenant_id=@t AND site_id=@s AND delivery_id=@id ORDER BY (payload->>'at')::timestamptz,number",ct,("id",deliveryId));
    /// <summary>
    /// A unique violation here is reported as the return having already been reversed.
    /// </summary>
    public async Task AddCustomerReturnReversalAsync(CustomerReturnReversal value,CancellationToken ct) { try { await Exec("INSERT INTO evsaria_l0.customer_return_reversals(tenant_id,site_id,payload) VALUES(@t,@s,@json::jsonb)",ct,("json",JsonSerializer.Serialize(value,Wire.Json))); } catch(PostgresException ex) when(ex.SqlState=="23505") { throw new RuleException("CUSTOMER_RETURN_REVERSED","Ce retour est déjà extourné. / هذا الإرجاع ملغى من قبل.",409); } }
    public Task<IReadOnlyList<CustomerReturn>> CustomerReturnsAsync(Guid deliveryId,CancellationToken ct)=>Many<CustomerReturn>("SELECT payload::text FROM evsaria_l0.customer_returns WHERE tenant_id=@t AND site_id=@s AND delivery_id=@id ORDER BY (payload->>'at')::timestamptz,number",ct,("id",deliveryId));
    public async Task AddCustomerReturnAsync(CustomerReturn value,CancellationToken ct) { try { await Exec("INSERT INTO evsaria_l0.customer_returns(tenant_id,site_id,reference_norm,payload) VALUES(@t,@s,@reference,CAST(@json AS jsonb))",ct,("reference",Rules.Normalize(value.Reference)),("json",JsonSerializer.Serialize(value,Wire.Json))); } catch(PostgresException ex) when(ex.SqlState=="23505") { throw new RuleException("DUPLICATE_CUSTOMER_RETURN","Cette référence de retour existe déjà pour ce bon de livraison. / مرجع الإرجاع هذا موجود من قبل لوصل التسليم هذا.",409); } }
    public Task<Customer> CustomerAsync(Guid id,CancellationToken ct)=>One<Customer>("SELECT payload::text FROM evsaria_l0.customers WHERE tenant_id=@t AND id=@id",ct,("id",id));
    public Task<IReadOnlyList<Customer>> CustomersAsync(CancellationToken ct)=>Many<Customer>("SELECT payload::text FROM evsaria_l0.customers WHERE tenant_id=@t ORDER BY code_norm,id",ct);
    /// <summary>
    /// Picks the first non-archived customer tagged walk-in by normalized code. A missing archived
    /// field counts as not archived.
    /// </summary>
    public Task<Customer> WalkInCustomerAsync(CancellationToken ct)=>One<Customer>("SELECT payload::text FROM evsaria_l0.customers WHERE tenant_id=@t AND payload->'details'->>'systemTag'='walk-in' AND COALESCE((payload->>'archived')::boolean,false)=false ORDER BY code_norm,id LIMIT 1",ct);
    /// <summary>
    /// Compares normalized codes, so codes that normalize the same are treated as already used.
    /// </summary>
    public async Task<bool> CustomerCodeUsedAsync(string code,CancellationToken ct)=>(await Many<Customer>("SELECT payload::text FROM evsaria_l0.customers WHERE tenant_id=@t AND code_norm=@code",ct,("code",Rules.Normalize(code)))).Count>0;
    /// <summary>
    /// The insert lists no columns, so its values follow the customers table's column order.
    /// </summary>
    public async Task AddCustomerAsync(Customer c,CancellationToken ct) { try{await Exec("INSERT INTO evsaria_l0.customers VALUES(@t,@id,@code,CAST(@json AS jsonb))",ct,("id",c.Id),("code",Rules.Normalize(c.Code)),("json",JsonSerializer.Serialize(c,Wire.Json)));}catch(PostgresException e)when(e.SqlState=="23505"){throw new RuleException("DUPLICATE_CUSTOMER","Ce code client existe déjà. / رمز الزبون هذا موجود من قبل.",409);} }
    public Task<IReadOnlyList<Sale>> CustomerSalesAsync(Guid id,CancellationToken ct)=>Many<Sale>("SELECT payload::text FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND customer_id=@id ORDER BY id",ct,("id",id));
}
