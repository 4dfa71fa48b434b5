using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Torvizo.Desktop;

/// <summary>
/// Inventario del PC: modello, processore, Windows, dischi e programmi installati (dalle chiavi Uninstall del registro).
/// Quello che la macchina non dice resta vuoto.
/// </summary>
internal class Inventario
{
    private readonly Func<bool> annulla;
    private readonly Action<string> messaggio;

    public string Rapporto = "";
    public string CsvProgrammi = "";
    /// <summary>I dati principali (chiave=valore) che finiscono nel riepilogo dell'analisi.</summary>
    public Dictionary<string, string> Riepilogo = new Dictionary<string, string>();

    private static readonly CultureInfo it = CultureInfo.GetCultureInfo("it-IT");

    // Categorie dei programmi, secondo una parola del nome (la prima che combacia). Il resto è «Altri programmi».
    private static readonly Tuple<string, string[]>[] categorie =
    {
        Tuple.Create("Antivirus e sicurezza", new[] { "antivirus", "defender", "kaspersky", "avast", "avg ", "eset", "norton", "bitdefender", "malwarebytes", "sophos", "mcafee" }),
        Tuple.Create("Backup e cloud", new[] { "onedrive", "dropbox", "google drive", "icloud", "backup", "acronis", "veeam" }),
        Tuple.Create("Office", new[] { "microsoft 365", "microsoft office", "libreoffice", "openoffice", "acrobat" }),
        Tuple.Create("Posta", new[] { "outlook", "thunderbird" }),
        Tuple.Create("Accesso remoto", new[] { "teamviewer", "anydesk", "vnc", "remote desktop" }),
        Tuple.Create("Browser", new[] { "chrome", "firefox", "edge", "opera", "brave" }),
        Tuple.Create("Driver e componenti", new[] { "driver", "redistributable", "runtime", "nvidia", "realtek", "intel(r)", "amd " }),
    };

    public Inventario(Func<bool> annulla, Action<string> messaggio)
    {
        this.annulla = annulla;
        this.messaggio = messaggio;
    }

    public void Esegui()
    {
        messaggio("Inventario del PC…");
        string bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        Riepilogo["modello"] = (Leggi(bios, "SystemManufacturer") + " " + Leggi(bios, "SystemProductName")).Trim();
        Riepilogo["cpu"] = Leggi(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString").Trim();
        double ram = HardwareSensors.TotalMemoryGb();
        Riepilogo["ram"] = ram > 0 ? ram.ToString("N1", it) + " GB" : "";
        Riepilogo["windows"] = Analisi.NomeWindows();
        Riepilogo["dominio"] = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        try
        {
            Riepilogo["ip"] = string.Join(", ", Dns.GetHostAddresses(Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)));
        }
        catch { }

        var dischi = new StringBuilder();
        long totale = 0, libero = 0;
        int quanti = 0;
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady || d.TotalSize == 0) continue;
                quanti++; totale += d.TotalSize; libero += d.TotalFreeSpace;
                dischi.AppendLine(string.Format(it, " {0,-12} {1,-8} {2,12} in tutto  {3,12} liberi", d.Name, d.DriveFormat,
                    Analisi.Dimensione(d.TotalSize), Analisi.Dimensione(d.TotalFreeSpace)));
            }
            catch { }   // disco che non risponde
        }
        Riepilogo["dischi"] = quanti.ToString();
        Riepilogo["spazio"] = quanti > 0 ? Analisi.Dimensione(libero) + " liberi su " + Analisi.Dimensione(totale) : "";
        if (annulla()) throw new OperationCanceledException();

        messaggio("Programmi installati…");
        var programmi = Programmi();
        string Nomi(string categoria) => string.Join(", ", programmi.Where(p => p.Item1 == categoria).Select(p => p.Item2));
        Riepilogo["antivirus"] = Nomi("Antivirus e sicurezza");
        Riepilogo["cloud"] = Nomi("Backup e cloud");
        Riepilogo["microsoft365"] = programmi.Any(p => p.Item2.IndexOf("365", StringComparison.Ordinal) >= 0 && p.Item1 == "Office") ? "sì" : "no";

        var csv = new StringBuilder();
        csv.AppendLine("categoria;programma;versione;editore");
        foreach (var p in programmi)
            csv.AppendLine(string.Join(";", new[] { p.Item1, p.Item2, p.Item3, p.Item4 }.Select(Analisi.Cella)));
        CsvProgrammi = csv.ToString();

        var sb = new StringBuilder();
        string bordo = new string('=', 90);
        sb.AppendLine(bordo);
        sb.AppendLine(" INVENTARIO DEL PC");
        sb.AppendLine(bordo);
        sb.AppendLine(" Computer   : " + Environment.MachineName);
        sb.AppendLine(" Data       : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", it));
        foreach (var kv in Riepilogo) if (kv.Value != "") sb.AppendLine(string.Format(" {0,-10} : {1}", kv.Key, kv.Value));
        sb.AppendLine();
        sb.AppendLine(" DISCHI");
        sb.AppendLine(" " + new string('-', 40));
        sb.Append(dischi.Length > 0 ? dischi.ToString() : " (nessuno)" + Environment.NewLine);
        sb.AppendLine();
        sb.AppendLine(" PROGRAMMI INSTALLATI: " + programmi.Count);
        sb.AppendLine(" " + new string('-', 40));
        foreach (var g in programmi.GroupBy(p => p.Item1))
        {
            sb.AppendLine(" ■ " + g.Key);
            foreach (var p in g) sb.AppendLine("     " + p.Item2 + (p.Item3 != "" ? "  " + p.Item3 : "") + (p.Item4 != "" ? "  (" + p.Item4 + ")" : ""));
        }
        Rapporto = sb.ToString();
    }

    /// <summary>I programmi delle chiavi Uninstall (categoria, nome, versione, editore), senza componenti di sistema né aggiornamenti.</summary>
    internal List<Tuple<string, string, string, string>> Programmi()
    {
        var trovati = new Dictionary<string, Tuple<string, string, string, string>>(StringComparer.OrdinalIgnoreCase);
        const string percorso = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        foreach (var radice in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (string chiave in new[] { percorso, percorso.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\") })
            {
                if (annulla()) throw new OperationCanceledException();
                try
                {
                    using (var k = radice.OpenSubKey(chiave))
                    {
                        if (k == null) continue;
                        foreach (string nome in k.GetSubKeyNames())
                            using (var p = k.OpenSubKey(nome))
                            {
                                string n = (p?.GetValue("DisplayName") as string ?? "").Trim();
                                if (n == "" || p.GetValue("SystemComponent") is int s && s == 1 || p.GetValue("ParentKeyName") != null) continue;
                                trovati[n] = Tuple.Create(Categoria(n), n, p.GetValue("DisplayVersion") as string ?? "", p.GetValue("Publisher") as string ?? "");
                            }
                    }
                }
                catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
            }
        return trovati.Values.OrderBy(p => p.Item1 == "Altri programmi").ThenBy(p => p.Item1).ThenBy(p => p.Item2).ToList();
    }

    private static string Categoria(string nome)
    {
        string n = nome.ToLowerInvariant() + " ";
        return categorie.FirstOrDefault(c => c.Item2.Any(n.Contains))?.Item1 ?? "Altri programmi";
    }

    internal static string Leggi(string chiave, string valore)
    {
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(chiave))
                return k?.GetValue(valore) as string ?? "";
        }
        catch { return ""; }
    }
}
