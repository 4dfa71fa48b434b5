/*
 * Merges several opened analyses, each a file path paired with a map of named text contents, into
 * one combined report. Scrivi first reads each "_riepilogo.ini" into a Pc and builds an IP-to-name
 * map, because the device pass needs it to label addresses that belong to other analysed PCs. It
 * then appends sections in order: PCs grouped by name, network devices merged by IP, programs
 * grouped by category and entry, and questionnaires copied verbatim. The text report and, when
 * devices exist, a semicolon CSV are written into the target folder, and their paths are returned.
 * Campi, Val, NumIp and Etichetta are helpers shared by these passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal static class Unione
{
    /// <summary>
    /// Used only to format the creation date in the report header.
    /// </summary>
    private static readonly System.Globalization.CultureInfo it = new System.Globalization.CultureInfo("it-IT");

    /// <summary>
    /// One opened analysis: its source path, display name, summary keys (looked up
    /// case-insensitively) and the contents map it came with.
    /// </summary>
    private class Pc
    {
        public string File;
        public string Nome;
        public Dictionary<string, string> Dati = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Contenuto;
        /// <summary>
        /// Missing keys give "" rather than null, so callers test against "".
        /// </summary>
        public string Get(string k) { string v; return Dati.TryGetValue(k, out v) ? v : ""; }
    }

    /// <summary>
    /// Each tuple holds the file path in Item1 and the entry-name-to-text map in Item2. The output
    /// file names carry the time only down to the second, so two calls in the same second write to
    /// the same paths.
    /// </summary>
    public static List<string> Scrivi(List<Tuple<string, Dictionary<string, string>>> aperti, string cartella)
    {
        // 1. dati riepilogo di ogni PC
        var pcs = new List<Pc>();
        foreach (var coppia in aperti)
        {
            var p = new Pc { File = coppia.Item1, Contenuto = coppia.Item2 };
            string riepilogo;
            // Only the first '=' splits a line, so values may contain '='. Lines without '=' or
            // starting with it are skipped, and a repeated key keeps its last value, e.g. "cpu =
            // i5" stores "cpu" -> "i5".
            if (coppia.Item2.TryGetValue("_riepilogo.ini", out riepilogo))
                foreach (var riga in riepilogo.Replace("\r\n", "\n").Split('\n'))
                {
                    int uguale = riga.IndexOf('=');
                    if (uguale > 0)
                        p.Dati[riga.Substring(0, uguale).Trim()] = riga.Substring(uguale + 1).Trim();
                }
            p.Nome = p.Get("nome") != "" ? p.Get("nome") : Path.GetFileNameWithoutExtension(coppia.Item1);
            pcs.Add(p);
        }

        // dispositivi riconosciuti come analizzati (ip -> nome coi cui si presenta il pc)
        var pcPerIp = new Dictionary<string, string>();
        // "ip" may list several comma-separated addresses; if two PCs claim the same one, the
        // later PC in the list wins.
        foreach (var pc in pcs)
            foreach (string ip in pc.Get("ip").Split(',').Select(v => v.Trim()).Where(v => v != ""))
                pcPerIp[ip] = pc.Nome;

        // 2. rapporto unico
        var r = new StringBuilder();
        string bordo = new string('=', 90);
        r.AppendLine(bordo);
        r.AppendLine(" RAPPORTO UNICO DI " + pcs.Count + " ANALISI");
        r.AppendLine(bordo);
        r.AppendLine(" Creato il " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", it) + " dalla versione server.");
        r.AppendLine(" I rapporti completi di ogni PC sono nei file .txt con il nome del file .analisi.");
        r.AppendLine();
        r.AppendLine(" PC ANALIZZATI");
        r.AppendLine(Linea());
        // un PC analizzato più volte diventa UN solo blocco (con i dati dell'analisi migliore)
        foreach (var gruppo in pcs.GroupBy(p => p.Nome, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key))
        {
            // The block shows one analysis: those whose "contenuto" contains lowercase "pc" come
            // first, then the highest "data", compared as text and not as a date.
            Pc p = gruppo.OrderByDescending(x => x.Get("contenuto").Contains("pc")).ThenByDescending(x => x.Get("data")).First();
            r.AppendLine(" ● " + p.Nome + "   (utente " + p.Get("utente")
                + ", analisi del " + p.Get("data") + ", contenuto: " + p.Get("contenuto") + ")"
                + (gruppo.Count() > 1 ? "   — analizzato " + gruppo.Count() + " volte" : ""));
            // Fixed display order; keys with empty values are left out and labels are padded to 14
            // characters.
            foreach (string k in new[] { "modello", "eta", "cpu", "ram", "dischi", "spazio", "windows", "aggiornamento", "antivirus", "dominio", "microsoft365", "cloud", "posta", "ip" })
                if (p.Get(k) != "") r.AppendLine("     " + String.Format("{0,-14} {1}", Etichetta(k), p.Get(k)));
            // Every file in the group is listed, not just the one whose data is shown.
            foreach (var g in gruppo) r.AppendLine("     file          " + Path.GetFileName(g.File));
            r.AppendLine();
        }

        // 3. rete: unione dei dati di rete trovati su tutti i PC
        var dispositiviTutti = new Dictionary<string, Dictionary<string, string>>();
        var vistoDa = new Dictionary<string, SortedSet<string>>();
        var colonneTutte = new List<string>();
        foreach (Pc p in pcs)
        {
            string csv;
            if (!p.Contenuto.TryGetValue("_rete_dispositivi.csv", out csv)) continue;
            // Blank lines are dropped first, so a header plus at least one data row are needed.
            var righe = csv.Replace("\r\n", "\n").Split('\n').Where(y => y.Trim() != "").ToList();
            if (righe.Count < 2) continue;
            var colonne = Campi(righe[0]);
            // Keeps the first-seen column order across all CSVs; this list later becomes the
            // header of the exported CSV.
            foreach (string colonna in colonne) if (!colonneTutte.Contains(colonna)) colonneTutte.Add(colonna);
            foreach (string x in righe.Skip(1))
            {
                var v = Campi(x);
                var d = new Dictionary<string, string>();
                // Fields beyond the header are ignored, and columns a short row lacks stay absent,
                // which Val reads as "".
                for (int i = 0; i < colonne.Count && i < v.Count; i++) d[colonne[i]] = v[i];
                string ip;
                // The IP string is the merge key and is matched exactly, so rows without it cannot
                // be merged and are skipped.
                if (!d.TryGetValue("ip", out ip) || ip == "") continue;
                // A row the PC marked as itself takes that PC's name; otherwise an IP found in any
                // PC's summary marks the device as that analysed PC.
                if (Val(d, "questo_pc") == "sì") { d["tipo_probabile"] = "PC analizzato (" + p.Nome + ")"; d["nome_netbios"] = p.Nome; }
                else { string name; if (pcPerIp.TryGetValue(ip, out name)) d["tipo_probabile"] = "PC analizzato (" + name + ")"; }
                // The first sighting stores this row's dictionary as is, and later sightings merge
                // into it.
                if (!dispositiviTutti.ContainsKey(ip)) { dispositiviTutti[ip] = d; vistoDa[ip] = new SortedSet<string>(); }
                else
                {
                    // unisco le informazioni di PC diversi sullo stesso IP
                    var old = dispositiviTutti[ip];
                    foreach (var kv in d)
                    {
                        string precedente = Val(old, kv.Key);
                        // A non-empty new value replaces the stored one only when the stored value
                        // is empty or a placeholder, e.g. stored mac "" is filled in, but stored
                        // router "sì" is not replaced by "no". A "PC analizzato" type always
                        // overrides.
                        bool aggiorna = precedente == "" || precedente == "Sconosciuto" || precedente == "no" || precedente.StartsWith("nessuna") || precedente.StartsWith("elenco");
                        if (!string.IsNullOrEmpty(kv.Value) && (aggiorna || kv.Key == "tipo_probabile" && kv.Value.StartsWith("PC analizzato")))
                            old[kv.Key] = kv.Value;
                    }
                }
                // The set is sorted, so a PC seeing the same IP twice is listed once.
                vistoDa[ip].Add(p.Nome);
            }
        }
        if (dispositiviTutti.Count > 0)
        {
            r.AppendLine(" RETI E DISPOSITIVI (unione di quello che ha visto ogni PC): " + dispositiviTutti.Count + " dispositivi");
            r.AppendLine(Linea());
            // Devices without a "rete" value fall into the "" group, printed as "?".
            foreach (var gruppoRete in dispositiviTutti.GroupBy(d => Val(d.Value, "rete"), StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key))
            {
                var nomiPc = gruppoRete.SelectMany(d => vistoDa[d.Key]).Distinct().OrderBy(x => x);
                r.AppendLine(" ── Rete " + (gruppoRete.Key == "" ? "?" : gruppoRete.Key) + ": " + gruppoRete.Count() + " dispositivi (vista da " + string.Join(", ", nomiPc) + ") ──");
                // Type counts are printed most frequent first.
                foreach (var tipo in gruppoRete.GroupBy(d => Val(d.Value, "tipo_probabile")).OrderByDescending(t => t.Count()))
                    r.AppendLine("     " + String.Format("{0,-38} {1,3}", tipo.Key, tipo.Count()));
                r.AppendLine();
                foreach (var dev in gruppoRete.OrderBy(d => NumIp(d.Key)))
                {
                    var v = dev.Value;
                    r.AppendLine(" ● " + dev.Key + "   " + Val(v, "tipo_probabile") + (Val(v, "router") == "sì" ? "   [ROUTER]" : ""));
                    // NetBIOS and DNS names are shown once when they differ only in case.
                    var nomi = new[] { Val(v, "nome_netbios"), Val(v, "nome_dns") }.Where(n => n != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (nomi.Count > 0) r.AppendLine("     Nome: " + string.Join("  /  ", nomi) + (Val(v, "gruppo") != "" ? "   (gruppo " + Val(v, "gruppo") + ")" : ""));
                    if (Val(v, "mac") != "") r.AppendLine("     MAC: " + Val(v, "mac"));
                    foreach (string k in new[] { "upnp", "snmp", "titolo_web", "servizi", "condivisioni" })
                        if (Val(v, k) != "") r.AppendLine("     " + Etichetta(k) + ": " + Val(v, k));
                    r.AppendLine("     Visto da: " + string.Join(", ", vistoDa[dev.Key]));
                    r.AppendLine();
                }
            }
        }

        // 4. programmi importanti: unione di quelli trovati su tutti i PC
        var programmiTutti = new SortedDictionary<string, SortedDictionary<string, SortedSet<string>>>();
        foreach (Pc p in pcs)
        {
            string csv;
            if (!p.Contenuto.TryGetValue("_pc_programmi.csv", out csv)) continue;
            // The first line is skipped as the header before blank lines are removed, so it must
            // be the header.
            foreach (var x in csv.Replace("\r\n", "\n").Split('\n').Skip(1).Where(y => y.Trim() != ""))
            {
                var v = Campi(x);
                // Rows with fewer than two fields and the "Driver", "Altri programmi" and
                // "Browser" categories are left out.
                if (v.Count < 2 || v[0].StartsWith("Driver") || v[0] == "Altri programmi" || v[0] == "Browser") continue;
                if (!programmiTutti.ContainsKey(v[0])) programmiTutti[v[0]] = new SortedDictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
                if (!programmiTutti[v[0]].ContainsKey(v[1])) programmiTutti[v[0]][v[1]] = new SortedSet<string>();
                programmiTutti[v[0]][v[1]].Add(p.Nome);
            }
        }
        if (programmiTutti.Count > 0)
        {
            r.AppendLine(" PROGRAMMI IMPORTANTI E SU QUALI PC SONO");
            r.AppendLine(Linea());
            foreach (var g in programmiTutti)
            {
                r.AppendLine(" ■ " + g.Key);
                foreach (var s in g.Value)
                    r.AppendLine("     " + s.Key + "   → " + string.Join(", ", s.Value));
                r.AppendLine();
            }
        }

        // 5. questionari copiati integralmente
        List<Pc> questionari = pcs.Where(p => p.Contenuto.ContainsKey("_questionario.txt")).ToList();
        r.AppendLine(" QUESTIONARI: " + (questionari.Count > 0 ? questionari.Count + " (" + string.Join(", ", questionari.Select(p => p.Nome)) + ")" : "nessuno compilato"));
        r.AppendLine(Linea());
        foreach (Pc p in questionari) r.AppendLine(p.Contenuto["_questionario.txt"]);
        r.AppendLine(bordo);

        // 6. salvataggio
        string baseName = "unione_" + pcs.Count + "_analisi_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var creati = new List<string>();
        // The true flag makes the files start with a UTF-8 byte order mark.
        var utf8 = new UTF8Encoding(true);
        string percorsoBase = Path.Combine(cartella, baseName + ".txt");
        File.WriteAllText(percorsoBase, r.ToString(), utf8);
        creati.Add(percorsoBase);

        // CSV di tutti i dispositivi visti, per i programmi per fogli di calcolo
        if (dispositiviTutti.Count > 0)
        {
            var csvTutti = new StringBuilder();
            // Adds the column to the shared list, and the loop below writes it into each device
            // dictionary.
            if (!colonneTutte.Contains("visto_da")) colonneTutte.Add("visto_da");
            csvTutti.AppendLine(string.Join(";", colonneTutte));
            foreach (var d in dispositiviTutti.OrderBy(d => NumIp(d.Key)))
            {
                d.Value["visto_da"] = string.Join(", ", vistoDa[d.Key]);
                // Every field is quoted with inner quotes doubled, e.g. a"b becomes "a""b", which
                // Campi reads back unchanged.
                csvTutti.AppendLine(string.Join(";", colonneTutte.Select(k => "\"" + Val(d.Value, k).Replace("\"", "\"\"") + "\"")));
            }
            string percorsoCsv = Path.Combine(cartella, baseName + "_dispositivi.csv");
            File.WriteAllText(percorsoCsv, csvTutti.ToString(), utf8);
            creati.Add(percorsoCsv);
        }
        return creati;
    }

    // ---------------------------------------------------------------
    private static string Etichetta(string k)
    {
        switch (k)
        {
            // Unknown keys are returned unchanged as their own label.
            case "eta": return "età"; case "cpu": return "processore"; case "ram": return "memoria";
            case "microsoft365": return "Microsoft 365"; case "titolo_web": return "Pagina web";
            case "upnp": return "UPnP"; case "snmp": return "SNMP"; case "servizi": return "Servizi";
            case "condivisioni": return "Cartelle condivise"; case "aggiornamento": return "ultimo agg.";
            default: return k;
        }
    }

    /// <summary>
    /// A missing key or a null value both give "".
    /// </summary>
    private static string Val(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? (v ?? "") : ""; }

    private static uint NumIp(string ip)
    {
        System.Net.IPAddress indirizzo;
        if (!System.Net.IPAddress.TryParse(ip, out indirizzo)) return 0;
        var a = indirizzo.GetAddressBytes();
        return a.Length == 4 ? ((uint)a[0] << 24) | ((uint)a[1] << 16) | ((uint)a[2] << 8) | a[3] : 0;
    }

    /// <summary>Divide una riga CSV in campi, rispettando le virgolette.</summary>
    public static List<string> Campi(string riga)
    {
        // Splits on ';', not ','. Quotes toggle quoted mode, and a doubled quote inside it yields
        // one quote, so a;"b;c";"d""e" gives a, b;c and d"e. At least one field is always
        // returned, and a trailing ';' adds an empty field.
        var campi = new List<string>();
        var corrente = new StringBuilder();
        bool dentro = false;
        for (int i = 0; i < riga.Length; i++)
        {
            char c = riga[i];
            if (dentro)
            {
                if (c == '"') { if (i + 1 < riga.Length && riga[i + 1] == '"') { corrente.Append('"'); i++; } else dentro = false; }
                else corrente.Append(c);
                continue;
            }
            if (c == '"') { dentro = true; continue; }
            if (c == ';') { campi.Add(corrente.ToString()); corrente.Clear(); continue; }
            corrente.Append(c);
        }
        campi.Add(corrente.ToString());
        return campi;
    }

    /// <summary>
    /// Separator drawn under each section heading, shorter than the 90-character border.
    /// </summary>
    private static string Linea() { return " " + new string('-', 40); }
}
