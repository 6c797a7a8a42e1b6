/*
 * Exercises the printer setup rules for USB and network thermal printers. Detection from a
 * snapshot of devices, ports and queues yields an option with a reason and a token; the token
 * fetches a plan from the session, which must match a fresh snapshot before installing and be
 * found among the queues afterwards. Plans survive Encode and Decode only while recent and without
 * extra fields. The network tests also fix which addresses count as private hosts, how local
 * networks are narrowed into a bounded scan, and how printers Windows already knows are ranked.
 */
namespace Evsaria.Poste.Tests;

public class PrinterSetupTests
{
    static readonly DateTimeOffset Now = new(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The instance ends in the USB001 port; ResolvePort requires the two to agree.
    /// </summary>
    const string Instance = @"USBPRINT\XPRINTERXP-80C\7&1A2B3C&0&USB001";

    /// <summary>
    /// One XP-80C device on USB001 behind a USB monitor port; with no queue passed, the printer
    /// counts as free.
    /// </summary>
    static UsbPrinterSnapshot Usb(params UsbPrinterQueue[] queues) =>
        new([new(Instance, "XP-80C", "USB001")], [new("USB001", "USB Monitor")], queues);

    [Fact]
    public void Usb_setup_offers_a_free_thermal_printer_and_checks_the_queue_it_made()
    {
        var session = new PrinterSetupSession();
        var option = Assert.Single(session.Detect(Usb(), Now));
        Assert.Equal(("ready", true, "ESC/POS"), (option.Reason, option.CanInstall, option.SuggestedMode));
        // One minute later the plan is still held.
        var plan = session.Get(option.Token, Now.AddMinutes(1))!;
        Assert.Equal(("USB001", PrinterSetupRules.QueueName(Instance), "Generic / Text Only"), (plan.Port, plan.Queue, plan.Driver));
        Assert.True(PrinterSetupRules.Matches(plan, Usb(), Now.AddMinutes(1)));
        // CreatedAt is set to now so Decode accepts it, then restored, showing every other field
        // round-trips.
        Assert.Equal(plan, PrinterSetupRules.Decode(PrinterSetupRules.Encode(plan with { CreatedAt = DateTimeOffset.UtcNow })) with { CreatedAt = plan.CreatedAt });
        Assert.True(PrinterSetupRules.Installed(plan, Usb(new UsbPrinterQueue(plan.Queue, "USB001", plan.Driver))));
        Assert.Null(session.Get(option.Token, Now.AddMinutes(6))); // a plan lives five minutes
    }

    [Fact]
    public void Usb_setup_refuses_whatever_it_cannot_tell_apart()
    {
        string Reason(UsbPrinterSnapshot s) => PrinterSetupRules.Reason(s.Devices[0], s);
        // A queue already on the port makes the printer existing rather than new.
        Assert.Equal("existing", Reason(Usb(new UsbPrinterQueue("Tickets", "USB001", "Generic / Text Only"))));
        // A queue spread over two ports cannot be tied to one printer.
        Assert.Equal("ambiguous", Reason(Usb(new UsbPrinterQueue("Tickets", "USB001, USB002", "Generic / Text Only"))));
        Assert.Equal("ambiguous", Reason(Usb(new("A", "USB001", "x"), new UsbPrinterQueue("B", "USB001", "x"))));
        // A port under another monitor is refused.
        Assert.Equal("port", Reason(Usb() with { Ports = [new("USB001", "Standard TCP/IP Port")] }));
        // A model name that is not a thermal printer is refused.
        Assert.Equal("manufacturer", Reason(Usb() with { Devices = [new(Instance, "HP LaserJet M110", "USB001")] }));
        // An instance outside the USBPRINT form is invalid.
        Assert.Equal("invalid", Reason(Usb() with { Devices = [new(@"USB\VID_1234", "XP-80C", "USB001")] }));
        // The port written in the instance and the port Windows declares must agree.
        Assert.Equal("USB001", PrinterSetupRules.ResolvePort(Instance, "usb001"));
        // Another port number gives no port.
        Assert.Null(PrinterSetupRules.ResolvePort(Instance, "USB002"));
        var plan = new UsbPrinterPlan(Instance, "USB001", PrinterSetupRules.QueueName(Instance), "Generic / Text Only", Now);
        Assert.False(PrinterSetupRules.Matches(plan, Usb(new UsbPrinterQueue(plan.Queue, "USB009", "x")), Now)); // the queue name was taken since
        // A plan naming any driver other than the generic text one is invalid.
        Assert.False(PrinterSetupRules.ValidPlan(plan with { Driver = "EPSON" }, Now));
        // The fixed plan time lies in the past, so its encoding is refused as stale.
        Assert.Throws<ArgumentException>(() => PrinterSetupRules.Decode(PrinterSetupRules.Encode(plan))); // stale
        var extra = System.Text.Json.JsonSerializer.Serialize(plan with { CreatedAt = DateTimeOffset.UtcNow }).Replace("}", ",\"Extra\":1}");
        // Decode rejects unknown properties, so a tampered plan fails.
        Assert.Throws<System.Text.Json.JsonException>(() => PrinterSetupRules.Decode(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(extra))));
    }

    /// <summary>
    /// The third list holds port names; passing it alone lets a name be taken without a matching
    /// port.
    /// </summary>
    static NetworkPrinterSnapshot Net(NetworkPrinterPort[]? ports = null, params UsbPrinterQueue[] queues) =>
        new(ports ?? [], queues, [.. (ports ?? []).Select(p => p.Name)]);

    [Fact]
    public void Network_setup_offers_a_reachable_printer_and_checks_the_queue_it_made()
    {
        var session = new NetworkPrinterSession();
        // The address answered, so the option is ready.
        var option = session.Set(new("192.168.1.50", true, Net()), Now);
        Assert.Equal(("ready", true), (option.Reason, option.CanInstall));
        var plan = session.Get(option.Token, Now)!;
        // Port and queue names are built from the address and port 9100.
        Assert.Equal(("Evsaria_TCP_192.168.1.50_9100", "Evsaria Reseau 192.168.1.50"), (plan.Port, plan.Queue));
        Assert.True(NetworkPrinterRules.Matches(plan, Net(), Now));
        var port = new NetworkPrinterPort(plan.Port, "192.168.1.50", 9100, 1, false);
        Assert.True(NetworkPrinterRules.Installed(plan, Net([port], new UsbPrinterQueue(plan.Queue, plan.Port, plan.Driver))));
        Assert.Equal("unreachable", session.Set(new("192.168.1.50", false, Net()), Now).Reason);
        // The second check returns its own reason and removes the token issued by the first.
        Assert.Null(session.Get(option.Token, Now)); // a new check drops the earlier plan
    }

    /// <summary>
    /// Accepted hosts lie in 10/8, 172.16/12 or 192.168/16; addresses ending in 0 or 255 and
    /// zero-padded octets are refused.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.50", true)]
    [InlineData("10.0.0.7", true)]
    [InlineData("172.31.2.3", true)]
    [InlineData("172.32.2.3", false)]   // outside 172.16/12
    [InlineData("8.8.8.8", false)]
    [InlineData("192.168.1.0", false)]
    [InlineData("192.168.1.255", false)]
    [InlineData("192.168.001.050", false)]
    public void Network_setup_only_targets_private_hosts(string address, bool valid) =>
        Assert.Equal(valid, NetworkPrinterRules.ValidAddress(address));

    [Fact]
    public void Network_setup_refuses_ports_and_queues_it_cannot_tell_apart()
    {
        const string a = "192.168.1.50", ours = "Evsaria_TCP_192.168.1.50_9100";
        Assert.Equal("ambiguous", NetworkPrinterRules.Inspect(a, Net([new(ours, a, 9100, 1, true)])).State); // SNMP left on
        Assert.Equal("ambiguous", NetworkPrinterRules.Inspect(a, Net([new("IP_" + a, a, 515, 2, false)])).State); // LPR
        Assert.Equal("ambiguous", NetworkPrinterRules.Inspect(a, Net([new("P1", a, 9100, 1, false), new("P2", a, 9100, 1, false)])).State);
        Assert.Equal("ambiguous", NetworkPrinterRules.Inspect(a, new([], [], [ours])).State); // the name is held by a foreign port
        Assert.Equal("ambiguous", NetworkPrinterRules.Inspect(a, Net(null, new UsbPrinterQueue("Evsaria Reseau 192.168.1.50", "LPT1:", "x"))).State);
        // A plain raw port with a queue on it is reported as existing, with the port and queue
        // names.
        Assert.Equal(("existing", "IP_" + a, "Caisse"), NetworkPrinterRules.Inspect(a, Net([new("IP_" + a, a, 9100, 1, true)], new UsbPrinterQueue("Caisse", "IP_" + a, "x"))));
        // An existing laser queue on the address makes the printer non-installable.
        var laser = new NetworkPrinterSession().Set(new(a, true, Net([new("IP_" + a, a, 9100, 1, false)], new UsbPrinterQueue("Bureau", "IP_" + a, "HP LaserJet Pro M404"))), Now);
        Assert.Equal(("manufacturer", false), (laser.Reason, laser.CanInstall));
    }

    [Fact]
    public void Network_search_scans_the_local_networks_within_limits()
    {
        var scope = NetworkPrinterDiscoveryRules.Scope([new("192.168.1.10", 24), new("10.1.2.3", 16), new("8.8.8.8", 24)]);
        Assert.Equal(["10.1.2.0/24", "192.168.1.0/24"], scope.Ranges); // a /16 is narrowed to the station's /24
        // Narrowing the /16 marks the scope as limited.
        Assert.True(scope.Limited);
        Assert.Equal(2 * 254 - 2, scope.Addresses.Length); // neither the station's own addresses nor network/broadcast
        Assert.DoesNotContain("192.168.1.10", scope.Addresses);
        // Five /24 networks are capped at four ranges, which again counts as limited.
        var five = NetworkPrinterDiscoveryRules.Scope([.. Enumerable.Range(1, 5).Select(i => new PrinterLocalAddress($"10.0.{i}.1", 24))]);
        Assert.Equal(4, five.Ranges.Length);
        Assert.True(five.Limited);
    }

    [Fact]
    public async Task Network_search_lists_the_hosts_that_answer_and_ranks_known_queues_first()
    {
        var scope = NetworkPrinterDiscoveryRules.Scope([new("192.168.1.10", 24)]);
        // The probe stub answers for two hosts only; answers come back sorted.
        var found = await NetworkPrinterDiscoveryRules.SearchAsync(scope,
            (address, _) => Task.FromResult(address is "192.168.1.90" or "192.168.1.20"), CancellationToken.None);
        Assert.Equal(["192.168.1.20", "192.168.1.90"], found.Addresses);
        // Windows knows a printer at .30, which the scan did not find.
        var snapshot = Net([new("IP_192.168.1.30", "192.168.1.30", 9100, 1, false)], new UsbPrinterQueue("Caisse", "IP_192.168.1.30", "XP-80C"));
        var ranked = NetworkPrinterDiscoveryRules.WithWindowsPrinters(found, scope, snapshot);
        Assert.Equal(["192.168.1.30", "192.168.1.20", "192.168.1.90"], ranked.Candidates!.Select(c => c.Address));
        // The known queue ranks first and is marked unreachable because the probe never answered
        // it; its XP-80C driver suggests ESC/POS.
        Assert.Equal(("Caisse", "ESC/POS", false), (ranked.Candidates![0].ExistingQueue, ranked.Candidates[0].SuggestedMode, ranked.Candidates[0].Reachable));
        // Without a Windows inventory the result says so instead of ranking.
        Assert.True(NetworkPrinterDiscoveryRules.WithWindowsPrinters(found, scope, null).InventoryUnavailable);
    }
}
