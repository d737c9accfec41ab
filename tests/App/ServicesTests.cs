/*
 * Tests the update download against a one-shot local HTTP server, company theme and feed parsing,
 * CAD font measuring, and how the Linux platform hands a downloaded package on. The download and
 * Linux tests change process-wide state, namely Platform.Current and PATH, and restore it in
 * finally blocks. The Linux tests put small shell scripts, named like the tools, first in the
 * search path and read back what they wrote.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using VectorSlate.App.Render;
using VectorSlate.App.Services;
using VectorSlate.Core.Model;
using VectorSlate.Core.Updates;
using Xunit;

namespace VectorSlate.Tests.App;

public class ServicesTests
{
    /// <summary>
    /// Cache and data directories both point at one temp folder, so downloaded files land where the
    /// tests can inspect them, for example the "update" subfolder.
    /// </summary>
    sealed class TempPlatform(string dir) : DesktopPlatform
    {
        public override string CacheDirectory => dir;
        public override string DataDirectory => dir;
    }

    static string TempDir()
    {
        // The GUID in "N" format gives 32 hex digits without dashes, so each call gets its own
        // folder.
        string d = Path.Combine(Path.GetTempPath(), "vs-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Serves `body` once on 127.0.0.1 and downloads it against the offered size and hash.
    static async Task<string> Download(string dir, byte[] body, long size, string sha)
    {
        // Port 0 makes the OS pick a free port. The listener is stopped at once only to learn the
        // number, which HttpListener then binds.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        int p = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{p}/");
        http.Start();
        // The server answers exactly one request, sending the real body length whatever size the
        // offer claims.
        var serve = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        var previous = Platform.Current;
        Platform.Current = new TempPlatform(dir);
        // Only the URL, hash and size vary between tests. The other arguments stay fixed.
        var offer = new UpdateOffer("9.9.9", "abcdef0", "9.9.9", $"http://127.0.0.1:{p}/vectorslate.deb", sha, size, null);
        // The finally block restores the previous platform and awaits the server even when the
        // download throws, so the one request is always served and the next test sees the original
        // platform.
        try { return await UpdateService.DownloadAsync(offer, new Progress<double>(), CancellationToken.None); }
        finally { Platform.Current = previous; await serve; }
    }

    static readonly byte[] Body = "VectorSlate-Paket"u8.ToArray();
    /// <summary>
    /// Lower-case hex of the body's SHA-256, 64 characters, for the matching case.
    /// </summary>
    static readonly string Sha = Convert.ToHexString(SHA256.HashData(Body)).ToLowerInvariant();

    [Fact]
    public async Task DownloadKeepsMatchingFile()
    {
        string file = await Download(TempDir(), Body, Body.Length, Sha);
        Assert.Equal(Body, File.ReadAllBytes(file));
        Assert.Equal("vectorslate.deb", Path.GetFileName(file));
    }

    [Fact]
    public async Task DownloadRefusesWrongSize()
    {
        string dir = TempDir();
        // One byte more than actually arrives must be refused, and the update folder must be left
        // empty rather than holding a partial file.
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Download(dir, Body, Body.Length + 1, Sha));
        Assert.Contains("abgelehnt", ex.Message);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "update")));
    }

    [Fact]
    public async Task DownloadRefusesWrongHash()
    {
        // Sixty-four zeros form a well-formed hex hash that cannot match the body.
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Download(TempDir(), Body, Body.Length, new string('0', 64)));
        Assert.Contains("SHA-256", ex.Message);
    }

    [Fact]
    public void ThemeParsesIdVersionAndColors()
    {
        // An unparsable color such as "bad" is dropped instead of failing the whole theme, and
        // "#FF6A00" maps to 0xFF6A00 with no alpha byte. A theme without company fields, or text
        // that is not JSON, yields null.
        var t = CompanyTheme.Parse("""
            { "version": 3, "companyId": "acme", "companyName": "Acme GmbH",
              "colors": { "AccentColor": "#FF6A00", "Bg0Color": "bad" } }
            """);
        Assert.NotNull(t);
        Assert.Equal((3, "acme", "Acme GmbH"), (t.Version, t.CompanyId, t.CompanyName));
        Assert.Equal(0xFF6A00u, t.Colors["AccentColor"]);
        Assert.False(t.Colors.ContainsKey("Bg0Color"));
        Assert.Null(CompanyTheme.Parse("""{ "version": 3 }"""));
        Assert.Null(CompanyTheme.Parse("kein json"));
    }

    [Fact]
    public void FeedNeedsPackUrlAndHash()
    {
        // Record equality compares all four values. Leaving out packUrl makes the feed null.
        var f = CompanyTheme.ParseFeed("""{ "version": 4, "packUrl": "https://x/t.zip", "size": 10, "sha256": "ab" }""");
        Assert.Equal(new CompanyThemeFeed(4, "https://x/t.zip", 10, "ab"), f);
        Assert.Null(CompanyTheme.ParseFeed("""{ "version": 4, "size": 10, "sha256": "ab" }"""));
    }

    [Fact]
    public void CadFontsMeasureTextBoxes()
    {
        // Initialize is called before any measuring. TextEnt.Measure must return exactly the
        // CadFonts width, so model text boxes use the same font metrics.
        CadFonts.Initialize();
        Assert.Equal("Inter", CadFonts.SkTypeface.FamilyName);
        Assert.InRange(CadFonts.CapRatio, 0.5, 0.9);
        double w = CadFonts.MeasureWorld("WWW", 10);
        Assert.True(w > CadFonts.MeasureWorld("iii", 10));
        Assert.Equal(w, TextEnt.Measure("WWW", 10));
    }

    // LinuxPlatform with PATH narrowed to a folder holding fake tools.
    static async Task<(string? msg, string dir)> Install(bool withInstaller)
    {
        string dir = TempDir(), dl = Path.Combine(dir, "dl");
        Directory.CreateDirectory(dl);
        void Script(string name, string body)
        {
            File.WriteAllText(Path.Combine(dir, name), "#!/bin/sh\n" + body + "\n");
            // The mode 0b111_101_101 is octal 755: owner read, write and execute, and read and
            // execute for group and others, so the scripts can run from PATH.
            File.SetUnixFileMode(Path.Combine(dir, name), (UnixFileMode)0b111_101_101);
        }
        // The download folder reported to the platform is dl, so the package is expected to be
        // copied into dir/dl.
        Script("xdg-user-dir", $"echo {dl}");
        // The installer script records its arguments in a file named "called" so the test can
        // check the call.
        if (withInstaller) Script("gnome-software", $"echo \"$@\" > {dir}/called");
        string src = Path.Combine(dir, "vectorslate.deb");
        File.WriteAllText(src, "deb");
        var platform = new VectorSlate.Linux.LinuxPlatform();
        string? path = Environment.GetEnvironmentVariable("PATH");
        // PATH holds only the script folder during the call and is restored afterwards even on
        // failure.
        Environment.SetEnvironmentVariable("PATH", dir);
        try { return (await platform.InstallUpdateAsync(src), dir); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task LinuxHandsUpdateToInstaller()
    {
        var (msg, dir) = await Install(true);
        Assert.Contains("Paketinstallation geöffnet", msg);
        string called = Path.Combine(dir, "called");
        // The installer is not awaited, so the test polls up to 50 times 100 ms, about 5 s, for
        // its output file.
        for (int i = 0; i < 50 && !File.Exists(called); i++) await Task.Delay(100, TestContext.Current.CancellationToken);
        Assert.Equal($"--local-filename {dir}/dl/vectorslate.deb", File.ReadAllText(called).Trim());
    }

    [Fact]
    public async Task LinuxWithoutInstallerGivesAptHint()
    {
        var (msg, dir) = await Install(false);
        // Without an installer the message carries an apt command for the copied file, and the
        // copy still exists.
        Assert.Contains($"sudo apt install \"{dir}/dl/vectorslate.deb\"", msg);
        Assert.True(File.Exists(Path.Combine(dir, "dl", "vectorslate.deb")));
    }
}
