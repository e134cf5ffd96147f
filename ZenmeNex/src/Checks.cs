/*
 * Builds a list of Check results on the health of a Windows 7 machine, and many of them carry a
 * Fix delegate that repairs the problem found. RunAll calls each check factory in a fixed order.
 * Each factory reads the registry, the certificate stores, WMI, file versions or command-line
 * tools, and returns one Check with a title, a detail text, a level and an optional fix. Root, the
 * parent of the application folder, is shared: it holds the companion executable and the redist
 * certificate folder. DataDir receives the log. Fix delegates are never run here; they run only
 * when a caller invokes them, and several of them can throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Management;
using Microsoft.Win32;

namespace ZenmeNex
{
    public static class Checks
    {
        public static string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Parent of the application folder. RunPrep and the certificate fixes resolve their files
        /// against it, so the app folder must sit one level below them.
        /// </summary>
        public static string Root = Path.GetFullPath(Path.Combine(BaseDir, ".."));
        /// <summary>
        /// Machine-wide folder under CommonApplicationData; in this class it holds only app.log.
        /// </summary>
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenmeNex");
        /// <summary>
        /// Thumbprint looked up in the LocalMachine Root store by MinCifryCheck.
        /// </summary>
        public const string MinCifryRoot = "8FF915CCAB7BC16F8C5C8099D53E0E115B3AEC2F";

        /// <summary>
        /// Each key is a thumbprint passed to InRoot by RootsCheck; its value is the display name
        /// listed in Detail when that certificate is absent.
        /// </summary>
        static readonly Dictionary<string, string> Beacons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"CABD2A79A1076A31F21D253635CB039D4329A5E8", "ISRG Root X1 (Let's Encrypt)"},
            {"DF3C24F9BFD666761B268073FE06D1CC8D4F82A4", "DigiCert Global Root G2"},
            {"2B8F1B57330DBBA2D07A6C51F70EE90DDAB9AD8E", "USERTrust RSA"}
        };

        /// <summary>
        /// Reports the bitness of the OS, not of the process; EnableTls uses it to decide whether
        /// to also write the Wow6432Node keys.
        /// </summary>
        public static bool Is64 { get { return Environment.Is64BitOperatingSystem; } }

        public static void Log(string s)
        {
            // Each call appends one timestamped line ending in CRLF and creates the folder if
            // needed. Any failure, such as missing rights or a locked file, is swallowed so that
            // logging cannot break a check or a fix.
            try { Directory.CreateDirectory(DataDir); File.AppendAllText(Path.Combine(DataDir, "app.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n"); }
            catch { }
        }

        // ---------- диагностика ----------

        public static List<Check> RunAll(CancellationToken ct)
        {
            var list = new List<Check>();
            // Each factory runs in its own try. A throwing check is logged and left out of the
            // list instead of stopping the rest, so the result can hold fewer than the seventeen
            // entries requested below.
            Action<Func<Check>> add = f => { try { list.Add(f()); } catch (Exception ex) { Log("проверка: " + ex); } };
            add(OsCheck);
            add(() => KbCheck("KB4490628", "Стек обслуживания (нужен для обновлений)"));
            add(() => KbCheck("KB4474419", "Поддержка подписей SHA-2"));
            add(() => KbCheck("KB3140245", "TLS 1.2 для системных программ"));
            add(TlsCheck);
            add(RootsCheck);
            add(MinCifryCheck);
            add(DotNetCheck);
            // Only the clock check does network I/O, so it is the only one given the cancellation
            // token.
            add(() => ClockCheck(ct));
            add(BrowserCheck);
            add(AntivirusCheck);
            add(DiskCheck);
            add(SmartCheck);
            add(SsdCheck);
            add(DriversCheck);
            add(CpuUpdatesCheck);
            add(EosNagCheck);
            return list;
        }

        static Check OsCheck()
        {
            var v = Environment.OSVersion;
            var sp = v.ServicePack;
            // Version 6.1 is treated as Windows 7. For it, build 7601 or higher is Ok and anything
            // lower is Bad; every other version is only Info.
            bool seven = v.Version.Major == 6 && v.Version.Minor == 1;
            // Registry.GetValue returns null when the key itself is missing, so "Windows" is shown
            // in that case.
            var name = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "") as string;
            return new Check
            {
                Title = "Система", Detail = (name ?? "Windows") + ", " + (Is64 ? "64" : "32") + " бита, " + (string.IsNullOrEmpty(sp) ? "без пакета обновления" : sp) + ", сборка " + FileBuild(),
                Level = seven ? (v.Version.Build >= 7601 ? Level.Ok : Level.Bad) : Level.Info,
                FixText = v.Version.Build < 7601 ? "Нужен Service Pack 1 — без него ничего не встанет" : null
            };
        }

        /// <summary>
        /// Returns build.revision of the kernel file; for example, FileBuildPart 7601 and
        /// FilePrivatePart 24544 give "7601.24544". If the file cannot be read, only the OS build
        /// number is returned.
        /// </summary>
        static string FileBuild()
        {
            try
            {
                var fv = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntoskrnl.exe"));
                return fv.FileBuildPart + "." + fv.FilePrivatePart;
            }
            catch { return Environment.OSVersion.Version.Build.ToString(); }
        }

        /// <summary>
        /// Returns true only when the RebootPending key exists and a package whose name contains kb
        /// has CurrentState 0x60 or 0x65. Any registry error gives false.
        /// </summary>
        public static bool KbPendingReboot(string kb)
        {
            try
            {
                // The key is only probed for existence: it is disposed right after the null test.
                using (var ps = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                    if (ps == null) return false;
                using (var pkg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages"))
                    if (pkg != null) foreach (var n in pkg.GetSubKeyNames())
                            if (n.IndexOf(kb, StringComparison.OrdinalIgnoreCase) >= 0)
                                using (var k = pkg.OpenSubKey(n))
                                {
                                    // A missing CurrentState defaults to 0, which matches neither
                                    // state.
                                    var st = k == null ? 0 : Convert.ToInt32(k.GetValue("CurrentState", 0));
                                    if (st == 0x60 || st == 0x65) return true;
                                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A KB counts as installed when any package key containing its text has CurrentState
        /// exactly 0x70. Other states, a missing Packages key or any exception give false.
        /// </summary>
        public static bool KbInstalled(string kb)
        {
            try
            {
                using (var pkg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages"))
                    if (pkg != null) foreach (var n in pkg.GetSubKeyNames())
                            if (n.IndexOf(kb, StringComparison.OrdinalIgnoreCase) >= 0)
                                using (var k = pkg.OpenSubKey(n))
                                    if (k != null && Convert.ToInt32(k.GetValue("CurrentState", 0)) == 0x70) return true;
            }
            catch { }
            return false;
        }

        static bool NewerCumulative()
        {
            // A kernel file revision of 24540 or more is taken to mean that a later cumulative
            // rollup is present. An unreadable file gives false.
            try { return FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntoskrnl.exe")).FilePrivatePart >= 24540; }
            catch { return false; }
        }

        static Check KbCheck(string kb, string title)
        {
            // KB3140245 must be found by name, while the other two KBs are also accepted through
            // NewerCumulative. For example, if KB4474419 is absent from Packages but the kernel
            // revision is 24544, the check is ok.
            bool ok = KbInstalled(kb) || (kb != "KB3140245" && NewerCumulative());
            return new Check { Title = title, Detail = ok ? kb + " установлено" : kb + " не найдено", Level = ok ? Level.Ok : Level.Bad,
                FixText = ok ? null : "Поставит «Подготовка» (кнопка «Исправить всё»)", Fix = ok ? null : (Action)RunPrep };
        }

        /// <summary>
        /// Starts the companion executable in Root with /prep and returns without waiting for it.
        /// If the file is absent it throws, and the caller invoking Fix must handle that.
        /// </summary>
        public static void RunPrep()
        {
            var exe = Path.Combine(Root, "AlneNex 7 Edition.exe");
            if (File.Exists(exe)) { Process.Start(new ProcessStartInfo(exe, "/prep") { UseShellExecute = true }); return; }
            throw new FileNotFoundException("Не найден «AlneNex 7 Edition.exe» рядом с папкой app");
        }

        static Check TlsCheck()
        {
            bool ok = TlsReg();
            return new Check { Title = "TLS 1.2 включён", Detail = ok ? "Системные программы и Internet Explorer говорят на TLS 1.2" : "TLS 1.2 выключен — многие сайты и программы не подключатся",
                Level = ok ? Level.Ok : Level.Bad, FixText = ok ? null : "Включить", Fix = ok ? null : (Action)EnableTls };
        }

        /// <summary>
        /// Three conditions must all hold: Schannel TLS 1.2 Client Enabled equals 1, bit 0x800 is
        /// set in WinHttp DefaultSecureProtocols, and SchUseStrongCrypto equals 1 for the v4
        /// framework. Missing keys or values count as failure, and the first failing condition
        /// returns false. Registry exceptions are not caught here but by RunAll's wrapper.
        /// </summary>
        static bool TlsReg()
        {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client"))
                if (k == null || Convert.ToInt32(k.GetValue("Enabled", 0)) != 1) return false;
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp"))
                if (k == null || (Convert.ToInt32(k.GetValue("DefaultSecureProtocols", 0)) & 0x800) == 0) return false;
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319"))
                if (k == null || Convert.ToInt32(k.GetValue("SchUseStrongCrypto", 0)) != 1) return false;
            return true;
        }

        /// <summary>
        /// Writes values instead of reading them, so it needs rights to HKLM. Every step uses
        /// CreateSubKey, which creates missing keys. It enables TLS 1.1 and 1.2 for both client and
        /// server, then sets the WinHttp, Internet Settings and .NET values, including the ones
        /// TlsReg reads. A failure partway through leaves the earlier values in place.
        /// </summary>
        public static void EnableTls()
        {
            foreach (var proto in new[] { "TLS 1.1", "TLS 1.2" })
                foreach (var side in new[] { "Client", "Server" })
                {
                    using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\" + proto + @"\" + side))
                    { k.SetValue("Enabled", 1); k.SetValue("DisabledByDefault", 0); }
                }
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp"))
                k.SetValue("DefaultSecureProtocols", 0xA00);
            // The 32-bit WinHttp view under Wow6432Node exists only on 64-bit Windows, so it is
            // written only then.
            if (Is64)
                using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp"))
                    k.SetValue("DefaultSecureProtocols", 0xA00);
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings"))
                k.SetValue("SecureProtocols", 0xA80);
            // SecureProtocols is written for the current user as well as for the machine.
            using (var k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings"))
                k.SetValue("SecureProtocols", 0xA80);
            foreach (var p in new[] { @"SOFTWARE\Microsoft\.NETFramework\v2.0.50727", @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319",
                                      @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v2.0.50727", @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v4.0.30319" })
                if (Is64 || !p.Contains("Wow6432Node"))
                    using (var k = Registry.LocalMachine.CreateSubKey(p))
                    { k.SetValue("SchUseStrongCrypto", 1); k.SetValue("SystemDefaultTlsVersions", 1); }
            Log("TLS включён");
        }

        /// <summary>
        /// Opens the LocalMachine store read-only and looks for an exact thumbprint match.
        /// validOnly is false, so expired or untrusted certificates still count. The store is
        /// closed even if Open or Find throws.
        /// </summary>
        static bool InRoot(string thumb, StoreName name = StoreName.Root)
        {
            var s = new X509Store(name, StoreLocation.LocalMachine);
            try { s.Open(OpenFlags.ReadOnly); return s.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Count > 0; }
            finally { s.Close(); }
        }

        static Check RootsCheck()
        {
            // Collects the display names of every beacon thumbprint that is not found, in
            // dictionary enumeration order.
            var missing = Beacons.Where(b => !InRoot(b.Key)).Select(b => b.Value).ToList();
            return new Check { Title = "Корневые сертификаты", Detail = missing.Count == 0 ? "Хранилище свежее" : ("Нет: " + string.Join(", ", missing.ToArray()) + " — отсюда «Небезопасное соединение»"),
                Level = missing.Count == 0 ? Level.Ok : Level.Bad, FixText = missing.Count == 0 ? null : "Обновить",
                Fix = missing.Count == 0 ? null : (Action)(() => ImportRootsFrom(Path.Combine(Root, @"redist\roots"), false)) };
        }

        static Check MinCifryCheck()
        {
            bool ok = InRoot(MinCifryRoot);
            return new Check { Title = "Сертификаты Минцифры", Detail = ok ? "Установлены — Сбербанк Онлайн, Госуслуги и др. откроются" : "Не установлены — часть российских сайтов не откроется",
                Level = ok ? Level.Ok : Level.Warn, FixText = ok ? null : "Установить",
                Fix = ok ? null : (Action)(() => ImportRootsFrom(Path.Combine(Root, @"redist\roots"), true)) };
        }

        /// <summary>
        /// Returns how many certificates were added. Each file is imported as a collection, so one
        /// file may add several certificates. Names ending in -ca.cer go to the LocalMachine
        /// CertificateAuthority store and all others to Root. A certificate already present by
        /// thumbprint is skipped, so a repeated run adds 0. A file that cannot be imported throws
        /// and ends the loop, and then no log line is written.
        /// </summary>
        public static int ImportRootsFrom(string dir, bool onlyRussian)
        {
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Нет папки " + dir);
            int n = 0;
            foreach (var f in Directory.GetFiles(dir))
            {
                // The name is lower-cased, so both the prefix and suffix tests ignore case; for
                // example, Russian_Root.CER qualifies.
                var name = Path.GetFileName(f).ToLowerInvariant();
                if (onlyRussian && !name.StartsWith("russian")) continue;
                var store = new X509Store(name.EndsWith("-ca.cer") ? StoreName.CertificateAuthority : StoreName.Root, StoreLocation.LocalMachine);
                // The store is reopened for each file with write access and closed in finally.
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    var cols = new X509Certificate2Collection(); cols.Import(f);
                    foreach (var c in cols)
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false).Count == 0) { store.Add(c); n++; }
                }
                finally { store.Close(); }
            }
            Log("сертификаты: +" + n);
            return n;
        }

        static Check DotNetCheck()
        {
            // Release stays 0 when the v4 Full key is missing, which reports the framework as not
            // installed. 528040 is the lowest Release value this check accepts.
            int rel = 0;
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                if (k != null) rel = Convert.ToInt32(k.GetValue("Release", 0));
            return new Check { Title = ".NET Framework 4.8", Detail = rel >= 528040 ? "Установлен" : "Не установлен",
                Level = rel >= 528040 ? Level.Ok : Level.Bad };
        }

        /// <summary>
        /// Win32 call that sets the clock from a SYSTEMTIME given in UTC. SetLastError lets
        /// SetClock read the error code after a failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetSystemTime(ref SYSTEMTIME st);

        /// <summary>
        /// The field order must match the native layout of eight 16-bit values: year, month, day of
        /// week, day, hour, minute, second and millisecond.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct SYSTEMTIME { public short Y, M, DoW, D, H, Mi, S, Ms; }

        static Check ClockCheck(CancellationToken ct)
        {
            try
            {
                // Only the Date header of the response is used; the body is ignored.
                var r = Net.Head("http://www.msftconnecttest.com/connecttest.txt", ct);
                string d;
                if (r.Headers.TryGetValue("Date", out d))
                {
                    DateTime server;
                    // A missing or unparsable header falls through to the Info result below, as
                    // does any exception.
                    if (DateTime.TryParse(d, out server))
                    {
                        // Offset in minutes, positive when the local clock is ahead. For example,
                        // local 12:20 against server 12:05 gives 15, which is not under 10, so the
                        // result is Bad and reports 15 мин.
                        double off = (DateTime.Now - server.ToLocalTime()).TotalMinutes;
                        bool ok = Math.Abs(off) < 10;
                        return new Check { Title = "Дата и время", Detail = ok ? "Часы идут верно" : "Часы сбиты на " + Math.Round(Math.Abs(off)) + " мин — из-за этого «сертификат недействителен» на всех сайтах (часто — севшая батарейка BIOS)",
                            Level = ok ? Level.Ok : Level.Bad, FixText = ok ? null : "Сверить",
                            Fix = ok ? null : (Action)(() => SetClock(server)) };
                    }
                }
            }
            catch (Exception ex) { Log("часы: " + ex.Message); }
            // Reached on a network failure, on cancellation, or when the Date header is missing or
            // unparsable; Info carries no fix.
            return new Check { Title = "Дата и время", Detail = "Не удалось сверить — нет интернета?", Level = Level.Info };
        }

        /// <summary>
        /// Converts to UTC because SetSystemTime expects UTC; milliseconds and day of week stay 0.
        /// Without the right to change the time it throws with the Win32 code. A w32tm resync is
        /// then started without waiting, and a failure to start it is ignored.
        /// </summary>
        static void SetClock(DateTime serverUtcOrLocal)
        {
            var u = serverUtcOrLocal.ToUniversalTime();
            var st = new SYSTEMTIME { Y = (short)u.Year, M = (short)u.Month, D = (short)u.Day, H = (short)u.Hour, Mi = (short)u.Minute, S = (short)u.Second };
            if (!SetSystemTime(ref st)) throw new InvalidOperationException("Windows не дала поменять время (код " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")");
            try { Process.Start(new ProcessStartInfo("w32tm", "/resync /nowait") { UseShellExecute = false, CreateNoWindow = true }); } catch { }
            Log("часы выставлены по серверу");
        }

        /// <summary>
        /// Lists (DisplayName, DisplayVersion) pairs from the native and Wow6432Node uninstall keys
        /// in both HKLM and HKCU. Entries without a DisplayName are skipped, a missing version
        /// becomes "", and one program may appear more than once.
        /// </summary>
        public static List<KeyValuePair<string, string>> InstalledApps()
        {
            var res = new List<KeyValuePair<string, string>>();
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (var path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    using (var k = hive.OpenSubKey(path))
                    {
                        if (k == null) continue;
                        foreach (var sn in k.GetSubKeyNames())
                            using (var s = k.OpenSubKey(sn))
                            {
                                var n = s == null ? null : s.GetValue("DisplayName") as string;
                                if (!string.IsNullOrEmpty(n)) res.Add(new KeyValuePair<string, string>(n, (s.GetValue("DisplayVersion") as string) ?? ""));
                            }
                    }
                }
            return res;
        }

        static Check BrowserCheck()
        {
            var apps = InstalledApps();
            // Returns "name version" for the first app whose name contains s, or null. The default
            // KeyValuePair has a null Key, which signals that nothing matched.
            Func<string, string> find = s => { var x = apps.FirstOrDefault(a => a.Key.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0); return x.Key == null ? null : x.Key + " " + x.Value; };
            // Prefers the file version of an installed executable over the registry entry. If
            // neither Program Files copy can be read, it falls back to the registry text.
            Func<string> supermium = delegate
            {
                if (find("Supermium") == null) return null;
                foreach (var root in new[] { "%ProgramFiles%", "%ProgramFiles(x86)%" })
                {
                    var exe = Environment.ExpandEnvironmentVariables(root + @"\Supermium\chrome.exe");
                    if (File.Exists(exe))
                        try { return "Supermium " + FileVersionInfo.GetVersionInfo(exe).FileVersion; } catch { continue; }
                }
                return find("Supermium");
            };
            // The ?? chain sets the priority: the first non-null value wins, so with Supermium and
            // Firefox both installed only Supermium is reported.
            var good = supermium() ?? find("Thorium") ?? find("Mozilla Firefox") ?? find("r3dfox");
            var modern = find("Google Chrome") ?? find("Microsoft Edge") ?? find("Yandex") ?? find("Opera");
            // Any browser from the good list makes the check Ok, whatever other browsers are
            // present.
            if (good != null) return new Check { Title = "Браузер", Detail = good + " — живой браузер для семёрки", Level = Level.Ok };
            return new Check { Title = "Браузер", Detail = modern != null ? modern + " больше не обновляется на Windows 7 — сайты будут ломаться" : "Только Internet Explorer — с ним современный интернет не работает",
                Level = Level.Bad, FixText = "Подобрать во вкладке «Программы»" };
        }

        static Check AntivirusCheck()
        {
            var names = new List<string>();
            try
            {
                // Queries the Security Center AntiVirusProduct class. If the namespace is missing
                // or WMI fails, the list stays empty and the result is Bad.
                using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct"))
                    foreach (ManagementObject o in s.Get()) names.Add(o["displayName"] as string);
            }
            catch { }
            // If any product name contains Security Essentials, the result is lowered to Warn.
            bool old = names.Any(n => n != null && n.IndexOf("Security Essentials", StringComparison.OrdinalIgnoreCase) >= 0);
            if (names.Count == 0) return new Check { Title = "Антивирус", Detail = "Не найден. Для семёрки это особенно опасно", Level = Level.Bad, FixText = "Подобрать во вкладке «Программы»" };
            return new Check { Title = "Антивирус", Detail = string.Join(", ", names.ToArray()) + (old ? " — базы ещё приходят, но движок давно не развивается" : ""), Level = old ? Level.Warn : Level.Ok };
        }

        static Check DiskCheck()
        {
            var di = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            // Bytes are converted to GiB by dividing by 2^30. Below 5 is Bad, 5 up to 15 is Warn,
            // and 15 or more is Ok; for example, 7.3 is Warn.
            double gb = di.AvailableFreeSpace / 1073741824.0;
            return new Check { Title = "Место на системном диске", Detail = "Свободно " + gb.ToString("0.0") + " ГБ" + (gb < 5 ? " — обновлениям и программам может не хватить" : ""),
                Level = gb < 5 ? Level.Bad : (gb < 15 ? Level.Warn : Level.Ok) };
        }

        static Check DriversCheck()
        {
            var ds = Drivers.Problems();
            // Devices flagged Harmless are tolerated; only the others make the check Bad.
            var bad = ds.Where(d => !d.Harmless).ToList();
            // When every problem device is harmless, their count is still shown but the level is
            // Ok.
            if (bad.Count == 0 && ds.Count > 0)
                return new Check { Title = "Драйверы", Detail = "Все устройства работают (служебных устройств виртуальной машины без драйвера: " + ds.Count + " — это нормально)", Level = Level.Ok };
            // Kinds are taken from the first three bad devices only, with duplicates removed, and
            // the rest are given as a count. For example, five bad devices of kinds A, A, B, C, D
            // show "A, B и ещё 2".
            return new Check { Title = "Драйверы", Detail = bad.Count == 0 ? "Все устройства работают" : "Без драйвера или с ошибкой: " + string.Join(", ", bad.Take(3).Select(d => d.Kind).Distinct().ToArray()) + (bad.Count > 3 ? " и ещё " + (bad.Count - 3) : ""),
                Level = bad.Count == 0 ? Level.Ok : Level.Bad, FixText = bad.Count == 0 ? null : "Подробно — вкладка «Драйверы»" };
        }

        static Check SmartCheck()
        {
            // n counts disks that report a status and bad counts those predicting failure. A WMI
            // error leaves n at 0, which gives the Info result.
            int n = 0, bad = 0;
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\wmi", "SELECT PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
                    foreach (ManagementObject o in s.Get()) { n++; if (Convert.ToBoolean(o["PredictFailure"])) bad++; }
            }
            catch { }
            if (n == 0) return new Check { Title = "Здоровье диска (SMART)", Detail = "Диск не сообщает состояние (так бывает с NVMe, RAID и в виртуальных машинах)", Level = Level.Info };
            return new Check { Title = "Здоровье диска (SMART)", Detail = bad == 0 ? "Диск не предупреждает о поломке" : "Диск сообщает о скорой поломке! Срочно скопируйте важные файлы",
                Level = bad == 0 ? Level.Ok : Level.Bad };
        }

        static Check SsdCheck()
        {
            // ahci becomes true when any IDE controller name contains AHCI, or any SCSI controller
            // name contains AHCI, NVM or RAID. An error leaves it false, which is reported as IDE
            // mode.
            bool ssd = Moving.IsSsd();
            bool ahci = false;
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_IDEController"))
                    foreach (ManagementObject o in s.Get())
                        if ((Convert.ToString(o["Name"]) ?? "").IndexOf("AHCI", StringComparison.OrdinalIgnoreCase) >= 0) ahci = true;
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_SCSIController"))
                    foreach (ManagementObject o in s.Get())
                    {
                        var nm = Convert.ToString(o["Name"]) ?? "";
                        if (nm.IndexOf("AHCI", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("NVM", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("RAID", StringComparison.OrdinalIgnoreCase) >= 0) ahci = true;
                    }
            }
            catch { }
            bool trim = TrimOn();
            // For a system disk that is not an SSD, only an informational summary is returned,
            // with no fix.
            if (!ssd) return new Check { Title = "Режим диска", Detail = (ahci ? "AHCI" : "IDE (старый режим)") + (trim ? ", TRIM включён" : ""), Level = Level.Info };
            var probs = new List<string>();
            if (!trim) probs.Add("TRIM выключен — SSD со временем замедлится");
            if (!ahci) probs.Add("контроллер в режиме IDE — SSD работает медленнее (AHCI включается в BIOS, перед этим нужен ключ реестра msahci)");
            return new Check { Title = "SSD", Detail = probs.Count == 0 ? "TRIM включён, режим AHCI" : string.Join("; ", probs.ToArray()),
                Level = probs.Count == 0 ? Level.Ok : Level.Warn, FixText = !trim ? "Включить TRIM" : null,
                Fix = !trim ? (Action)(() => RunHidden("fsutil.exe", "behavior set DisableDeleteNotify 0")) : null };
        }

        static bool TrimOn()
        {
            try
            {
                // Runs fsutil and treats output containing "= 0" as TRIM enabled. A failure to
                // start the process or read its output counts as off.
                var p = Process.Start(new ProcessStartInfo("fsutil.exe", "behavior query DisableDeleteNotify") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child process.
                var o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                return o.Contains("= 0");
            }
            catch { return false; }
        }

        public static void RunHidden(string exe, string args)
        {
            // Waits for the process to finish and logs its exit code; a non-zero code does not
            // raise an exception.
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true });
            p.WaitForExit(); Log(exe + " " + args + " → " + p.ExitCode);
        }

        static Check CpuUpdatesCheck()
        {
            string why;
            // A true result is only reported as Info, and no fix is offered.
            bool bad = Repair.NewCpuBlocksUpdates(out why);
            return new Check { Title = "Центр обновления на этом процессоре", Detail = bad ? "Процессор новее, чем поддерживает Windows 7, — Центр обновления может писать «Неподдерживаемое оборудование». Это не страшно: всё нужное ставит «Подготовка»" : "Ограничений нет",
                Level = bad ? Level.Info : Level.Ok };
        }

        static Check EosNagCheck()
        {
            // A missing key makes GetValue return null, hence ?? 0. Only a value of exactly 1
            // counts as turned off.
            bool off = Convert.ToInt32(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\EOSNotify", "DiscontinueEOS", 0) ?? 0) == 1;
            return new Check { Title = "Напоминание «Windows 7 не поддерживается»", Detail = off ? "Отключено" : "Может выскакивать на весь экран",
                Level = off ? Level.Ok : Level.Info, FixText = off ? null : "Отключить", Fix = off ? null : (Action)(() => Tweaks.Apply("eos", true)) };
        }
    }
}
