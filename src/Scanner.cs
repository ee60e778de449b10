/*
 * Turns network settings and user input into the IPv4 addresses to scan, keeps per-host
 * statistics, and resolves MAC addresses and vendors. NetworkDefaults picks a suggested CIDR from
 * the active interfaces. Targets expands a range, CIDR or list into sorted uint addresses using
 * Program.Parse. A MacLookup instance snapshots the local interfaces and the vendor table once, at
 * construction. Its Resolve method then answers each address from that snapshot or through
 * SendARP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Net.Sockets;

namespace LanlaTia;

// NetworkDefault: rete IPv4 suggerita e interfaccia da cui è stata ricavata.
internal readonly record struct NetworkDefault(string Cidr, string InterfaceName);

/// <summary>
/// Picks a suggested CIDR from the active interfaces.
/// </summary>
internal static class NetworkDefaults
{
    // Esclusioni: evitiamo suggerimenti in reti virtuali, VPN o container.
    private static readonly string[] VirtualWords =
    [
        "virtual", "hyper-v", "vmware", "virtualbox",
        "vpn", "tap", "tun", "loopback", "docker", "wsl"
    ];

    // Ethernet e Wi-Fi sono preferiti; a parità di gruppo vince il nome
    // dell'interfaccia in ordine alfabetico.
    public static NetworkDefault? Detect()
    {
        // Collects one candidate per usable IPv4 address, so a single interface can contribute
        // several.
        List<(int Group, string Name, IPAddress Address, IPAddress Mask)> items = [];
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            // Nomi e descrizioni localizzati: niente elenchi per lingua.
            string text = (nic.Name + " " + nic.Description).ToLowerInvariant();
            // Matches the words as substrings anywhere in the combined lowercase name and
            // description.
            if (VirtualWords.Any(text.Contains))
            {
                continue;
            }

            // Group 0 is wired Ethernet, 1 is Wi-Fi and 2 is everything else; a lower group sorts
            // first.
            int group = nic.NetworkInterfaceType is
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or
                NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet
                ? 0 : nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 2;
            foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
            {
                // Skips link-local 169.254.x.x addresses, which have no configured network.
                if (address.Address.AddressFamily == AddressFamily.InterNetwork &&
                    address.IPv4Mask is not null &&
                    !address.Address.ToString().StartsWith("169.254."))
                {
                    items.Add((group, nic.Name, address.Address, address.IPv4Mask));
                }
            }
        }

        // With no candidates, FirstOrDefault returns a default tuple whose Address is null, which
        // the next check detects.
        var winner = items.OrderBy(c => c.Group).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
        if (winner.Address is null)
        {
            return null;
        }

        uint ip = Program.Parse(winner.Address.ToString());
        uint mask = Program.Parse(winner.Mask.ToString());
        uint network = ip & mask;
        int prefix = winner.Mask.GetAddressBytes().Sum(b => BitOperations.PopCount(b));
        return new NetworkDefault($"{Program.Ip(network)}/{prefix}", winner.Name);
    }
}

internal static class Targets
{
    // Modalità 0 = range, 1 = rete CIDR, 2 = lista.
    public static uint[] Get(int mode, string first, string last, string network, string list)
    {
        if (mode == 2)
        {
            // Spaces, tabs, line breaks, commas and semicolons all separate entries, and empty
            // pieces are dropped.
            string[] items = list.Split([' ', '\t', '\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 0)
            {
                throw new ArgumentException("Inserisci almeno un IP nella lista.");
            }

            // The 4096 limit is applied after duplicates are removed. Any invalid entry makes
            // Parse throw for the whole list.
            var hosts = items.Select(Program.Parse).Distinct().OrderBy(x => x).ToArray();
            if (hosts.Length > 4096)
            {
                throw new ArgumentException("Massimo 4096 IP distinti.");
            }
            return hosts;
        }

        uint start, end;
        if (mode == 1)
        {
            string[] parts = network.Trim().Split('/');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int prefix) || prefix is < 0 or > 32)
            {
                throw new ArgumentException("Inserisci una rete IPv4/CIDR, es. 192.168.1.1/24.");
            }
            uint value = Program.Parse(parts[0]);
            // Prefix 0 needs its own case because C# masks a uint shift count to 5 bits, so a
            // shift by 32 would leave uint.MaxValue instead of 0.
            uint mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            start = value & mask;
            end = start | ~mask;
            // /31 and /32 keep every address; other prefixes drop the network and broadcast
            // addresses. For /24 this turns .0–.255 into .1–.254, which is 254 hosts.
            if (prefix < 31) { start++; end--; }
        }
        else
        {
            start = Program.Parse(first);
            end = Program.Parse(last);
        }

        if (end < start)
        {
            throw new ArgumentException("L'IP finale deve essere maggiore o uguale a quello iniziale.");
        }
        ulong count = (ulong)end - start + 1;
        if (count > 4096)
        {
            throw new ArgumentException("Massimo 4096 indirizzi per scansione: scegli un range o una rete più piccoli.");
        }
        // After the 4096 check the count fits in int, and start + i stays within end.
        return Enumerable.Range(0, (int)count).Select(i => start + (uint)i).ToArray();
    }
}

/// <summary>
/// Per-address record: detection counters, last result, and hostname, MAC and vendor text with
/// placeholder defaults.
/// </summary>
internal sealed class HostStats
{
    public HostStats(uint ip, int firstScan) { Ip = ip; FirstScan = firstScan; }
    public uint Ip { get; }
    public int FirstScan { get; }
    public int Detections { get; set; }
    public int RetryDetections { get; set; }
    public bool Online { get; set; }
    public bool LastDetectionRetried { get; set; }
    public long? Latency { get; set; }
    public DateTime? LastSeen { get; set; }
    public int LastDnsAttemptScan { get; set; }
    public string Hostname { get; set; } = "—";
    public string Mac { get; set; } = "—";
    public string Vendor { get; set; } = "Non disponibile";

    // Le statistiche partono dalla scansione in cui l'IP è entrato nella selezione.
    public int TotalAt(int scanNumber) => Math.Max(1, scanNumber - FirstScan + 1);
    /// <summary>
    /// Example: 2 detections over scans 8–9 give 2 × 100 / 2 = 100%.
    /// </summary>
    public double AvailabilityAt(int scanNumber) => Detections * 100.0 / TotalAt(scanNumber);
}

internal sealed class MacLookup
{
    // Risoluzione del MAC tramite SendARP su Windows.
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint SendARP(uint dest, uint src, byte[] mac, ref uint length);
    /// <summary>
    /// Holds each local IPv4 address with its mask and its interface MAC as undelimited hex.
    /// </summary>
    private readonly List<(uint Ip, uint Mask, string Mac)> local = [];
    private readonly Dictionary<string, string> vendors = new(StringComparer.OrdinalIgnoreCase);
    public MacLookup()
    {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
            {
                local.Add((Program.Parse(address.Address.ToString()), Program.Parse(address.IPv4Mask.ToString()), nic.GetPhysicalAddress().ToString()));
            }
        }
        string file = VendorUpdater.DatabaseFile;
        if (File.Exists(file))
        {
            // Each line is expected to be "prefix<TAB>vendor", split at the first tab only. A
            // repeated prefix keeps the last value, and lines without a tab are skipped.
            foreach (string line in File.ReadLines(file))
            {
                string[] parts = line.Split('\t', 2);
                if (parts.Length == 2) { vendors[parts[0]] = parts[1]; }
            }
        }
    }
    // Vendor solo per MAC universali, mai per indirizzi locali o multicast.
    internal string Vendor(string mac)
    {
        string hex = mac.Replace(":", "").Replace("-", "");
        if (hex.Length != 12) { return "Non disponibile"; }
        // The low two bits of the first octet are tested: 0x02 marks a locally administered
        // address and 0x01 a multicast one, and the local test runs first.
        int first = Convert.ToInt32(hex[..2], 16);
        if ((first & 0x02) != 0) { return "MAC locale / randomizzato"; }
        if ((first & 0x01) != 0) { return "MAC multicast"; }
        // Tries the longest prefix first (9, then 7, then 6 hex digits), so a finer registry block
        // wins over its 24-bit parent.
        foreach (int length in new[] { 9, 7, 6 })
        {
            if (vendors.TryGetValue(hex[..length], out string? vendor)) { return vendor; }
        }
        // An empty table means no vendor file was loaded, which is reported differently from a
        // prefix that was not found.
        return vendors.Count == 0 ? "Database IEEE non disponibile" : "Non identificato";
    }
    public (string Mac, string Vendor) Resolve(uint ip)
    {
        // One of this machine's own addresses takes its interface MAC directly. With no match, the
        // default tuple's Mac is null and becomes "".
        string hex = local.FirstOrDefault(n => n.Ip == ip).Mac ?? "";
        if (hex.Length != 12)
        {
            // ARP is attempted only when the target shares a subnet with some local interface.
            if (!local.Any(n => (ip & n.Mask) == (n.Ip & n.Mask))) { return ("—", "MAC non disponibile fuori dalla rete locale"); }
            byte[] bytes = new byte[6];
            uint size = 6;
            // The bytes are laid out in network order, and ToUInt32 reads them in machine order,
            // so the value's memory layout is the network-order IPAddr that SendARP takes.
            uint destination = BitConverter.ToUInt32([(byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip]);
            // A non-zero return code, an unexpected length or an all-zero address all count as no
            // MAC.
            if (SendARP(destination, 0, bytes, ref size) != 0 || size != 6 || bytes.All(b => b == 0))
            {
                return ("—", "MAC non disponibile");
            }
            hex = Convert.ToHexString(bytes);
        }
        // Splits the 12 hex digits into six colon-separated pairs, which is the form Vendor
        // accepts.
        string mac = string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        return (mac, Vendor(mac));
    }
}

// Esito di un singolo rilevamento di un host.
internal readonly record struct ScanHit(long Latency, bool Retried, string Hostname, string Mac, string Vendor);
