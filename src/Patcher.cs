using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SeltaNix
{
    /// <summary>
    /// A patch szerverről lekéri a fájllistát, ellenőrzi a játék fájljait (CRC-32), letölti, ami eltér,
    /// a patcher új példányát pedig mellé teszi (valroRen.new), és indítja a játékot.
    /// </summary>
    public sealed class Patcher
    {
        public static string BaseUrl = "https://jatekszerver.example/patch/";
        public static string OwnExePath = Environment.ProcessPath;

        const string JatekExe = "dalnotra2.exe";
        const string CacheNev = "seltanix.cache";
        const int AlapMax = 4;
        static readonly HttpClient http = new HttpClient();

        public string GameDir;
        public bool DryRun;
        public int MaxDownloads;
        public Action<Progress> Report;

        /// <summary>Igaz, ha a letöltés a patcher új példányát is hozta (Path.ChangeExtension(OwnExePath, ".new")).</summary>
        public bool SelfUpdated;
        /// <summary>A szerveren nem talált (404) fájlok; minden letöltés elején kiürül.</summary>
        public readonly List<string> Kimaradt = new List<string>();

        /// <summary>Törli az előző önfrissítés után maradt régi patchert (OwnExePath + ".old").</summary>
        public static void CleanupOld()
        {
            string regi = OwnExePath + ".old";
            try
            {
                if (!File.Exists(regi)) return;
                File.SetAttributes(regi, FileAttributes.Normal);
                File.Delete(regi);
                Naplo.Ir("Regi patcher torolve: " + regi);
            }
            catch (Exception ex) { Naplo.Hiba("regi patcher torlese", ex); }
        }

        /// <summary>
        /// A futó exe-t .old-ra nevezi (Windows ezt megengedi), a .new-t a helyére teszi, és elindítja.
        /// </summary>
        public static void ApplySelfUpdate()
        {
            string uj = Path.ChangeExtension(OwnExePath, ".new");
            File.Move(OwnExePath, OwnExePath + ".old", true);
            File.Move(uj, OwnExePath);
            Naplo.Ir("Patcher lecserelve, ujrainditas: " + OwnExePath);
            Process.Start(new ProcessStartInfo(OwnExePath, (App.ArgSor + " --updated").Trim())
                { UseShellExecute = false, WorkingDirectory = App.GameDir })?.Dispose();
        }

        /// <summary>Letölti a patchlist.txt-t: soronként útvonal, CRC-32 (8 hex jegy) és méret, tabulátorral elválasztva.</summary>
        public async Task<List<PatchEntry>> FetchListAsync(CancellationToken ct)
        {
            Jelent(new Progress { Phase = "check", Title = "Kapcsolódás a szerverhez…", Detail = BaseUrl });
            string szoveg = await http.GetStringAsync(BaseUrl + "patchlist.txt", ct);
            var lista = new List<PatchEntry>();
            foreach (var sor in szoveg.Split('\n'))
            {
                if (sor.Trim().Length == 0) continue;
                var r = sor.TrimEnd('\r').Split('\t');
                lista.Add(new PatchEntry { Path = r[0], Crc = uint.Parse(r[1], NumberStyles.HexNumber),
                                           Size = long.Parse(r[2], CultureInfo.InvariantCulture) });
            }
            Naplo.Ir("Fajllista: " + lista.Count + " fajl, " + BaseUrl);
            return lista;
        }

        /// <summary>
        /// A hiányzó, más méretű vagy más CRC-jű fájlok. Ha a méret és a módosítás ideje egyezik a
        /// seltanix.cache soráéval, a CRC onnan jön; a gyorsítótár az ellenőrzés után újra íródik.
        /// </summary>
        public async Task<List<PatchEntry>> CheckAsync(List<PatchEntry> list, CancellationToken ct)
        {
            var kell = await Task.Run(() => Ellenoriz(list, ct), ct);
            Naplo.Ir("Ellenorzes kesz: " + kell.Count + " / " + list.Count + " fajl frissul");
            return kell;
        }

        List<PatchEntry> Ellenoriz(List<PatchEntry> list, CancellationToken ct)
        {
            // a gyorsítótár sorai: útvonal, méret, módosítás ideje (tick), CRC; a kulcs az első három
            string cacheUt = Path.Combine(GameDir, CacheNev);
            var regi = new Dictionary<string, uint>();
            try
            {
                if (File.Exists(cacheUt))
                    foreach (var sor in File.ReadAllLines(cacheUt))
                    {
                        int t = sor.LastIndexOf('\t');
                        if (t > 0 && uint.TryParse(sor.Substring(t + 1), NumberStyles.HexNumber, null, out uint c))
                            regi[sor.Substring(0, t)] = c;
                    }
            }
            catch (Exception ex) { Naplo.Hiba("cache olvasasa", ex); }

            var uj = new StringBuilder();
            var kell = new List<PatchEntry>();
            for (int i = 0; i < list.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var e = list[i];
                Jelent(new Progress { Phase = "check", Title = "Fájlok ellenőrzése…", Detail = e.Path,
                                      FileIndex = i + 1, FileCount = list.Count, Percent = 100.0 * (i + 1) / list.Count });
                var fi = new FileInfo(HelyiUt(e));
                if (!fi.Exists || fi.Length != e.Size) { kell.Add(e); continue; }
                string kulcs = e.Path + "\t" + fi.Length + "\t" + fi.LastWriteTimeUtc.Ticks;
                if (!regi.TryGetValue(kulcs, out uint crc)) crc = Crc(fi.FullName);
                uj.Append(kulcs).Append('\t').Append(crc.ToString("X8")).Append('\n');
                if (crc != e.Crc) kell.Add(e);
            }
            try { File.WriteAllText(cacheUt, uj.ToString()); }
            catch (Exception ex) { Naplo.Hiba("cache irasa", ex); }
            return kell;
        }

        /// <summary>Fut-e a játék (dalnotra2.exe); amíg fut, a fájljai nem írhatók.</summary>
        public bool JatekFut()
        {
            var futok = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(JatekExe));
            foreach (var p in futok) p.Dispose();
            return futok.Length > 0;
        }

        /// <summary>
        /// Letölti a fájlokat, legfeljebb MaxDownloads-ot egyszerre. A 404-es fájlok a Kimaradt listába
        /// kerülnek; minden más hiba kivételt dob, és a régi fájl érintetlen marad.
        /// </summary>
        public async Task DownloadAsync(List<PatchEntry> list, CancellationToken ct)
        {
            Kimaradt.Clear();
            var a = new Allapot { Ora = Stopwatch.StartNew(), Osszes = list.Sum(e => e.Size), Darab = list.Count };
            using (var sor = new SemaphoreSlim(MaxDownloads > 0 ? MaxDownloads : AlapMax))
                await Task.WhenAll(list.Select(async e =>
                {
                    await sor.WaitAsync(ct);
                    try { await Letolt(e, a, ct); }
                    finally { sor.Release(); }
                }));
            Naplo.Ir("Letoltes kesz: " + a.Kesz + " / " + list.Count + " fajl, kimaradt: " + Kimaradt.Count);
        }

        sealed class Allapot
        {
            public Stopwatch Ora;
            public long Osszes, Letoltve, UtolsoJelentes;
            public int Darab, Kesz;
        }

        async Task Letolt(PatchEntry e, Allapot a, CancellationToken ct)
        {
            string cel = HelyiUt(e);
            // a futó patchert nem írjuk felül: az új példány mellé kerül, és ApplySelfUpdate cseréli le
            bool sajat = string.Equals(Path.GetFullPath(cel), Path.GetFullPath(OwnExePath), StringComparison.OrdinalIgnoreCase);
            if (sajat) cel = Path.ChangeExtension(OwnExePath, ".new");
            string tmp = cel + ".letoltes";
            try
            {
                using (var valasz = await http.GetAsync(BaseUrl + e.Path, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (valasz.StatusCode == HttpStatusCode.NotFound)
                    {
                        lock (Kimaradt) Kimaradt.Add(e.Path);
                        Naplo.Ir("Kimaradt (404 a szerveren): " + e.Path);
                        return;
                    }
                    if (!valasz.IsSuccessStatusCode)
                        throw new IOException("HTTP " + (int)valasz.StatusCode + " " + valasz.ReasonPhrase);
                    Directory.CreateDirectory(Path.GetDirectoryName(cel));
                    var crc = new Crc32();
                    long meret = 0;
                    using (var be = await valasz.Content.ReadAsStreamAsync(ct))
                    using (var ki = File.Create(tmp))
                    {
                        var buf = new byte[81920];
                        int n;
                        while ((n = await be.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                        {
                            await ki.WriteAsync(buf, 0, n, ct);
                            crc.Append(buf.AsSpan(0, n));
                            meret += n;
                            Interlocked.Add(ref a.Letoltve, n);
                            Halad(a, e, false);
                        }
                    }
                    if (meret != e.Size || crc.GetCurrentHashAsUInt32() != e.Crc)
                        throw new InvalidDataException("a letöltött fájl mérete vagy CRC-je nem egyezik a listával");
                }
                if (File.Exists(cel)) File.SetAttributes(cel, FileAttributes.Normal);
                File.Move(tmp, cel, true);
            }
            catch (Exception ex)
            {
                try { File.Delete(tmp); } catch { }
                if (ex is OperationCanceledException) throw;
                throw new IOException(e.Path + ": " + ex.Message, ex);
            }
            if (sajat) SelfUpdated = true;
            Interlocked.Increment(ref a.Kesz);
            Naplo.Ir("Letoltve: " + e.Path + " (" + e.Size + " bajt)" + (sajat ? " -> " + cel : ""));
            Halad(a, e, true);
        }

        /// <summary>
        /// Letöltési állapot jelentése; adatdarabonként legfeljebb tizedmásodpercenként. A zár alatt
        /// a Seq sorrendje a letöltött bájtokét követi, így a kijelzés nem lép vissza.
        /// </summary>
        void Halad(Allapot a, PatchEntry e, bool fajlKesz)
        {
            Progress p;
            lock (a)
            {
                long most = a.Ora.ElapsedMilliseconds;
                if (!fajlKesz && most - a.UtolsoJelentes < 100) return;
                a.UtolsoJelentes = most;
                long kesz = Interlocked.Read(ref a.Letoltve);
                p = new Progress
                {
                    Phase = "download", Title = "Frissítés letöltése…", Detail = e.Path,
                    DoneBytes = kesz, TotalBytes = a.Osszes, Speed = most > 0 ? kesz * 1000.0 / most : 0,
                    FileIndex = a.Kesz, FileCount = a.Darab, Percent = a.Osszes > 0 ? 100.0 * kesz / a.Osszes : 100
                };
            }
            Jelent(p);
        }

        /// <summary>Elindítja a játékot; a Windows rendszergazdai jogot kér (elutasítás: Win32 hiba 1223).</summary>
        public void LaunchGame() { Indit(JatekExe); }

        /// <summary>A játék beállító programja (config.exe).</summary>
        public void OpenConfig() { Indit("config.exe"); }

        void Indit(string exe)
        {
            Naplo.Ir("Inditas: " + exe);
            Process.Start(new ProcessStartInfo(Path.Combine(GameDir, exe)) { UseShellExecute = true, WorkingDirectory = GameDir })?.Dispose();
        }

        string HelyiUt(PatchEntry e) { return Path.Combine(GameDir, e.Path.Replace('/', Path.DirectorySeparatorChar)); }

        static uint Crc(string ut)
        {
            var crc = new Crc32();
            using (var f = File.OpenRead(ut)) crc.Append(f);
            return crc.GetCurrentHashAsUInt32();
        }

        void Jelent(Progress p) { Report?.Invoke(p); }
    }

    public sealed class PatchEntry
    {
        public string Path;
        public uint   Crc;
        /// <summary>
        /// Size is in bytes, and Osszeg adds these sizes to show the download total.
        /// </summary>
        public long   Size;
    }

    public sealed class Progress
    {
        private static int szamlalo;
        /// <summary>
        /// Interlocked keeps Seq unique and increasing even when Progress objects are created on
        /// several threads. Mutat relies on this order.
        /// </summary>
        public readonly int Seq = Interlocked.Increment(ref szamlalo);

        public string Phase;        // "check" | "download" | "done" | "error"
        public string Title;        // főcím
        public string Detail;       // egy sornyi segédsor
        public double Percent;      // 0..100, teljes állapot
        public long   DoneBytes;    // csak letöltésnél
        public long   TotalBytes;
        public double Speed;        // bájt/mp
        public int    FileIndex;    // hányadik fájlnál tart
        public int    FileCount;
    }
}
