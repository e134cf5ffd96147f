/*
 * Reads a list of preparation steps from redist\prep.txt, checks whether the system already meets
 * each one, and carries out the ones that are pending. A step can set TLS registry keys, import
 * root certificates, or install a package that is found locally or downloaded, checked against its
 * hash and then run. Load filters steps by architecture, and IsDone checks each one against the
 * registry, files and marker files under DataDir. Locate, Download and Install form the package
 * path, and Install turns installer exit codes into done, restart needed, or an exception. Marker
 * files in DataDir carry results from one run to the next, and every action adds a timestamped
 * line to start.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace ZenmeNex.Start
{
    // Готовит систему под сегодняшний TLS: сертификаты, библиотеку, реестр и протоколы.
    internal sealed class PrepStep
    {
        /// <summary>
        /// First column of a prep.txt line; for kb steps it is the KB id matched against servicing
        /// packages, and it also names the na-&lt;id&gt;.done marker.
        /// </summary>
        public string Id;
        /// <summary>
        /// Chooses the check in IsDone: tls, roots, kb, dotnet or langpack; any other value never
        /// counts as done, and Install runs kb steps through wusa.exe and all others directly.
        /// </summary>
        public string Kind;
        public string Title;
        /// <summary>
        /// Either any or the value of Prep.Arch; Load drops lines written for the other
        /// architecture.
        /// </summary>
        public string Arch;
        public string Url;
        /// <summary>
        /// Stored lowercase to match the output of Prep.Sha256; when empty, Locate and Download
        /// accept any file.
        /// </summary>
        public string Sha256;
        /// <summary>
        /// Bare file name that Locate searches for and Download saves under in the cache; when
        /// empty, Locate returns null.
        /// </summary>
        public string File;
        /// <summary>
        /// Switches for a non-kb installer; when empty, Install uses /q /norestart.
        /// </summary>
        public string Args;
        /// <summary>
        /// True only when the ninth column is exactly 1.
        /// </summary>
        public bool RebootAfter;
        public bool Done;            // подтверждено чтением системы, до любой установки
        public string State = "";    // что произошло именно сейчас: ждёт / уже было / поставлено
    }

    internal static class Prep
    {
        /// <summary>
        /// Read and written through Hklm; on 64-bit systems ConfigureTls also writes the
        /// Wow6432Node copy in WinHttp32.
        /// </summary>
        private const string WinHttp = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp";
        private const string WinHttp32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp";
        /// <summary>
        /// Ends with a backslash so that a protocol and role can be appended directly, e.g.
        /// Schannel + "TLS 1.2\Client".
        /// </summary>
        private const string Schannel = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\";

        /// <summary>
        /// Compared with the arch column of prep.txt in Load.
        /// </summary>
        public static string Arch { get { return Is64 ? "x64" : "x86"; } }
        public static bool Is64
        {
            get
            {
                // A 32-bit process on 64-bit Windows has IntPtr.Size 4, but WOW64 sets
                // PROCESSOR_ARCHITEW6432, so both cases count as 64-bit.
                return IntPtr.Size == 8 ||
                       !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));
            }
        }

        /// <summary>
        /// HKLM in its 64-bit view on 64-bit Windows, so that a 32-bit process reaches the keys that
        /// 64-bit programs read, not their Wow6432Node copies.
        /// </summary>
        private static readonly RegistryKey Hklm =
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Is64 ? RegistryView.Registry64 : RegistryView.Default);

        /// <summary>
        /// Folder of the running executable; the redist, offline and app paths are built from it.
        /// </summary>
        public static string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Machine-wide folder for the log, the download cache and marker files, shared by every
        /// user and every run.
        /// </summary>
        public static string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenmeNex");
        public static string AppExe { get { return Path.Combine(BaseDir, @"app\ZenmeNex.exe"); } }

        /// <summary>
        /// Swallows every failure, such as a locked log or a folder it cannot create, so logging
        /// can never stop a step.
        /// </summary>
        public static void Log(string s)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "start.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty list when prep.txt is absent.
        /// </summary>
        public static List<PrepStep> Load()
        {
            var list = new List<PrepStep>();
            string file = Path.Combine(BaseDir, @"redist\prep.txt");
            if (!File.Exists(file)) return list;
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                string l = raw.Trim();
                // Blank lines and lines that start with # are skipped as comments.
                if (l.Length == 0 || l.StartsWith("#")) continue;
                string[] p = l.Split('|');
                // Lines with fewer than nine pipe-separated fields are skipped without a log
                // entry; any fields after the ninth are ignored.
                if (p.Length < 9) continue;
                // Column order is Id, Kind, Arch, Title, Url, Sha256, File, Args, RebootAfter;
                // e.g. the line a|kb|x64|t|u|h|f.msu||1 gives a kb step that is kept only on
                // 64-bit and has RebootAfter set.
                var s = new PrepStep
                {
                    Id = p[0], Kind = p[1], Arch = p[2], Title = p[3], Url = p[4],
                    Sha256 = p[5].ToLowerInvariant(), File = p[6], Args = p[7], RebootAfter = p[8] == "1",
                };
                if (s.Arch != "any" && s.Arch != Arch) continue;
                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Only reads the current state and installs nothing; the tls, dotnet and langpack checks
        /// do not catch registry errors, so callers must handle exceptions.
        /// </summary>
        public static bool IsDone(PrepStep s)
        {
            switch (s.Kind)
            {
                case "tls":      return TlsConfigured();
                case "roots":    return RootsPresent(s);
                case "kb":
                    // A KB counts as done if servicing lists it as installed, or if an earlier
                    // Install run recorded it as not applicable.
                    if (KbInstalled(s.Id) || File.Exists(NaMark(s.Id))) return true;
                    // For KBs in the rollup list, a kernel or installed rollup revision of at
                    // least RollupRequires stands in for the KB: 24540 or more passes, 24539
                    // fails.
                    if (CoveredByRollup(s.Id)) return KernelPrivate() >= Prep.RollupRequires;
                    return false;
                case "dotnet":   return DotNet48();
                // The language pack counts as done only once .NET 4.8 itself is present.
                case "langpack": return DotNet48() && DotNetRuLangPack();
            }
            return false;
        }

        /// <summary>
        /// Install writes this marker when wusa reports the package as not applicable; the file
        /// existing is enough for IsDone.
        /// </summary>
        private static string NaMark(string id) { return Path.Combine(DataDir, "na-" + id + ".done"); }

        /// <summary>
        /// KB ids whose check can also be met by the revision that KernelPrivate returns.
        /// </summary>
        private static bool CoveredByRollup(string id)
        {
            return id == "KB4490628" || id == "KB4474419" || id == "KB4536952" ||
                   id == "KB4539601" || id == "KB4534310";
        }

        // Свежесть Windows 7: номер ntoskrnl или самого нового установленного накопительного пакета.
        public static int KernelPrivate()
        {
            // Starts from the private part of the ntoskrnl.exe file version, or 0 if that read
            // fails.
            int k = 0;
            try { k = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntoskrnl.exe")).FilePrivatePart; }
            catch { }
            try
            {
                using (RegistryKey c = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages"))
                    if (c != null)
                        foreach (string pn in c.GetSubKeyNames())
                        {
                            if (!pn.StartsWith("Package_for_RollupFix", StringComparison.OrdinalIgnoreCase)) continue;
                            // Rollup package names contain ~7601. followed by the revision; e.g. a
                            // name containing ~7601.24544.1.5 yields tail 24544.1.5, and only the
                            // digits before the first dot are parsed.
                            int at = pn.LastIndexOf("~7601.", StringComparison.Ordinal);
                            if (at < 0) continue;
                            string tail = pn.Substring(at + 6);
                            int dot = tail.IndexOf('.');
                            int v;
                            // Names that do not parse, or are not above the current maximum, are
                            // skipped before their subkey is opened.
                            if (!Int32.TryParse(dot > 0 ? tail.Substring(0, dot) : tail, out v) || v <= k) continue;
                            // A rollup counts only in state 112, so k ends as the largest of the
                            // kernel revision and any installed rollup revision.
                            using (RegistryKey pk = c.OpenSubKey(pn))
                                if (pk != null && Convert.ToInt32(pk.GetValue("CurrentState", 0)) == 112) k = v;
                        }
            }
            catch { }
            Log("свежесть системы: 7601." + k);
            return k;
        }

        /// <summary>
        /// Threshold for KernelPrivate that lets a KB in the rollup list count as done.
        /// </summary>
        public const int RollupRequires = 24540;
        // 528040 = .NET 4.8
        public static bool DotNet48()
        {
            // A missing key or Release value reads as 0 and so gives false.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                return k != null && Convert.ToInt32(k.GetValue("Release", 0)) >= 528040;
        }
        private static bool DotNetRuLangPack()
        {
            // The language-pack subkey has its own Release value, checked against the same
            // threshold as the framework.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\1049"))
                return k != null && Convert.ToInt32(k.GetValue("Release", 0)) >= 528040;
        }

        /// <summary>
        /// Tries the servicing package list first, then falls back to the wmic hotfix list when
        /// that finds nothing or throws.
        /// </summary>
        public static bool KbInstalled(string kb)
        {
            try
            {
                using (RegistryKey c = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages"))
                {
                    if (c == null) return false;
                    foreach (string name in c.GetSubKeyNames())
                    {
                        // Requires ~ or _ right after the id, so a shorter id cannot match a
                        // longer one: KB45~ does not occur in KB4534310~.
                        if (name.IndexOf(kb + "~", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf(kb + "_", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // A matching package in another state does not end the search; other
                        // matching packages are still checked.
                        using (RegistryKey p = c.OpenSubKey(name))
                            // 112 — установлен
                            if (p != null && Convert.ToInt32(p.GetValue("CurrentState", 0)) == 112) return true;
                    }
                }
            }
            catch (Exception ex) { Log("CBS: " + ex.Message); }
            // Searches the whole wmic output for the id with no delimiter; if wmic cannot run, the
            // result is false.
            try
            {
                var pi = new ProcessStartInfo("wmic", "qfe get HotFixID")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using (Process p = Process.Start(pi))
                {
                    // Reads all output before WaitForExit, so a full redirected pipe cannot block
                    // the child process.
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return o.IndexOf(kb, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        // ----- TLS 1.2 и современные алгоритмы -------------------------------

        public static bool TlsConfigured()
        {
            // Reports configured only when SCHANNEL TLS 1.2 Client is enabled, WinHTTP has the
            // 0x800 bit set, and the v4 .NET key has strong crypto on; these are three of the
            // values ConfigureTls writes.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Schannel + @"TLS 1.2\Client"))
            {
                if (k == null || Convert.ToInt32(k.GetValue("Enabled", 0)) != 1) return false;
            }
            using (RegistryKey k = Hklm.OpenSubKey(WinHttp))
                if (k == null ||
                    (Convert.ToInt32(k.GetValue("DefaultSecureProtocols", 0)) & 0x800) == 0) return false;
            // Index 2 is the 64-bit-view v4.0.30319 key in NetKeys.
            using (RegistryKey k = Hklm.OpenSubKey(NetKeys[2]))
                if (k == null || Convert.ToInt32(k.GetValue("SchUseStrongCrypto", 0)) != 1) return false;
            return true;
        }

        /// <summary>
        /// Overwrites every value without first reading it, so repeated runs give the same result;
        /// it needs write access to HKLM, and an error throws out partway through.
        /// </summary>
        public static void ConfigureTls()
        {
            // SCHANNEL: включаем TLS 1.1/1.2 (1.0 остаётся на месте ради совместимости)
            string[] roles = { "Client", "Server" };
            // Creates four keys, Client and Server for each of the two protocols, each with
            // Enabled=1 and DisabledByDefault=0.
            foreach (string proto in new[] { "TLS 1.1", "TLS 1.2" })
                foreach (string role in roles)
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Schannel + proto + "\\" + role))
                    {
                        k.SetValue("Enabled", 1, RegistryValueKind.DWord);
                        k.SetValue("DisabledByDefault", 0, RegistryValueKind.DWord);
                    }
            // WinHTTP (сюда ходит Windows Update): TLS 1.1–1.2 = 0x800+0x200
            using (RegistryKey k = Hklm.CreateSubKey(WinHttp))
                k.SetValue("DefaultSecureProtocols", 0x0A00, RegistryValueKind.DWord);
            // On 64-bit Windows the Wow6432Node copy is set too, so 32-bit WinHTTP callers get the
            // same protocols.
            if (Is64)
                using (RegistryKey k = Hklm.CreateSubKey(WinHttp32))
                    k.SetValue("DefaultSecureProtocols", 0x0A00, RegistryValueKind.DWord);
            using (RegistryKey k = Hklm.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings"))
                k.SetValue("SecureProtocols", 0x0A80, RegistryValueKind.DWord);
            // This copy goes to the current user's hive only, beside the machine-wide value above.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings"))
                k.SetValue("SecureProtocols", 0x0A80, RegistryValueKind.DWord);
            // .NET: сильные криптоалгоритмы
            foreach (string nk in NetKeys)
            {
                // On 32-bit Windows the Wow6432Node entries are skipped, so only two of the four
                // keys are written.
                if (!Is64 && nk.Contains("Wow6432Node")) continue;
                using (RegistryKey k = Hklm.CreateSubKey(nk))
                {
                    k.SetValue("SchUseStrongCrypto", 1, RegistryValueKind.DWord);
                    k.SetValue("SystemDefaultTlsVersions", 1, RegistryValueKind.DWord);
                }
            }
            Log("TLS: ключи реестра выставлены");
        }

        /// <summary>
        /// Order matters: TlsConfigured reads index 2.
        /// </summary>
        private static readonly string[] NetKeys = {
            @"SOFTWARE\Microsoft\.NETFramework\v2.0.50727",
            @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v2.0.50727",
            @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319",
            @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v4.0.30319",
        };

        // ----- корневые сертификаты -------------------------------------------
        private static bool RootsPresent(PrepStep s)
        {
            // Done only if roots.done exists and no certificate file is newer than it; a file with
            // a later write time makes the step pending again.
            string mark = Path.Combine(DataDir, "roots.done");
            if (!File.Exists(mark)) return false;
            DateTime t = File.GetLastWriteTimeUtc(mark);
            foreach (string f in CertFiles(s))
                if (File.GetLastWriteTimeUtc(f) > t) return false;   // обновили комплект — добавим заново
            return true;
        }

        private static IEnumerable<string> CertFiles(PrepStep s)
        {
            // Yields every file in redist\roots whatever its extension, or nothing when the folder
            // is missing.
            string dir = Path.Combine(BaseDir, @"redist\roots");
            if (!Directory.Exists(dir)) yield break;
            foreach (string f in Directory.GetFiles(dir))
                yield return f;
        }

        /// <summary>
        /// Returns the number of certificates actually added; those whose thumbprint is already in
        /// the store are skipped.
        /// </summary>
        public static int ImportRoots(PrepStep s)
        {
            int added = 0;
            foreach (string f in CertFiles(s))
            {
                string name = Path.GetFileName(f).ToLowerInvariant();
                // Files ending in -ca.cer go to the intermediate authority store and all others to
                // trusted roots; the name is lowercased first, so the suffix test ignores case.
                var store = new X509Store(name.EndsWith("-ca.cer") ? StoreName.CertificateAuthority : StoreName.Root,
                    StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    var col = new X509Certificate2Collection();
                    // One file may hold several certificates, and each is checked on its own.
                    col.Import(f);
                    foreach (X509Certificate2 c in col)
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false).Count <= 0)
                        {
                            store.Add(c);    // без запроса подтверждения
                            added++;
                        }
                }
                catch (Exception ex) { Log("сертификаты " + name + ": " + ex.Message); }
                finally { store.Close(); }
            }
            Directory.CreateDirectory(DataDir);
            // Written even when some files failed; its write time is what RootsPresent compares
            // against.
            File.WriteAllText(Path.Combine(DataDir, "roots.done"), DateTime.Now.ToString("s"));
            Log("сертификаты: добавлено " + added);
            return added;
        }

        // ----- загрузка пакетов -----------------------------------------------
        public static string Locate(PrepStep s)
        {
            // Searches redist, redist\kb, offline\kb and then the cache, returning the first file
            // that exists and matches the hash; a file with the wrong hash is passed over, not
            // deleted.
            if (String.IsNullOrEmpty(s.File)) return null;
            string[] dirs = {
                Path.Combine(BaseDir, "redist"),
                Path.Combine(BaseDir, @"redist\kb"),
                Path.Combine(BaseDir, @"offline\kb"),
                Path.Combine(DataDir, "cache"),
            };
            foreach (string d in dirs)
            {
                string p = Path.Combine(d, s.File);
                if (File.Exists(p) && (String.IsNullOrEmpty(s.Sha256) || Sha256(p) == s.Sha256)) return p;
            }
            return null;
        }

        public static string Download(PrepStep s, Action<int> progress)
        {
            string cache = Path.Combine(DataDir, "cache");
            Directory.CreateDirectory(cache);
            string dst = Path.Combine(cache, s.File);
            string part = dst + ".part";
            var req = (HttpWebRequest)WebRequest.Create(s.Url);
            req.UserAgent = "ZenmeNex/1.0";
            // Sixty seconds for the response and for each read.
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (var fs = File.Create(part))
            {
                // ContentLength is -1 when the server sends none, and then no progress is
                // reported.
                long total = resp.ContentLength;
                long got = 0;
                var buf = new byte[81920];
                int n;
                int last = -1;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    got += n;
                    if (total > 0)
                    {
                        // Computed in long before the cast, and reported only when the whole
                        // percent changes; e.g. 4 MB of 8 MB gives 50 once, however many reads
                        // land on 50.
                        int pc = (int)(got * 100 / total);
                        if (pc != last) { last = pc; if (progress != null) progress(pc); }
                    }
                }
            }
            string hash = Sha256(part);
            if (!String.IsNullOrEmpty(s.Sha256) && hash != s.Sha256)
            {
                File.Delete(part);
                throw new Exception("контрольная сумма не совпала — файл не тот, ставить не буду");
            }
            // Replaces an older file of the same name.
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(part, dst);
            return dst;
        }

        /// <summary>
        /// Lowercase hex, two digits per byte and 64 characters in all, which is the form Load
        /// stores hashes in.
        /// </summary>
        public static string Sha256(string path)
        {
            using (var h = new SHA256Managed())
            using (var fs = File.OpenRead(path))
            {
                byte[] b = h.ComputeHash(fs);
                var sb = new System.Text.StringBuilder();
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        // ----- установка пакета ------------------------------------------------
        // Коды возврата: 0 — готово; 3010/1641 — готово, нужна перезагрузка;
        // 0x80240017 — на этой системе обновление именно такого пакета НЕ ПРИМЕНИМО
        // — это не сбой, ставим отметку и идём дальше.
        // 2359302 — уже установлено; 5100 — не подходит под системные требования
        public static int Install(PrepStep s, string file)
        {
            // Returns 0 when done and 1 when done but a restart is needed; every other outcome
            // throws.
            string exe, args;
            if (s.Kind == "kb")
            {
                exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wusa.exe");
                // A 32-bit process on 64-bit Windows is redirected from System32, so the Sysnative
                // alias is used to reach the 64-bit wusa.exe.
                if (Is64 && IntPtr.Size == 4)
                    exe = Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), @"Sysnative\wusa.exe");
                args = "\"" + file + "\" /quiet /norestart";
            }
            else
            {
                exe = file;
                args = String.IsNullOrEmpty(s.Args) ? "/q /norestart" : s.Args;
            }
            Log("ставлю " + s.Id + ": " + exe + " " + args);
            var pi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            int code;
            // Waits with no timeout, so the caller blocks until the installer exits.
            using (Process p = Process.Start(pi))
            {
                p.WaitForExit();
                code = p.ExitCode;
            }
            Log(s.Id + " → код " + code);
            if (code == 0) return 0;
            if (code == 3010 || code == 1641) return 1;
            // Writes the na-<id> marker so that IsDone treats the KB as done on later runs; if the
            // marker cannot be written, the error is ignored and the result is still 0.
            if (code == unchecked((int)0x80240017))
            {
                try { Directory.CreateDirectory(DataDir); File.WriteAllText(NaMark(s.Id), DateTime.Now.ToString("s")); }
                catch { }
                return 0;
            }
            if (code == 2359302) return 0;
            if (code == 5100) throw new Exception("компьютер не подходит под требования установщика (код 5100)");
            throw new Exception("установщик вернул код " + code + " (0x" + code.ToString("X8") + ")");
        }

        // ----- страховка и возвращение после перезагрузки ----------------------
        public static bool RestorePoint(string description)
        {
            // Returns true only when CreateRestorePoint reports 0; any exception, such as a
            // missing WMI class, is logged and gives false.
            try
            {
                var mc = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
                // Turns on restore for the system drive first; if that fails, the failure is
                // logged and creation is still attempted.
                try { mc.InvokeMethod("Enable", new object[] { Path.GetPathRoot(Environment.SystemDirectory) }); }
                catch (Exception ex) { Log("restore enable: " + ex.Message); }
                ManagementBaseObject prm = mc.GetMethodParameters("CreateRestorePoint");
                prm["Description"] = description;
                prm["RestorePointType"] = 0;       // APPLICATION_INSTALL
                prm["EventType"] = 100;            // BEGIN_SYSTEM_CHANGE
                int rv = Convert.ToInt32(mc.InvokeMethod("CreateRestorePoint", prm, null)["ReturnValue"]);
                Log("точка восстановления → " + rv);
                return rv == 0;
            }
            catch (Exception ex) { Log("точка восстановления: " + ex.Message); return false; }
        }

        public static void DisableEosNag()
        {
            // Each registry write and task change is tried on its own, so one failure does not
            // skip the rest.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Hklm })
            {
                try
                {
                    using (RegistryKey k = root.CreateSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\EOSNotify"))
                        k.SetValue("DiscontinueEOS", 1, RegistryValueKind.DWord);
                }
                catch (Exception ex) { Log("EOSNotify reg: " + ex.Message); }
            }
            foreach (string task in new[] {
                @"\Microsoft\Windows\Setup\EOSNotify",
                @"\Microsoft\Windows\Setup\EOSNotify2" })
            {
                try
                {
                    var pi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
                        "/Change /TN \"" + task + "\" /DISABLE")
                    { UseShellExecute = false, CreateNoWindow = true };
                    // Waits up to 15 seconds for schtasks and does not check its exit code.
                    using (Process p = Process.Start(pi)) p.WaitForExit(15000);
                }
                catch (Exception ex) { Log("EOSNotify task: " + ex.Message); }
            }
            Log("напоминание EOS отключено");
        }

        /// <summary>
        /// Writes to HKLM RunOnce, which needs admin rights; Program.Main reads the /resume switch
        /// as afterReboot.
        /// </summary>
        public static void ScheduleResume(string exe)
        {
            // RunOnce: один раз после входа пользователя, ключ удаляется сам
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"))
                k.SetValue("ZenmeNex", "\"" + exe + "\" /resume");
        }
    }
}
