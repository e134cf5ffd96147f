/*
 * Exercises the app's report, self-test, error diagnosis, tweaks and offline kit, using the
 * folders that AppFixture provides. Shipped reads catalog7.json from the test output folder and is
 * the reference for counts and catalogue ids. The offline tests first build a small catalogue
 * served by LocalHttp and plan which files go into the kit for each architecture. They then
 * download the kit and install from it, counting HTTP requests to prove that the kit copy is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ZenmeNex.Tests
{
    // Report, SelfTest, Repair, Tweaks and Offline: the app's parts that the first commit called and no file held.
    public class PartsTests : AppFixture
    {
        /// <summary>
        /// Eos uses the full-path form that Registry.GetValue expects. The EOS test swaps the hive
        /// to read the machine-wide copy.
        /// </summary>
        const string Eos = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\EOSNotify";

        static CatalogFile Shipped()
        {
            // Each call reads the file fresh and maps it onto CatalogFile with
            // DataContractJsonSerializer.
            using (var fs = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog7.json")))
                return (CatalogFile)new DataContractJsonSerializer(typeof(CatalogFile)).ReadObject(fs);
        }

        [Fact]
        public void Job16_ReportListsTheChecksAndInstalledPrograms()
        {
            // The Uninstall entry gives the installed-programs section a known line. The finally
            // deletes it even if Save throws.
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZenmeNexTestApp"))
            { k.SetValue("DisplayName", "Тестовая программа"); k.SetValue("DisplayVersion", "4.5.6"); }
            Checks.EnableTls();
            string path = Path.Combine(Dir, "new", "report.txt");
            try { Report.Save(path, true); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZenmeNexTestApp"); }
            byte[] raw = File.ReadAllBytes(path);
            // The first three bytes must be the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, raw.Take(3).ToArray());
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            // The report opens with the product line. Passed checks carry [✓], and each program is
            // listed as two spaces followed by its name and version.
            Assert.StartsWith("AlneNex 7 Edition 1.1.0", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("[✓] TLS 1.2 включён: "));
            Assert.Contains(lines, l => l.StartsWith("  не удалось прочитать: "));
            Assert.Contains("  Тестовая программа 4.5.6", lines);
        }

        [Fact]
        public void Job15_SelfTestWritesEveryPartAndGoesOnPastAFailure()
        {
            // SelfTest reads the catalogue from Checks.BaseDir, so the shipped file is copied
            // there first.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog7.json"), Path.Combine(Checks.BaseDir, "catalog7.json"));
            string path = Path.Combine(Dir, "selftest.txt");
            SelfTest.Run(path, null);
            // The first nine characters of each line are dropped, and the status word is matched
            // after them.
            string[] lines = File.ReadAllLines(path).Select(l => l.Substring(9)).ToArray();
            string[] parts = { "каталог", "корневые сертификаты", "проверки", "устройства", "железо", "разбор ошибок", "автономный комплект", "своё TLS" };
            // There is one line per part plus a closing "done" line. The devices part fails, yet
            // every later part is still written.
            Assert.Equal(parts.Length + 1, lines.Length);
            for (int i = 0; i < parts.Length; i++) Assert.Matches("^(OK    |ОШИБКА )" + parts[i] + ": ", lines[i]);
            Assert.StartsWith("OK    каталог: программ " + Shipped().Apps.Count, lines[0]);
            Assert.StartsWith("ОШИБКА устройства: ", lines[3]);   // WMI is absent under Mono
            Assert.StartsWith("OK    разбор ошибок: ", lines[5]);
            Assert.Equal("done", lines.Last());
        }

        [Fact]
        public void Diagnose_FindsEachCauseNamedAndOnlyCataloguedCures()
        {
            var ds = Repair.Diagnose("Не найден VCRUNTIME140.dll; также отсутствует d3dx9_43.dll");
            // Two missing DLL names give two diagnoses, in the order asserted here, and each has a
            // catalogue id.
            Assert.Equal(new[] { "vcredist", "directx" }, ds.Select(d => d.CatalogId).ToArray());
            Assert.Empty(Repair.Diagnose("Программа выполнила недопустимую операцию"));
            // A missing entry point in KERNEL32 is diagnosed, but no catalogue cure exists for it,
            // so CatalogId is null.
            Assert.Null(Repair.Diagnose("Точка входа в процедуру GetTickCount64 не найдена в библиотеке KERNEL32.dll").Single().CatalogId);
            var ids = new HashSet<string>(Shipped().Apps.Select(a => a.Id));
            string all = "msvcp140 api-ms-win-crt-runtime msvcr120 msvcr110 msvcr100 msvcr90 xinput1_3 api-ms-win-core-synch .NET Framework";
            // The nine names yield nine diagnoses, and every non-null id must exist in the shipped
            // catalogue.
            Assert.Equal(9, Repair.Diagnose(all).Count);
            foreach (var d in Repair.Diagnose(all).Where(d => d.CatalogId != null)) Assert.Contains(d.CatalogId, ids);
        }

        [Fact]
        public void NewCpuBlocksUpdates_SeventhGenerationCoreUltraAndRyzen()
        {
            // A seventh-generation or newer Core i, a Core Ultra or a Ryzen gives true. A Core
            // i7-4790 or a Phenom gives false.
            var cases = new Dictionary<string, bool>
            {
                { "Intel(R) Core(TM) i5-7400 CPU @ 3.00GHz", true }, { "Intel(R) Core(TM) i7-4790 CPU @ 3.60GHz", false },
                { "Intel(R) Core(TM) i9-10900K CPU", true }, { "Intel(R) Core(TM) Ultra 7 155H", true },
                { "AMD Ryzen 5 3600 6-Core Processor", true }, { "AMD Phenom(tm) II X4 955", false },
            };
            string key = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0";
            foreach (var c in cases)
            {
                // Leading spaces are written on purpose. Because why must equal the name without
                // them, the method has to trim the value it reads.
                Registry.SetValue(key, "ProcessorNameString", "  " + c.Key);
                string why;
                Assert.True(c.Value == Repair.NewCpuBlocksUpdates(out why), c.Key);
                Assert.Equal(c.Key, why);
            }
        }

        [Fact]
        public void Job8_EosTweakTurnsTheReminderCheckOkAndBack()
        {
            // check reruns every check on each call and picks the one whose title starts with
            // "Напоминание".
            Func<Level> check = () => Checks.RunAll(CancellationToken.None).Single(c => c.Title.StartsWith("Напоминание")).Level;
            Tweak eos = Tweaks.All.Single(t => t.Id == "eos");
            Tweaks.Apply("eos", true);
            Assert.True(eos.IsOn());
            Assert.Equal(Level.Ok, check());
            // Applying the tweak also sets the same value under HKLM.
            Assert.Equal(1, Registry.GetValue(Eos.Replace("HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE"), "DiscontinueEOS", 0));
            eos.Set(false);
            Assert.False(eos.IsOn());
            // Once the tweak is off, the check reports Info rather than Ok.
            Assert.Equal(Level.Info, check());
        }

        CatalogFile OwnCatalogue(LocalHttp http)
        {
            // Each package is 1.5 MB, of type exe, and is served from a path on the local server.
            Func<string, string, Pkg> pkg = (path, sha) => new Pkg { Url = http.Url(path), Sha256 = sha, SizeMB = 1.5, Type = "exe" };
            return new CatalogFile { Apps = {
                new AppItem { Id = "both", X64 = pkg("/b64.exe", null), X86 = pkg("/b86.exe", null), Both = true },
                new AppItem { Id = "one", X64 = pkg("/o64.exe", null), X86 = pkg("/o86.exe", null) },
                new AppItem { Id = "x86only", X86 = pkg("/x86.exe", null) },
                new AppItem { Id = "manual", Manual = "с сайта", X86 = pkg("/m.exe", null) } } };
        }

        [Fact]
        public void OfflinePlan_TakesPrepStepsAndPackagesForEachArch()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "redist"));
            File.WriteAllLines(Path.Combine(Dir, "redist", "prep.txt"), new[] {
                "tls|tls|any|TLS|||||0", "k64|kb|x64|K64|http://h/k64.msu||k64.msu||0",
                "k86|kb|x86|K86|http://h/k86.msu||k86.msu||0", "net|dotnet|any|NET|http://h/n.exe|AB|n.exe||0" });
            using (var http = new LocalHttp())
            {
                CatalogFile cat = OwnCatalogue(http);
                Func<string, bool, string[]> names = (arch, apps) => Offline.Plan(cat, arch, apps).Select(i => Path.GetFileName(i.Dest)).ToArray();
                // Without an arch filter, every prep file and every package goes into the kit,
                // except manual and the fileless tls step. With x64, the app one takes only its
                // x64 build, while both still adds both builds. With apps false, only the prep
                // files remain.
                Assert.Equal(new[] { "k64.msu", "k86.msu", "n.exe", "b64.exe", "b86.exe", "o64.exe", "o86.exe", "x86.exe" }, names(null, true));
                Assert.Equal(new[] { "k64.msu", "n.exe", "b64.exe", "b86.exe", "o64.exe", "x86.exe" }, names("x64", true));
                Assert.Equal(new[] { "k86.msu", "n.exe", "b86.exe", "o86.exe", "x86.exe" }, names("x86", true));
                Assert.Equal(new[] { "k86.msu", "n.exe" }, names("x86", false));
                List<Offline.Item> plan = Offline.Plan(cat, "x86", true);
                // kb files go under Offline.Dir/kb.
                Assert.Equal(Path.Combine(Offline.Dir, "kb", "k86.msu"), plan[0].Dest);
                Assert.Equal("ab", plan[1].Sha256);
                // TotalMB sums the package sizes. The x86 plan holds three app packages at 1.5 MB
                // each, giving 4.5, and the prep files add nothing.
                Assert.Equal(4.5, Offline.TotalMB(plan));
            }
        }

        [Fact]
        public void Job12_OfflineDownloadThenInstallTakesThePackageFromTheKit()
        {
            byte[] setup = TestKit.Installer();
            using (var http = new LocalHttp())
            {
                http.Routes["/new.exe"] = LocalHttp.Ok(setup);
                http.Routes["/wrong.exe"] = LocalHttp.Ok(setup);
                AppItem fresh = Item(http, "/new.exe", TestKit.Sha256(setup));
                AppItem wrong = Item(http, "/wrong.exe", new string('0', 64));
                AppItem had = Item(http, "/had.exe");
                Directory.CreateDirectory(Offline.AppsDir);
                File.WriteAllText(Path.Combine(Offline.AppsDir, "had.exe"), "");
                // The plan covers three apps: new.exe with the matching hash, wrong.exe with a
                // mismatching one, and had.exe, which is already in the kit.
                var plan = Offline.Plan(new CatalogFile { Apps = { fresh, wrong, had } }, "x64", true);

                var r = Offline.Download(plan, (t, p) => { }, CancellationToken.None);

                // The download result is the tuple (1, 1, 1) for these three apps.
                Assert.Equal((1, 1, 1), r);
                // Only had.exe and new.exe remain, so the download with the mismatching hash is
                // not kept.
                Assert.Equal(new[] { "had.exe", "new.exe" }, Directory.GetFiles(Offline.AppsDir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
                int asked = http.Asked.Count;
                Catalog.Install(fresh, (t, p) => { }, CancellationToken.None);
                string ver;
                Assert.True(Catalog.IsInstalled(fresh, Checks.InstalledApps(), out ver));
                // The request count is unchanged by Install, which proves the package came from
                // the kit and not from the server.
                Assert.Equal(asked, http.Asked.Count);
            }
        }
    }
}
