/*
 * Runs one update pass at a time: on load it starts the looping animations, the particle layer and
 * the background video, then asks the shared Patcher to fetch the file list, check local files and
 * download any that differ, waiting while the game process runs. Progress records come from worker
 * threads and are queued onto the dispatcher. Mutat then drops any record whose sequence number is
 * lower than the last one shown. The fut flag blocks overlapping runs, kesz gates the play button,
 * and closing the window cancels the current token. A per-frame Rendering handler moves the
 * particles and eases the progress bar toward the last reported percentage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace SeltaNix
{
    /// <summary>
    /// A patcher főablaka: fájlellenőrzés, letöltés és a játék indítása, animált háttérrel.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed logical size that particles spawn across and respawn within; it is not read from
        /// the live layout.
        /// </summary>
        private const double W = 1280, H = 720;
        /// <summary>
        /// One Patcher serves every run; its settings are copied from App once, in the constructor.
        /// </summary>
        private readonly Patcher patcher = new Patcher();
        /// <summary>
        /// Replaced at the start of each run, so the Closing handler always cancels the most recent
        /// one.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// kesz becomes true only after a run ends without error or cancellation; fut is true while
        /// Frissites is running.
        /// </summary>
        private bool kesz, fut;
        /// <summary>
        /// Highest Progress.Seq shown so far; Seq comes from a global counter, so a report created
        /// later has a larger number.
        /// </summary>
        private int utolsoSeq;

        public MainWindow()
        {
            InitializeComponent();
            VerzioSzoveg.Text = "Patcher " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            patcher.GameDir  = App.GameDir;
            patcher.DryRun   = App.DryRun;
            patcher.MaxDownloads = App.MaxDownloads;
            // Report is called from worker threads (the check inside Task.Run, the parallel
            // downloads), so the update is queued to the UI thread without blocking the worker;
            // queued reports can run out of order, which Mutat handles.
            patcher.Report   = p => Dispatcher.BeginInvoke(new Action(() => Mutat(p)));
            Loaded += OnLoaded;
            // Cancelling aborts a fetch, check, download or game-exit wait in progress; Frissites
            // swallows the resulting OperationCanceledException.
            Closing += (s, e) => { if (cts != null) cts.Cancel(); };
        }

        // ---------------- futtatás ----------------

        async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The visuals start before the first await so they appear at once; false keeps the CRC
            // cache.
            Animaciok();
            ReszecskeIndit();
            VideoIndit();
            await Frissites(false);
        }

        /// <summary>
        /// Steps run in a fixed order: list, check, wait for the game to exit, download, then
        /// either self-update and quit or show the final status. teljes=true deletes the cache
        /// first, so every file's CRC is recomputed.
        /// </summary>
        async System.Threading.Tasks.Task Frissites(bool teljes)
        {
            // Every caller is on the UI thread, so this plain flag is enough to make a second
            // click during a run do nothing.
            if (fut) return;
            fut = true; kesz = false;
            // The finally block re-enables only the check button; the play button comes back only
            // on success.
            JatekGomb.IsEnabled = false; EllenorzesGomb.IsEnabled = false;
            cts = new CancellationTokenSource();
            try
            {
                // teljes ellenőrzés: a gyorsítótár törlése, minden fájl újraellenőrzése
                if (teljes)
                    try { File.Delete(Path.Combine(patcher.GameDir, "seltanix.cache")); } catch { }
                var lista = await patcher.FetchListAsync(cts.Token);
                var kell  = await patcher.CheckAsync(lista, cts.Token);
                // A dry run skips both the wait and the download and only reports what would
                // change.
                if (kell.Count > 0 && !patcher.DryRun)
                {
                    // amíg a játék fut, a fájljai nem írhatók: várni kell rá
                    while (patcher.JatekFut())
                    {
                        // Percent 0 pulls the bar target back down while waiting; the report is
                        // created after earlier ones, so its larger Seq lets it show.
                        Mutat(new Progress
                        {
                            Phase = "error", Title = "Zárd be a játékot!",
                            Detail = kell.Count + " fájl frissül (" + Meretszoveg(Osszeg(kell)) +
                                     "). Amint bezárod a játékot, a frissítés magától folytatódik.",
                            Percent = 0
                        });
                        // Polls every 1.5 s; a cancelled token makes Delay throw and ends the run
                        // quietly.
                        await System.Threading.Tasks.Task.Delay(1500, cts.Token);
                    }
                    // Any failure other than a 404 throws out of here into the general catch,
                    // leaving the play button disabled.
                    await patcher.DownloadAsync(kell, cts.Token);
                    // Set when the patcher's own exe was among the downloads; the new copy sits
                    // beside it with a .new extension.
                    if (patcher.SelfUpdated)
                    {
                        Mutat(new Progress { Phase = "done", Title = "A patcher frissült", Detail = "Újraindítás…", Percent = 100 });
                        // A short pause so the restart message is drawn before the process is
                        // replaced.
                        await System.Threading.Tasks.Task.Delay(700);
                        // Swaps in the new exe and starts it; shutting down afterwards leaves only
                        // the new instance running. If the swap throws, the general catch reports
                        // it.
                        Patcher.ApplySelfUpdate();
                        Application.Current.Shutdown();
                        return;
                    }
                }
                // At most three skipped paths are listed: with 5 skipped, three names are followed
                // by " …".
                if (patcher.DryRun && kell.Count > 0)
                    Mutat(new Progress { Phase = "done", Title = "Ellenőrzés kész (próba)",
                        Detail = kell.Count + " fájl frissülne, összesen " + Meretszoveg(Osszeg(kell)), Percent = 100 });
                else if (patcher.Kimaradt.Count > 0)
                    Mutat(new Progress { Phase = "done", Title = "Frissítés kész (" + patcher.Kimaradt.Count + " fájl kimaradt)",
                        Detail = "Nem elérhető a szerveren: " + string.Join(", ", patcher.Kimaradt.GetRange(0, Math.Min(3, patcher.Kimaradt.Count))) +
                                 (patcher.Kimaradt.Count > 3 ? " …" : ""), Percent = 100 });
                else
                    Mutat(new Progress { Phase = "done", Title = "A játék naprakész!", Detail = "Minden fájl friss. Jó játékot!", Percent = 100 });
                // The only place kesz becomes true, so the play button works only after a
                // completed pass.
                kesz = true;
                JatekGomb.IsEnabled = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Written only if Naplo managed to open its log.
                Naplo.Hiba("frissites", ex);
                // Line breaks are flattened so the message stays on the one detail line. The
                // log-file hint is added only when Naplo.Ut is not null.
                Mutat(new Progress { Phase = "error", Title = "Hiba történt",
                    Detail = ex.Message.Replace("\n", "  ") + (Naplo.Ut != null ? "  (Ha nem sikerül, küldd el nekünk a játék mappájában lévő patcher_log.txt fájlt.)" : "") });
            }
            finally { fut = false; EllenorzesGomb.IsEnabled = true; }
        }

        /// <summary>
        /// Sums the sizes declared in the server list, not the sizes found on disk.
        /// </summary>
        static long Osszeg(List<PatchEntry> l) { long s = 0; foreach (var e in l) s += e.Size; return s; }

        // ---------------- állapot tükrözése ----------------

        double SavCel, SavMost;

        /// <summary>
        /// Must run on the UI thread. Example: reports 40 and 42 are queued, and 42 runs first, so
        /// 40 is then dropped as stale.
        /// </summary>
        void Mutat(Progress p)
        {
            if (p.Seq < utolsoSeq) return;
            utolsoSeq = p.Seq;
            Cim.Text = p.Title ?? "";
            Reszlet.Text = string.IsNullOrEmpty(p.Detail) ? " " : p.Detail;
            // Error titles use a fixed red; other titles use the SzovegBr resource, which
            // FindResource requires to exist.
            Cim.Foreground = p.Phase == "error" ? new SolidColorBrush(Color.FromRgb(255, 122, 138)) : (Brush)FindResource("SzovegBr");
            // Only the target is set here; Kepkocka moves the visible bar toward it frame by
            // frame.
            SavCel = Math.Max(0, Math.Min(100, p.Percent));
            if (p.Phase == "download")
            {
                string e = "";
                // The time estimate is shown only when speed exceeds 1 byte/s and bytes remain.
                if (p.Speed > 1 && p.TotalBytes > p.DoneBytes)
                {
                    double sec = (p.TotalBytes - p.DoneBytes) / p.Speed;
                    // Example: 30 s left gives "kb. 30 mp"; 150 s gives ceil(2.5) = "kb. 3 perc";
                    // anything under a second shows 1 mp.
                    e = sec < 60 ? "  ·  kb. " + Math.Max(1, (int)sec) + " mp" : "  ·  kb. " + (int)Math.Ceiling(sec / 60) + " perc";
                }
                Meret.Text = Meretszoveg(p.DoneBytes) + " / " + Meretszoveg(p.TotalBytes) + "  ·  " +
                             Meretszoveg((long)p.Speed) + "/s" + e + "  ·  " + p.FileIndex + "/" + p.FileCount + " fájl";
            }
            else if (p.Phase == "check")
                Meret.Text = p.FileIndex + " / " + p.FileCount + " fájl ellenőrizve";
            else if (p.Phase == "done")
                Meret.Text = " ";
            else if (p.Phase == "error")
                Meret.Text = "Próbáld újra az Ellenőrzés gombbal.";
            // Shows the floored target, not the animated bar, so 99.6 reads 99%.
            Szazalek.Text = p.Phase == "error" ? "" : ((int)Math.Floor(SavCel)) + "%";

        }

        /// <summary>
        /// Uses binary units and the current culture's number format; 1,572,864 gives "1.5 MB",
        /// while 1536 gives "2 KB" because the "0" format rounds.
        /// </summary>
        static string Meretszoveg(long b)
        {
            if (b >= 1073741824) return (b / 1073741824.0).ToString("0.00") + " GB";
            if (b >= 1048576) return (b / 1048576.0).ToString("0.0") + " MB";
            if (b >= 1024) return (b / 1024.0).ToString("0") + " KB";
            return b + " B";
        }

        // ---------------- gombok és húzás ----------------

        void Jatek_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks that arrive before a successful pass.
            if (!kesz) return;
            // The window closes only if starting the game did not throw.
            try { patcher.LaunchGame(); Close(); }
            catch (Exception ex)
            {
                Naplo.Hiba("jatek inditasa", ex);
                // Win32 error 1223 means the user cancelled the operation, here the elevation
                // prompt, so a retry hint replaces the raw message.
                var w32 = ex as System.ComponentModel.Win32Exception;
                Mutat(new Progress { Phase = "error", Title = "Nem sikerült elindítani",
                    Detail = (w32 != null && w32.NativeErrorCode == 1223)
                        ? "A Windows kérdésére (rendszergazdai jog) IGEN-nel kell válaszolni. Nyomd meg újra a Játék gombot."
                        : ex.Message });
            }
        }

        /// <summary>
        /// A failure to start the settings program is silently ignored.
        /// </summary>
        void Beallitasok_Click(object sender, RoutedEventArgs e)
        { try { patcher.OpenConfig(); } catch { } }

        /// <summary>
        /// Opens the site with the shell's default handler; failures are ignored.
        /// </summary>
        void Weboldal_Click(object sender, RoutedEventArgs e)
        { try { Process.Start(new ProcessStartInfo("https://jatekszerver.example") { UseShellExecute = true }); } catch { } }

        /// <summary>
        /// The manual check always forces a full recheck without the cache.
        /// </summary>
        async void Ellenorzes_Click(object sender, RoutedEventArgs e) { await Frissites(true); }
        void Minimalizal_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        void Bezar_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// DragMove throws unless the left button is down, hence the state check.
        /// </summary>
        void FelsoSav_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

        // ---------------- háttér: beágyazott videó ----------------

        void VideoIndit()
        {
            try
            {
                // MediaElement plays from a URI, so the embedded bg.mp4 stream is copied to a temp
                // file first.
                var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("bg.mp4");
                // a fájlméret adja a verziót: ha új videót kapunk, az új fájlt töltjük ki
                string tmp = Path.Combine(Path.GetTempPath(), "dalronix_patcher_bg_" + s.Length + ".mp4");
                // The file is rewritten only if missing or its length differs. Because the length
                // is in the name, a different video gets its own file.
                if (!File.Exists(tmp) || new FileInfo(tmp).Length != s.Length)
                    using (var f = File.Create(tmp)) s.CopyTo(f);
                s.Dispose();
                // Fades the video in over 1.2 s once it has opened.
                Video.MediaOpened += (s2, e2) =>
                {
                    Video.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.2)));
                };
                // Loops by seeking to 1 ms and playing again.
                Video.MediaEnded += (s2, e2) => { Video.Position = TimeSpan.FromMilliseconds(1); Video.Play(); };
                // A load failure, or any exception above, hides the video so the rest of the
                // background shows through.
                Video.MediaFailed += (s2, e2) => { Video.Visibility = Visibility.Hidden; };
                Video.Source = new Uri(tmp);
                Video.Play();
            }
            catch { Video.Visibility = Visibility.Hidden; }
        }

        // ---------------- animációk, amiket a kód indít ----------------

        void Animaciok()
        {
            // Logo glow blur swings 14–30 and back, 1.8 s each way, forever.
            var logoPulzus = new DoubleAnimation(14, 30, TimeSpan.FromSeconds(1.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            LogoFeny.BeginAnimation(DropShadowEffect.BlurRadiusProperty, logoPulzus);

            // Opacity and blur share the 2.4 s period, so the shadow brightens and widens in step.
            var a1 = new DoubleAnimation(0.55, 1.0, TimeSpan.FromSeconds(2.4)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            UdvarArnyek.BeginAnimation(DropShadowEffect.OpacityProperty, a1);
            var a2 = new DoubleAnimation(30, 55, TimeSpan.FromSeconds(2.4)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            UdvarArnyek.BeginAnimation(DropShadowEffect.BlurRadiusProperty, a2);

            // One full turn every 9 s, linear, with no reverse.
            KeretForgas.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(9)) { RepeatBehavior = RepeatBehavior.Forever });

            // Játék gomb: lüktet, amíg engedélyezett; tiltva halvány
            var gombPulzus = new DoubleAnimation(1.0, 0.82, TimeSpan.FromSeconds(1.1))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            // A running animation overrides the local Opacity, so disabling must remove it (null)
            // before 0.4 can take effect.
            JatekGomb.IsEnabledChanged += (s, e) =>
            {
                if (JatekGomb.IsEnabled)
                    JatekGomb.BeginAnimation(OpacityProperty, gombPulzus);
                else
                { JatekGomb.BeginAnimation(OpacityProperty, null); JatekGomb.Opacity = 0.4; }
            };
            // The handler fires only on a change, so an initially disabled button must be dimmed
            // here.
            if (!JatekGomb.IsEnabled) JatekGomb.Opacity = 0.4;
        }

        // ---------------- részecskék + pulzálás + folyadék, saját kockájából ----------------

        static Brush Radial(Color k, Color kul)
        {
            // Three stops: the core colour at the centre, the outer colour at 60% of the core
            // alpha at 0.45, and fully transparent at the edge.
            var b = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(k, 0),
                    new GradientStop(Color.FromArgb((byte)(k.A * 0.6), kul.R, kul.G, kul.B), 0.45),
                    new GradientStop(Color.FromArgb(0, kul.R, kul.G, kul.B), 1),
                }
            };
            // Frozen brushes are immutable and can be shared by many ellipses.
            b.Freeze();
            return b;
        }

        readonly List<Reszecske> reszecskek = new List<Reszecske>();
        readonly Random rnd = new Random();
        /// <summary>
        /// ora is a monotonic clock for frame timing; utolso holds the previous frame's time in
        /// seconds.
        /// </summary>
        readonly Stopwatch ora = Stopwatch.StartNew();
        double utolso;

        void ReszecskeIndit()
        {
            tuzEcset = new Brush[]
            {
                Radial(Color.FromArgb(230, 255, 210, 255), Color.FromRgb(200, 80, 255)),
                Radial(Color.FromArgb(220, 240, 150, 255), Color.FromRgb(150, 40, 230)),
                Radial(Color.FromArgb(210, 255, 120, 235), Color.FromRgb(180, 40, 200)),
                Radial(Color.FromArgb(200, 200, 110, 255), Color.FromRgb(90, 20, 180)),
            };
            parazsEcset = new Brush[]
            {
                Radial(Color.FromArgb(255, 255, 230, 255), Color.FromRgb(220, 120, 255)),
                Radial(Color.FromArgb(255, 255, 170, 240), Color.FromRgb(255, 80, 220)),
            };
            // 70 ember particles; elso=true gives each a random starting age, so they do not all
            // fade in together.
            for (int i = 0; i < 70; i++) reszecskek.Add(Uj(PARAZS, true));

            // Kepkocka runs once per WPF render frame from here on.
            CompositionTarget.Rendering += Kepkocka;
        }

        const int TUZ = 0, PARAZS = 1;
        Brush[] tuzEcset, parazsEcset;

        /// <summary>
        /// Each particle owns its ellipse and ScaleTransform on the Parazs canvas; hit testing is
        /// off so clicks pass through.
        /// </summary>
        Reszecske Uj(int fajta, bool elso)
        {
            var r = new Reszecske { Fajta = fajta, S = new ScaleTransform(1, 1) };
            r.E = new Ellipse { RenderTransform = r.S, RenderTransformOrigin = new Point(.5, .5), IsHitTestVisible = false };
            Parazs.Children.Add(r.E);
            Ujraindit(r, elso);
            return r;
        }

        /// <summary>
        /// Reuses the existing ellipse and only re-rolls its state, so respawning allocates
        /// nothing.
        /// </summary>
        void Ujraindit(Reszecske r, bool elso)
        {
            if (r.Fajta == TUZ)
            {
                // lángfoltok: többnyire alulról, néha a két szélről indulnak felfelé
                double hova = rnd.NextDouble();
                r.Meret = 20 + rnd.NextDouble() * 34;
                // 70% of flames rise from below the bottom edge, 15% from the left edge and 15%
                // from the right; edge flames are 75% size.
                if (hova < 0.7)
                {
                    // Starts 6 px below the bottom at 60–170 px/s upward, with sideways drift
                    // within ±10 px/s.
                    r.X = rnd.NextDouble() * W; r.Y = H + 6;
                    r.VX = (rnd.NextDouble() - .5) * 20; r.VY = -(60 + rnd.NextDouble() * 110);
                }
                else if (hova < 0.85)
                {
                    // Edge flames start in the lower 65% of the height and drift inward at 6–20
                    // px/s.
                    r.X = -4 + rnd.NextDouble() * 10; r.Y = H * (0.35 + rnd.NextDouble() * 0.65);
                    r.VX = 6 + rnd.NextDouble() * 14; r.VY = -(40 + rnd.NextDouble() * 70); r.Meret *= 0.75;
                }
                else
                {
                    r.X = W + 4 - rnd.NextDouble() * 10; r.Y = H * (0.35 + rnd.NextDouble() * 0.65);
                    r.VX = -(6 + rnd.NextDouble() * 14); r.VY = -(40 + rnd.NextDouble() * 70); r.Meret *= 0.75;
                }
                // Flames live 0.7–1.8 s.
                r.Elet = 0.7 + rnd.NextDouble() * 1.1;
                r.E.Fill = tuzEcset[rnd.Next(tuzEcset.Length)];
            }
            else
            {
                // Embers are 3–8 px, spawn between 45% and 105% of the height (some below the
                // edge), rise 14–48 px/s and live 4–10 s.
                r.Meret = 3 + rnd.NextDouble() * 5;
                r.X = rnd.NextDouble() * W; r.Y = H * (0.45 + rnd.NextDouble() * 0.6);
                r.VX = (rnd.NextDouble() - .5) * 16; r.VY = -(14 + rnd.NextDouble() * 34);
                r.Elet = 4 + rnd.NextDouble() * 6;
                r.E.Fill = parazsEcset[rnd.Next(parazsEcset.Length)];
            }
            r.Ing = 8 + rnd.NextDouble() * 22;
            r.Fazis = rnd.NextDouble() * Math.PI * 2;
            // A respawned particle starts at age 0; only initial ones get a random age.
            r.Kor = elso ? rnd.NextDouble() * r.Elet : 0;
            r.E.Width = r.E.Height = r.Meret;
        }

        void Kepkocka(object sender, EventArgs e)
        {
            // dt is capped at 50 ms, so after a stall the particles advance at most one such step.
            double most = ora.Elapsed.TotalSeconds, dt = Math.Min(0.05, most - utolso); utolso = most;

            // a tűz effekt ideje
            TuzAlulFx.Ido = most;

            foreach (var r in reszecskek)
            {
                r.Kor += dt;
                // An expired particle respawns and is not positioned this frame.
                if (r.Kor >= r.Elet) { Ujraindit(r, false); continue; }
                // p is life progress from 0 to 1.
                double p = r.Kor / r.Elet;
                r.X += r.VX * dt;
                r.Y += r.VY * dt;
                // Sway is added only when drawing, not to X, so it never accumulates; flames sway
                // at half amplitude.
                double sway = Math.Sin(most * 2.2 + r.Fazis) * r.Ing * (r.Fajta == TUZ ? 0.5 : 1);

                if (r.Fajta == TUZ)
                {
                    // lángfoltok: felvillannak, majd elhalványulnak és összemennek
                    double x = 1 - p * 0.75;
                    // Shrinks to 25% by death and stays taller than wide: 0.8×1.25 at birth,
                    // 0.2×0.3125 at the end.
                    r.S.ScaleX = x * 0.8; r.S.ScaleY = x * 1.25;
                    // Peaks at p≈0.43 and reaches zero at p≈0.87, staying invisible for the rest
                    // of the life.
                    r.E.Opacity = Math.Sin(Math.PI * Math.Min(1, p * 1.15));
                }
                else
                    r.E.Opacity = Math.Sin(Math.PI * p) * (0.55 + 0.45 * Math.Sin(most * 5.0 + r.Fazis));

                // Canvas positions are the top-left corner, so half the diameter is subtracted to
                // centre the ellipse.
                Canvas.SetLeft(r.E, r.X + sway - r.Meret / 2);
                Canvas.SetTop(r.E, r.Y - r.Meret / 2);
            }

            // a sáv exponenciális simítással közelít a célértékhez
            SavMost += (SavCel - SavMost) * Math.Min(1, dt * 6);
            // With dt at 1/60 s each frame closes 10% of the gap. The fill spans the bar width
            // minus 4 px: width 404 at 50% gives 200.
            double sz = Math.Max(0, Sav.ActualWidth - 4) * SavMost / 100.0;
            Toltes.Width = sz;
            VegpontPoz.X = sz + 2;
            // The end glow blinks only once the fill is over 4 px and the bar is not full.
            Vegpont.Opacity = (sz > 4 && SavMost < 99.9) ? 0.6 + 0.4 * Math.Sin(most * 8) : 0;

            // fényfolt a folyadékon
            double fx = (most * 260) % (sz + 300) - 100;
            FenycsikPoz.X = fx;
        }

        /// <summary>
        /// Per-particle state: centre position and velocity in pixels and pixels per second,
        /// lifetime and age in seconds, diameter, sway amplitude, phase, and kind (TUZ or PARAZS).
        /// </summary>
        private sealed class Reszecske
        {
            public Ellipse E;
            public ScaleTransform S;
            public double X, Y, VX, VY;
            public double Elet, Kor, Meret, Ing, Fazis;
            public int Fajta;
        }
    }
}
