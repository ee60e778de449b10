/*
 * Runs either a self-test, when "--self-test" is among the arguments, or the WinForms main window.
 * It also holds the dotted-decimal IPv4 parser and formatter that the scanner code uses to turn
 * addresses into big-endian uint values and back. The self-test stops at the first failed check by
 * throwing. The report file is written only after every check has passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanlaTia;

// Contiene tutto ciò che non è interfaccia grafica: parsing IPv4, calcoli
// utili ai test, avvio della finestra principale e self-test strutturato.
internal static class Program
{
    internal const string Version = "0.7";

    [STAThread]
    private static void Main(string[] args)
    {
        // Matches only an argument exactly equal to "--self-test", in any position.
        if (args.Contains("--self-test"))
        {
            SelfTest();
            return;
        }
        // Must run before the first form is created, because SetCompatibleTextRenderingDefault
        // throws once a window exists.
        ConfigureApplication();
        Application.Run(new WatchForm());
    }

    // Solo IPv4 in notazione decimale puntata: nessun formato esotico (octal, hex, letterale).
    internal static uint Parse(string text)
    {
        string[] parts = text.Trim().Split('.');
        // Rejects anything but exactly four non-empty all-ASCII-digit parts, so "+1", " 1" and
        // "-1" fail. byte.TryParse caps each part at 255. Leading zeros such as "010" are read as
        // decimal 10.
        if (parts.Length != 4 || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit) || !byte.TryParse(p, out _)))
        {
            throw new ArgumentException("Inserisci un indirizzo IPv4 valido (es. 192.168.1.1).");
        }

        return parts.Aggregate(0u, (v, p) => (v << 8) | byte.Parse(p));
    }

    /// <summary>
    /// Inverse of Parse: it takes the high byte first, so Ip(Parse(x)) gives back the canonical
    /// dotted form.
    /// </summary>
    internal static string Ip(uint value) => $"{value >> 24}.{(value >> 16) & 255}.{(value >> 8) & 255}.{value & 255}";

    // Self-test: parsing, selezione dei target, statistiche, vendor e interfaccia.
    private static void SelfTest()
    {
        static void Check(bool ok) { if (!ok) { throw new Exception("Self test failed"); } }

        Check(Ip(Parse("192.168.1.255")) == "192.168.1.255");
        Check(Parse("255.255.255.255") == uint.MaxValue);
        foreach (var invalid in new[]{"1.2.3","256.0.0.1","1.2.3.-1","1.2.3.4.5","localhost"})
        {
            try { Parse(invalid); throw new Exception("Accepted invalid IP"); }
            catch (ArgumentException) { }
        }
        // A /24 given with a host address still expands to .1 through .254, because the network
        // and broadcast addresses are dropped.
        var cidr = Targets.Get(1, "", "", "192.168.1.1/24", "");
        Check(cidr.Length == 254 && Ip(cidr[0]) == "192.168.1.1" && Ip(cidr[^1]) == "192.168.1.254");
        Check(Targets.Get(1, "", "", "192.168.1.1/31", "").Length == 2);
        Check(Targets.Get(1, "", "", "192.168.1.1/32", "").Length == 1);
        // List mode removes duplicates and sorts numerically, so .2 comes before .10 even though
        // the text gives .10 first.
        Check(Targets.Get(2, "", "", "", "192.168.1.10;192.168.1.2\n192.168.1.10").SequenceEqual([Parse("192.168.1.2"), Parse("192.168.1.10")]));
        var stats = new HostStats(Parse("192.168.1.10"), 8){ Detections = 1 };
        // The host entered at scan 8, so scan 9 counts 2 scans, and 1 detection gives 50%.
        Check(stats.TotalAt(8) == 1 && stats.TotalAt(9) == 2 && Math.Abs(stats.AvailabilityAt(9)-50) < .01);
        stats.Detections++; stats.RetryDetections++;
        Check(Math.Abs(stats.AvailabilityAt(9)-100) < .01);
        var lookup = new MacLookup();
        Check(lookup.Vendor("02:00:00:00:00:01") == "MAC locale / randomizzato");
        Check(lookup.Vendor("00:00:0C:00:00:01").Contains("Cisco", StringComparison.OrdinalIgnoreCase));
        var parsed = new System.Collections.Generic.Dictionary<string,string>();
        Check(VendorUpdater.ParseCsv("Registry,Assignment,Organization Name\nMA-L,00000C,\"Cisco, Inc.\"\n",6,parsed) == 1 && parsed["00000C"] == "Cisco, Inc.");
        Check(VendorUpdater.ParseCsv("Registry,Assignment,Organization Name,Organization Address\r\nMA-M,0055DA1,\" Nooks \"\"Ltd\"\" \",\"1 Via Roma,\r\nMilano IT\"\r\nMA-L,0050C2,Altro,x\r\nMA-M,0055DA2,Beta,\r\n", 7, parsed) == 2
            && parsed.Count == 3 && parsed["0055DA1"] == "Nooks \"Ltd\"" && parsed["0055DA2"] == "Beta");
        ConfigureApplication();
        using var form = new WatchForm();
        form.VerifyUi();
        // Passes only if Probe returns a result whose Hostname is not the "—" placeholder.
        Check(form.Probe(new HostStats(Parse("127.0.0.1"), 1), 1) is { Hostname: not "—" });
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test.txt"), "PASS: IPv4, CIDR, lista, statistiche aggregate, disponibilità, retry, database IEEE, modalità Network predefinita, colonne e ordinamenti UI.");
    }

    private static void ConfigureApplication()
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
