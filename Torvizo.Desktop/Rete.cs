using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Analisi della rete: le reti di questo PC, i dispositivi che rispondono al ping sulle sue reti /24 e il loro nome, dove si risolve.
/// </summary>
internal class Rete
{
    /// <summary>Reti /24 esaminate al massimo (un PC con VPN e macchine virtuali ne ha tante).</summary>
    private const int MaxReti = 4;
    /// <summary>Ping mandati insieme, e quanto si aspetta ciascuno.</summary>
    private const int PingInsieme = 64, AttesaPing = 700, AttesaNomi = 3000;

    private readonly Func<bool> annulla;
    private readonly Action<string> messaggio;

    public string Rapporto = "";
    public string CsvDispositivi = "";
    public int DispositiviTrovati;

    public Rete(Func<bool> annulla, Action<string> messaggio)
    {
        this.annulla = annulla;
        this.messaggio = messaggio;
    }

    private class Dispositivo
    {
        public string Ip, Nome = "", Mac = "", Rete;
        public bool Router, QuestoPc;
        public long Ms = -1;
    }

    public void Esegui()
    {
        messaggio("Analisi della rete…");
        var sb = new StringBuilder();
        string bordo = new string('=', 90);
        sb.AppendLine(bordo);
        sb.AppendLine(" ANALISI DELLA RETE");
        sb.AppendLine(bordo);
        sb.AppendLine(" Computer : " + Environment.MachineName);
        sb.AppendLine(" Data     : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("it-IT")));
        sb.AppendLine();
        sb.AppendLine(" LE RETI DI QUESTO PC");
        sb.AppendLine(" " + new string('-', 40));

        var dispositivi = new Dictionary<string, Dispositivo>();
        var router = new HashSet<string>();
        var reti = new List<string>();   // i primi tre numeri: «192.168.1»
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var prop = ni.GetIPProperties();
            var indirizzi = prop.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToList();
            if (indirizzi.Count == 0) continue;
            var gw = prop.GatewayAddresses.Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork).Select(g => g.Address.ToString()).ToList();
            string mac = string.Join("-", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            router.UnionWith(gw);
            sb.AppendLine(" ● " + ni.Name + (ni.Description != ni.Name ? "  (" + ni.Description + ")" : ""));
            sb.AppendLine("     Indirizzi : " + string.Join(", ", indirizzi));
            if (gw.Count > 0) sb.AppendLine("     Router    : " + string.Join(", ", gw));
            if (mac != "") sb.AppendLine("     MAC       : " + mac);
            foreach (string ip in indirizzi)
            {
                string rete = ip.Substring(0, ip.LastIndexOf('.'));
                if (!reti.Contains(rete)) reti.Add(rete);
                dispositivi[ip] = new Dispositivo { Ip = ip, Nome = Environment.MachineName, Mac = mac, Rete = rete + ".0/24", QuestoPc = true };
            }
        }
        if (reti.Count == 0) sb.AppendLine(" (nessuna rete IPv4 attiva)");
        sb.AppendLine();
        if (annulla()) throw new OperationCanceledException();

        // Ping a gruppi: ogni gruppo dura al massimo AttesaPing, e tra un gruppo e l'altro si guarda se annullare.
        foreach (string rete in reti.Take(MaxReti))
        {
            messaggio("Ricerca dei dispositivi sulla rete " + rete + ".0/24…");
            for (int da = 1; da < 255; da += PingInsieme)
            {
                if (annulla()) throw new OperationCanceledException();
                var gruppo = Enumerable.Range(da, Math.Min(PingInsieme, 255 - da)).Select(n => Risponde(rete + "." + n)).ToArray();
                Task.WaitAll(gruppo);
                foreach (var r in gruppo.Select(t => t.Result).Where(r => r != null))
                {
                    if (!dispositivi.TryGetValue(r.Item1, out var d))
                        dispositivi[r.Item1] = d = new Dispositivo { Ip = r.Item1, Rete = rete + ".0/24" };
                    d.Ms = r.Item2;
                }
            }
        }
        if (annulla()) throw new OperationCanceledException();
        messaggio("Nomi dei dispositivi trovati…");
        var nomi = dispositivi.Values.Where(d => !d.QuestoPc).Select(d => Task.Run(async () =>
        {
            try { d.Nome = (await Dns.GetHostEntryAsync(d.Ip)).HostName; } catch { }
        })).ToArray();
        // Un nome che non arriva in tempo resta vuoto.
        Task.WaitAll(nomi, AttesaNomi);

        // Un indirizzo si ordina come una versione di 4 numeri: 192.168.1.9 prima di 192.168.1.10.
        var elenco = dispositivi.Values.OrderBy(d => new Version(d.Ip)).ToList();
        foreach (var d in elenco)
        {
            d.Router = router.Contains(d.Ip);
            if (d.Nome == d.Ip) d.Nome = "";
        }
        DispositiviTrovati = elenco.Count;
        sb.AppendLine(" DISPOSITIVI TROVATI: " + elenco.Count);
        sb.AppendLine(" " + new string('-', 40));
        foreach (var d in elenco)
            sb.AppendLine(string.Format(" {0,-16} {1,-30} {2}", d.Ip, d.Nome,
                d.QuestoPc ? "[QUESTO PC]" : d.Router ? "[ROUTER]  " + d.Ms + " ms" : d.Ms + " ms"));
        Rapporto = sb.ToString();

        // Le colonne che Unione rilegge.
        var csv = new StringBuilder();
        csv.AppendLine("ip;nome_dns;mac;rete;router;questo_pc;tipo_probabile");
        foreach (var d in elenco)
            csv.AppendLine(string.Join(";", d.Ip, d.Nome, d.Mac, d.Rete, d.Router ? "sì" : "no", d.QuestoPc ? "sì" : "no",
                d.QuestoPc ? "Questo PC" : d.Router ? "Router" : "Sconosciuto"));
        CsvDispositivi = csv.ToString();
    }

    /// <summary>L'indirizzo e il tempo di risposta, o null se non risponde.</summary>
    private static async Task<Tuple<string, long>?> Risponde(string ip)
    {
        try
        {
            using (var p = new Ping())
            {
                var r = await p.SendPingAsync(ip, AttesaPing);
                return r.Status == IPStatus.Success ? Tuple.Create(ip, r.RoundtripTime) : null;
            }
        }
        catch { return null; }
    }
}
