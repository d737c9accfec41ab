using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Neo.Ui;
using VectorSlate.App;
using VectorSlate.App.Services;
using VectorSlate.Core.Updates;
using Xunit;

namespace VectorSlate.Tests.App;

/// <summary>Update check and company theme update against an https server on 127.0.0.1 (issue 9).</summary>
public class UpdateTests
{
    /// <summary>https on 127.0.0.1 with a self-signed certificate, trusted (CurrentUser\Root, under the
    /// test's HOME) only while the server runs. Serves <see cref="Files"/> by path, else 404.</summary>
    sealed class Https : IDisposable
    {
        /// <summary>
        /// Keys are request paths exactly as they appear in the request line, such as
        /// "/download/latest.json". A path with no entry gets a 404.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new();
        /// <summary>
        /// Port 0 lets the operating system choose a free port. Url reads the real port from
        /// LocalEndpoint, so it is only used after the constructor has started the listener.
        /// </summary>
        readonly TcpListener _tcp = new(IPAddress.Loopback, 0);
        /// <summary>
        /// _cert keeps the private key for the TLS handshake. _trusted is a copy loaded from the
        /// raw bytes, so it carries only the public part. That copy goes into the root store, and
        /// the same reference is used to remove it again.
        /// </summary>
        readonly X509Certificate2 _cert, _trusted;
        readonly X509Store _root = new(StoreName.Root, StoreLocation.CurrentUser);
        /// <summary>
        /// The previous HOME is kept so Dispose can put it back.
        /// </summary>
        readonly string? _home = Environment.GetEnvironmentVariable("HOME");
        public string Url => $"https://127.0.0.1:{((IPEndPoint)_tcp.LocalEndpoint).Port}/";

        public Https()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            // The validity runs from one day before now to one day after, so the certificate is
            // valid whenever the test uses it.
            _cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            _trusted = X509CertificateLoader.LoadCertificate(_cert.RawData);
            // HOME is changed before the store is opened, so the CurrentUser root store, and with
            // it the trust, lands under the test folder.
            Environment.SetEnvironmentVariable("HOME", TestApp.Home);
            _root.Open(OpenFlags.ReadWrite);
            _root.Add(_trusted);
            _tcp.Start();
            // The accept loop runs in the background for the server's lifetime. The task is
            // discarded because Dispose ends it by stopping the listener.
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                // Once Dispose calls Stop, the pending accept throws, and that is the loop's only
                // way out.
                try { client = await _tcp.AcceptTcpClientAsync(); } catch { return; }
                // Each connection is handled on its own task, so a slow handshake does not hold up
                // the next accept.
                _ = Task.Run(async () =>
                {
                    using var c = client;
                    using var ssl = new SslStream(c.GetStream());
                    try
                    {
                        await ssl.AuthenticateAsServerAsync(_cert);
                        var head = new StringBuilder();
                        var one = new byte[1];
                        while (!head.ToString().EndsWith("\r\n\r\n") && await ssl.ReadAsync(one) == 1) head.Append((char)one[0]);
                        // A request line such as "GET /download/latest.json HTTP/1.1" splits on
                        // spaces, and element 1 is the path used as the Files key.
                        var body = Files.GetValueOrDefault(head.ToString().Split(' ')[1]);
                        // An exact Content-Length plus Connection: close lets the client know
                        // where the body ends on this one-shot connection.
                        await ssl.WriteAsync(Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 {(body == null ? "404 Not Found" : "200 OK")}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
                        if (body != null) await ssl.WriteAsync(body);
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Undoes the constructor: the listener stops, which also ends Serve, then the certificate
        /// leaves the root store and the old HOME comes back.
        /// </summary>
        public void Dispose()
        {
            _tcp.Stop();
            _root.Remove(_trusted);
            _root.Dispose();
            Environment.SetEnvironmentVariable("HOME", _home);
        }
    }

    /// <summary>
    /// Sends both the cache and the data directory to one temporary folder, so a download can be
    /// inspected there and never reaches the shared test data folder.
    /// </summary>
    sealed class TempPlatform(string dir) : DesktopPlatform
    {
        public override string CacheDirectory => dir;
        public override string DataDirectory => dir;
    }

    /// <summary>
    /// Records every progress value. When given a token source, the first report cancels it, which
    /// aborts a download right after its first progress step.
    /// </summary>
    sealed class Seen(CancellationTokenSource? cancel) : IProgress<double>
    {
        public readonly List<double> Values = new();
        public void Report(double v) { Values.Add(v); cancel?.Cancel(); }
    }

    /// <summary>
    /// Lower-case hex SHA-256, the form the manifest and theme index carry in their sha256 fields.
    /// </summary>
    static string Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    static byte[] Json(object o) => JsonSerializer.SerializeToUtf8Bytes(o);

    /// <summary>
    /// The manifest lists one program at version 9.9.9. Its exe points at download/vectorslate.deb
    /// on the same server, with the hash and length of body. These exact bytes are what the tests
    /// sign and serve, so they must not be re-serialised in between.
    /// </summary>
    static byte[] Manifest(string url, byte[] body) => Json(new
    {
        programs = new[] { new { name = "VectorSlate", version = "9.9.9", commit = "abcdef1234",
            files = new { exe = new { sha256 = Hex(body), url = url + "download/vectorslate.deb", size = body.Length } } } },
    });

    /// <summary>A valid DER signature, made by a key this test creates (not the pinned one).</summary>
    static string Sign(ECDsa key, byte[] data) =>
        Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) + "\n";

    // ---- company/company.json beside the program, as a developer run reads it ----
    static readonly string CompanyDir = Path.Combine(AppContext.BaseDirectory, "company");

    /// <summary>
    /// Writes company.json beside the test binaries with the id acme and the given feed, then runs
    /// Initialize again so CompanyBranding reads the new file.
    /// </summary>
    static void Company(string feed)
    {
        Directory.CreateDirectory(CompanyDir);
        File.WriteAllText(Path.Combine(CompanyDir, "company.json"), $"{{\"id\": \"acme\", \"feed\": \"{feed}\"}}");
        CompanyBranding.Initialize();
    }

    /// <summary>
    /// Directory.Delete throws when the folder is missing, so Reset must only follow a call to
    /// Company. The branding properties are set back by reflection to an empty id and feed and no
    /// theme, so the next test starts unbranded.
    /// </summary>
    static void Reset()
    {
        Directory.Delete(CompanyDir, true);
        File.Delete(Path.Combine(Platform.Current.DataDirectory, "theme.zip"));
        foreach (var (name, value) in new (string, object?)[] { ("CompanyId", ""), ("Feed", ""), ("Theme", null) })
            typeof(CompanyBranding).GetProperty(name)!.SetValue(null, value);
    }

    // ---- UI helpers ----
    static DialogHost Host(MainView v) => Ui.Field<DialogHost>(v, "Dialogs");
    /// <summary>
    /// The open dialog on top is the last host child that takes hit testing. Children that do not
    /// take input are skipped.
    /// </summary>
    static Control Top(MainView v) => Host(v).Children.Last(c => c.IsHitTestVisible);
    static IEnumerable<T> All<T>(Control c) => c.GetLogicalDescendants().OfType<T>();
    /// <summary>
    /// Finds the first button whose string content, or else whose first TextBlock, equals text. It
    /// then invokes the protected OnClick by reflection, which raises Click without pointer input,
    /// and pumps so the handler's work runs.
    /// </summary>
    static void Click(Control root, string text)
    {
        var b = All<Button>(root).First(b => (b.Content as string ?? All<TextBlock>(b).FirstOrDefault()?.Text) == text);
        typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(b, null);
        Ui.Pump();
    }
    /// <summary>
    /// Opens the "Datei" tab, then clicks the named row in the backstage panel.
    /// </summary>
    static void Backstage(MainView v, string row) { Click(Ui.Field<StackPanel>(v, "_tabStrip"), "Datei"); Click(Ui.Field<Panel>(v, "_backstage"), row); }
    /// <summary>
    /// Polls for at most 400 pump rounds. Each round sleeps three times for 5 ms, so the wait is at
    /// least about six seconds. On timeout it returns quietly, and the caller's next assertion
    /// fails.
    /// </summary>
    static void Wait(Func<bool> done) { for (var i = 0; i < 400 && !done(); i++) Ui.Pump(); }

    /// <summary>Waits for the program's warning dialog, returns its text and closes it.</summary>
    static string Shown(MainView v)
    {
        // The program's message dialogs are recognised by a TextBlock that reads exactly
        // "VectorSlate".
        Wait(() => Host(v).HasOpenDialog && All<TextBlock>(Top(v)).Any(t => t.Text == "VectorSlate"));
        var text = string.Join("\n", All<TextBlock>(Top(v)).Select(t => t.Text));
        // Accepting closes the dialog, so the next step starts with no dialog open.
        Host(v).AcceptTop();
        Ui.Pump();
        return text;
    }

    /// <summary>
    /// Runs on the headless UI thread because the test drives MainView and its dialogs.
    /// </summary>
    [AvaloniaFact]
    public void Check_refuses_the_manifest_this_machine_serves_from_backstage_About_and_start()
    {
        using var server = new Https();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] manifest = Manifest(server.Url, new byte[] { 1 });
        server.Files["/download/latest.json"] = manifest;
        Company(server.Url);
        try
        {
            var (_, v) = Ui.Start();
            // Only the manifest is served here, so the request for the .sig file gets a 404.
            Backstage(v, "Nach Updates suchen");                         // no .sig published
            Assert.Contains("Details: Die Update-Liste ist nicht signiert – Update abgelehnt.", Shown(v));

            // A well-formed signature made with a test key that is not the pinned key. The refusal
            // therefore changes from "unsigned" to "invalid".
            server.Files["/download/latest.json.sig"] = Encoding.ASCII.GetBytes(Sign(key, manifest));
            Backstage(v, "Über VectorSlate");
            // The About dialog has its own button that starts the same check.
            Click(Top(v), "Nach Updates suchen");
            Assert.Contains("Details: Die Signatur der Update-Liste ist ungültig – Update abgelehnt.", Shown(v));
            Assert.False(Host(v).HasOpenDialog);                          // no offer follows a refusal

            // Turning the setting on makes a newly started view run the check by itself. The
            // finally block turns it off again so later Ui.Start calls stay offline.
            VectorSlateApp.Settings.CheckUpdatesOnStartup = true;          // the automatic check at start
            var (_, v2) = Ui.Start();
            Assert.Contains("ungültig – Update abgelehnt.", Shown(v2));
        }
        finally { VectorSlateApp.Settings.CheckUpdatesOnStartup = false; Reset(); }
    }

    /// <summary>
    /// A plain Fact, because it calls the update classes directly without any UI.
    /// </summary>
    [Fact]
    public async Task Manifest_verified_with_the_tests_key_offers_a_download_with_progress_and_cancel()
    {
        using var server = new Https();
        // 400000 random bytes are enough to produce more than one progress report, which the
        // assertion below requires.
        byte[] body = RandomNumberGenerator.GetBytes(400_000);
        byte[] manifest = Manifest(server.Url, body);
        server.Files["/download/vectorslate.deb"] = body;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string sig = Sign(key, manifest);
        // The signature holds for the key that made it; the pinned key refuses it.
        Assert.True(ManifestSignature.Verify(manifest, sig, key.ExportSubjectPublicKeyInfoPem()));
        Assert.False(ManifestSignature.Verify(manifest, sig));
        // The running version 1.0.0 is below the manifest's 9.9.9, so Evaluate returns an offer
        // rather than null.
        var offer = UpdateCheck.Evaluate(Encoding.UTF8.GetString(manifest), "1.0.0+1111111")!;
        Assert.Equal(("9.9.9", body.Length), (offer.Version, offer.Size));

        string dir = Directory.CreateTempSubdirectory("vs-update").FullName;
        // Platform.Current is global, so the finally block restores it even when an assertion
        // fails.
        var previous = Platform.Current;
        Platform.Current = new TempPlatform(dir);
        try
        {
            var seen = new Seen(null);
            string file = await UpdateService.DownloadAsync(offer, seen, TestContext.Current.CancellationToken);
            Assert.Equal(body, File.ReadAllBytes(file));
            // More than one report, and the last one at 1.0, shows that progress ran to
            // completion. The failure message lists every value that was reported.
            Assert.True(seen.Values.Count > 1 && seen.Values[^1] == 1.0, string.Join(" ", seen.Values));
            File.Delete(file);

            using var cts = new CancellationTokenSource();                  // cancelled at the first progress
            // Seen cancels at the first report, so the download stops early. ThrowsAny also
            // accepts TaskCanceledException, because it derives from OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateService.DownloadAsync(offer, new Seen(cts), cts.Token));
            // A cancelled download leaves no partial file behind. The update folder itself is
            // there from the completed download above.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "update")));
        }
        finally { Platform.Current = previous; }
    }

    /// <summary>
    /// Builds a zip holding a single theme.json. Disposing the archive before ToArray writes the
    /// zip's central directory, and leaveOpen keeps the memory stream usable for ToArray.
    /// </summary>
    static byte[] Pack(int version, string id)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var s = zip.CreateEntry("theme.json").Open())
            s.Write(Json(new { version, companyId = id, companyName = "Acme GmbH", colors = new { AccentColor = "#FF6A00" } }));
        return ms.ToArray();
    }

    /// <summary>
    /// With null everything matches. Each other value breaks exactly one thing: the index hash, the
    /// pack version (4 against the index's 3), or the company id.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(null)]
    [InlineData("hash")]
    [InlineData("version")]
    [InlineData("id")]
    public void Company_theme_update_caches_only_a_matching_pack_for_the_next_start(string? wrong)
    {
        using var server = new Https();
        byte[] pack = Pack(wrong == "version" ? 4 : 3, wrong == "id" ? "other" : "acme");
        server.Files["/theme/acme.zip"] = pack;
        // The theme index announces version 3 with the pack's URL and size. In the hash case its
        // sha256 is a string that does not match the pack.
        server.Files["/theme/theme.json"] = Json(new { version = 3, packUrl = server.Url + "theme/acme.zip", size = pack.Length,
            sha256 = wrong == "hash" ? new string('0', 64) : Hex(pack) });
        Company(server.Url);
        try
        {
            // The check starts on the UI thread, and Wait pumps until it completes, so Result is
            // read without blocking.
            var check = CompanyBranding.CheckForUpdateAsync();
            Wait(() => check.IsCompleted);
            // The check returns the new version only when the pack is accepted, and null
            // otherwise.
            Assert.Equal(wrong == null ? 3 : null, check.Result);
            // Only an accepted pack is cached as theme.zip in the data folder.
            Assert.Equal(wrong == null, File.Exists(Path.Combine(Platform.Current.DataDirectory, "theme.zip")));
            CompanyBranding.Initialize();                                   // what the next start does
            Assert.Equal(wrong == null ? 3 : null, CompanyBranding.Theme?.Version);
            // The accent colour comes from the pack's theme.json.
            if (wrong == null) Assert.Equal(Color.Parse("#FF6A00"), CompanyBranding.CompanyPalette()!.Accent);
        }
        finally { Reset(); }
    }

    /// <summary>
    /// LinuxPlatform puts the data folder under XDG_CONFIG_HOME as "vectorslate". The fresh path is
    /// never created, which shows the path is built absolute even before the folder exists.
    /// </summary>
    [Fact]
    public void Data_folder_is_absolute_before_it_exists()
    {
        string? old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string fresh = Path.Combine(Path.GetTempPath(), "vs-fresh-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", fresh);
        try { Assert.Equal(Path.Combine(fresh, "vectorslate"), new VectorSlate.Linux.LinuxPlatform().DataDirectory); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
    }
}
