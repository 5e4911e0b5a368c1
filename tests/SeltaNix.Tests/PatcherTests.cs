/*
 * Runs the real Patcher end to end. Each test gets a fresh temporary root holding a server folder,
 * published over HTTP on a free loopback port, and a game folder. The tests call FetchListAsync,
 * CheckAsync and DownloadAsync in that order. The list is fetched first, so changing server files
 * afterwards makes it disagree with what is served. One test checks that Naplo keeps the previous
 * run's log. Dispose closes the listener and deletes the whole root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SeltaNix.Stubs;
using Xunit;

// Patcher.BaseUrl, Patcher.OwnExePath and the log are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeltaNix.Tests;

/// <summary>The real Patcher against the stand-in patch server on loopback, in temporary folders.</summary>
public sealed class PatcherTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format gives each test its own root, so files from other runs never collide.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "seltanix-" + Guid.NewGuid().ToString("N"));
    readonly string server, game;
    readonly HttpListener listener;
    readonly Patcher patcher;
    readonly CancellationToken ct = CancellationToken.None;

    public PatcherTests()
    {
        server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
        game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        int port = FreePort();
        listener = PatchServer.Start(server, port);
        // BaseUrl is static and is reassigned by every constructor, so it always points at the
        // current test's listener.
        Patcher.BaseUrl = "http://127.0.0.1:" + port + "/";
        patcher = new Patcher { GameDir = game };
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port, which is read back and then released for
    /// the caller.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static void Write(string dir, string path, string text)
    {
        string file = Path.Combine(dir, path);
        // The parent directory is created first so nested paths such as "pack/missing.dat" can be
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    static string Read(string dir, string path) => File.ReadAllText(Path.Combine(dir, path));

    [Fact]
    public async Task Update_BringsGameFolderToServerState()
    {
        Write(server, "stale.txt", "new content");
        Write(server, "pack/missing.dat", "missing");
        Write(server, "current.txt", "same");
        Write(game, "stale.txt", "old");
        Write(game, "current.txt", "same");
        var reports = new List<Progress>();
        patcher.Report = p => { lock (reports) reports.Add(p); };

        var list = await patcher.FetchListAsync(ct);
        var needed = await patcher.CheckAsync(list, ct);
        // stale.txt differs in content and pack/missing.dat is absent, so both are listed.
        // current.txt matches and is left out. The paths are sorted because CheckAsync's order is
        // not asserted.
        Assert.Equal(new[] { "pack/missing.dat", "stale.txt" }, needed.Select(e => e.Path).OrderBy(p => p));
        await patcher.DownloadAsync(needed, ct);

        Assert.Equal("new content", Read(game, "stale.txt"));
        Assert.Equal("missing", Read(game, "pack/missing.dat"));
        Assert.Empty(await patcher.CheckAsync(list, ct));
        Assert.Empty(patcher.Kimaradt);
        // Reports can arrive on several threads, hence the lock. The download report with the
        // highest Seq is the final one: file 2 of 2 at 100 percent.
        var last = reports.Where(p => p.Phase == "download").OrderBy(p => p.Seq).Last();
        Assert.Equal((100.0, 2, 2), (last.Percent, last.FileIndex, last.FileCount));
    }

    [Fact]
    public async Task FullCheck_FindsInPlaceChangeOnlyWithoutCache()
    {
        Write(server, "data.bin", "abcd");
        Write(game, "data.bin", "abcd");
        var list = await patcher.FetchListAsync(ct);
        Assert.Empty(await patcher.CheckAsync(list, ct));

        string file = Path.Combine(game, "data.bin");
        var time = File.GetLastWriteTimeUtc(file);
        // "abce" has the same length as "abcd". The write time is restored, so the cached check
        // sees no change.
        File.WriteAllText(file, "abce");
        File.SetLastWriteTimeUtc(file, time);
        Assert.Empty(await patcher.CheckAsync(list, ct));

        // With seltanix.cache removed, CheckAsync cannot rely on stored state and catches the
        // content change.
        File.Delete(Path.Combine(game, "seltanix.cache"));
        Assert.Equal("data.bin", Assert.Single(await patcher.CheckAsync(list, ct)).Path);
    }

    [Fact]
    public async Task FileGoneFromServer_IsSkippedAndOthersAreWritten()
    {
        Write(server, "kept.txt", "kept");
        Write(server, "gone.txt", "gone");
        var list = await patcher.FetchListAsync(ct);
        // The list still names gone.txt. DownloadAsync records it in Kimaradt instead of throwing
        // and still writes kept.txt.
        File.Delete(Path.Combine(server, "gone.txt"));

        await patcher.DownloadAsync(list, ct);

        Assert.Equal("gone.txt", Assert.Single(patcher.Kimaradt));
        Assert.Equal("kept", Read(game, "kept.txt"));
        Assert.False(File.Exists(Path.Combine(game, "gone.txt")));
    }

    [Fact]
    public async Task NewerPatcher_IsWrittenBesideTheRunningOne()
    {
        Write(server, "valroRen.exe", "patcher v2");
        Write(game, "valroRen.exe", "patcher v1");
        string own = Patcher.OwnExePath;
        // OwnExePath is static, so the finally block restores it for later tests.
        Patcher.OwnExePath = Path.Combine(game, "valroRen.exe");
        try
        {
            var list = await patcher.FetchListAsync(ct);
            await patcher.DownloadAsync(await patcher.CheckAsync(list, ct), ct);
        }
        finally { Patcher.OwnExePath = own; }

        // The newer patcher lands as valroRen.new beside the running exe, which stays unchanged,
        // and SelfUpdated is set.
        Assert.Equal("patcher v2", Read(game, "valroRen.new"));
        Assert.Equal("patcher v1", Read(game, "valroRen.exe"));
        Assert.True(patcher.SelfUpdated);
    }

    [Fact]
    public async Task Errors_UnreachableServerAndChangedFileThrow()
    {
        Write(server, "a.txt", "one");
        Write(game, "a.txt", "old");
        var list = await patcher.FetchListAsync(ct);
        // The served file now differs from the fetched list. The download must throw an
        // IOException naming it, keep "old", and leave no extra file in the game folder.
        Write(server, "a.txt", "two");

        var ex = await Assert.ThrowsAsync<IOException>(() => patcher.DownloadAsync(list, ct));
        Assert.Contains("a.txt", ex.Message);
        Assert.Equal("old", Read(game, "a.txt"));
        Assert.Single(Directory.GetFiles(game));

        // Nothing listens on a freshly freed port, so fetching the list fails with
        // HttpRequestException.
        Patcher.BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
        await Assert.ThrowsAsync<HttpRequestException>(() => patcher.FetchListAsync(ct));
    }

    [Fact]
    public void Log_KeepsPreviousRunAndAddsOneLinePerEntry()
    {
        Naplo.Indit(game);
        Naplo.Ir("first run");
        // The second Indit moves the first run's text into ElozoNev inside the game folder and
        // starts Ut without it.
        Naplo.Indit(game);
        Assert.Contains("first run", File.ReadAllText(Path.Combine(game, Naplo.ElozoNev)));
        Assert.DoesNotContain("first run", File.ReadAllText(Naplo.Ut));

        int before = File.ReadAllLines(Naplo.Ut).Length;
        Naplo.Ir("second run");
        // An exception message containing a newline still adds exactly one line, which ends the
        // log.
        Naplo.Hiba("test", new InvalidOperationException("line one\nline two"));
        var lines = File.ReadAllLines(Naplo.Ut);
        Assert.Equal(before + 2, lines.Length);
        Assert.Contains("HIBA test: InvalidOperationException", lines[^1]);
    }
}
