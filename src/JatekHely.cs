using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SeltaNix;

/// <summary>
/// Ha a patchert idegen helyről (letöltések, asztal, temp, meghajtó gyökere) indítják, a játékot a célmappába telepítjük,
/// az Asztalra DALNOTRA2 parancsikont teszünk, és onnan indítjuk el a patchert.
/// </summary>
public static class JatekHely
{
    private const string RegKulcs = @"Software\DALNOTRA2";
    private const string RegErtek = "JatekMappa";
    private const string AlapTelepito = "Dalnotra patcher";
    private const string UjMappaNev = "DALNOTRA2";
    private const string ParancsikonNev = "DALNOTRA2.lnk";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

    /// <summary>Van-e már játék a mappában (dalnotra2.exe vagy pack mappa)?</summary>
    public static bool JatekVanBenne(string dir)
    {
        try { return File.Exists(Path.Combine(dir, "dalnotra2.exe")) || Directory.Exists(Path.Combine(dir, "pack")); }
        catch { return false; }
    }

    /// <summary>
    /// Idegen helyen van-e a mappa (meghajtó gyökere, temp, letöltések, asztal, dokumentumok, felhasználói profil)?
    /// </summary>
    public static bool IdegenMappa(string dir)
    {
        try
        {
            // A folder that already holds the game is never foreign, so an install under Downloads
            // is updated in place.
            if (JatekVanBenne(dir)) return false;         // telepítve van: azt frissítjük, nem lapátoljuk el
            string d = Norm(dir);
            // Norm strips the trailing backslash, so "D:\" becomes "D:". That matches its root
            // "D:\" trimmed to "D:".
            if (Path.GetPathRoot(d).TrimEnd('\\').Equals(d, StringComparison.OrdinalIgnoreCase)) return true; // meghajtó gyökere
            string temp = Norm(Path.GetTempPath());
            // The backslash in the prefix stops "C:\Temp2" from matching temp "C:\Temp".
            if (d.Equals(temp, StringComparison.OrdinalIgnoreCase) || d.StartsWith(temp + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            // Letöltések / Asztal / Dokumentumok / profil
            string[] gyanus = { Letoltesek(), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
            // Only exact matches count, so a subfolder such as Downloads\Game is not foreign.
            // Empty results from GetFolderPath are skipped.
            foreach (var g in gyanus)
                if (!string.IsNullOrEmpty(g) && d.Equals(Norm(g), StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        // An exception also lands here, which means no move.
        return false;
    }

    /// <summary>A telepítés célmappája:
    /// 1. a registryben megjegyzett mappa, ha van benne játék
    /// 2. Program Files (x86) / Program Files alatti telepítés, ha van benne játék
    /// 3. különben a Windows meghajtójának gyökerében az DALNOTRA2 mappa</summary>
    public static string CelMappa()
    {
        // 1) a megjegyzett mappa
        try
        {
            using var kulcs = Registry.CurrentUser.OpenSubKey(RegKulcs);
            if (kulcs?.GetValue(RegErtek) is string mentett && !string.IsNullOrEmpty(mentett)
                && JatekVanBenne(mentett) && !IdegenMappa(mentett))
                return mentett;
        }
        catch { }
        // 2) Program Files (x86) és Program Files
        foreach (var n in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            try
            {
                string konyvtar = Environment.GetFolderPath(n);
                if (string.IsNullOrEmpty(konyvtar)) continue;
                string jelolt = Path.Combine(konyvtar, AlapTelepito);
                // Program Files is chosen only if the game is already there. A fresh install never
                // goes there.
                if (JatekVanBenne(jelolt)) return jelolt;
            }
            catch { }
        }
        // 3) a Windows meghajtójának gyökere
        string gyoker = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // Used only when the Windows folder yields no root.
        if (string.IsNullOrEmpty(gyoker)) gyoker = "C:\\";
        return Path.Combine(gyoker, UjMappaNev);
    }

    /// <summary>A patchert a célmappába másolja (ha ott nincs újabb), parancsikont készít, és onnan elindítja.</summary>
    public static bool Athelyez(string cel, string argSor)
    {
        Directory.CreateDirectory(cel);
        string sajat = Patcher.OwnExePath;
        string celExe = Path.Combine(cel, Path.GetFileName(sajat));

        // a célmappában lévő újabb vagy azonos verziójú patchert nem írjuk felül
        bool masoljuk = true;
        if (File.Exists(celExe))
        {
            try
            {
                var v = FileVersionInfo.GetVersionInfo(celExe);
                // Copies only over a strictly older version. If the version is unreadable,
                // masoljuk stays true and the file is overwritten.
                masoljuk = new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart)
                           < typeof(JatekHely).Assembly.GetName().Version;
            }
            catch { }
        }
        // Skips copying when the target is the running exe, which cannot overwrite itself.
        if (masoljuk && !string.Equals(Norm(celExe), Norm(sajat), StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(celExe)) File.SetAttributes(celExe, FileAttributes.Normal);
            File.Copy(sajat, celExe, true);
        }

        // Errors while making the shortcut are swallowed inside, so the launch below still
        // happens.
        Parancsikon(celExe, cel);

        // Started directly, so the child inherits this process's token, elevated or not.
        Process.Start(new ProcessStartInfo(celExe, argSor) { UseShellExecute = false, WorkingDirectory = cel });
        return true;
    }

    /// <summary>A játék mappáját a registrybe menti (<see cref="RegKulcs"/>, <see cref="RegErtek"/>).</summary>
    public static void Megjegyez(string dir)
    {
        try
        {
            // Under HKCU, so it needs no admin rights. The key is created if missing.
            using var kulcs = Registry.CurrentUser.CreateSubKey(RegKulcs);
            kulcs?.SetValue(RegErtek, dir);
        }
        catch { }
    }

    /// <summary>
    /// Parancsikon az Asztalra a célmappában lévő patcherre.
    /// </summary>
    private static void Parancsikon(string celExe, string munkaMappa)
    {
        try
        {
            string asztal = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(asztal)) return;
            var wsType = Type.GetTypeFromProgID("WScript.Shell");
            if (wsType == null) return;
            object ws = Activator.CreateInstance(wsType)!;
            object lnk = wsType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, ws, new object[] { Path.Combine(asztal, ParancsikonNev) })!;
            var lt = lnk.GetType();
            // COM is late-bound through reflection, so no interop assembly is referenced.
            Action<string, object> set = (nev, ertek) => lt.InvokeMember(nev, System.Reflection.BindingFlags.SetProperty, null, lnk, new[] { ertek });
            set("TargetPath", celExe);
            set("WorkingDirectory", munkaMappa);
            set("IconLocation", celExe + ",0");
            set("Description", "DALNOTRA2 frissítő és indító");
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
            // Not reached if a call above throws.
            Marshal.FinalReleaseComObject(lnk);
            Marshal.FinalReleaseComObject(ws);
        }
        catch { }
    }

    /// <summary>
    /// Resolves relative paths and drops trailing backslashes, so "C:\Games\" equals "C:\Games".
    /// </summary>
    private static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\');

    private static string Letoltesek()
    {
        try
        {
            // 0 is success. The string is copied before the shell-allocated buffer is freed.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, 0, out var p) == 0)
            {
                string s = Marshal.PtrToStringUni(p)!;
                Marshal.FreeCoTaskMem(p);
                return s;
            }
        }
        catch { }
        // Fallback when the known-folder lookup fails or throws.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}
