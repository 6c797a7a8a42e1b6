/*
 * Checks how a two-colour ticket raster is turned into the byte stream of each supported printer
 * language, how long tickets are split into blocks, which rasters and settings are refused, and
 * how a printer's language is suggested from its driver name and firmware command set. Raster
 * builds a small known image so each expected stream can be written out byte by byte with Bytes,
 * with Inverted giving the complemented image that some languages carry.
 */
using System.Text;

namespace Evsaria.Poste.Tests;

public class TicketTests
{
    static readonly TicketPrintSettings Paper58 = new(PaperMm: 58, Dots: 384);

    // Two rows of 384 dots: the top-left dot and the bottom-right dot are black.
    static TicketRaster Raster(int rows = 2)
    {
        // 384 dots at 8 dots per byte make 48 bytes per row, so two rows take 96 bytes.
        var black = new byte[48 * rows];
        black[0] = 0x80;
        black[^1] = 0x01;
        return new TicketRaster(384, rows, black);
    }

    /// <summary>
    /// Strings go in as ASCII and any other part must be a byte array, so each expected stream
    /// reads in the order the printer receives it.
    /// </summary>
    static byte[] Bytes(params object[] parts) =>
        [.. parts.SelectMany(p => p is string s ? Encoding.ASCII.GetBytes(s) : (byte[])p)];

    static byte[] Inverted(byte[] data) => [.. data.Select(b => (byte)~b)];

    [Fact]
    public void Encode_writes_the_ticket_in_each_printer_language()
    {
        var r = Raster();
        // This tail follows the image in both the ESC/POS and the "ESC/POS ancien" output.
        var cut = new byte[] { 0x1B, 0x64, 3, 0x1D, (byte)'V', (byte)'B', 0 };
        // The image header carries 48 bytes per row, then the row count low byte first: 2 here.
        Assert.Equal(Bytes(new byte[] { 0x1B, 0x40, 0x1D, (byte)'v', (byte)'0', 0, 48, 0, 2, 0 }, r.Black, cut), r.Encode(Paper58, "ESC/POS"));
        // With drawer set, five extra bytes sit between the image and the tail.
        Assert.Equal(Bytes(new byte[] { 0x1B, 0x40, 0x1D, (byte)'v', (byte)'0', 0, 48, 0, 2, 0 }, r.Black, new byte[] { 0x1B, 0x70, 0, 25, 250 }, cut),
            r.Encode(Paper58, "ESC/POS", drawer: true));
        // TSPL carries the complement of r.Black, so a set bit here is white.
        Assert.Equal(Bytes("SIZE 58 mm,0.3 mm\r\nGAP 0 mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nDENSITY 12\r\nCLS\r\nBITMAP 0,0,48,2,0,",
            Inverted(r.Black), "\r\nPRINT 1,1\r\n"), r.Encode(Paper58, "TSPL"));
        // ZPL carries 96 bytes in all and 48 per row, written as uppercase hex of the unchanged
        // image.
        Assert.Equal(Bytes("^XA^MNN^PW384^LL2^LH0,0^FO0,0^GFA,96,96,48,", Convert.ToHexString(r.Black), "^FS^PQ1,0,1,N^XZ\r\n"), r.Encode(Paper58, "ZPL"));
        Assert.Equal(Bytes("\r\nN\r\nq384\r\nQ2,0\r\nGW0,0,48,2,", Inverted(r.Black), "\r\nP1\r\n"), r.Encode(Paper58, "EPL"));
        // CPCL, unlike TSPL and EPL, takes the image uncomplemented.
        Assert.Equal(Bytes("! 0 200 200 2 1\r\nPAGE-WIDTH 384\r\nCG 48 2 0 0 ", r.Black, "\r\nPRINT\r\n"), r.Encode(Paper58, "CPCL"));
        // Star sends each 48-byte row on its own, each preceded by 'b' and the count 48, 0.
        Assert.Equal(Bytes("\u001B*rR\u001B*rA", "b\u0030\0", r.Black[..48], "b\u0030\0", r.Black[48..], "\u001B\u000C\u0004\u001B*rB"), r.Encode(Paper58, "Star"));
        // One band of 24 dots high: each column is three bytes, the top dot in the first byte's high bit.
        var band = new byte[384 * 3];
        band[0] = 0x80;
        // Column 383 holds the second row's dot, one bit below the top, hence 0x40 rather than
        // 0x80.
        band[383 * 3] = 0x40;
        // 0x80, 0x01 is 384 columns, low byte first (0x80 + 1 × 256).
        Assert.Equal(Bytes("\u001B@\u001B3\u0018", new byte[] { 0x1B, (byte)'*', 33, 0x80, 0x01 }, band, "\n\u001B2", cut), r.Encode(Paper58, "ESC/POS ancien"));
    }

    [Fact]
    public void Encode_sends_a_long_ticket_in_blocks_the_printer_accepts()
    {
        var r = Raster(601);
        var escPos = r.Encode(Paper58, "ESC/POS");
        // 601 rows go out as blocks of 255, 255 and 91 rows, each with its own header.
        Assert.Equal(new byte[] { 0x1D, (byte)'v', (byte)'0', 0, 48, 0, 255, 0 }, escPos[2..10]);
        // The third header sits after the first header, two full blocks of 255 × 48 bytes and the
        // second 8-byte header.
        Assert.Equal(new byte[] { 0x1D, (byte)'v', (byte)'0', 0, 48, 0, 91, 0 }, escPos[(10 + 2 * 255 * 48 + 8)..(10 + 2 * 255 * 48 + 16)]);
        var tspl = Encoding.ASCII.GetString(r.Encode(Paper58, "TSPL"));
        Assert.Contains("SIZE 58 mm,75.2 mm", tspl);
        // TSPL splits the same 601 rows as 600 and 1, the second bitmap starting at y = 600.
        Assert.Contains("BITMAP 0,0,48,600,0,", tspl);
        Assert.Contains("BITMAP 0,600,48,1,0,", tspl);
    }

    [Fact]
    public void Encode_refuses_a_raster_that_does_not_fit_the_settings()
    {
        Assert.Throws<ArgumentException>(() => Raster().Encode(new TicketPrintSettings(), "ESC/POS")); // 384 dots on 80 mm paper
        // Two rows of 384 dots need 96 bytes, so 95 is one short.
        Assert.Throws<ArgumentException>(() => new TicketRaster(384, 2, new byte[95]).Encode(Paper58, "ESC/POS"));
        Assert.Throws<ArgumentException>(() => Raster(800).Encode(Paper58 with { MaxLengthMm = 100 }, "ESC/POS"));
        // PCL is not one of the languages Encode writes.
        Assert.Throws<ArgumentException>(() => Raster().Encode(Paper58, "PCL"));
    }

    [Theory]
    [InlineData("Xprinter XP-370B", null, "TSPL")]
    [InlineData("EPSON TM-T20II Receipt", null, "ESC/POS")]
    [InlineData("ZDesigner GK420d", null, "ZPL")]
    [InlineData("Zebra ZQ520", null, "CPCL")]       // a mobile Zebra speaks CPCL, not ZPL
    [InlineData("Argox OS-214 plus PPLB", null, "EPL")]
    [InlineData("Star TSP143IIIU", null, "Star")]
    [InlineData("XP-58C", "MFG:Xprinter;CMD:TSPL;", "TSPL")] // the firmware's announcement wins over the driver name
    [InlineData("Generic / Text Only", null, null)]
    [InlineData("HP LaserJet Pro POS", null, null)]  // an office printer is never given a raw language
    [InlineData("Receipt", "CMD:PCL,PJL;", null)]
    public void Detection_suggests_the_printer_language(string driver, string? commandSet, string? expected) =>
        Assert.Equal(expected, TicketPrinterDetection.Suggest(driver, commandSet));

    [Fact]
    public void Probe_order_tries_the_suggested_language_first_then_the_others_once()
    {
        // The suggested ZPL comes first and no language appears twice.
        Assert.Equal(["ZPL", "ESC/POS", "TSPL", "EPL", "CPCL", "Star", "ESC/POS ancien"], TicketPrinterDetection.ProbeOrder("ZDesigner GK420d"));
        Assert.Equal(TicketPrinterDetection.RawModes, TicketPrinterDetection.ProbeOrder("Generic / Text Only"));
    }

    [Fact]
    public void Print_settings_keep_windows_printing_unless_the_mode_is_raw_or_the_model_is_validated()
    {
        // With default settings, Windows printing is kept even for a model whose language is
        // detected.
        Assert.Equal("Windows", new TicketPrintSettings().ResolveMode("XP-370B"));
        Assert.Equal("TSPL", new TicketPrintSettings(Mode: "Auto").ResolveMode("XP-370B"));
        Assert.Equal("Windows", new TicketPrintSettings(Mode: "Auto").ResolveMode("EPSON TM-T20II"));
        Assert.Equal("ZPL", new TicketPrintSettings(Mode: "ZPL").ResolveMode("EPSON TM-T20II"));
    }

    /// <summary>
    /// 80 mm paper goes with 576 dots and 58 mm with 384; a printer name containing a line break is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(80, 576, 160, "Caisse", "ESC/POS", true)]
    [InlineData(58, 576, 160, null, "ESC/POS", false)]   // 58 mm paper is 384 dots wide
    [InlineData(80, 384, 160, null, "ESC/POS", false)]
    [InlineData(80, 576, 240, null, "ESC/POS", false)]   // threshold out of 80..220
    [InlineData(80, 576, 160, "Caisse\n", "ESC/POS", false)]
    [InlineData(80, 576, 160, null, "PCL", false)]
    public void Print_settings_accept_only_values_the_printers_take(int paper, int dots, int threshold, string? printer, string mode, bool valid) =>
        Assert.Equal(valid, new TicketPrintSettings(printer, mode, paper, dots, Threshold: threshold).Valid());
}
