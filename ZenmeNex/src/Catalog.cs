/*
 * Describes the software catalog read from catalog7.json, and detects, installs and configures its
 * entries. IsInstalled tries a catalog rule, then a portable folder, then a substring of installed
 * program names. Install picks the package for this bitness and obtains a hash-checked file from
 * the offline set, the download cache or a fresh download. It runs that file according to the
 * package type, then adds a desktop shortcut and applies the NoUpdate actions. Run raises reboot
 * requests per thread; Install clears them first and copies them into a locked shared set that
 * NeedsReboot and IsInstalled read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZenmeNex
{
    [DataContract]
    public sealed class CatalogFile
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "apps")] public List<AppItem> Apps = new List<AppItem>();
        [DataMember(Name = "replaces")] public List<Replace> Replaces = new List<Replace>();
    }

    [DataContract]
    public sealed class AppItem
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "category")] public string Category;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "desc")] public string Desc;
        [DataMember(Name = "note")] public string Note;
        [DataMember(Name = "x64")] public Pkg X64;
        [DataMember(Name = "x86")] public Pkg X86;
        [DataMember(Name = "detect")] public string Detect;       // подстрока из DisplayName
        [DataMember(Name = "noUpdate")] public List<string> NoUpdate;  // настройка «не обновлять»
        [DataMember(Name = "noUpdateText")] public string NoUpdateText;
        [DataMember(Name = "manual")] public string Manual;       // если задано — качать не надо
        // На 64-битной Windows ставить сначала x86-сборку, затем x64.
        [DataMember(Name = "both")] public bool Both;
        // Признак установки: «kb:KB…», «file:%WINDIR%\…» или «reg:HKLM\Путь».
        [DataMember(Name = "detectKey")] public string DetectKey;

        /// <summary>
        /// On 64-bit Windows the x64 build is preferred and the x86 build is the fallback; on
        /// 32-bit Windows only the x86 build counts, so an x64-only entry yields null and Install
        /// throws.
        /// </summary>
        public Pkg Pick => Checks.Is64 ? (X64 ?? X86) : X86;
    }

    [DataContract]
    public sealed class Pkg
    {
        [DataMember(Name = "url")] public string Url;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "type")] public string Type;         // exe|msi|msu|zipmsu|dx|zip|copy
        [DataMember(Name = "args")] public string Args;
        [DataMember(Name = "sizeMB")] public double SizeMB;
        // Куда направить ярлык на рабочем столе; для архивов — путь внутри
        // распакованной папки.
        [DataMember(Name = "exe")] public string Exe;
    }

    [DataContract]
    public sealed class Replace
    {
        [DataMember(Name = "what")] public string What;
        [DataMember(Name = "status")] public string Status;   // совместим / частично / замена
        [DataMember(Name = "use")] public string Use;
    }

    public enum Level { Ok, Warn, Bad, Info }

    public sealed class Check
    {
        public string Title;
        public string Detail;
        public string FixText;     // null — лечить нечего
        public Level Level;
        public Action Fix;
    }

    public static class Catalog
    {
        public static CatalogFile Load()
        {
            // Каталог лежит рядом с программой; без файла — пустой каталог.
            string path = Path.Combine(Checks.BaseDir, "catalog7.json");
            // A missing file gives empty lists, but an existing file that lacks "apps" leaves Apps
            // null, because the data-contract serializer does not run field initializers.
            if (!File.Exists(path)) return new CatalogFile();
            using (var fs = File.OpenRead(path))
                return (CatalogFile)new DataContractJsonSerializer(typeof(CatalogFile)).ReadObject(fs);
        }

        // Установлена ли программа: сначала правило из каталога, если такого
        // нет — поиск подстроки в DisplayName.
        public static bool IsInstalled(AppItem a, List<KeyValuePair<string, string>> installed, out string ver)
        {
            ver = null;
            if (!string.IsNullOrEmpty(a.DetectKey))
            {
                string t = a.DetectKey;
                // The prefixes are tried in the order kb:, file:, reg:, and any other prefix
                // counts as not found; "file:%WINDIR%\x.dll" expands the variable and tests that
                // the file exists.
                if (t.StartsWith("kb:")
                    ? Checks.KbInstalled(t.Substring(3))
                    : t.StartsWith("file:")
                        ? File.Exists(Expand(t.Substring(5)))
                        : t.StartsWith("reg:") && RegKeyExists(t.Substring(4)))
                { ver = a.Version; return true; }
                // Поставлено, но ждёт перезагрузки.
                if (NeedsReboot(a) || t.StartsWith("kb:") && Checks.KbPendingReboot(t.Substring(3)))
                { ver = a.Version + " (после перезагрузки)"; return true; }
                // With a DetectKey rule and no Detect text, the rule's answer is final and the
                // portable-folder and name checks are skipped.
                if (string.IsNullOrEmpty(a.Detect)) return false;
            }
            if (a.Pick?.Type == "zip" || a.Pick?.Type == "copy")
                if (Directory.Exists(PortableDir(a))) { ver = a.Version; return true; }
            if (string.IsNullOrEmpty(a.Detect)) return false;
            // The first installed entry whose name (Key) contains Detect, ignoring case, wins, and
            // its Value becomes the reported version.
            foreach (var e in installed)
                if (e.Key.IndexOf(a.Detect, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ver = e.Value;
                    // If the package names an executable that exists, its file version replaces
                    // the registry version; any error reading it is ignored and the registry
                    // version stays.
                    string exe = ExeTarget(a.Pick);
                    if (exe != null)
                        try
                        {
                            string real = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion;
                            if (!string.IsNullOrEmpty(real)) ver = real.Trim();
                        }
                        catch { }
                    return true;
                }
            // Портативные пакеты не регистрируются нигде — достаточно наличия папки.
            if (a.Pick?.Type == "zip" || a.Pick?.Type == "copy")
                if (Directory.Exists(PortableDir(a))) { ver = a.Version; return true; }
            return false;
        }

        static bool RegKeyExists(string path)
        {
            // Substring(5) drops the four-letter root and its backslash, so "HKLM\SOFTWARE\X"
            // opens SOFTWARE\X under LocalMachine; any root other than HKCU is read from
            // LocalMachine.
            using (var k = (path.StartsWith("HKCU") ? Registry.CurrentUser : Registry.LocalMachine)
                .OpenSubKey(path.Substring(5))) return k != null;
        }

        // Имя, под которым файл кладётся в кэш загрузок.
        public static string FileNameOf(AppItem a, Pkg pkg)
        {
            // Uses the last segment of the URL path; if it has no extension, Id plus the type is
            // used instead, so a path ending in "/get" with Id "demo" and type "msi" gives
            // "demo.msi".
            string f = Path.GetFileName(new Uri(pkg.Url).AbsolutePath);
            if (string.IsNullOrEmpty(Path.GetExtension(f))) f = a.Id + "." + (pkg.Type ?? "exe");
            return f;
        }

        static string PortableDir(AppItem a)
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZenmeNex Apps", a.Id);
        static string Expand(string s) => Environment.ExpandEnvironmentVariables(s ?? "");

        // Файл, на который следует направить ярлык; для портативных пакетов — нет.
        static string ExeTarget(Pkg pkg)
        {
            string type = (pkg?.Type ?? "exe").ToLowerInvariant();
            if (pkg == null || string.IsNullOrEmpty(pkg.Exe) || type == "zip" || type == "copy") return null;
            string p = Expand(pkg.Exe);
            // A missing path on 64-bit Windows is retried with %ProgramFiles% swapped for
            // %ProgramFiles(x86)%; the method returns a path only if that file exists.
            if (!File.Exists(p) && Checks.Is64) p = p.Replace(Expand("%ProgramFiles%"), Expand("%ProgramFiles(x86)%"));
            return File.Exists(p) ? p : null;
        }

        // ------ установка ------
        static readonly HashSet<string> _pendingReboot = new HashSet<string>();

        public static void Install(AppItem a, Action<string, double> progress, System.Threading.CancellationToken ct)
        {
            Pkg pkg = a.Pick ?? throw new InvalidOperationException("Для этой разрядности Windows сборки нет");
            // The flag is per thread, so it is cleared here; otherwise a request from an earlier
            // install on this thread would be recorded for this app.
            _rebootRequested = false;
            if (!string.IsNullOrEmpty(a.DetectKey) && a.DetectKey.StartsWith("reg:")
                && RegKeyExists(a.DetectKey.Substring(4)))
            {
                Checks.Log("уже стоит, повторно не ставлю: " + a.Id);
                return;
            }
            // With Both on 64-bit Windows, the x86 build runs first with last=false, so the
            // shortcut and settings are applied once, after the x64 build; the reference check
            // keeps a shared package from running twice.
            if (a.Both && Checks.Is64 && a.X86 != null && a.X64 != null && !ReferenceEquals(a.X86, a.X64))
                InstallPkg(a, a.X86, progress, ct, false);
            InstallPkg(a, pkg, progress, ct, true);
            // Установщик попросил перезагрузку — запоминаем.
            if (_rebootRequested) lock (_pendingReboot) _pendingReboot.Add(a.Id);
        }

        static void InstallPkg(AppItem a, Pkg pkg, Action<string, double> progress,
                               System.Threading.CancellationToken ct, bool last)
        {
            string dl = Path.Combine(Checks.DataDir, "downloads");
            Directory.CreateDirectory(dl);
            string file = FileNameOf(a, pkg);
            string dest = Path.Combine(dl, file);

            // Файл из автономного комплекта берём, если его сумма совпадает.
            string off = Path.Combine(Offline.AppsDir, file);
            // The offline copy is used only if the catalog gives a hash and the file matches it;
            // both sides are compared as lowercase hex.
            if (File.Exists(off) && !string.IsNullOrEmpty(pkg.Sha256) && Sha256(off) == pkg.Sha256.ToLowerInvariant())
                dest = off;
            else if (!File.Exists(dest) || string.IsNullOrEmpty(pkg.Sha256) || Sha256(dest) != pkg.Sha256.ToLowerInvariant())
            {
                // Downloads when the cached file is missing, when its hash differs, or when the
                // catalog gives no hash, so packages without a hash are fetched again on every
                // install.
                progress("Скачиваю…", 0);
                // Progress shows whole megabytes (bytes shifted right by 20) and a fraction, or -1
                // when the total is unknown: 5 MiB of 20 MiB shows "Скачиваю 5 из 20 МБ" at 0.25.
                var resp = Net.Download(pkg.Url, dest + ".part", (got, total) =>
                    progress(total > 0 ? "Скачиваю " + (got >> 20) + " из " + (total >> 20) + " МБ"
                                       : "Скачиваю " + (got >> 20) + " МБ", total > 0 ? (double)got / total : -1), ct);
                if (resp.Status != 200) throw new IOException("Сервер ответил " + resp.Status + " " + resp.Reason);
                // The download goes to a .part file and replaces the cached file only after the
                // hash check, so a failed or mismatched download never overwrites an earlier good
                // file.
                if (!string.IsNullOrEmpty(pkg.Sha256) && Sha256(dest + ".part") != pkg.Sha256.ToLowerInvariant())
                { File.Delete(dest + ".part"); throw new IOException("Контрольная сумма не совпала — файл подменён или обновлён, ставить не буду"); }
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(dest + ".part", dest);
            }

            progress("Устанавливаю…", -1);
            switch ((pkg.Type ?? "exe").ToLowerInvariant())
            {
                case "msi":
                    // Catalog Args replace the default quiet switches entirely; they are not added
                    // to them.
                    Run("msiexec.exe", "/i \"" + dest + "\" " + (pkg.Args ?? "/qn /norestart"));
                    break;
                case "msu":
                    // 2359302 — обновление уже стоит, -2145124329 — к системе не применимо.
                    Run("wusa.exe", "\"" + dest + "\" /quiet /norestart", 2359302, -2145124329);
                    break;
                case "zipmsu":
                    // Архив с несколькими обновлениями — ставим каждое.
                    string mz = Path.Combine(Path.GetTempPath(), "v4t-" + a.Id);
                    // Leftovers are removed first because ZipFile.ExtractToDirectory throws if a
                    // target file already exists.
                    if (Directory.Exists(mz)) Directory.Delete(mz, true);
                    ZipFile.ExtractToDirectory(dest, mz);
                    // A failing update throws out of the loop, so later updates in the archive do
                    // not run and the temporary folder stays until the next attempt deletes it.
                    foreach (string m in Directory.GetFiles(mz, "*.msu"))
                        Run("wusa.exe", "\"" + m + "\" /quiet /norestart", 2359302, -2145124329);
                    try { Directory.Delete(mz, true); } catch { }
                    break;
                case "dx":
                    // Установщик DirectX: распаковать и запустить DXSETUP тихо.
                    string dx = Path.Combine(Path.GetTempPath(), "v4t-dx");
                    if (Directory.Exists(dx)) Directory.Delete(dx, true);
                    Run(dest, "/Q /T:\"" + dx + "\""); // тихая распаковка
                    Run(Path.Combine(dx, "DXSETUP.exe"), "/silent");
                    try { Directory.Delete(dx, true); } catch { }
                    break;
                case "zip":
                    string dir = PortableDir(a);
                    // The old portable folder is wiped, so no files from an earlier version remain
                    // and extraction cannot hit existing files.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    ZipFile.ExtractToDirectory(dest, dir);
                    if (!string.IsNullOrEmpty(pkg.Exe))
                        Shortcut(a.Name, Path.Combine(dir, pkg.Exe)); // ярлык сразу на запускаемый файл
                    break;
                case "copy":
                    // Единственный файл, а не архив: нечему распаковываться.
                    string cdir = PortableDir(a);
                    Directory.CreateDirectory(cdir);
                    string cdest = Path.Combine(cdir, Path.GetFileName(dest));
                    File.Copy(dest, cdest, true);
                    Shortcut(a.Name, cdest);
                    break;
                default:
                    Run(dest, pkg.Args ?? "");
                    break;
            }

            // Ярлык и настройки — только после последней сборки.
            if (!last) return;

            // ExeTarget returns null for zip and copy packages, so they get no second shortcut
            // here; other types get one only if the installed executable is found.
            string target = ExeTarget(pkg);
            if (target != null) Shortcut(a.Name, target);

            // Настройка «не обновлять самостоятельно» — записывается после
            // установки, иначе установщик перезаписал бы её значениями по умолчанию.
            if (a.NoUpdate != null)
                foreach (var act in a.NoUpdate)
                    try { ApplyAction(act); }
                    catch (Exception ex) { Checks.Log("noUpdate " + a.Id + ": " + ex.Message); }
            Checks.Log("установлено " + a.Id + " " + a.Version);
        }

        /// <summary>
        /// Install adds ids to this set from any thread; since the set is private and nothing in
        /// this class removes ids, an app stays pending for the rest of the process.
        /// </summary>
        public static bool NeedsReboot(AppItem a) { lock (_pendingReboot) return _pendingReboot.Contains(a.Id); }

        static void Run(string exe, string args, params int[] alsoOk)
        {
            Checks.Log("запуск " + exe + " " + args);
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                if (!p.WaitForExit(30 * 60 * 1000))
                    throw new TimeoutException("Установщик не закончил за 30 минут — возможно, он ждёт ответа в своём окне"); // ждать до бесконечности нельзя
                Checks.Log("код " + p.ExitCode);
                // 3010/1641 — установщик просит перезагрузку; только отмечаем это.
                if (p.ExitCode == 3010 || p.ExitCode == 1641) _rebootRequested = true;
                // An exit code is accepted if it is 0, one of the reboot codes 3010 and 1641,
                // 1638, or a code the caller passed in alsoOk; any other code throws.
                if (p.ExitCode != 0 && p.ExitCode != 3010 && p.ExitCode != 1641 && p.ExitCode != 1638 && !Array.Exists(alsoOk, c => c == p.ExitCode))
                    throw new InvalidOperationException("Установщик вернул код " + p.ExitCode);
            }
        }

        // Просьба о перезагрузке от установщиков текущего потока.
        [ThreadStatic]
        static bool _rebootRequested;

        /// <summary>
        /// Each action is a pipe-separated string whose first field selects the kind. Unknown kinds
        /// do nothing, and missing fields throw; InstallPkg catches and logs each failing action.
        /// </summary>
        public static void ApplyAction(string act)
        {
            string[] p = act.Split('|');
            switch (p[0])
            {
                case "reg":
                    RegistryKey root = p[1].StartsWith("HKCU") ? Registry.CurrentUser : Registry.LocalMachine;
                    string rsub = p[1].Substring(5);
                    // A sixth field "32" on 64-bit Windows moves an HKLM path into the 32-bit
                    // view, so SOFTWARE\Vendor becomes SOFTWARE\Wow6432Node\Vendor; every
                    // occurrence of SOFTWARE\ is replaced.
                    if (p[1].StartsWith("HKLM") && Checks.Is64 && p.Length > 5 && p[5] == "32")
                        rsub = rsub.Replace("SOFTWARE\\", "SOFTWARE\\Wow6432Node\\");
                    using (RegistryKey k = root.CreateSubKey(rsub))
                    {
                        // Only "dword" parses the fifth field as an integer, and a non-number
                        // throws; any other type stores the text as a string value.
                        if (p[3] == "dword") k.SetValue(p[2], int.Parse(p[4]), RegistryValueKind.DWord);
                        else k.SetValue(p[2], p[4], RegistryValueKind.String);
                    }
                    break;
                case "file":
                    string dpath = Expand(p[1]);
                    Directory.CreateDirectory(Path.GetDirectoryName(dpath));
                    // Fields after the path are joined back with "|", so the content may contain
                    // pipes; the two characters \n become a newline, and the file is written as
                    // UTF-8 without a byte-order mark.
                    File.WriteAllText(dpath, string.Join("|", p.Skip(2)).Replace("\\n", "\n"), new UTF8Encoding(false));
                    break;
                case "svc":
                    // Quotes are stripped from the service name, and quotes and spaces from the
                    // start type, before they go on the sc.exe command line; the service is
                    // reconfigured first, then stopped.
                    string svc = p[1].Replace("\"", "");
                    string start = p[2].Replace("\"", "").Replace(" ", "");
                    Process.Start(new ProcessStartInfo("sc.exe", "config \"" + svc + "\" start= " + start) { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit();
                    Process.Start(new ProcessStartInfo("sc.exe", "stop \"" + svc + "\"") { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit();
                    break;
                case "task":
                    Process.Start(new ProcessStartInfo("schtasks.exe", "/Change /TN \"" + p[1].Replace("\"", "") + "\" /DISABLE") { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit();
                    break;
            }
        }

        static void Shortcut(string name, string target)
        {
            dynamic wsh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            // Ярлык кладётся на общий рабочий стол.
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            // The link is named after the app, so every shortcut for the same app goes to the same
            // path on the all-users desktop.
            string lnk = Path.Combine(desk, name + ".lnk");
            var sc = wsh.CreateShortcut(lnk);
            sc.TargetPath = target;
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            sc.Save();
        }

        public static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
