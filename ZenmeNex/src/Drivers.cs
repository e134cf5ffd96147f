/*
 * Finds Plug and Play devices that report a configuration error and explains each one in Russian.
 * It also backs up and reinstalls third-party driver packages, and adds drivers and update
 * packages into Windows 7 setup images. Drivers.Problems queries WMI, classifies each device
 * through KindOf, KindTitle and AdviceFor, and looks up its vendor in Vendors. Backup copies the
 * driver-store folders picked by ThirdPartyPackages, and InstallFrom passes every .inf under a
 * folder to pnputil. IsoTool checks an unpacked image with Sources, and Inject mounts the image
 * indexes one at a time through the dism wrapper Run, adding drivers and .cab packages before
 * committing or discarding each one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZenmeNex
{
    public static class Drivers
    {
        /// <summary>
        /// One problem device as Problems builds it; all fields are filled once there and not
        /// changed afterwards.
        /// </summary>
        public sealed class Device
        {
            public string Name;
            public string HardwareId;
            public string Vendor;
            /// <summary>
            /// Holds the display title from KindTitle, such as "Звук", not the short code such as
            /// "audio" that KindOf returns.
            /// </summary>
            public string Kind;
            public string Advice;
            /// <summary>
            /// Set only for the "vm" kind, whose advice says no driver is needed.
            /// </summary>
            public bool Harmless;
            /// <summary>
            /// The WMI ConfigManagerErrorCode, which is never 0 here and never 22, because Problems
            /// filters out both.
            /// </summary>
            public int Error;
            /// <summary>
            /// Worked out again on every read, by passing Error through ErrorDescription.
            /// </summary>
            public string ErrorText { get { return ErrorDescription(Error); } }
        }

        /// <summary>
        /// Returns a short kind code from class-code fragments in the hardware ID and from words in
        /// the device name, in Russian or English. The first matching rule wins, so the order
        /// matters: "PCI\VEN_80EE&amp;DEV_0001&amp;CC_0300" gives "vm" and not "gpu". hwid must not
        /// be null, but name may be.
        /// </summary>
        static string KindOf(string hwid, string name)
        {
            // The ID is upper-cased and the name lower-cased, so the literals below must keep
            // those cases to match.
            string h = hwid.ToUpperInvariant();
            string n = (name ?? "").ToLowerInvariant();

            if (h.StartsWith("VMBUS\\") || h.Contains("HYPER_V") || h.Contains("VMWARE") || h.Contains("VBOX") || h.Contains("VEN_80EE")) return "vm";
            if (h.Contains("CC_0C0330") || n.Contains("xhci") || n.Contains("usb 3")) return "usb3";
            // This runs before the broader "CC_0106" test, so a drive with the "CC_010802"
            // fragment counts as NVMe and not as SATA.
            if (h.Contains("CC_010802") || n.Contains("nvm")) return "nvme";
            if (h.Contains("CC_0106")) return "sata";
            if (h.Contains("CC_0300") || h.Contains("CC_0380") || n.Contains("видеоконтроллер") || n.Contains("video controller")) return "gpu";
            if (h.Contains("CC_0200")) return "lan";
            if (h.Contains("CC_0280") || n.Contains("сетевой контроллер") || n.Contains("network controller")) return "wifi";
            if (h.Contains("CC_0403") || h.Contains("CC_0401") || n.Contains("аудио") || n.Contains("audio")) return "audio";
            if (h.Contains("CC_0C05") || n.Contains("smbus")) return "chipset";
            if (h.Contains("CC_0780") || n.Contains("pci simple communications") || n.Contains("простой коммуникационный")) return "me";
            // Bluetooth is recognised only for USB IDs, either by the name or by the class
            // fragment.
            if (h.StartsWith("USB\\") && (n.Contains("bluetooth") || h.Contains("CLASS_E0"))) return "bt";
            if (h.StartsWith("ACPI\\")) return "acpi";
            return "other";
        }

        /// <summary>
        /// Turns a KindOf code into the Russian title shown to the user; any unknown code gets the
        /// generic "Устройство".
        /// </summary>
        static string KindTitle(string k)
        {
            switch (k)
            {
                case "usb3": return "Контроллер USB 3.0";
                case "nvme": return "Диск NVMe";
                case "sata": return "Контроллер SATA/AHCI";
                case "gpu": return "Видеокарта";
                case "lan": return "Сетевая карта (провод)";
                case "wifi": return "Wi-Fi";
                case "audio": return "Звук";
                case "chipset": return "Чипсет (SMBus)";
                case "me": return "Intel Management Engine";
                case "bt": return "Bluetooth";
                case "acpi": return "Системное устройство";
                case "vm": return "Устройство виртуальной машины";
                default: return "Устройство";
            }
        }

        /// <summary>
        /// Picks Russian advice text from the kind and, for video and audio, from the vendor name.
        /// vendor may be null, because the string joins fall back to generic wording, but hwid must
        /// not be null. The "wifi"/"lan" cases share one text, and so do "me"/"chipset".
        /// </summary>
        static string AdviceFor(string kind, string vendor, string hwid)
        {
            switch (kind)
            {
                case "vm": return "Это служебное устройство виртуальной машины, которого Windows 7 не знает. На работу не влияет — драйвер не нужен.";
                case "usb3": return "У Windows 7 нет своего драйвера USB 3.0. Возьмите драйвер контроллера (" + (vendor ?? "производитель по коду ниже") + ") на сайте производителя платы или ноутбука, раздел Windows 7. Если его нет, у Intel 8-й серии и новее (AMD Ryzen) драйвера для семёрки не бывает — используйте порты USB 2.0 или переходите на Windows 10.";
                case "nvme": return "Своего драйвера NVMe у Windows 7 нет, а исправление Microsoft KB2990941 больше не раздаётся. Ставьте драйвер производителя диска с версией для семёрки (Samsung NVMe Driver, Intel и др.) — для установки системы на такой диск драйвер встраивают в образ (вкладка «Без интернета»).";
                case "gpu":
                    // These comparisons are exact, so they work only with the display names stored
                    // in Vendors.
                    if (vendor == "NVIDIA") return "NVIDIA: последний драйвер для Windows 7 — 475.14 (64 бита) или 391.35 (32 бита). Видеокарты RTX 40 и новее на семёрке не работают.";
                    if (vendor == "AMD") return "AMD: Adrenalin 22.6.1 — последний для Windows 7. RX 7000 и новее не поддерживаются.";
                    if (vendor == "Intel") return "Intel: драйвер для семёрки есть до 10-го поколения (UHD 630 и старше) — лучше с сайта производителя ноутбука/платы. Iris Xe (11-е поколение и новее) на семёрке не работает.";
                    return "Скачайте драйвер видеокарты на сайте производителя, раздел Windows 7.";
                case "wifi":
                case "lan": return "Сетевой драйвер лучше заранее скачать на другом компьютере (сайт " + (vendor ?? "производителя") + " или производителя ноутбука, раздел Windows 7) и принести на флешке.";
                case "audio":
                    // The Realtek-specific text is shown either when the vendor is Realtek or when
                    // the ID contains "HDAUDIO".
                    if (vendor != "Realtek" && !hwid.ToUpperInvariant().Contains("HDAUDIO"))
                        return "Драйвер звука — на сайте производителя платы или ноутбука, раздел Windows 7.";
                    return "Звук Realtek HD Audio: драйвер для Windows 7 есть на сайте производителя платы/ноутбука (Realtek High Definition Audio, версия R2.82).";
                case "me":
                case "chipset": return "Это служебные устройства чипсета. Драйвер — «Chipset» / «Intel Management Engine» на сайте производителя платы. На работу обычно не влияет.";
                case "bt": return "Bluetooth: драйвер — на сайте производителя ноутбука или модуля, раздел Windows 7.";
                default: return "Найдите драйвер по коду оборудования ниже на сайте производителя устройства, раздел Windows 7.";
            }
        }

        /// <summary>
        /// Maps ConfigManagerErrorCode values to short Russian phrases; an unlisted code comes out
        /// as "ошибка " followed by the number.
        /// </summary>
        static string ErrorDescription(int code)
        {
            switch (code)
            {
                case 1: return "устройство настроено неправильно";
                case 10: return "устройство не запускается";
                case 14:
                case 18: return "нужна перезагрузка или переустановка драйвера";
                case 22: return "устройство отключено";
                case 28: return "драйвер не установлен";
                case 31: return "драйвер не подходит";
                case 39: return "драйвер повреждён или отсутствует";
                case 43: return "устройство сообщило об ошибке";
                case 52: return "драйвер без подходящей подписи (SHA-2)";
                default: return "ошибка " + code;
            }
        }

        /// <summary>
        /// Keys are 4-hex-digit vendor IDs, taken from a hardware ID's VEN_ or VID_ part. The keys
        /// are compared without regard to case, so "abcd" and "ABCD" find the same entry. Several
        /// keys share a display name, and an ID not listed here leaves Device.Vendor null.
        /// </summary>
        static readonly Dictionary<string, string> Vendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"8086","Intel"},{"10DE","NVIDIA"},{"1002","AMD"},{"1022","AMD"},{"10EC","Realtek"},
            {"14E4","Broadcom"},{"168C","Qualcomm Atheros"},{"17CB","Qualcomm"},{"1B21","ASMedia"},
            {"1912","Renesas (NEC)"},{"1033","Renesas (NEC)"},{"1106","VIA"},{"1969","Qualcomm Atheros (Killer)"},
            {"144D","Samsung"},{"15B7","SanDisk / WD"},{"1C5C","SK hynix"},{"126F","Silicon Motion"},
            {"1987","Phison"},{"1179","Toshiba / Kioxia"},{"8087","Intel"},{"0BDA","Realtek"},
            {"0CF3","Qualcomm Atheros"},{"1814","MediaTek (Ralink)"},{"14C3","MediaTek"},{"0E8D","MediaTek"},
            {"1217","O2 Micro"},{"1180","Ricoh"},{"13F6","C-Media"},{"1102","Creative"},{"104C","Texas Instruments"},
            {"1095","Silicon Image"},{"197B","JMicron"}
        };

        /// <summary>
        /// Runs one WMI query for every device whose error code is not 0 and builds a Device for
        /// each one. Each device is classified from a single chosen hardware ID. Returns an empty
        /// list when nothing is wrong.
        /// </summary>
        public static List<Device> Problems()
        {
            var result = new List<Device>();
            const string q = "SELECT Name, PNPDeviceID, ConfigManagerErrorCode, HardwareID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0";
            using (var s = new ManagementObjectSearcher("root\\cimv2", q))
                foreach (ManagementObject o in s.Get())
                {
                    // A missing value becomes 0, which the WMI filter already excludes.
                    int err = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0);
                    // Code 22 is the code ErrorDescription reports as a disabled device, so such
                    // devices are skipped.
                    if (err == 22) continue;
                    var ids = o["HardwareID"] as string[];
                    // Uses the first hardware ID, or the PNPDeviceID when the device has no
                    // hardware ID list.
                    string primary = ids != null && ids.Length > 0 ? ids[0] : Convert.ToString(o["PNPDeviceID"]);
                    // Any ID that carries a "&CC_" class code is preferred, because KindOf depends
                    // on those fragments.
                    if (ids != null) { var sub = ids.FirstOrDefault(x => x.Contains("&CC_")); if (sub != null) primary = sub; }
                    // For "PCI\VEN_ABCD&DEV_0001&CC_0C0330", the regex captures "ABCD". That key
                    // is not in Vendors, so vendor stays null, while KindOf still returns "usb3"
                    // and AdviceFor uses its fallback wording.
                    var m = Regex.Match(primary ?? "", @"(?:VEN|VID)_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                    string vendor = m.Success && Vendors.TryGetValue(m.Groups[1].Value, out var name) ? name : null;
                    string kind = KindOf(primary ?? "", Convert.ToString(o["Name"]));
                    result.Add(new Device
                    {
                        Name = Convert.ToString(o["Name"]) is string nm && nm.Length > 0 ? nm : KindTitle(kind),
                        HardwareId = primary, Vendor = vendor, Kind = KindTitle(kind), Error = err,
                        Advice = AdviceFor(kind, vendor, primary ?? ""),
                        Harmless = kind == "vm"
                    });
                }
            return result;
        }

        /// <summary>
        /// Returns the Base64 SHA-1 of the file's contents. If the file cannot be read, it returns
        /// a fresh random GUID string, so that file matches no other file in ThirdPartyPackages.
        /// </summary>
        static string HashOf(string f)
        {
            try { using (var sha = SHA1.Create()) using (var s = File.OpenRead(f)) return Convert.ToBase64String(sha.ComputeHash(s)); }
            catch { return Guid.NewGuid().ToString(); }
        }

        /// <summary>
        /// Finds driver-store package folders that hold a copy of an installed oem*.inf from the
        /// Windows inf folder. Files are matched by content hash, not by name, and each package is
        /// added at most once thanks to the break. Returns an empty list when the repository folder
        /// does not exist.
        /// </summary>
        public static List<string> ThirdPartyPackages()
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var oem = new HashSet<string>(Directory.GetFiles(Path.Combine(win, "inf"), "oem*.inf").Select(HashOf));
            string d = Path.Combine(win, @"System32\DriverStore\FileRepository");
            // A 32-bit process on 64-bit Windows has System32 redirected, so the Sysnative alias
            // is used to reach the real driver store.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess) d = Path.Combine(win, @"Sysnative\DriverStore\FileRepository");
            var result = new List<string>();
            if (!Directory.Exists(d)) return result;
            foreach (string pkg in Directory.GetDirectories(d))
                foreach (string inf in Directory.GetFiles(pkg, "*.inf"))
                    if (oem.Contains(HashOf(inf))) { result.Add(pkg); break; }
            return result;
        }

        /// <summary>
        /// Copies every package folder found by ThirdPartyPackages into dest, each under its own
        /// folder name, then writes a Russian instruction file and logs the count. Returns the
        /// number of folders copied. progress may be null. Files that already exist are
        /// overwritten.
        /// </summary>
        public static int Backup(string dest, Action<string> progress)
        {
            var pkgs = ThirdPartyPackages();
            Directory.CreateDirectory(dest);
            int n = 0;
            foreach (string p in pkgs)
            {
                progress?.Invoke("Копирую " + Path.GetFileName(p));
                CopyDir(p, Path.Combine(dest, Path.GetFileName(p)));
                n++;
            }
            File.WriteAllText(Path.Combine(dest, "Как восстановить.txt"),
                "Копия драйверов Windows 7 (" + DateTime.Now.ToString("dd.MM.yyyy") + ", " + Environment.MachineName + ").\r\n" +
                "Восстановить: AlneNex 7 Edition → Драйверы → «Поставить драйверы из папки», выбрать эту папку.\r\n" +
                "Или вручную: Диспетчер устройств → устройство → Обновить драйверы → Выполнить поиск на этом компьютере → эта папка (с подпапками).\r\n");
            Checks.Log("копия драйверов: " + n + " → " + dest);
            return n;
        }

        /// <summary>
        /// Copies a directory tree by recursion, creating folders as needed and overwriting files
        /// that already exist.
        /// </summary>
        static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        /// <summary>
        /// Installs every .inf under dir, in all subfolders, by running pnputil with "-i -a" once
        /// per file. An exit code of 0 counts as success, and any other code counts as a failure
        /// and is logged with pnputil's output. Returns both totals.
        /// </summary>
        public static (int ok, int fail) InstallFrom(string dir, Action<string> progress)
        {
            int ok = 0, fail = 0;
            string pnp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            // Uses the same Sysnative redirect as ThirdPartyPackages, so a 32-bit process runs the
            // 64-bit tool.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                pnp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Sysnative\pnputil.exe");
            foreach (string inf in Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories))
            {
                progress?.Invoke("Ставлю " + Path.GetFileName(inf));
                using (var p = Process.Start(new ProcessStartInfo(pnp, "-i -a \"" + inf + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
                {
                    // All output is read before WaitForExit, so a full output pipe cannot block
                    // the child process while this code waits for it.
                    string outp = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode == 0) ok++; else { fail++; Checks.Log("pnputil " + inf + " → " + p.ExitCode + " " + outp.Trim()); }
                }
            }
            Checks.Log("драйверы из " + dir + ": ок " + ok + ", ошибок " + fail);
            return (ok, fail);
        }
    }

    public static class IsoTool
    {
        /// <summary>
        /// One image inside a .wim file, as parsed from dism /Get-WimInfo.
        /// </summary>
        public sealed class WimIndex { public int Index; public string Name; }

        /// <summary>
        /// Path of dism.exe, using Sysnative when a 32-bit process runs on 64-bit Windows.
        /// </summary>
        static string Dism
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? @"Sysnative\dism.exe" : @"System32\dism.exe"); }
        }

        public static string DefaultDriversDir { get { return Path.Combine(Checks.Root, "offline", "drivers"); } }
        public static string DefaultHotfixDir { get { return Path.Combine(Checks.Root, "offline", "iso-kb"); } }

        /// <summary>
        /// Runs dism with the given arguments and logs both the command and its exit code. Each
        /// trimmed, non-empty stdout line is passed to line as it arrives. Returns the exit code
        /// together with all of stdout, followed by all of stderr.
        /// </summary>
        static (int code, string text) Run(string args, Action<string> line = null)
        {
            Checks.Log("dism " + args);
            // stdout is decoded with a fixed code page given by number, not with the process
            // default.
            using (var p = Process.Start(new ProcessStartInfo(Dism, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.GetEncoding(866) }))
            {
                var all = new System.Text.StringBuilder();
                string s;
                while ((s = p.StandardOutput.ReadLine()) != null)
                {
                    all.AppendLine(s);
                    if (s.Trim().Length > 0 && line != null) line(s.Trim());
                }
                // stderr is read only after stdout has closed, so it always comes after stdout in
                // the returned text.
                all.Append(p.StandardError.ReadToEnd());
                p.WaitForExit();
                Checks.Log("dism → " + p.ExitCode);
                return (p.ExitCode, all.ToString());
            }
        }

        /// <summary>
        /// Lists the images in a .wim file. "/English" keeps dism's labels in English, which the
        /// regex needs. A block such as "Index : 3" followed by "Name : X" on the next line gives
        /// Index 3 and Name "X".
        /// </summary>
        public static List<WimIndex> Indexes(string wim)
        {
            var r = Run("/English /Get-WimInfo /WimFile:\"" + wim + "\"");
            var list = new List<WimIndex>();
            foreach (Match m in Regex.Matches(r.text, @"Index\s*:\s*(\d+)\s*\r?\nName\s*:\s*(.+)"))
                list.Add(new WimIndex { Index = int.Parse(m.Groups[1].Value), Name = m.Groups[2].Value.Trim() });
            // Throws only when dism failed and nothing was parsed. A failed run that still printed
            // indexes returns them.
            if (r.code != 0 && list.Count == 0) throw new InvalidOperationException("DISM не прочитал образ: " + LastLine(r.text));
            return list;
        }

        /// <summary>
        /// Returns the last line that is not blank, or "" for empty output. It is used to quote
        /// dism's final message in errors and reports.
        /// </summary>
        static string LastLine(string o) { return o.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault(s => s.Trim().Length > 0) ?? ""; }

        /// <summary>
        /// Checks that root is an unpacked Windows 7 setup image with a writable
        /// sources\install.wim and a sources\boot.wim, and returns the sources path. An image that
        /// has only install.esd is rejected before the general missing-install.wim check, so it
        /// gets its own message.
        /// </summary>
        public static string Sources(string root)
        {
            string src = Path.Combine(root, "sources");
            if (!Directory.Exists(src)) throw new InvalidOperationException("В папке нет «sources». Выберите распакованный образ Windows 7 или флешку с установкой.");
            if (File.Exists(Path.Combine(src, "install.esd")) && !File.Exists(Path.Combine(src, "install.wim")))
                throw new InvalidOperationException("В этом образе install.esd — встроенный в Windows 7 DISM его не правит. Нужен оригинальный образ с install.wim.");
            if (!File.Exists(Path.Combine(src, "install.wim"))) throw new InvalidOperationException("Не нашёл sources\\install.wim.");
            if (!File.Exists(Path.Combine(src, "boot.wim"))) throw new InvalidOperationException("Не нашёл sources\\boot.wim.");
            if (new FileInfo(Path.Combine(src, "install.wim")).IsReadOnly) throw new InvalidOperationException("install.wim только для чтения — скопируйте образ на диск (распакуйте ISO 7-Zip'ом) и выберите копию.");
            return src;
        }

        /// <summary>
        /// Gathers update packages: every .cab directly in hotfixDir, plus the .cab files that
        /// expand.exe unpacks from each .msu into its own subfolder of work. WSUSSCAN.cab is left
        /// out of each .msu's contents. A missing hotfixDir gives an empty list.
        /// </summary>
        static List<string> Cabs(string hotfixDir, string work)
        {
            var cabs = new List<string>();
            if (!Directory.Exists(hotfixDir)) return cabs;
            foreach (string f in Directory.GetFiles(hotfixDir, "*.cab")) cabs.Add(f);
            foreach (string msu in Directory.GetFiles(hotfixDir, "*.msu"))
            {
                string d = Path.Combine(work, Path.GetFileNameWithoutExtension(msu));
                Directory.CreateDirectory(d);
                using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "expand.exe"), "-F:* \"" + msu + "\" \"" + d + "\"") { UseShellExecute = false, CreateNoWindow = true })) p.WaitForExit();
                cabs.AddRange(Directory.GetFiles(d, "*.cab").Where(c => !Path.GetFileName(c).Equals("WSUSSCAN.cab", StringComparison.OrdinalIgnoreCase)));
            }
            return cabs;
        }

        // === драйвер Intel USB 3.0 из официального пакета HP (sp95229) ===
        const string IntelUsb3Url = "https://ftp.hp.com/pub/softpaq/sp95001-95500/sp95229.exe";
        /// <summary>
        /// The SHA-256 the downloaded file must have. It is compared as an exact string with what
        /// Catalog.Sha256 returns, both for the cached copy and for a new download.
        /// </summary>
        const string IntelUsb3Sha = "eb8f8301a347f65c17cd94805532035245055805bb100cc47641e41bd980f480";

        /// <summary>
        /// Makes sure the USB 3.0 driver package is in the downloads cache, unpacks it, and copies
        /// its first "Win7" folder into a subfolder of DefaultDriversDir, replacing any earlier
        /// copy. progress is called without a null check, so it must be supplied. Returns a Russian
        /// message that says where the driver is.
        /// </summary>
        public static string FetchIntelUsb3(Action<string> progress, System.Threading.CancellationToken ct)
        {
            string dir = Path.Combine(Checks.DataDir, "downloads");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "sp95229.exe");
            // The cached file is used only if its hash matches. Otherwise the file is downloaded
            // again.
            if (!File.Exists(file) || Catalog.Sha256(file) != IntelUsb3Sha)
            {
                // The byte counts are shifted right by 20 to show whole megabytes: 52428800 bytes
                // shows as 50.
                var r = Net.Download(IntelUsb3Url, file + ".part", (g, t) => progress("Скачиваю драйвер Intel USB 3.0: " + (g >> 20) + (t > 0 ? " из " + (t >> 20) : "") + " МБ"), ct);
                if (r.Status != 200) throw new System.IO.IOException("сервер ответил " + r.Status);
                // The download goes to a ".part" file and replaces the cached file only after the
                // status and the hash both pass, so a bad or cancelled download never takes the
                // cached name.
                if (Catalog.Sha256(file + ".part") != IntelUsb3Sha) { File.Delete(file + ".part"); throw new System.IO.IOException("контрольная сумма не совпала"); }
                if (File.Exists(file)) File.Delete(file);
                File.Move(file + ".part", file);
            }
            progress("Распаковываю…");
            string x = Path.Combine(Path.GetTempPath(), "valsavio-sp95229");
            if (Directory.Exists(x)) Directory.Delete(x, true);
            // The unpacker gets 300000 ms, which is five minutes, before this counts as a timeout.
            if (!Process.Start(new ProcessStartInfo(file, "/s /e /f \"" + x + "\"") { UseShellExecute = false, CreateNoWindow = true }).WaitForExit(300000))
                throw new System.TimeoutException("распаковка не закончилась");
            string win7 = Directory.GetDirectories(x, "Win7", SearchOption.AllDirectories).FirstOrDefault();
            if (win7 == null) throw new System.IO.IOException("в пакете не нашлась папка Win7");
            string dest = Path.Combine(DefaultDriversDir, "Intel USB 3.0 5.0.4.43");
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            CopyDir(win7, dest);
            // Failing to remove the temporary folder is ignored, because the driver has already
            // been copied by then.
            try { Directory.Delete(x, true); } catch { }
            Checks.Log("Intel USB 3.0 → " + dest);
            return "Драйвер Intel USB 3.0 (чипсеты 8/9/100/200-й серии) лежит в " + dest + ". Для 7-й серии и 300-й и новее он не подходит.";
        }

        /// <summary>
        /// Same recursive copy as Drivers.CopyDir: it creates folders as needed and overwrites
        /// files that already exist.
        /// </summary>
        static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }
        /// <summary>
        /// Counts .inf files anywhere under dir, and returns 0 when dir does not exist.
        /// </summary>
        static int CountInf(string dir) { return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories).Length : 0; }

        /// <summary>
        /// Adds drivers to every boot.wim index and to the chosen install.wim indexes, and adds
        /// update packages to the install.wim indexes only. It works through the images one at a
        /// time, using a single mount folder. Throws if there are neither .inf files nor .msu or
        /// .cab files. Returns one report line per step.
        /// </summary>
        public static string Inject(string root, string driversDir, string hotfixDir, IList<int> installIndexes, Action<string> progress)
        {
            string src = Sources(root);
            if (CountInf(driversDir) == 0 && (!Directory.Exists(hotfixDir) || !Directory.GetFiles(hotfixDir).Any(f => f.EndsWith(".msu") || f.EndsWith(".cab"))))
                throw new InvalidOperationException("Нечего встраивать: в папке драйверов нет .inf, исправлений тоже нет.");
            // The work folder sits at the root of the system drive and is named by the current
            // time, down to the second.
            string work = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "valsavio-wim-" + DateTime.Now.ToString("HHmmss"));
            string mnt = Path.Combine(work, "mount");
            Directory.CreateDirectory(mnt);
            var report = new List<string>();
            try
            {
                var cabs = Cabs(hotfixDir, Path.Combine(work, "cab"));
                // full marks the install.wim targets; boot.wim targets get drivers but never
                // packages.
                var targets = new List<(string wim, int index, bool full)>();
                string boot = Path.Combine(src, "boot.wim");
                foreach (var t in Indexes(boot)) targets.Add((boot, t.Index, false));
                string install = Path.Combine(src, "install.wim");
                foreach (var ix in Indexes(install))
                    if (installIndexes == null || installIndexes.Count == 0 || installIndexes.Contains(ix.Index))
                        targets.Add((install, ix.Index, true));
                int step = 0;
                foreach (var t in targets)
                {
                    step++;
                    // Progress prefix, for example "(2 из 5) install.wim #3: " for the second of
                    // five targets.
                    string head = "(" + step + " из " + targets.Count + ") " + Path.GetFileName(t.wim) + " #" + t.index + ": ";
                    progress(head + "открываю образ…");
                    var mount = Run("/English /Mount-Wim /WimFile:\"" + t.wim + "\" /Index:" + t.index + " /MountDir:\"" + mnt + "\"",
                        s => progress(head + s));
                    // A failed mount stops the whole run. Targets handled before this one stay
                    // committed.
                    if (mount.code != 0) throw new InvalidOperationException("Не открылся " + Path.GetFileName(t.wim) + " #" + t.index + ": " + LastLine(mount.text));

                    // Becomes true only if every add step finished without an exception. A dism
                    // step that merely returns a nonzero code is recorded in the report and the
                    // image is still committed.
                    bool committed = false;
                    try
                    {
                        if (CountInf(driversDir) > 0)
                        {
                            progress(head + "добавляю драйверы…");
                            var add = Run("/English /Image:\"" + mnt + "\" /Add-Driver /Driver:\"" + driversDir + "\" /Recurse", s => progress(head + s));
                            report.Add(head + (add.code == 0 ? "драйверы добавлены" : "драйверы: " + LastLine(add.text)));
                        }
                        if (t.full)
                            foreach (string cab in cabs)
                            {
                                progress(head + "исправление " + Path.GetFileName(cab) + "…");
                                var add = Run("/English /Image:\"" + mnt + "\" /Add-Package /PackagePath:\"" + cab + "\"", s => progress(head + s));
                                report.Add(head + Path.GetFileName(cab) + (add.code == 0 ? " — добавлено" : ": " + LastLine(add.text)));
                            }
                        committed = true;
                    }
                    finally
                    {
                        // The finally block makes sure the mount folder is always unmounted, with
                        // /Commit or /Discard, before the next target reuses it.
                        progress(head + (committed ? "сохраняю образ…" : "закрываю без изменений…"));
                        var un = Run("/English /Unmount-Wim /MountDir:\"" + mnt + "\" " + (committed ? "/Commit" : "/Discard"),
                            s => progress(head + s));
                        if (un.code != 0)
                        {
                            // After a failed unmount, /Cleanup-Wim is run before throwing, to
                            // clear the stale mount.
                            Run("/English /Cleanup-Wim");
                            throw new InvalidOperationException("Не сохранился образ: " + LastLine(un.text));
                        }
                    }
                }
            }
            finally { try { Directory.Delete(work, true); } catch { } }
            string r = string.Join("\r\n", report.ToArray());
            Checks.Log("образ: " + r);
            return r;
        }
    }
}
