/*
 * Static run log: Indit is called once per run to move the previous log aside and write a header,
 * and Ir then appends timestamped lines under a shared lock. Hiba formats an exception into one
 * such line. If Indit fails, Ut stays null and every later write is skipped.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace SeltaNix
{
    /// <summary>
    /// A patcher saját naplója: minden futásnál olvashatóan felsorolja, mi történt.
    /// A hibák után ebből látszik, nem csak egy "hiba" felirat marad.
    ///
    /// Hova kerül: a játék mappájába (patcher_log.txt); az előző futás naplója patcher_log_elozo.txt lesz.
    /// Ha oda nem lehet írni, nem készül napló.
    /// </summary>
    public static class Naplo
    {
        public const string Nev = "patcher_log.txt";
        public const string ElozoNev = "patcher_log_elozo.txt";

        static string ut;
        /// <summary>
        /// One lock for all callers, so lines from parallel downloads do not interleave.
        /// </summary>
        static readonly object zar = new object();

        /// <summary>A napló elérési útja; null, ha nem sikerült megnyitni.</summary>
        public static string Ut { get { return ut; } }

        /// <summary>
        /// Megnyitja a naplót: az előzőt félreteszi, majd felírja a gép és a futás adatait.
        /// </summary>
        public static void Indit(string gameDir)
        {
            try
            {
                ut = Path.Combine(gameDir, Nev);
                string elozo = Path.Combine(gameDir, ElozoNev);
                // The previous log is replaced, so only one earlier run is kept.
                if (File.Exists(ut))
                {
                    if (File.Exists(elozo)) File.Delete(elozo);
                    File.Move(ut, elozo);
                }

                var sb = new StringBuilder();
                sb.AppendLine("=== DALRONIX patcher " + typeof(Naplo).Assembly.GetName().Version + " -- "
                              + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Windows: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64 bit)" : " (32 bit)"));
                sb.AppendLine("Rendszergazda: " + (RendszergazdaE() ? "IGEN" : "NEM"));
                sb.AppendLine("Patcher: " + Patcher.OwnExePath);
                sb.AppendLine("Jatek mappa: " + gameDir + (ProgramFilesE(gameDir) ? "  (Program Files alatt)" : ""));
                try
                {
                    var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameDir)));
                    // Shifting right by 20 divides by 1,048,576, e.g. 5,368,709,120 bytes free
                    // gives 5120 MB.
                    sb.AppendLine("Szabad hely: " + (di.AvailableFreeSpace >> 20) + " MB");
                }
                catch { }
                // Overwrites the file with the header; any failure in this method sets ut back to
                // null.
                File.WriteAllText(ut, sb.ToString(), Encoding.UTF8);
            }
            catch { ut = null; }
        }

        public static void Ir(string szoveg)
        {
            // Does nothing while no log is open.
            if (ut == null) return;
            try
            {
                lock (zar)
                    File.AppendAllText(ut, DateTime.Now.ToString("HH:mm:ss") + "  " + szoveg + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        public static void Hiba(string hol, Exception e)
        {
            if (e == null) { Ir("HIBA " + hol); return; }
            // Shown as 8 hex digits; a negative value prints in two's complement, e.g. -1 gives
            // FFFFFFFF.
            int hr = Marshal.GetHRForException(e);
            Ir("HIBA " + hol + ": " + e.GetType().Name + " (0x" + hr.ToString("X8") + ") "
               + e.Message.Replace("\r", " ").Replace("\n", " "));
        }

        /// <summary>Éppen rendszergazdaként fut-e a patcher.</summary>
        public static bool RendszergazdaE()
        {
            try
            {
                // Any failure reads as not administrator.
                using (var wi = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(wi).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Case-insensitive prefix test against both Program Files folders; empty folder paths are
        /// skipped, and errors give false.
        /// </summary>
        public static bool ProgramFilesE(string dir)
        {
            try
            {
                string ut = Path.GetFullPath(dir);
                foreach (var mappa in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                              Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                    if (!string.IsNullOrEmpty(mappa) && ut.StartsWith(mappa, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch { }
            return false;
        }
    }
}
