using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static System.Math;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Torvizo.Shared
{
    /// <summary>La copia in esecuzione che verifica gli aggiornamenti e si sostituisce (Windows).</summary>
    public static class SelfUpdate
    {
        /// <summary>Dove si controllano le nuove versioni (sempre HTTPS).</summary>
        public const string BaseUrl = "https://updates.example/helper/";

        /// <summary>Chiave di controllo delle versioni (ECDSA P-256, SPKI in base64).</summary>
        public const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVyVmLcFh9ba+kdi+JY834gLfO1hcEph9oTUR6RpjVvJ28A70ZRy6SNaXM3yAPLhIge66txgO4vuobQfkx/y3AA==";

        /// <summary>Etichetta del manifesto: un manifesto firmato per un altro
        /// scopo non è una nuova versione del servizio.</summary>
        public const string TechnicianTag = "torvizo-helper-tecnico-v1";
        /// <summary>
        /// The tag is the first line of the signed text, so a manifest signed under one tag fails
        /// verification under the other.
        /// </summary>
        public const string ServerTag = "torvizo-helper-server-v1";
        /// <summary>Etichetta del manifesto di Torvizo Helper, sui PC dei clienti.</summary>
        public const string HelperTag = "torvizo-helper-v1";
        /// <summary>
        /// 400 MiB, i.e. 419,430,400 bytes, the largest Size a manifest may declare.
        /// </summary>
        const long MaxSize = 400L << 20;

        /// <summary>La parte del manifesto che viene firmata: ogni campo è in
        /// una riga propria e il file è scelto nel campo che conta, così il
        /// manifesto dell’una non vale per l’altra.</summary>
        public static string SigningText(string tag, string version, string date, string file,
            string sha256, long size) => string.Join("\n", new object[]
        {
            tag, version, date, "windows=" + file + "|" + sha256.ToLowerInvariant() + "|" + size,
        });

        /// <summary>Il numero di versione senza il campo delle revisioni di
        /// Windows: «.0» non rende un aggiornamento maggiore.</summary>
        public static Version Normalize(Version v) => new(v.Major, v.Minor, Max(v.Build, 0));

        /// <summary>Da quello che si legge dal manifesto con un’etichetta
        /// sbagliata, o non firmato, non ci si fida.</summary>
        public static Info? Parse(string json, string tag, string publicKeyBase64 = PublicKeyBase64)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                // GetProperty throws KeyNotFoundException for a missing field and GetString throws
                // InvalidOperationException for a non-string; both are caught below and yield
                // null.
                var v = r.GetProperty("version").GetString() ?? "";
                // "date" is optional; when absent it is signed as an empty line.
                var d = r.TryGetProperty("date", out var de) ? de.GetString() ?? "" : "";
                var w = r.GetProperty("windows");
                var file = w.GetProperty("file").GetString() ?? "";
                // Lowercased before verifying, matching the lowercasing in SigningText, so either
                // hex case verifies.
                var sha = (w.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
                var size = w.GetProperty("size").GetInt64();
                var sig = Convert.FromBase64String(r.GetProperty("signature").GetString() ?? "");
                using var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
                if (!ec.VerifyData(Encoding.UTF8.GetBytes(SigningText(tag, v, d, file, sha, size)), sig, HashAlgorithmName.SHA256))
                    return null;
                // The file name is appended to BaseUrl on download. Allowing only letters, digits,
                // ".", "_", "-" and no ".." keeps it a single name ending in ".exe".
                if (!Regex.IsMatch(file, @"^[A-Za-z0-9._-]{1,100}\.exe$") || file.Contains("..")
                    || !Regex.IsMatch(sha, "^[0-9a-f]{64}$") || size <= 0 || size > MaxSize
                    || !Version.TryParse(v, out var ver))
                    return null;
                return new Info(Normalize(ver), file, sha, size);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException
                or InvalidOperationException or FormatException or CryptographicException)
            {
                return null;
            }
        }

        /// <summary>Una versione più recente, se c’è (null altrimenti).</summary>
        public static async Task<Info?> CheckAsync(HttpClient http, string manifestName, string tag,
            Version installed, CancellationToken cancel)
        {
            // Il parametro cambia di minuto in minuto: si risponde subito a una
            // versione nuova uscita da poco.
            var json = await http.GetStringAsync($"{BaseUrl}{manifestName}?t={DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute}", cancel);
            var info = Parse(json, tag);
            // Only a strictly newer normalized version is returned; equal, older or unverifiable
            // manifests give null.
            return info != null && info.Version > Normalize(installed) ? info : null;
        }

        /// <summary>Scarica il nuovo programma in un file accanto, controlla che
        /// sia quello firmato, e lo mette al suo posto. Il vecchio resta come
        /// «.old»: Windows non elimina un programma in esecuzione, e
        /// <see cref="CleanupOld"/> lo toglie in seguito.</summary>
        public static async Task InstallAsync(HttpClient http, Info info, string exePath,
            CancellationToken cancel)
        {
            var dir = Path.GetDirectoryName(exePath)!;
            // The download sits in the same folder as the program, so the final File.Move stays on
            // one volume.
            var download = Path.Combine(dir, Path.GetFileName(exePath) + ".nuovo");
            var old = exePath + ".old";
            try
            {
                using (var response = await http.GetAsync(BaseUrl + info.File,
                    HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    response.EnsureSuccessStatusCode();
                    using var source = await response.Content.ReadAsStreamAsync(cancel);
                    // FileMode.Create truncates a ".nuovo" left by an interrupted earlier run.
                    using var target = new FileStream(download, FileMode.Create, FileAccess.Write, FileShare.None);
                    var buffer = new byte[64 * 1024];
                    long total = 0;
                    int n;
                    while ((n = await source.ReadAsync(buffer, cancel)) > 0)
                    {
                        total += n;
                        // The check comes before writing, so the file on disk never exceeds Size
                        // even if the server sends more.
                        if (total > info.Size) throw new IOException("File dell'aggiornamento più grande del previsto.");
                        await target.WriteAsync(buffer.AsMemory(0, n), cancel);
                    }
                }
                // Si verifica anche quello che si è appena scaricato: un file
                // diverso da quello firmato (o interrotto a metà) non prende il
                // posto del programma in uso.
                using (var check = File.OpenRead(download))
                    if (check.Length != info.Size
                        || !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(check, cancel)),
                            info.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("File dell'aggiornamento diverso da quello firmato.");
                // File.Move fails when the target exists, so an earlier ".old" goes first. If it
                // is still locked, Delete throws and the update stops before the running program
                // is touched.
                if (File.Exists(old)) File.Delete(old);
                File.Move(exePath, old);
                try
                {
                    File.Move(download, exePath);
                }
                catch
                {
                    // If the new file cannot be moved in, the old one returns to its path before
                    // the error is rethrown.
                    File.Move(old, exePath);
                    throw;
                }
            }
            finally
            {
                try
                {
                    // Runs on every outcome. After a successful move the file is gone and
                    // File.Delete does nothing. Errors are swallowed so they never replace the
                    // exception already in flight.
                    File.Delete(download);
                }
                catch
                {
                }
            }
        }

        /// <summary>Tolto il «.old» lasciato dall’aggiornamento precedente,
        /// quando non è più in uso.</summary>
        public static void CleanupOld(string exePath)
        {
            try
            {
                // Errors are ignored: the ".old" may still be running, and a later call tries
                // again.
                File.Delete(exePath + ".old");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Built only from verified fields, with Version normalized and Sha256 lowercase.
        /// </summary>
        public sealed record Info(Version Version, string File, string Sha256, long Size);
    }
}
