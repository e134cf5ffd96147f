/*
 * Tests the catalogue, the HTTP client and the fixable checks against a throwaway folder, a local
 * HTTP server and the real registry and certificate stores. The AppFixture constructor points
 * Checks' folders at a fresh temporary folder, so each test instance works on its own files. Keys
 * under HKCU\SOFTWARE\ZenmeNexTest, the TLS key and the certificate stores are shared with the
 * machine. Item builds a catalogue entry whose detection rule watches a marker file named after
 * the served path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ZenmeNex.Tests
{
    // The app's folders pointed at a temporary one.
    public abstract class AppFixture
    {
        protected readonly string Dir = TestKit.TempDir();

        protected AppFixture()
        {
            // BaseDir is the app folder inside the temp folder, with a trailing slash, and only it
            // is created here; catalogue files can then be written beside it before Load runs.
            Checks.BaseDir = Path.Combine(Dir, "app") + "/";
            Checks.Root = Dir;
            Checks.DataDir = Path.Combine(Dir, "data");
            Directory.CreateDirectory(Checks.BaseDir);
        }

        // An item whose installer, served at path, leaves the file that its detectKey looks for.
        internal AppItem Item(LocalHttp http, string path, string sha = null)
        {
            // For "/tool.exe" the marker is "installed-tool.exe" in the temp folder; it is passed,
            // quoted, as the installer's arguments and checked by the file: rule.
            string mark = Path.Combine(Dir, "installed-" + path.Trim('/'));
            var pkg = new Pkg { Url = http.Url(path), Type = "exe", Args = "\"" + mark + "\"", Sha256 = sha };
            // X64 and X86 share one package, so whichever one Pick chooses serves the same URL.
            return new AppItem { Id = path.Trim('/'), Name = "Tool", Version = "1.0", DetectKey = "file:" + mark, X64 = pkg, X86 = pkg };
        }
    }

    // The app's catalogue, its own HTTP client and the checks it fixes.
    public class AppTests : AppFixture
    {
        static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public void Job5_InstallDownloadsAndRunsThePackage()
        {
            using (var http = new LocalHttp())
            {
                http.Routes["/tool.exe"] = LocalHttp.Ok(TestKit.Installer());
                AppItem a = Item(http, "/tool.exe");
                string ver;
                // The marker file does not exist yet, so detection must fail before installing.
                Assert.False(Catalog.IsInstalled(a, Checks.InstalledApps(), out ver));
                var steps = new List<string>();
                Catalog.Install(a, (s, p) => steps.Add(s), None);
                Assert.True(Catalog.IsInstalled(a, Checks.InstalledApps(), out ver));
                // The reported version is the item's own, because the file rule carries none.
                Assert.Equal("1.0", ver);
                // The last progress message must be the install step.
                Assert.Equal("Устанавливаю…", steps.Last());
            }
        }

        [Fact]
        public void Install_RefusesAChecksumMismatchAndLeavesNoFile()
        {
            using (var http = new LocalHttp())
            {
                http.Routes["/bad.exe"] = LocalHttp.Ok(TestKit.Installer());
                AppItem a = Item(http, "/bad.exe", new string('0', 64));
                // Install must refuse the download with an IOException whose message mentions the
                // checksum.
                var ex = Assert.Throws<IOException>(() => Catalog.Install(a, (s, p) => { }, None));
                Assert.Contains("Контрольная сумма", ex.Message);
                // Directory.GetFiles throws when the folder is missing, so this also requires the
                // downloads folder under DataDir to exist, with nothing left in it.
                Assert.Empty(Directory.GetFiles(Path.Combine(Checks.DataDir, "downloads")));
            }
        }

        [Fact]
        public void Load_ReadsTheCatalogueBesideTheApp()
        {
            // With no catalogue file beside the app, Load returns an empty app list rather than
            // throwing.
            Assert.Empty(Catalog.Load().Apps);
            // The doubled escaping yields JSON "reg:HKLM\\X", which must load as the single
            // backslash in reg:HKLM\X.
            File.WriteAllText(Path.Combine(Checks.BaseDir, "catalog7.json"),
                "{\"version\":\"2026-01-02\",\"apps\":[{\"id\":\"a\",\"both\":true,\"detectKey\":\"reg:HKLM\\\\X\",\"x86\":{\"url\":\"http://h/a.exe\",\"sizeMB\":2.5}}]," +
                "\"replaces\":[{\"what\":\"Old\",\"use\":\"New\"}]}");
            CatalogFile c = Catalog.Load();
            Assert.Equal("2026-01-02", c.Version);
            Assert.True(c.Apps[0].Both);
            Assert.Equal(@"reg:HKLM\X", c.Apps[0].DetectKey);
            // Only x86 is given, so Pick must be that very package object.
            Assert.Same(c.Apps[0].X86, c.Apps[0].Pick);
            Assert.Equal(2.5, c.Apps[0].Pick.SizeMB);
            Assert.Equal("New", c.Replaces[0].Use);
        }

        [Fact]
        public void IsInstalled_RegFileDetectAndPortableRules()
        {
            string ver;
            var none = new List<KeyValuePair<string, string>>();
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZenmeNexTest\Present").Close();
            // A reg: rule passes when the key exists, and the reported version is the item's own.
            Assert.True(Catalog.IsInstalled(new AppItem { Version = "3", DetectKey = @"reg:HKCU\SOFTWARE\ZenmeNexTest\Present" }, none, out ver));
            Assert.Equal("3", ver);
            // A rule that fails without a Detect substring is final, whatever the list holds.
            var listed = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Foo Bar Player", "2.0.1") };
            Assert.False(Catalog.IsInstalled(new AppItem { Id = "r", DetectKey = @"reg:HKCU\SOFTWARE\ZenmeNexTest\Absent" }, listed, out ver));
            // Detect matches as a case-insensitive substring of an installed name, and the version
            // then comes from that list entry, "2.0.1".
            Assert.True(Catalog.IsInstalled(new AppItem { Id = "d", Detect = "bar player" }, listed, out ver));
            Assert.Equal("2.0.1", ver);
            File.WriteAllText(Path.Combine(Dir, "f.dll"), "");
            Assert.True(Catalog.IsInstalled(new AppItem { DetectKey = "file:" + Path.Combine(Dir, "f.dll") }, none, out ver));
            // Portable packages count by their folder alone.
            string cwd = Environment.CurrentDirectory;
            // The portable folder "ZenmeNex Apps\port" is looked up relative to the current
            // directory, so the test switches it to the temp folder and restores it in finally.
            Environment.CurrentDirectory = Dir;
            try
            {
                var zip = new AppItem { Id = "port", Version = "5", X64 = new Pkg { Type = "zip" }, X86 = new Pkg { Type = "zip" } };
                // Before the folder exists the zip item is not installed; after it is created, the
                // item counts as installed with its own version.
                Assert.False(Catalog.IsInstalled(zip, none, out ver));
                Directory.CreateDirectory(Path.Combine("ZenmeNex Apps", "port"));
                Assert.True(Catalog.IsInstalled(zip, none, out ver));
                Assert.Equal("5", ver);
            }
            finally { Environment.CurrentDirectory = cwd; }
        }

        [Fact]
        public void ApplyAction_RegAndFileVerbs()
        {
            // The reg verb takes key, value name, type and data separated by "|"; dword data reads
            // back as the integer 7.
            Catalog.ApplyAction(@"reg|HKCU\SOFTWARE\ZenmeNexTest\Act|Count|dword|7");
            Catalog.ApplyAction(@"reg|HKCU\SOFTWARE\ZenmeNexTest\Act|Name|sz|seven");
            using (var k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ZenmeNexTest\Act"))
            {
                Assert.Equal(7, k.GetValue("Count"));
                Assert.Equal("seven", k.GetValue("Name"));
            }
            string f = Path.Combine(Dir, "sub", "policies.json");
            // Everything after the path, including the extra "|", is the file's content. The two
            // characters \ and n become a line feed. The missing sub folder is created, and the
            // bytes must equal plain UTF-8 with no BOM.
            Catalog.ApplyAction("file|" + f + "|{\"a\":1}|x\\ny");
            Assert.Equal(Encoding.UTF8.GetBytes("{\"a\":1}|x\ny"), File.ReadAllBytes(f));
        }

        [Fact]
        public void NetGet_FollowsRedirectsReadsChunksAndRefusesACutBody()
        {
            using (var http = new LocalHttp())
            {
                // The redirect target is relative, so FinalUri must resolve it against the first
                // URL.
                http.Routes["/r"] = LocalHttp.Raw("HTTP/1.1 302 Found\r\nLocation: /c\r\nContent-Length: 0\r\n\r\n");
                // Two chunks of 5 and 6 bytes; the ";x=y" chunk extension must be ignored, giving
                // "hello world".
                http.Routes["/c"] = LocalHttp.Raw("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6;x=y\r\n world\r\n0\r\n\r\n");
                // The header promises 100 bytes but only 5 arrive, which must raise IOException
                // rather than return a short body.
                http.Routes["/cut"] = LocalHttp.Raw("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\nshort");
                var ms = new MemoryStream();
                Net.Response r = Net.Get(http.Url("/r"), ms, null, None);
                Assert.Equal(200, r.Status);
                Assert.EndsWith("/c", r.FinalUri.AbsolutePath);
                Assert.Equal("hello world", Encoding.ASCII.GetString(ms.ToArray()));
                Assert.Throws<IOException>(() => Net.Get(http.Url("/cut"), new MemoryStream(), null, None));
                // A 404 comes back as a status, not as an exception.
                Assert.Equal(404, Net.Get(http.Url("/none"), new MemoryStream(), null, None).Status);
            }
        }

        [Fact]
        public void Job4_TlsCheckIsFixedByItsOwnFix()
        {
            // Deleting the TLS 1.2 protocol key in HKLM puts the check into Bad; the false
            // argument means no error when the key is absent. The test then proves Fix brings a
            // fresh RunAll back to Ok.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2", false);
            Check tls = Checks.RunAll(None).Single(c => c.Title == "TLS 1.2 включён");
            Assert.Equal(Level.Bad, tls.Level);
            tls.Fix();
            Assert.Equal(Level.Ok, Checks.RunAll(None).Single(c => c.Title == "TLS 1.2 включён").Level);
        }

        [Fact]
        public void ImportRootsFrom_OnlyRussianFilterAndStoreChoice()
        {
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "redist", "roots");
            string dir = Path.Combine(Dir, "roots");
            Directory.CreateDirectory(dir);
            // Test certificates are copied under new names; two carry the russian- prefix that the
            // filter is expected to pick out.
            File.Copy(Path.Combine(src, "isrg-root-x1.cer"), Path.Combine(dir, "russian-root.cer"));
            File.Copy(Path.Combine(src, "digicert-global-root-g2.cer"), Path.Combine(dir, "russian-sub-ca.cer"));
            File.Copy(Path.Combine(src, "usertrust-rsa.cer"), Path.Combine(dir, "other.cer"));
            var certs = Directory.GetFiles(dir).ToDictionary(f => Path.GetFileName(f), f => new X509Certificate2(f));
            // Removing the three certificates from both LocalMachine stores first makes the counts
            // below depend only on this run.
            foreach (StoreName n in new[] { StoreName.Root, StoreName.CertificateAuthority })
                Store(n, s => { foreach (var c in certs.Values) s.Remove(c); });

            // With the filter on, only the two russian- files are imported: the root goes into
            // Root and the sub-CA into CertificateAuthority, and neither the sub-CA nor other.cer
            // lands in Root.
            Assert.Equal(2, Checks.ImportRootsFrom(dir, true));
            Assert.True(Has(StoreName.Root, certs["russian-root.cer"]));
            Assert.True(Has(StoreName.CertificateAuthority, certs["russian-sub-ca.cer"]));
            Assert.False(Has(StoreName.Root, certs["russian-sub-ca.cer"]));
            Assert.False(Has(StoreName.Root, certs["other.cer"]));
            Assert.Equal(1, Checks.ImportRootsFrom(dir, false));
            // A missing folder throws instead of returning 0.
            Assert.Throws<DirectoryNotFoundException>(() => Checks.ImportRootsFrom(Path.Combine(Dir, "none"), false));
        }

        static void Store(StoreName n, Action<X509Store> a)
        {
            // Opens the LocalMachine store read-write; Close in finally runs even when the action
            // throws.
            var s = new X509Store(n, StoreLocation.LocalMachine);
            s.Open(OpenFlags.ReadWrite);
            try { a(s); } finally { s.Close(); }
        }
        static bool Has(StoreName n, X509Certificate2 c)
        {
            bool r = false;
            // validOnly false finds the certificate by thumbprint whether or not it chains to a
            // trusted root.
            Store(n, s => r = s.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false).Count > 0);
            return r;
        }
    }
}
