/*
 * Detects which raw command family a receipt or label printer probably speaks, using the
 * firmware-announced command set or the driver name. It also stores per-station print settings as
 * JSON and turns a PNG ticket into a 1-bit raster encoded for one of those families. Load supplies
 * settings and ResolveMode picks the mode. FromPng or Probe then builds a TicketRaster exactly
 * settings.Dots wide, and Encode serializes it. Save, FromPng and Encode each re-check Valid(), so
 * Encode must receive settings whose Dots equals the raster's Width.
 */
namespace Evsaria.Poste;
// Imprimantes à tickets : détection de la famille de commandes par annonce du
// firmware ou nom de pilote, puis rendu raster et encodage brut. Messages BILINGUES FR + AR.

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public static class TicketPrinterDetection
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Each match gets a 200 ms timeout, so a pathological input throws RegexMatchTimeoutException
    /// instead of stalling detection.
    /// </summary>
    static bool Has(string text, string pattern) =>
        Regex.IsMatch(text, pattern, Options, TimeSpan.FromMilliseconds(200));

    // Seul modèle validé sur papier : un pilote « 370B » imprime en TSPL.
    public static string ValidatedOnPaper(string driver) =>
        driver?.Contains("370B", StringComparison.OrdinalIgnoreCase) == true ? "TSPL" : null;

    // Langages bruts pris en charge, dans l'ordre d'essai par défaut.
    public static readonly string[] RawModes = ["ESC/POS", "TSPL", "ZPL", "EPL", "CPCL", "Star", "ESC/POS ancien"];

    // Jeu de commandes annoncé par le firmware → famille.
    public static string FromAnnouncement(string commandSet)
    {
        // The first matching test wins, so a string announcing both "TSPL" and "ESC/POS" yields
        // TSPL.
        if (string.IsNullOrWhiteSpace(commandSet)) return null;
        if (Has(commandSet, @"TSPL|\bTSC\b")) return "TSPL";
        if (Has(commandSet, @"ESC/?POS|ESC-POS")) return "ESC/POS";
        if (Has(commandSet, "CPCL")) return "CPCL";
        if (Has(commandSet, "ZPL")) return "ZPL";
        if (Has(commandSet, @"EPL|PPLB")) return "EPL";
        if (Has(commandSet, @"\bSTAR")) return "Star";
        return null;
    }

    public static string FromDriver(string driver)
    {
        if (string.IsNullOrWhiteSpace(driver)) return null;
        // A driver name containing "Generic" gets no suggestion, even if it also names a family,
        // because this test runs before all others.
        if (Has(driver, @"Generic")) return null;
        // "XP-365B" matches the first alternative and becomes TSPL, while "XP-80C" fails every
        // pattern here and later matches the generic XP-80 marker, becoming ESC/POS.
        if (Has(driver, @"XP-?[A-Z]{0,2}\d{3}B\b|XP-?4\d\d|\bTSC\b|\bTTP-?\d|\bTDP-?\d|\bTE2\d\d|TSPL")) return "TSPL";
        if (Has(driver, @"CPCL|\bZQ\d|\bQL ?\d|\biMZ")) return "CPCL";
        if (Has(driver, @"LP ?28\d\d|\bEPL|Argox|PPLB")) return "EPL";
        // EPL is tested first, so "Zebra LP 2844" matches LP ?28\d\d and returns EPL before the
        // Zebra marker is reached.
        if (Has(driver, @"Zebra|ZDesigner|\bZD\d|\bGK\d|\bGX\d|\bZT\d|ZPL")) return "ZPL";
        if (Has(driver, @"\bStar\b|\bTSP\d{3}|mC-Print|mPOP")) return "Star";
        // Marqueurs de famille générique, APRÈS les pilotes spécifiques.
        if (Has(driver, @"XP-?(80|58|76|90|Q|T|N|C)|POS|receipt|ticket|\bTM-|Bixolon|\bSRP-|Citizen|Sewoo|Rongta|\bRP\d|Gprinter|\bGP-|Munbyn|HOIN|Zjiang|\bZJ-|thermal")) return "ESC/POS";
        return null;
    }

    // Imprimante de bureau ou virtuelle (laser, jet d'encre, PDF, fax) : aucune famille thermique suggérée.
    public static bool LooksNonThermal(string driver, string commandSet = null)
    {
        // Either a desktop page-description language in the command set or a desktop or virtual
        // driver name is enough to return true.
        if (commandSet is not null &&
            Has(commandSet, @"\bPCL|POSTSCRIPT|ESCPL|PJL|BJL|BJRaster|HBP|\bGDI\b|\bURF\b|\bPWG")) return true;
        return driver is not null && Has(driver, @"LaserJet|DeskJet|OfficeJet|Ink ?Tank|Smart ?Tank|PIXMA|\bLBP|imageCLASS|i-SENSYS|EcoTank|WorkForce|Stylus|\b(HL|DCP|MFC)-|Kyocera|Ricoh|Lexmark|Xerox|Phaser|Pantum|\b(ML|SCX|CLP|CLX)-|PDF|XPS|OneNote|Fax");
    }

    // Famille des annonces de firmware avant le littéral de pilote / طائفة إعلانات البرنامج الثابت.
    public static string Suggest(string driver, string commandSet = null) =>
        LooksNonThermal(driver, commandSet)
            ? null
            : FromAnnouncement(commandSet) ?? FromDriver(driver);

    // Ordre d'essai pour un poste nu : la famille suggérée d'abord.
    public static string[] ProbeOrder(string driver, string commandSet = null)
    {
        var first = Suggest(driver, commandSet);
        if (first is null) return RawModes;
        // For example, a ZPL suggestion gives ZPL, ESC/POS, TSPL, EPL, CPCL, Star, ESC/POS ancien:
        // the suggested family first, the rest in default order.
        return [first, .. RawModes.Where(m => m != first)];
    }
}

// Réglage d'impression par POSTE, enregistré localement dans impression-ticket.json.
// Par défaut Mode=Windows : sur un poste sans réglage on ne touche à rien.
public sealed record TicketPrintSettings(
    string Printer = null,      // null = imprimante Windows par défaut
    string Mode = "Windows",    // Windows | Auto | ESC/POS | TSPL | ZPL | EPL | CPCL | Star | ESC/POS ancien
    int PaperMm = 80,           // 58 | 80
    int Dots = 576,             // 384 | 512 | 576
    int Density = 12,           // TSPL-DENSITY 0..15
    int Threshold = 160,        // luminance 0..255 en dessous de laquelle un pixel noircit
    int MaxLengthMm = 1500)
{
    /// <summary>
    /// This resolution converts millimetres to dots as mm·203/25.4. For example, 1500 mm gives
    /// floor(11988.18) = 11988 rows.
    /// </summary>
    public const int Dpi = 203;

    static string FilePath => Path.Combine(Program.DataFolder, "impression-ticket.json");

    public static TicketPrintSettings Load()
    {
        try
        {
            var loaded = File.Exists(FilePath) ? JsonSerializer.Deserialize<TicketPrintSettings>(File.ReadAllText(FilePath)) : null;
            // A missing or invalid file gives the same values as the record's parameter defaults,
            // so the station stays in Windows mode.
            return loaded is not null && loaded.Valid() ? loaded : new TicketPrintSettings(null, "Windows", 80, 576, 12, 160, 1500);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new TicketPrintSettings(null, "Windows", 80, 576, 12, 160, 1500);
        }
    }

    /// <summary>
    /// A 58 mm roll requires 384 dots and 80 mm requires 512 or 576. Threshold is limited to
    /// 80..220. A printer name must be null, or 1 to 200 characters with no control characters.
    /// </summary>
    public bool Valid() =>
        (Mode is "Windows" or "Auto" || TicketPrinterDetection.RawModes.Contains(Mode)) &&
        PaperMm is 58 or 80 &&
        (PaperMm != 58 ? Dots is 512 or 576 : Dots == 384) &&
        Density is >= 0 and <= 15 && Threshold is >= 80 and <= 220 &&
        MaxLengthMm is >= 100 and <= 3000 &&
        (Printer is null || Printer.Length is > 0 and <= 200 && !Printer.Any(char.IsControl));

    public void Save()
    {
        // The content is written to a .tmp file and then moved over the target with overwrite, so
        // a failure during the write leaves the previous file in place.
        if (!Valid()) throw new ArgumentException("Réglage d’impression invalide / إعداد طباعة غير صالح");
        Directory.CreateDirectory(Program.DataFolder);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, FilePath, true);
    }

    /// <summary>
    /// Auto becomes a raw mode only for drivers containing "370B" (TSPL) and falls back to Windows
    /// otherwise; it does not use Suggest. Explicit modes are returned unchanged.
    /// </summary>
    public string ResolveMode(string driver) =>
        Mode == "Auto" ? TicketPrinterDetection.ValidatedOnPaper(driver) ?? "Windows" : Mode;
}

// Ticket PNG converti en raster noir/blanc à la LARGEUR EXACTE de l'imprimante :
// pixel noir si luminance·alpha + blanc·(1−alpha) passe sous le seuil.
public sealed record TicketRaster(int Width, int Height, byte[] Black) // bit 1 = noir, MSB = pixel de gauche
{
    /// <summary>
    /// The division is exact because Valid() only allows 384, 512 or 576 dots, all multiples of 8.
    /// </summary>
    public int Stride => Width / 8;

    public static TicketRaster FromPng(byte[] png, TicketPrintSettings settings)
    {
        if (!settings.Valid()) throw new ArgumentException("Invalid print settings");
        using var stream = new MemoryStream(png);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // The height is scaled by the same ratio as the width. For example, a 600×1200 PNG at 576
        // dots gives ceil(1152.0) = 1152 rows. The 64-row slack lets the exact check after
        // trimming make the final decision.
        var height = checked((int)Math.Ceiling(frame.PixelHeight * (double)settings.Dots / frame.PixelWidth));
        var maxRows = (int)Math.Floor(settings.MaxLengthMm * TicketPrintSettings.Dpi / 25.4);
        if (height > maxRows + 64) throw new InvalidOperationException("Ticket trop long pour le réglage de ce poste / التذكرة أطول من الحد المحدد لهذا الجهاز");
        var source = frame.PixelWidth == settings.Dots
            ? (BitmapSource)frame
            : new TransformedBitmap(frame, new ScaleTransform(settings.Dots / (double)frame.PixelWidth, settings.Dots / (double)frame.PixelWidth));
        var rgba = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // The actual height of the scaled bitmap replaces the estimate, because the transform may
        // round differently.
        height = rgba.PixelHeight;
        var stride = settings.Dots / 8;
        var pixels = new byte[checked(rgba.PixelWidth * height * 4)];
        rgba.CopyPixels(pixels, rgba.PixelWidth * 4, 0);
        var black = new byte[checked(stride * height)];
        var lastDark = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < settings.Dots; x++)
            {
                // Min clamps x so that a scaled width one pixel short of Dots repeats the last
                // column instead of reading into the next row.
                var i = (y * rgba.PixelWidth + Math.Min(x, rgba.PixelWidth - 1)) * 4;
                var luminance = pixels[i + 2] * 299 + pixels[i + 1] * 587 + pixels[i] * 114; // /1000
                // Pixels are B,G,R,A, and the level is composited over white. Black at alpha 128
                // gives (0 + 255·127)/255 = 127, below 160, so it prints. Fully transparent gives
                // 255 and stays white.
                var level = (luminance / 1000 * pixels[i + 3] + 255 * (255 - pixels[i + 3])) / 255;
                if (level >= settings.Threshold) continue;
                // For x = 10, the dot lands in byte 1 with mask 0x80>>2 = 0x20.
                black[y * stride + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                lastDark = y;
            }
        }
        if (lastDark < 0) throw new InvalidOperationException("Ticket vide : aucune impression envoyée / تذكرة فارغة: لم ترسل أي طباعة");
        // The raster is cut after the last dark row, and 40 rows (ceil(39.96), about 5 mm) are
        // added. Array.Resize pads any added rows beyond the image with zeros, which print as
        // white.
        var trimmed = lastDark + 1 + (int)Math.Ceiling(5 * TicketPrintSettings.Dpi / 25.4); // ~5 mm d'avance
        if (trimmed > maxRows) throw new InvalidOperationException("Ticket trop long pour le réglage de ce poste / التذكرة أطول من الحد المحدد لهذا الجهاز");
        Array.Resize(ref black, checked(trimmed * stride));
        return new TicketRaster(settings.Dots, trimmed, black);
    }

    // Ticket d'essai : cadre, « ESSAI n » et libellé, rendu puis converti en raster.
    public static TicketRaster Probe(TicketPrintSettings settings, int number, string label)
    {
        // Text is centred in a 384-wide box whatever settings.Dots is. FromPng later rescales the
        // image, so at 576 dots the 150-row drawing becomes 225 rows before trimming.
        FormattedText Line(string text, double size, bool bold) => new(text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Arial"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, Brushes.Black, 1.0) { TextAlignment = TextAlignment.Center, MaxTextWidth = 384 };
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, 384, 150));
            context.DrawRectangle(null, new Pen(Brushes.Black, 5), new Rect(6, 6, 372, 100));
            context.DrawText(Line("ESSAI " + number, 52, true), new Point(0, 8));
            context.DrawText(Line(label, 22, true), new Point(0, 70));
            context.DrawText(Line("EVSARIA · تجربة " + number, 18, false), new Point(0, 116));
        }
        // At 96 DPI one device-independent unit equals one pixel, so the 384×150 drawing maps
        // directly onto the bitmap.
        var bitmap = new RenderTargetBitmap(384, 150, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // Going through PNG makes the test ticket use exactly the same threshold, scaling and
        // length rules as real tickets.
        return FromPng(stream.ToArray(), settings);
    }

    public byte[] Encode(TicketPrintSettings settings, string mode, bool drawer = false)
    {
        if (!settings.Valid() || Width != settings.Dots || Height <= 0 || Black.Length != Stride * Height || Height > settings.MaxLengthMm * TicketPrintSettings.Dpi / 25.4)
            throw new ArgumentException("Invalid raster or print settings");
        using var output = new MemoryStream();
        void Ascii(string value) => output.Write(Encoding.ASCII.GetBytes(value));
        if (mode == "TSPL")
        {
            // The label length is rounded up to 0.1 mm. For example, 1000 rows is 125.12 mm, which
            // becomes "125.2".
            var length = Math.Ceiling(Height * 25.4 / TicketPrintSettings.Dpi * 10) / 10;
            var size = length.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            Ascii($"SIZE {settings.PaperMm} mm,{size} mm\r\nGAP 0 mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nDENSITY {settings.Density}\r\nCLS\r\n");
            // The bitmap is sent in blocks of at most 600 rows, each placed at its own y offset on
            // the same label.
            for (var y = 0; y < Height; y += 600)
            {
                var rows = Math.Min(600, Height - y);
                Ascii($"BITMAP 0,{y},{Stride},{rows},0,"); // mode 0 = OVERWRITE; TSPL : bit 0 = noir
                // Each byte is inverted because this raster stores 1 for black.
                for (var i = y * Stride; i < (y + rows) * Stride; i++) output.WriteByte((byte)~Black[i]);
                Ascii("\r\n");
            }
            Ascii("PRINT 1,1\r\n");
        }
        else if (mode == "ESC/POS")
        {
            output.Write(new byte[] { 0x1B, 0x40 });
            // GS v 0 blocks carry at most 255 rows. Width and height are little-endian, so a
            // stride of 72 is sent as 72,0.
            for (var y = 0; y < Height; y += 255)
            {
                var rows = Math.Min(255, Height - y);
                output.Write([0x1D, (byte)'v', (byte)'0', 0, (byte)Stride, (byte)(Stride >> 8), (byte)rows, (byte)(rows >> 8)]);
                output.Write(Black, y * Stride, rows * Stride);
            }
            // Drawer pulse only when asked.
            if (drawer) output.Write(new byte[] { 0x1B, 0x70, 0, 25, 250 });
            // ESC d 3 feeds three lines, then GS V 'B' 0 feeds and cuts.
            output.Write(new byte[] { 0x1B, 0x64, 3, 0x1D, (byte)'V', (byte)'B', 0 });
        }
        else if (mode == "ZPL")
        {
            // ^GFA takes the total byte count and the bytes per row, followed by the data as ASCII
            // hex (two characters per byte) with bit 1 printing black.
            Ascii($"^XA^MNN^PW{Width}^LL{Height}^LH0,0^FO0,0^GFA,{Black.Length},{Black.Length},{Stride},");
            Ascii(Convert.ToHexString(Black));
            Ascii("^FS^PQ1,0,1,N^XZ\r\n");
        }
        else if (mode == "EPL")
        {
            // Label width and length are given in dots with zero gap, and the GW row width is in
            // bytes.
            Ascii($"\r\nN\r\nq{Width}\r\nQ{Height},0\r\nGW0,0,{Stride},{Height},");
            foreach (var b in Black) output.WriteByte((byte)~b); // EPL : bit 1 = blanc
            Ascii("\r\nP1\r\n");
        }
        else if (mode == "CPCL")
        {
            // CPCL : CG = octets par rangée, bit 1 = noir.
            Ascii($"! 0 200 200 {Height} 1\r\nPAGE-WIDTH {Width}\r\nCG {Stride} {Height} 0 0 ");
            output.Write(Black);
            Ascii("\r\nPRINT\r\n");
        }
        else if (mode == "Star")
        {
            // Star Line Mode raster : une rangée par bloc b<n1><n2><données>.
            output.Write(new byte[] { 0x1B, (byte)'*', (byte)'r', (byte)'R', 0x1B, (byte)'*', (byte)'r', (byte)'A' });
            // Each row is sent as its own block, and the byte count is little-endian.
            for (var y = 0; y < Height; y++)
            {
                output.Write([(byte)'b', (byte)Stride, (byte)(Stride >> 8)]);
                output.Write(Black, y * Stride, Stride);
            }
            output.Write(new byte[] { 0x1B, 0x0C, 0x04, 0x1B, (byte)'*', (byte)'r', (byte)'B' });
        }
        else if (mode == "ESC/POS ancien")
        {
            // ESC * 33 : bandes de 24 points verticaux, puis avance et coupe.
            output.Write(new byte[] { 0x1B, (byte)'@', 0x1B, (byte)'3', 24 });
            // Each column of a band takes 3 bytes covering 24 vertical dots, with the top dot in
            // the MSB. Row 10 of a band goes to byte 1 with mask 0x20.
            var band = new byte[Width * 3];
            // ESC 3 24 makes the line spacing equal to the band height so bands abut. Clearing the
            // buffer leaves the rows past Height white in the last partial band.
            for (var y = 0; y < Height; y += 24)
            {
                Array.Clear(band);
                for (var row = 0; row < 24 && y + row < Height; row++)
                {
                    for (var x = 0; x < Width; x++)
                    {
                        if ((Black[(y + row) * Stride + (x >> 3)] & (0x80 >> (x & 7))) != 0)
                            band[x * 3 + (row >> 3)] |= (byte)(0x80 >> (row & 7));
                    }
                }
                // Mode 33 takes the column count little-endian, for example 576 as 64,2.
                output.Write([0x1B, (byte)'*', 33, (byte)Width, (byte)(Width >> 8)]);
                output.Write(band);
                output.WriteByte(10);
            }
            // ESC 2 restores the default line spacing before the feed and cut.
            output.Write(new byte[] { 0x1B, 0x32 });
            if (drawer) output.Write(new byte[] { 0x1B, 0x70, 0, 25, 250 });
            output.Write(new byte[] { 0x1B, 0x64, 3, 0x1D, (byte)'V', (byte)'B', 0 });
        }
        else
            throw new ArgumentException("Unsupported raw printer language");
        return output.ToArray();
    }
}
