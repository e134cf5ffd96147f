/*
 * Drives the launcher end to end inside a temporary directory. The constructor points Prep's base
 * and data folders at that directory and writes an app script that leaves a marker file when it
 * runs. It also clears the TLS and framework registry keys, so every test starts from an undone
 * state. The job tests start Program.Main through reflection and then watch one of three things:
 * the marker file, start.log, or the StartForm list view, whose second column holds each step's
 * state. The remaining tests call Prep's static Load, IsDone, Locate, Download and Install
 * directly, and all of them depend on the constructor having set Prep's static folders first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZenmeNex.Start;

namespace ZenmeNex.Tests
{
    // The launcher: its three jobs through Program.Main and StartForm, then the rules of Prep.
    public class LauncherTests
    {
        const string Ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        const string Cbs = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";
        /// <summary>
        /// xUnit creates a new instance for each fact, so each test gets its own fresh directory
        /// and never sees files that another test wrote.
        /// </summary>
        readonly string _dir = TestKit.TempDir();

        public LauncherTests()
        {
            // Prep keeps these folders in static fields, so they must be set before any Prep call.
            // BaseDir is given with a trailing separator.
            Prep.BaseDir = _dir + "/";
            Prep.DataDir = Path.Combine(_dir, "data");
            TestKit.StubsOnPath();
            // The app is a script that leaves a mark when it is started.
            TestKit.Script(Path.Combine(_dir, "app", "ZenmeNex.exe"), "echo started > \"" + Path.Combine(_dir, "app-started") + "\"");
            // With throwOnMissingSubKey set to false, deleting a key that does not exist does
            // nothing. Keys left over from an earlier test therefore cannot make a step look done.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2", false);
            Registry.LocalMachine.DeleteSubKeyTree(Ndp, false);
        }

        string AppStarted { get { return Path.Combine(_dir, "app-started"); } }
        /// <summary>
        /// The log is read fresh on each access, so an assertion sees what Prep has written so far.
        /// The read throws if start.log was never created.
        /// </summary>
        string Log { get { return File.ReadAllText(Path.Combine(Prep.DataDir, "start.log")); } }

        /// <summary>
        /// prep.txt lines are pipe-separated. The tests here use nine fields in this order: id,
        /// kind, arch, title, url, sha256, file, arguments and a reboot flag.
        /// </summary>
        void PrepTxt(params string[] lines)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "redist"));
            File.WriteAllLines(Path.Combine(_dir, "redist", "prep.txt"), lines, Encoding.UTF8);
        }

        /// <summary>
        /// Writes the Release DWORD under the framework key. When withRussian is set it also writes
        /// it under the 1049 subkey, which the langpack rule in IsDone checks for.
        /// </summary>
        static void SetNet48(bool withRussian)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(Ndp)) k.SetValue("Release", 528040, RegistryValueKind.DWord);
            if (withRussian)
                using (var k = Registry.LocalMachine.CreateSubKey(Ndp + @"\1049")) k.SetValue("Release", 528040, RegistryValueKind.DWord);
        }

        // Runs Program.Main on its own STA thread, as the launcher's process would.
        static Thread Main(params string[] args)
        {
            // Main is non-public, so it is found by name on Prep's assembly. args is wrapped in an
            // object array so that Invoke passes it as the single string[] parameter.
            var t = new Thread(() => typeof(Prep).Assembly.GetType("ZenmeNex.Start.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }));
            // The STA apartment must be set before Start, because a StartForm opened by Main needs
            // it.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        static StartForm OpenForm()
        {
            StartForm f = null;
            // Polls until a StartForm exists and its handle is created, because Invoke on a form
            // without a handle throws. The assignment inside the lambda hands the found form out.
            Assert.True(TestKit.WaitFor(() => (f = Application.OpenForms.OfType<StartForm>().FirstOrDefault()) != null && f.IsHandleCreated));
            return f;
        }

        static string[] States(StartForm f)
        {
            // Runs through Invoke so the ListView is touched only on its UI thread. SubItems[1] is
            // the state column, with one row per step in load order.
            return (string[])f.Invoke(new Func<string[]>(() =>
                f.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray()));
        }

        [Fact]
        public void Job1_AllDone_StartsTheAppWithoutAWindow()
        {
            // The only step is the framework one, and the registry already shows it as installed.
            // Main therefore has nothing to do, starts the app and returns without a window.
            PrepTxt("dotnet|dotnet|any|.NET Framework 4.8|||ndp48.exe||0");
            SetNet48(false);
            Assert.True(Main().Join(30000));
            // The marker is written by the started process, which may finish after Main returns,
            // so the test polls for it.
            Assert.True(TestKit.WaitFor(() => File.Exists(AppStarted)));
            Assert.Empty(Application.OpenForms.OfType<StartForm>());
        }

        [Fact]
        public void Job2and3_Resume_RunsEveryStepAndStartsTheApp()
        {
            File.WriteAllText(Path.Combine(_dir, "KB4490628.msu"), "");
            Directory.CreateDirectory(Path.Combine(_dir, "offline", "kb"));
            // The KB package sits in offline/kb, one of the folders Locate searches besides
            // redist.
            File.WriteAllText(Path.Combine(_dir, "offline", "kb", "kb9000001.msu"), "package");
            string setupMark = Path.Combine(_dir, "setup-args");
            // The installer script writes its arguments to setupMark, which lets the test check
            // that the arguments field reaches the process unchanged.
            TestKit.Script(Path.Combine(_dir, "redist", "ndp48.exe"), "echo \"$@\" > \"" + setupMark + "\"");
            PrepTxt("tls|tls|any|TLS 1.2|||||0",
                    "KB9000001|kb|any|Обновление|||kb9000001.msu||0",
                    "dotnet|dotnet|any|.NET Framework 4.8|||ndp48.exe|/q /norestart|0");

            // With /resume, every pending step runs and the app starts without anyone touching a
            // window. The timeout is longer because three steps run.
            Assert.True(Main("/resume").Join(60000));

            Assert.True(TestKit.WaitFor(() => File.Exists(AppStarted)));
            Assert.True(Prep.TlsConfigured());
            Assert.Equal("/q /norestart", File.ReadAllText(setupMark).Trim());
            // The kb step goes through wusa.exe, and its exit code 0 is logged under the step id.
            Assert.Contains("ставлю KB9000001: wusa.exe", Log);
            Assert.Contains("KB9000001 → код 0", Log);
            Assert.Contains("напоминание EOS отключено", Log);
            // After the resume run, DiscontinueEOS under HKCU is 1, which matches the log line.
            Assert.Equal(1, Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\EOSNotify", "DiscontinueEOS", 0));
        }

        [Fact]
        public void Job3_PrepFlag_OpensTheWindowEvenWhenAllIsDone()
        {
            PrepTxt("dotnet|dotnet|any|.NET Framework 4.8|||ndp48.exe||0");
            SetNet48(false);
            // /prep opens the window even though the single step is already done and shows "уже
            // было". Closing the window ends Main, and the app never starts.
            Thread t = Main("/prep");
            StartForm f = OpenForm();
            Assert.Equal(new[] { "уже было" }, States(f));
            f.Invoke(new Action(f.Close));
            Assert.True(t.Join(10000));
            Assert.False(File.Exists(AppStarted));
        }

        [Fact]
        public void Job2_StartButton_FailedStepShowsItsErrorAndCanBeRetried()
        {
            // The tls step can succeed, but absent.msu exists in no searched folder, so the second
            // step fails.
            PrepTxt("tls|tls|any|TLS 1.2|||||0", "KB9000002|kb|any|Обновление|||absent.msu||0");
            List<PrepStep> steps = Prep.Load();
            // The form gets its own message loop on an STA thread, so the test can Invoke onto it.
            var t = new Thread(() => Application.Run(new StartForm(steps, false)));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            StartForm f = OpenForm();
            Assert.Equal(new[] { "ждёт", "ждёт" }, States(f));
            Button go = f.Controls.OfType<Button>().Single();
            // The click goes through Invoke so that the handler runs on the UI thread.
            f.Invoke(new Action(go.PerformClick));

            // The failed row starts with "ошибка" followed by its message, while the earlier step
            // keeps its "поставлено" state.
            Assert.True(TestKit.WaitFor(() => States(f)[1].StartsWith("ошибка")));
            Assert.Equal("поставлено", States(f)[0]);
            // The button is enabled again once the run ends, which is what makes a retry possible.
            Assert.True(TestKit.WaitFor(() => (bool)f.Invoke(new Func<bool>(() => go.Enabled))));
            Assert.Contains("шаг KB9000002", Log);
            Assert.False(File.Exists(AppStarted));
            f.Invoke(new Action(f.Close));
            Assert.True(t.Join(10000));
        }

        [Fact]
        public void Load_SkipsShortLinesCommentsAndOtherArch()
        {
            // other is whichever of x64 and x86 the process is not, so line a must be dropped.
            string other = Prep.Arch == "x64" ? "x86" : "x64";
            // Only b and c survive. The comment, the blank line, the eight-field line and the
            // other-arch line are all skipped.
            PrepTxt("# comment", "", "short|kb|any|eight|fields|||",
                    "a|kb|" + other + "|other arch|u||f||0",
                    "b|kb|any|Any|http://x/b|ABCDEF|b.msu|/x|1",
                    "c|kb|" + Prep.Arch + "|Mine|||c.msu||yes");
            List<PrepStep> s = Prep.Load();
            Assert.Equal(new[] { "b", "c" }, s.Select(x => x.Id).ToArray());
            // Sha256 is lower-cased on load. Only "1" sets RebootAfter, so "yes" gives false.
            Assert.Equal("abcdef", s[0].Sha256);
            Assert.True(s[0].RebootAfter);
            Assert.False(s[1].RebootAfter);
        }

        [Fact]
        public void IsDone_KbMarkerRollupAndLangpackRules()
        {
            Directory.CreateDirectory(Prep.DataDir);
            // A na-<Id>.done file in DataDir is enough for a kb step to count as done.
            File.WriteAllText(Path.Combine(Prep.DataDir, "na-KB9000003.done"), "");
            Assert.True(Prep.IsDone(new PrepStep { Id = "KB9000003", Kind = "kb" }));

            // A rollup at or above 7601.24540 covers the SHA-2 update but not KB3140245.
            string rollup = Cbs + @"\Package_for_RollupFix~31bf3856ad364e35~amd64~~7601.24544.1.4";
            // The key name carries version 7601.24544, which is above 7601.24540. KB4474419
            // therefore counts as done, while KB3140245 does not.
            using (var k = Registry.LocalMachine.CreateSubKey(rollup)) k.SetValue("CurrentState", 112, RegistryValueKind.DWord);
            try
            {
                Assert.True(Prep.IsDone(new PrepStep { Id = "KB4474419", Kind = "kb" }));
                Assert.False(Prep.IsDone(new PrepStep { Id = "KB3140245", Kind = "kb" }));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(rollup, false); }

            var lp = new PrepStep { Id = "langpack", Kind = "langpack" };
            // SetNet48(false) does not remove the 1049 subkey, so it is deleted here. langpack is
            // done only once that subkey exists.
            Registry.LocalMachine.DeleteSubKeyTree(Ndp + @"\1049", false);
            SetNet48(false);
            Assert.False(Prep.IsDone(lp));
            SetNet48(true);
            Assert.True(Prep.IsDone(lp));
            // A kind that IsDone does not know is never done.
            Assert.False(Prep.IsDone(new PrepStep { Id = "x", Kind = "unknown" }));
        }

        [Fact]
        public void Locate_SkipsAFileWithTheWrongHash()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "redist"));
            Directory.CreateDirectory(Path.Combine(_dir, "offline", "kb"));
            File.WriteAllText(Path.Combine(_dir, "redist", "p.msu"), "wrong");
            File.WriteAllText(Path.Combine(_dir, "offline", "kb", "p.msu"), "right");
            // Sha256 here is the hash of "right", so the redist copy, which holds "wrong", is
            // passed over. With an empty hash, the redist copy is returned. With no matching file
            // anywhere, Locate returns null.
            var s = new PrepStep { Id = "p", Kind = "kb", File = "p.msu", Sha256 = TestKit.Sha256(Encoding.UTF8.GetBytes("right")) };
            Assert.EndsWith("kb/p.msu", Prep.Locate(s).Replace('\\', '/'));
            s.Sha256 = "";
            Assert.EndsWith("redist/p.msu", Prep.Locate(s).Replace('\\', '/'));
            s.File = "none.msu";
            Assert.Null(Prep.Locate(s));
        }

        [Fact]
        public void Download_ReportsProgressAndDropsAFileWithTheWrongHash()
        {
            var body = new byte[300000];
            // The fixed seed makes the body the same on every run.
            new Random(1).NextBytes(body);
            using (var http = new LocalHttp())
            {
                http.Routes["/p.msu"] = LocalHttp.Ok(body);
                var s = new PrepStep { Id = "p", Kind = "kb", File = "p.msu", Url = http.Url("/p.msu"), Sha256 = TestKit.Sha256(body) };
                var seen = new List<int>();
                // Download returns the path of the saved file, and the last progress value it
                // reports is 100.
                string file = Prep.Download(s, seen.Add);
                Assert.Equal(body, File.ReadAllBytes(file));
                Assert.Equal(100, seen.Last());

                s.File = "q.msu";
                // The hash does not match the body, so Download throws. It must leave no q.msu
                // file, or any file starting with that name, in the cache.
                s.Sha256 = new string('0', 64);
                Assert.ThrowsAny<Exception>(() => Prep.Download(s, null));
                Assert.Empty(Directory.GetFiles(Path.Combine(Prep.DataDir, "cache"), "q.msu*"));
            }
        }

        [Fact]
        public void Install_MapsExitCodes()
        {
            string ok = Path.Combine(_dir, "ok.exe"), bad = Path.Combine(_dir, "bad.exe");
            TestKit.Script(ok, "exit 0");
            TestKit.Script(bad, "exit 7");
            Assert.Equal(0, Prep.Install(new PrepStep { Id = "ok", Kind = "dotnet" }, ok));
            // Exit 0 returns 0. Any other code throws, with "код" and the number in the message,
            // here 7.
            var ex = Assert.ThrowsAny<Exception>(() => Prep.Install(new PrepStep { Id = "bad", Kind = "dotnet" }, bad));
            Assert.Contains("код 7", ex.Message);
            // wusa reports a missing package file with a failing code.
            Assert.ThrowsAny<Exception>(() => Prep.Install(new PrepStep { Id = "KB1", Kind = "kb" }, Path.Combine(_dir, "absent.msu")));
        }
    }
}
