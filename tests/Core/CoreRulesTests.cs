/*
 * Pins the core business rules with fixed inputs and exact expected outputs: basket pricing with a
 * prorated discount, discount bounds, the stamp-duty scale and its settlement, the cash day,
 * payroll income tax, voucher balances, permissions, module settings, bin expiry and supplier
 * invoices and payments. Each test builds records directly and calls a static rules class, so no
 * storage is involved and time comes only from values passed in. Refusals are checked through the
 * RuleException code rather than its message, so a code must stay stable when messages change.
 */
using System.Text.Json;
using Evsaria.Core;
using Xunit;

namespace Evsaria.Tests.Core;

public class MoneyRulesTests
{
    /// <summary>
    /// The reference also serves as the name; only the price and the tax rate in basis points vary
    /// between tests, and the remaining arguments are fixed placeholders.
    /// </summary>
    static Product P(string reference, long price, int taxBps) =>
        new(Guid.NewGuid(), reference, reference, "u", true, price, 0, taxBps, 1, []);

    [Fact]
    public void Price_prorates_the_basket_discount_and_gives_the_remainder_to_the_last_line()
    {
        // Read as thousandths, the line quantities below give gross amounts of 3 × 1000 = 3000 and
        // 1 × 1001 = 1001, so the basket is 4001.
        var a = P("A", 1000, 1900); var b = P("B", 1001, 900);
        var draft = new Draft(Guid.NewGuid(), 1, "Draft", "Client",
            [new BasketLine(a.Id, 3000, 1), new BasketLine(b.Id, 1000, 1)],
            BasketDiscountBps: 1000, BasketDiscountReason: "fidèle");
        var (lines, totals) = Rules.Price(draft, new Dictionary<Guid, Product> { [a.Id] = a, [b.Id] = b }, 0);
        // 10 % of 4001 = 400: A takes floor(400 × 3000 / 4001) = 299, the last line the remaining 101.
        Assert.Equal([2701L, 900L], lines.Select(l => l.NetMinor));
        // Tax is taken on each discounted net and kept in whole minor units: 2701 × 19 % = 513.19
        // → 513, and 900 × 9 % = 81.
        Assert.Equal([513L, 81L], lines.Select(l => l.TaxMinor));
        // Totals are line sums: 2701 + 900 = 3601 net, 513 + 81 = 594 tax, 3601 + 594 = 4195.
        Assert.Equal((3601L, 594L, 4195L), (totals.NetMinor, totals.TaxMinor, totals.TotalMinor));
    }

    [Fact]
    public void Price_refuses_a_stale_product_version()
    {
        var a = P("A", 1000, 0);
        // The line carries 2 where the product was built with 1, and that mismatch alone makes the
        // price refuse.
        var draft = new Draft(Guid.NewGuid(), 1, "Draft", "Client", [new BasketLine(a.Id, 1000, 2)]);
        var e = Assert.Throws<RuleException>(() => Rules.Price(draft, new Dictionary<Guid, Product> { [a.Id] = a }, 0));
        Assert.Equal("PRICE_CHANGED", e.Code);
    }

    [Fact]
    public void Discounts()
    {
        // The expected 2250 fits 1250 × 2 units = 2500 less 10 %.
        Assert.Equal(2250, DiscountRules.Net(1250, 2000, 1000));
        // A fixed amount with a zero rate comes back unchanged.
        Assert.Equal(1250, DiscountRules.Amount(9999, 1250, 0, "promo"));
        // Giving both an amount and a rate is refused.
        Assert.Equal("INVALID_DISCOUNT", Assert.Throws<RuleException>(() => DiscountRules.Amount(5000, 1000, 100, "x")).Code);
        // A rate of 5001 basis points is refused even with no fixed amount.
        Assert.Equal("INVALID_DISCOUNT", Assert.Throws<RuleException>(() => DiscountRules.Amount(5000, 0, 5001, "x")).Code);
    }

    [Fact]
    public void Stamp_duty_scale_and_settlement()
    {
        Assert.Equal(0, StampDutyRules.Compute(30_000));          // up to 300 DA: exempt
        Assert.Equal(500, StampDutyRules.Compute(30_001));        // 4 started hundreds × 1 DA, minimum 5 DA
        Assert.Equal(10_000, StampDutyRules.Compute(1_000_000));  // 100 hundreds × 1 DA
        Assert.Equal(75_000, StampDutyRules.Compute(5_000_000));  // 500 hundreds × 1.5 DA
        Assert.Equal(400_000, StampDutyRules.Compute(20_000_000)); // 2000 hundreds × 2 DA
        // The tendered 1 010 005 covers the 1 000 000 balance plus its 10 000 duty, leaving 5
        // over.
        Assert.Equal((1_000_000L, 10_000L, 5L), StampDutyRules.Settle(1_000_000, 1_010_005));
        // When the tender falls short, Settle lowers the balance to the largest one whose amount
        // plus duty still fits.
        var (balance, duty, excess) = StampDutyRules.Settle(1_000_000, 500_000);
        // Proves that balance is maximal: one more minor unit, with its own duty, would exceed the
        // 500 000 tendered.
        Assert.True(balance + duty <= 500_000 && balance + 1 + StampDutyRules.Compute(balance + 1) > 500_000);
        Assert.Equal(StampDutyRules.Compute(balance), duty);
        Assert.Equal(500_000 - balance - duty, excess);
        // Duty applies to cash payments only, not to cheques.
        Assert.False(StampDutyRules.Applies("Cheque", 100));
        Assert.True(StampDutyRules.Applies("Cash", 100));
    }

    [Fact]
    public void Cash_day_is_algiers_time()
    {
        // Algiers runs one hour ahead of UTC, so 23:30 UTC already falls on the next day while
        // 22:59 UTC does not.
        Assert.Equal(new DateOnly(2024, 1, 2), CashDayRules.Day(new DateTimeOffset(2024, 1, 1, 23, 30, 0, TimeSpan.Zero)));
        Assert.Equal(new DateOnly(2024, 1, 1), CashDayRules.Day(new DateTimeOffset(2024, 1, 1, 22, 59, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void Payroll_income_tax()
    {
        // 30 000 DA of monthly pay owes no income tax.
        Assert.Equal(0, PayrollRules.Irg(3_000_000, false));
        // 50 000 DA: 20 000 × 23 % + 10 000 × 27 % = 7 300, less the 1 500 cap = 5 800 DA.
        Assert.Equal(580_000, PayrollRules.Irg(5_000_999, false));
        // 123 456 × 9 % = 11 111.04, kept as 11 111.
        Assert.Equal(11111, PayrollRules.Pct(123456, 900));
    }

    [Fact]
    public void Vouchers_take_the_refundable_amount_newest_first()
    {
        var sale = Guid.NewGuid(); var t = DateTimeOffset.UnixEpoch;
        // The credits are 150 and 200, a day apart; recency, not order in the list, decides which
        // is served first.
        var older = new CustomerCredit(Guid.NewGuid(), sale, null, "AC-1", null, "r", t, Guid.Empty, [], 150);
        var newer = new CustomerCredit(Guid.NewGuid(), sale, null, "AC-2", null, "r", t.AddDays(1), Guid.Empty, [], 200);
        // With 300 refundable, the newer voucher gets its full 200 and the older the remaining 100
        // of its 150.
        var b = VoucherRules.Balances([older, newer], 300);
        Assert.Equal((200L, 100L), (b[newer.Id], b[older.Id]));
        // The code is written in lower case yet still counts against AC-2.
        var used = new CustomerRefund(Guid.NewGuid(), sale, 50, VoucherRules.Method, "r", t, Guid.Empty, "ac-2");
        b = VoucherRules.Balances([older, newer], 300, [used]);
        // The 50 spent lowers the newer voucher to 150, which leaves 150 of the 300 for the older
        // one.
        Assert.Equal((150L, 150L), (b[newer.Id], b[older.Id]));
    }
}

public class AccessAndSettingsTests
{
    /// <summary>
    /// Every identifier is random; only the role and the granted permissions affect the checks.
    /// </summary>
    static Scope S(Role role, params Permission[] grants) =>
        new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), role, grants);

    [Fact]
    public void Seller_rights_are_the_base_ones_plus_granted_grantable_ones()
    {
        // Settings parses as a permission but, not being grantable, gives a seller nothing.
        var seller = S(Role.Seller, PermissionRules.Parse(["ManageStock", "Settings"]).ToArray());
        // Confirming stock is a base seller right that needs no grant.
        Assert.True(seller.Can(Permission.StockConfirm));
        Assert.True(seller.Can(Permission.ManageStock));
        Assert.False(seller.Can(Permission.ManagePurchases));
        Assert.False(seller.Can(Permission.Settings));
        // A manager has Settings with no grants at all.
        Assert.True(S(Role.Manager).Can(Permission.Settings));
        Assert.Equal("FORBIDDEN", Assert.Throws<RuleException>(() => seller.Demand(Permission.ManageUsers)).Code);
    }

    [Fact]
    public void Stored_grants_are_canonical_sorted_and_grantable_only()
    {
        // Duplicates are removed and the result is sorted.
        Assert.Equal(["CancelSale", "ManageStock"], PermissionRules.Normalize(["ManageStock", "CancelSale", "ManageStock"], "Seller"));
        // A manager's stored grants are always empty, whatever is asked.
        Assert.Empty(PermissionRules.Normalize(["ManageStock"], "Manager"));
        Assert.Equal("INVALID_PERMISSION", Assert.Throws<RuleException>(() => PermissionRules.Normalize(["Settings"], "Seller")).Code);
        // Names are matched case-sensitively, so a lower-case spelling is refused.
        Assert.Equal("INVALID_PERMISSION", Assert.Throws<RuleException>(() => PermissionRules.Normalize(["managestock"], "Seller")).Code);
    }

    [Fact]
    public void Profile_modules_by_level()
    {
        Assert.Equal(["pos", "credit", "purchases", "warehouses", "lots", "labels", "treasury", "expenses", "packaging"],
            Modules.ProfileModules("gros", 2));
        // Level 1 keeps the first three modules of the level 2 list.
        Assert.Equal(["pos", "credit", "purchases"], Modules.ProfileModules("gros", 1));
    }

    [Fact]
    public void Module_change_is_checked_and_kept_in_catalogue_order()
    {
        var at = DateTimeOffset.UnixEpoch; var by = Guid.NewGuid();
        // The request lists modules out of order; the result follows the catalogue order, and the
        // version passed in replaces the request's 0.
        var next = Modules.Validate(new ChangeModuleSettings(0, "gros", ["lots", "pos"], Level: 2), Modules.Defaults, 1, at, by);
        Assert.Equal(["pos", "lots"], next.Enabled);
        Assert.Equal((1, "gros", 2), (next.Version, next.Activity, next.Level));
        Assert.Equal("INVALID_MODULE", Assert.Throws<RuleException>(() =>
            Modules.Validate(new ChangeModuleSettings(0, "gros", ["nope"]), Modules.Defaults, 1, at, by)).Code);
    }

    [Fact]
    public void Bin_entries_expire_at_exactly_thirty_days()
    {
        var at = new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero);
        // A blank label is stored as a dash.
        var put = new CorbeillePut(Guid.NewGuid(), "ventes", "devis", "  ", null, 1000, 2, JsonDocument.Parse("{\"lines\":[]}").RootElement);
        var e = CorbeilleRules.Entry(put, at, Guid.NewGuid(), "Nadia");
        Assert.Equal("—", e.Label);
        // Expiry is inclusive: one second short of 30 days is kept, exactly 30 days is expired.
        Assert.False(CorbeilleRules.Expired(e, at.AddDays(30).AddSeconds(-1)));
        Assert.True(CorbeilleRules.Expired(e, at.AddDays(30)));
        Assert.Equal("INVALID_KIND", Assert.Throws<RuleException>(() => CorbeilleRules.Entry(put with { Type = "x" }, at, Guid.NewGuid(), null)).Code);
    }
}

public class SupplierFinanceTests
{
    static readonly Guid Prod = Guid.NewGuid();
    /// <summary>
    /// The order line is built once; invoice amounts below come from the input line's unit price
    /// 1001, not from this line.
    /// </summary>
    static readonly PurchaseOrder Order = new(Guid.NewGuid(), "CF-1", Guid.NewGuid(), "Fournisseur", DateTimeOffset.UnixEpoch,
        "Received", 1, [new PurchaseOrderLine(Prod, "R", "N", "u", 5000, 1000, 1900)]);

    /// <summary>
    /// Builds an invoice input for the given quantity, due 30 days out, with a 500 stamp.
    /// </summary>
    static PostSupplierInvoice Post(long qty) => new(Guid.NewGuid(), Order.Id, "F-1", DateTimeOffset.UnixEpoch,
        DateTimeOffset.UnixEpoch.AddDays(30), [new InvoiceInputLine(Prod, qty, 1001, 1900)], 500);

    [Fact]
    public void Invoice_bills_received_units_only()
    {
        var inv = PurchaseFinanceRules.Invoice(Post(2000), Order, new Dictionary<Guid, long> { [Prod] = 2000 });
        // 2 × 1001 = 2002 net, 19 % = 380.38 → 380, plus the 500 stamp.
        Assert.Equal((2002L, 380L, 2882L, "Unpaid"), (inv.Lines[0].NetMinor, inv.Lines[0].TaxMinor, inv.TotalMinor, inv.Status));
        // One unit more than the 2000 received is refused, whatever the order line holds.
        Assert.Equal("OVER_INVOICED", Assert.Throws<RuleException>(() =>
            PurchaseFinanceRules.Invoice(Post(2001), Order, new Dictionary<Guid, long> { [Prod] = 2000 })).Code);
    }

    [Fact]
    public void Payment_never_exceeds_what_is_left_after_credits()
    {
        // With 2882 due, 1000 already paid and 1000 passed below as credits, 882 is left.
        var inv = PurchaseFinanceRules.Invoice(Post(2000), Order, new Dictionary<Guid, long> { [Prod] = 2000 }) with { PaidMinor = 1000 };
        // The method "virement" is stored as "Transfer".
        var pay = PurchaseFinanceRules.Payment(Guid.NewGuid(), new PaySupplierInvoice(Guid.NewGuid(), inv.Id, 882, "virement"), inv, inv.SupplierId, DateTimeOffset.UnixEpoch, 1000);
        Assert.Equal((882L, "Transfer"), (pay.AmountMinor, pay.Method));
        // One unit above the 882 left is refused.
        Assert.Equal("OVERPAYMENT", Assert.Throws<RuleException>(() =>
            PurchaseFinanceRules.Payment(Guid.NewGuid(), new PaySupplierInvoice(Guid.NewGuid(), inv.Id, 883, "Cash"), inv, inv.SupplierId, DateTimeOffset.UnixEpoch, 1000)).Code);
    }
}
