using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace LanlaTia;

// Scarica i registri IEEE MA-L, MA-M e MA-S e scrive ieee-vendors.tsv, letto da MacLookup.
internal static class VendorUpdater
{
    internal static string DatabaseFile => Path.Combine(AppContext.BaseDirectory, "ieee-vendors.tsv");

    private static readonly (string Path, int Length)[] Registries = [("oui/oui.csv", 6), ("oui28/mam.csv", 7), ("oui36/oui36.csv", 9)];

    // Scrive il file solo quando tutti e tre i registri sono arrivati; restituisce i prefissi.
    public static int Update()
    {
        string root = Environment.GetEnvironmentVariable("LANLATIA_IEEE_URL") ?? "https://standards-oui.ieee.org/";
        var vendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var http = new HttpClient();
        foreach (var (path, length) in Registries)
        {
            // Any failed download throws before anything is written, so an existing file is left
            // as it was.
            ParseCsv(http.GetStringAsync(root.TrimEnd('/') + "/" + path).GetAwaiter().GetResult(), length, vendors);
        }

        // Nome temporaneo e poi spostamento: nessun lettore vede un file a metà.
        string temporary = DatabaseFile + ".tmp";
        File.WriteAllLines(temporary, vendors.Select(v => v.Key + "\t" + v.Value));
        // Overwrite is allowed because an older database file may already exist.
        File.Move(temporary, DatabaseFile, true);
        return vendors.Count;
    }

    // CSV IEEE: i campi tra virgolette possono contenere virgole, virgolette doppie e a capo.
    public static int ParseCsv(string csv, int length, Dictionary<string, string> vendors)
    {
        int count = 0;
        bool quoted = false;
        var field = new StringBuilder();
        List<string> row = [];
        for (int i = 0; i <= csv.Length; i++)
        {
            // Past the end a newline is fed in, so the last row is closed even without a final
            // line break.
            char c = i < csv.Length ? csv[i] : '\n';
            if (quoted && c == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { field.Append(c); i++; }
            else if (c == '"') { quoted = !quoted; }
            else if (quoted || c is not (',' or '\n' or '\r')) { field.Append(c); }
            else if (c == ',' || field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                field.Clear();
                if (c == ',') { continue; }
                // Only rows whose second field has exactly this registry's hex prefix length are
                // kept, which drops the header row.
                if (row.Count > 2 && row[1].Length == length && row[1].All(Uri.IsHexDigit))
                {
                    // A repeated prefix keeps the last name but is counted each time.
                    vendors[row[1]] = row[2].Trim();
                    count++;
                }
                row.Clear();
            }
        }
        return count;
    }
}
