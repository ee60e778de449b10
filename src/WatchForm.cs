/*
 * Runs timed ping sweeps over a chosen set of IPv4 addresses and shows per-host statistics in a
 * sortable list. StartStop builds the selection from Targets and starts the timer; each tick calls
 * Scan, which probes hosts in parallel on worker threads and then, back on the UI thread, folds
 * each result into a shared HostStats dictionary through Apply. Fill redraws only the hosts in the
 * current selection, so stats from earlier selections stay in the dictionary. On first show,
 * UpdateVendors downloads the vendor file if it is absent and swaps in a fresh MacLookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanlaTia;

// Finestra principale: selezione dei target, scansioni periodiche e tabella degli host.
internal sealed class WatchForm : Form
{
    private readonly ComboBox mode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox first = new(), last = new(), network = new(), list = new() { Multiline = true, Height = 46, ScrollBars = ScrollBars.Vertical };
    private readonly Label networkName = new() { AutoSize = true, Margin = new Padding(3, 8, 12, 0) };
    private readonly NumericUpDown interval = new() { Minimum = 1, Maximum = 3600, Value = 10, Width = 60 };
    private readonly Button start = new() { Text = "Avvia" };
    private readonly ListView view = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel scanStatus = new("Pronto"), vendorStatus = new();
    private readonly System.Windows.Forms.Timer timer = new();
    private readonly Dictionary<uint, HostStats> hosts = [];
    private MacLookup lookup = new();
    private uint[] selection = [];
    /// <summary>
    /// scan counts every scan started; it is the reference for availability and the "detections /
    /// total" column.
    /// </summary>
    private int scan, sortColumn = -1;
    private bool scanning, descending;

    public WatchForm()
    {
        Text = "LanlaTia " + Program.Version;
        Size = new System.Drawing.Size(1280, 640);
        mode.Items.AddRange(["Range", "Network", "Lista"]);
        // Index 1 is "Network", which VerifyUi expects as the default mode.
        mode.SelectedIndex = 1;
        NetworkDefault? found = NetworkDefaults.Detect();
        network.Text = found?.Cidr ?? "";
        networkName.Text = found is { } n ? "Interfaccia: " + n.InterfaceName : "Nessuna rete rilevata";
        foreach (string column in new[] { "IP", "Stato", "Latenza", "Hostname", "MAC", "Vendor", "Disponibilità", "Rilevamenti", "Retry", "Ultimo rilevamento" })
        {
            view.Columns.Add(column, column switch { "Hostname" => 160, "Vendor" => 260, "MAC" or "Ultimo rilevamento" => 130, _ => 95 });
        }

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        top.Controls.AddRange([Caption("Modalità"), mode, Caption("Da"), first, Caption("A"), last, Caption("Rete"), network, networkName,
            Caption("Lista"), list, Caption("Intervallo (s)"), interval, start]);
        var bottom = new StatusStrip();
        bottom.Items.AddRange([scanStatus, vendorStatus]);
        // The Fill-docked list is added first so that the top panel and status strip are docked
        // before it and it takes only the remaining space.
        Controls.AddRange([view, top, bottom]);

        start.Click += (_, _) => StartStop();
        // Each tick starts a scan without waiting for the previous one; Scan's own flag skips
        // ticks that arrive while a scan is still running.
        timer.Tick += async (_, _) => await Scan();
        view.ColumnClick += (_, e) => Sort(e.Column);
        Shown += async (_, _) => await UpdateVendors();
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(3, 8, 0, 0) };

    private void StartStop()
    {
        if (timer.Enabled)
        {
            timer.Stop();
            start.Text = "Avvia";
            return;
        }
        try { selection = Targets.Get(mode.SelectedIndex, first.Text, last.Text, network.Text, list.Text); }
        catch (ArgumentException e)
        {
            MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The interval is in seconds, from 1 to 3600, so at most 3,600,000 ms, which fits an int.
        timer.Interval = (int)interval.Value * 1000;
        timer.Start();
        start.Text = "Ferma";
        // The timer's first tick comes only after a full interval, so the first scan is started
        // right away.
        _ = Scan();
    }

    private async Task Scan()
    {
        // The flag is read and set only on the UI thread, so overlapping ticks return here instead
        // of probing the same hosts twice.
        if (scanning) { return; }
        scanning = true;
        int number = ++scan;
        scanStatus.Text = $"Scansione {number} in corso…";
        // Hosts seen before keep their accumulated stats; new ones are created with the current
        // scan number.
        HostStats[] targets = selection.Select(ip => hosts.TryGetValue(ip, out HostStats? h) ? h : hosts[ip] = new HostStats(ip, number)).ToArray();
        // At most 64 probes run at once; each one gets a long-running task because Ping.Send and
        // the DNS lookup block their thread.
        using var gate = new SemaphoreSlim(64);
        ScanHit?[] hits = await Task.WhenAll(targets.Select(async host =>
        {
            await gate.WaitAsync();
            try { return await Task.Factory.StartNew(() => Probe(host, number), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default); }
            finally { gate.Release(); }
        }));
        // Task.WhenAll returns results in the same order as targets, so hits[i] belongs to
        // targets[i]; this loop runs after the await, back on the UI thread.
        for (int i = 0; i < targets.Length; i++) { Apply(targets[i], hits[i]); }
        scanning = false;
        Fill();
    }

    // Scansione di un host, fuori dal thread UI: ping con un retry, DNS inverso ogni 10 scansioni al più, MAC e vendor.
    internal ScanHit? Probe(HostStats host, int scanNumber)
    {
        IPAddress address = IPAddress.Parse(Program.Ip(host.Ip));
        using var ping = new Ping();
        long? latency = Echo(ping, address);
        // retried is true when the first echo failed, so a host that answers only the second echo
        // shows as "Online (retry)".
        bool retried = latency is null;
        latency ??= Echo(ping, address);
        if (latency is null) { return null; }

        string hostname = "—";
        // Reverse DNS runs only while no name is known, on the first attempt or at least 10 scans
        // after the last one: an attempt at scan 3 with no name is retried at scan 13.
        if (host.Hostname == "—" && (host.LastDnsAttemptScan == 0 || scanNumber - host.LastDnsAttemptScan >= 10))
        {
            host.LastDnsAttemptScan = scanNumber;
            try
            {
                string name = Dns.GetHostEntry(address).HostName;
                // A lookup that only returns the address text counts as no name.
                if (name != address.ToString()) { hostname = name; }
            }
            catch (SocketException) { }
        }
        var (mac, vendor) = lookup.Resolve(host.Ip);
        return new ScanHit(latency.Value, retried, hostname, mac, vendor);
    }

    private static long? Echo(Ping ping, IPAddress address)
    {
        try
        {
            // Waits up to 1000 ms; any status other than Success is treated like no reply.
            PingReply reply = ping.Send(address, 1000);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException) { return null; }
    }

    private static void Apply(HostStats host, ScanHit? hit)
    {
        // Online and Latency are reset on every scan, while the counters and last-seen data change
        // only on a hit.
        host.Online = hit is not null;
        host.Latency = hit?.Latency;
        if (hit is not { } h) { return; }
        host.Detections++;
        if (h.Retried) { host.RetryDetections++; }
        host.LastDetectionRetried = h.Retried;
        host.LastSeen = DateTime.Now;
        // A hit without a name, for example when DNS was skipped, keeps the name found earlier.
        if (h.Hostname != "—") { host.Hostname = h.Hostname; }
        host.Mac = h.Mac;
        host.Vendor = h.Vendor;
    }

    private string[] Cells(HostStats h) =>
    [
        Program.Ip(h.Ip), !h.Online ? "Offline" : h.LastDetectionRetried ? "Online (retry)" : "Online",
        h.Latency is { } ms ? $"{ms} ms" : "—", h.Hostname, h.Mac, h.Vendor, $"{h.AvailabilityAt(scan):0.0} %",
        $"{h.Detections} / {h.TotalAt(scan)}", h.RetryDetections.ToString(), h.LastSeen?.ToString("G") ?? "—"
    ];

    // Colonne numeriche e temporali per valore, le altre per testo.
    private IComparable Key(HostStats h) => sortColumn switch
    {
        0 => h.Ip,
        2 => h.Latency ?? long.MaxValue,
        6 => h.AvailabilityAt(scan),
        7 => h.Detections,
        8 => h.RetryDetections,
        9 => h.LastSeen ?? DateTime.MinValue,
        _ => Cells(h)[sortColumn]
    };

    private void Sort(int column)
    {
        // Clicking the same column again flips the direction; a new column always starts
        // ascending.
        descending = column == sortColumn && !descending;
        sortColumn = column;
        Fill();
    }

    private void Fill()
    {
        // Addresses not yet probed have no entry and are left out of the list.
        HostStats[] rows = selection.Where(hosts.ContainsKey).Select(ip => hosts[ip]).ToArray();
        if (sortColumn >= 0) { rows = (descending ? rows.OrderByDescending(Key) : rows.OrderBy(Key)).ToArray(); }
        view.BeginUpdate();
        view.Items.Clear();
        view.Items.AddRange(rows.Select(h => new ListViewItem(Cells(h))).ToArray());
        view.EndUpdate();
        scanStatus.Text = $"Scansione {scan}: {rows.Count(h => h.Online)} online su {rows.Length}";
    }

    private async Task UpdateVendors()
    {
        // Downloads only when the file is missing; an existing file is never refreshed here.
        if (File.Exists(VendorUpdater.DatabaseFile)) { return; }
        vendorStatus.Text = "Download del database IEEE dei vendor…";
        try
        {
            // The download runs off the UI thread; on success a new MacLookup is built so that
            // later probes read the new file.
            vendorStatus.Text = $"Database IEEE aggiornato: {await Task.Run(VendorUpdater.Update)} prefissi";
            lookup = new MacLookup();
        }
        catch (Exception e) { vendorStatus.Text = "Download del database IEEE non riuscito: " + e.GetBaseException().Message; }
    }

    // Self-test dell'interfaccia: modalità iniziale, colonne e ordinamenti su righe riempite come da una scansione.
    internal void VerifyUi()
    {
        static void Check(bool ok, string what) { if (!ok) { throw new Exception("Self test failed: " + what); } }
        // Takes the last octet of the IP shown in each row.
        string Order() => string.Join(" ", view.Items.Cast<ListViewItem>().Select(i => i.Text.Split('.')[3]));
        Check(mode.Text == "Network", "modalità predefinita");
        Check(string.Join("|", view.Columns.Cast<ColumnHeader>().Select(c => c.Text)) == "IP|Stato|Latenza|Hostname|MAC|Vendor|Disponibilità|Rilevamenti|Retry|Ultimo rilevamento", "colonne");
        var hit = new ScanHit(1, false, "h", "—", "—");
        selection = [Program.Parse("192.168.1.2"), Program.Parse("192.168.1.9"), Program.Parse("192.168.1.10")];
        scan = 2;
        // Created at scan 1 and checked at scan 2: .2 is seen then missed, .9 is missed twice, .10
        // is seen twice, so availability ranks .9, .2, .10.
        foreach (uint ip in selection) { hosts[ip] = new HostStats(ip, 1); }
        Apply(hosts[selection[0]], hit); Apply(hosts[selection[0]], null);
        Apply(hosts[selection[1]], null); Apply(hosts[selection[1]], null);
        Apply(hosts[selection[2]], hit); Apply(hosts[selection[2]], hit);
        // The first click on column 0 sorts ascending and the second descending; switching to
        // column 6 starts ascending again, then flips.
        foreach (var (column, order) in new[] { (0, "2 9 10"), (0, "10 9 2"), (6, "9 2 10"), (6, "10 2 9") })
        {
            Sort(column);
            Check(Order() == order, $"ordinamento colonna {column}: {Order()}");
        }
        // After the final descending sort the rows are .10, .2, .9; .2 keeps "h" because a miss
        // returns before the hostname is touched.
        Check(string.Join(" ", view.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text)) == "h h —", "hostname");
    }
}
