/*
 * Reads the command-line options into static fields that other code uses, such as the game folder,
 * check-only mode, download limit and base URL. It then rebuilds the argument list so it can
 * restart itself. Two restarts are possible: first as administrator through the "runas" verb, then
 * from the target folder when the patcher was started from a foreign place and no --dir was given.
 * Each restart calls Shutdown and returns, so this instance does no more work. Otherwise it
 * remembers the folder, starts the log, removes a stale valroRen.new and cleans up before normal
 * startup continues.
 */
using System;
using System.IO;
using System.Windows;

namespace SeltaNix;

public partial class App : Application
{
    /// <summary>
    /// Starts as the running exe's folder; --dir replaces it with a full path.
    /// </summary>
    public static string GameDir = "";
    public static bool DryRun;
    /// <summary>
    /// Stays 0 when --max is missing; int.TryParse also writes 0 when the value is not a number.
    /// </summary>
    public static int MaxDownloads;
    public static string ArgSor = "";

    protected override void OnStartup(StartupEventArgs e)
    {
        GameDir = Path.GetDirectoryName(Patcher.OwnExePath)!;
        var args = e.Args;
        for (int i = 0; i < args.Length; i++)
        {
            // A value option only takes the next argument if one exists, and ++i skips that value,
            // so a trailing "--dir" with nothing after it is ignored.
            if (args[i] == "--dir" && i + 1 < args.Length) GameDir = Path.GetFullPath(args[++i]);
            else if (args[i] == "--check") DryRun = true;
            else if (args[i] == "--max" && i + 1 < args.Length) int.TryParse(args[++i], out MaxDownloads);
            else if (args[i] == "--url" && i + 1 < args.Length)
            {
                Patcher.BaseUrl = args[++i];
                // Adds a trailing slash so that names appended later land under this path.
                if (!Patcher.BaseUrl.EndsWith("/")) Patcher.BaseUrl += "/";
            }
        }
        {
            var sb = new System.Text.StringBuilder();
            // Drops --updated and wraps every other argument in quotes so values with spaces
            // survive. For example, --dir and D:\My Games become "--dir" "D:\My Games".
            foreach (var a in args)
                if (a != "--updated") sb.Append('"').Append(a).Append("\" ");
            ArgSor = sb.ToString().Trim();
        }

        try { Directory.CreateDirectory(GameDir); }
        catch { }

        // ha nem rendszergazdaként fut, újraindítjuk magunkat "Rendszergazdaként"
        if (!Naplo.RendszergazdaE() && Array.IndexOf(args, "--elevated") < 0)
        {
            try
            {
                // Adds --elevated so the new instance does not try to elevate again.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Patcher.OwnExePath, (ArgSor + " --elevated").Trim())
                {
                    UseShellExecute = true, Verb = "runas", WorkingDirectory = GameDir
                });
                Shutdown();
                return;
            }
            catch (System.ComponentModel.Win32Exception) // elutasította az UAC-ot
            {
                // After a declined UAC prompt the patcher keeps running unelevated, and it warns
                // only when GameDir cannot be written.
                if (!Irhato(GameDir))
                    MessageBox.Show("A frissítéshez rendszergazdai jog kell.\n\nIndítsd újra a patchert, és a megjelenő kérdésre (\"Engedélyezed, hogy az alkalmazás módosításokat hajtson végre?\") válaszolj IGEN-nel.", "DALNOTRA2 frissítő",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Ha idegen helyről (letöltések, asztal, temp, gyökér) indult, a játékot a célmappába telepítjük, és onnan indítjuk el.
        // (--dir megadásakor ez elmarad)
        if (Array.IndexOf(args, "--dir") < 0 && JatekHely.IdegenMappa(GameDir))
        {
            string cel = JatekHely.CelMappa();
            try
            {
                MessageBox.Show((JatekHely.JatekVanBenne(cel)
                        ? "A játék már telepítve van itt, ezt frissítjük:\n\n" + cel
                        : "A játék nem a letöltés helyére települ, hanem ide:\n\n" + cel)
                    + "\n\nAz Asztalon létrehoztunk egy „DALNOTRA2” parancsikont: legközelebb azzal indítsd a játékot.\n(A most letöltött patchert utána nyugodtan törölheted.)", "DALNOTRA2 frissítő",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Athelyez either returns true or throws, so success always ends this instance
                // after starting the copy in the target folder.
                if (JatekHely.Athelyez(cel, ArgSor)) { Shutdown(); return; }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nem sikerült a játékot ide telepíteni:\n" + cel + "\n\n" + ex.Message + "\n\nMásold a patchert egy külön mappába (pl. C:\\DALNOTRA2), és onnan indítsd.",
                    "DALNOTRA2 frissítő", MessageBoxButton.OK, MessageBoxImage.Warning);
                // On failure it quits rather than patching into the foreign folder.
                Shutdown();
                return;
            }
        }

        // a játék mappáját megjegyezzük a következő indításokhoz
        if (Array.IndexOf(args, "--dir") < 0)
            JatekHely.Megjegyez(GameDir);

        Naplo.Indit(GameDir);
        ElavultUjPatcherTorles();
        Patcher.CleanupOld();
        base.OnStartup(e);
    }

    /// <summary>
    /// Törli a játék mappájából az valroRen.new fájlt, ha a verziója nem olvasható, vagy régebbi a futó patchernél.
    /// </summary>
    private static void ElavultUjPatcherTorles()
    {
        try
        {
            string ujExe = Path.Combine(GameDir, "valroRen.new");
            if (!File.Exists(ujExe)) return;
            var most = typeof(App).Assembly.GetName().Version;
            Version? ott = null;
            try
            {
                var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(ujExe);
                ott = new Version(vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart, vi.FilePrivatePart);
            }
            catch { }
            if (ott == null || ott < most)
            {
                // Clears read-only and other attributes so File.Delete does not fail on them.
                File.SetAttributes(ujExe, FileAttributes.Normal);
                File.Delete(ujExe);
                Naplo.Ir("Elavult valroRen.new (" + (ott?.ToString() ?? "?") + ") torolve, hogy a kliens ne csereljen vissza");
            }
        }
        catch (Exception ex) { Naplo.Hiba("elavult .new torlese", ex); }
    }

    private static bool Irhato(string dir)
    {
        try
        {
            // Writes and deletes a probe file, and any exception counts as not writable.
            string t = Path.Combine(dir, "seltanix.irasproba");
            File.WriteAllText(t, "x"); File.Delete(t);
            return true;
        }
        catch { return false; }
    }
}
