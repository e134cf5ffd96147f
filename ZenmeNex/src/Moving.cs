/*
 * Gathers hardware facts through WMI queries, a firmware probe and drive information, grades each
 * one, and turns the same values into upgrade verdicts for several operating systems. Analyze is
 * the entry point: it runs each probe once, fills the Fact list, then derives the Verdict list
 * from those local values. Wmi turns every failure into null, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZenmeNex
{
public static class Moving
{
    [DllImport("kernel32.dll")]   static extern bool IsProcessorFeaturePresent(uint f);
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error in Uefi read the code that this call leaves.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetFirmwareEnvironmentVariableA(string name, string guid, IntPtr buf, uint size);

    /// <summary>
    /// Only the last error is used: the return value is ignored, and any code other than 1 counts
    /// as UEFI.
    /// </summary>
    static bool Uefi()
    {
        // слегка хакая: на BIOS-машине вызов сразу возвращается с ERROR_INVALID_FUNCTION
        GetFirmwareEnvironmentVariableA("", "{00000000-0000-0000-0000-000000000000}", IntPtr.Zero, 0);
        return Marshal.GetLastWin32Error() != 1; // ERROR_INVALID_FUNCTION
    }

    /// <summary>
    /// Gives the property of the first object the query yields, as a string; no results or any
    /// exception give null.
    /// </summary>
    static string Wmi(string ns, string q, string prop)
    {
        try
        {
            using (var s = new ManagementObjectSearcher(ns, q))
                foreach (ManagementObject o in s.Get())
                    return Convert.ToString(o[prop]);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Result records built by Analyze; the code grades them with the Level values Info, Ok, Warn
    /// and Bad.
    /// </summary>
    public sealed class Fact { public string Name, Value; public Level Level; }
    public sealed class Verdict { public string Target, Text; public Level Level; }

    public static (List<Fact> facts, List<Verdict> verdicts) Analyze()
    {
        var f = new List<Fact>();

        string cpu = (Wmi(@"root\cimv2", "SELECT Name FROM Win32_Processor", "Name") ?? "неизвестно").Trim();
        // A failed or non-numeric result leaves cores at 0, which drops the count from the
        // processor text.
        int cores; int.TryParse(Wmi(@"root\cimv2", "SELECT NumberOfCores FROM Win32_Processor", "NumberOfCores"), out cores);
        double ram; double.TryParse(Wmi(@"root\cimv2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory"), out ram);
        // Bytes to GiB: 8589934592 becomes 8.0; a failed query leaves 0, which grades as Bad.
        ram /= 1024.0 * 1024 * 1024;
        var sys = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
        double diskGb = sys.TotalSize / 1024.0 / 1024 / 1024;

        bool x64 = Environment.Is64BitOperatingSystem || Wmi(@"root\cimv2", "SELECT DataWidth FROM Win32_Processor", "DataWidth") == "64";
        SafeFeature(38);
        bool uefi = Uefi();
        string tpmVer = Wmi(@"root\cimv2\Security\MicrosoftTpm", "SELECT SpecVersion FROM Win32_Tpm", "SpecVersion");
        // Only a first SpecVersion entry starting with "2" counts as 2.0; a missing or disabled
        // TPM gives null and so false.
        bool tpm2 = tpmVer != null && tpmVer.Trim().StartsWith("2");
        bool ssd = IsSsd();

        f.Add(new Fact { Name = "Процессор", Value = cpu + (cores > 0 ? ", ядер: " + cores : ""), Level = Level.Info });
        // 3.7 instead of 4 lets a machine reporting 3.8 GiB grade Ok; from 2 up to 3.7 is Warn,
        // and below 2 is Bad.
        f.Add(new Fact { Name = "Память", Value = ram.ToString("0.#") + " ГБ", Level = ram >= 3.7 ? Level.Ok : ram >= 2 ? Level.Warn : Level.Bad });
        f.Add(new Fact { Name = "Системный диск", Value = diskGb.ToString("0") + " ГБ" + (ssd ? ", SSD" : ", похоже, HDD"), Level = diskGb >= 60 ? Level.Ok : Level.Warn });
        f.Add(new Fact { Name = "Загрузка", Value = uefi ? "UEFI" : "BIOS (Legacy)", Level = uefi ? Level.Ok : Level.Warn });
        f.Add(new Fact { Name = "TPM", Value = tpmVer == null ? "не найден (или выключен в BIOS)" : "версия " + tpmVer.Split(',')[0], Level = tpm2 ? Level.Ok : Level.Warn });
        f.Add(new Fact { Name = "64-битный процессор", Value = x64 ? "да" : "нет", Level = x64 ? Level.Ok : Level.Bad });

        var list = new List<Verdict>();
        bool w11cpu = Win11CpuGuess(cpu);
        if (x64 && ram >= 3.7 && diskGb >= 60 && uefi && tpm2 && w11cpu)
            list.Add(new Verdict { Target = "Windows 11", Level = Level.Ok, Text = "Подходит официально." });
        else
        {
            // Failed checks give phrases and passing ones give null, which the next line filters
            // out before joining.
            var why = new[] { !w11cpu ? "процессор старше требований" : null, !tpm2 ? "нет TPM 2.0" : null, !uefi ? "нет UEFI" : null, ram < 3.7 ? "мало памяти" : null, diskGb < 60 ? "маленький диск" : null };
            list.Add(new Verdict { Target = "Windows 11", Level = Level.Bad, Text = "Официально нет: " + string.Join(", ", why.Where(s => s != null).ToArray()) + "." });
        }

        // Looser limits than above, 3.5 GiB of memory and 32 GiB of disk, graded Warn when the
        // disk does not look like an SSD.
        if (x64 && ram >= 3.5 && diskGb >= 32)
            list.Add(new Verdict { Target = "Windows 10", Level = ssd ? Level.Ok : Level.Warn, Text = "Встанет. Поддержка Microsoft для домашних версий уже закончилась (октябрь 2025), но программы и браузеры её ещё поддерживают." + (ssd ? "" : " С жёстким диском будет медленно — SSD сильно поможет.") });
        else
        {
            var why = new[] { !x64 ? "нужен 64-битный процессор" : null, ram < 3.5 ? "нужно хотя бы 4 ГБ памяти (сейчас " + ram.ToString("0.#") + " ГБ)" : null, diskGb < 32 ? "нужен диск от 32 ГБ" : null };
            list.Add(new Verdict { Target = "Windows 10", Level = Level.Bad, Text = "Будет тяжело: " + string.Join(", ", why.Where(s => s != null).ToArray()) + "." });
        }

        if (ram >= 3.7)
            list.Add(new Verdict { Target = "Linux (Ubuntu, Mint)", Level = Level.Ok, Text = "Подходит. Linux Mint по виду ближе всего к семёрке; AlneNex есть и для Linux." });
        else if (ram >= 1.5)
            list.Add(new Verdict { Target = "Linux (лёгкий)", Level = Level.Warn, Text = "Подойдут лёгкие: Linux Mint Xfce, Lubuntu, antiX — старый ПК снова станет быстрым." });
        else
            list.Add(new Verdict { Target = "Linux", Level = Level.Warn, Text = "Только очень лёгкие сборки (antiX, Puppy)." });

        // Each block above adds exactly one verdict, so index 0 holds the Windows 11 result and
        // index 1 the Windows 10 result.
        if (list[0].Level != Level.Ok && list[1].Level == Level.Bad)
            list.Add(new Verdict { Target = "Остаться на семёрке", Level = Level.Info, Text = "Разумно, если ПК не для банков и почты. AlneNex 7 Edition сделает её максимально живой." });

        return (f, list);
    }

    static bool SafeFeature(uint f) { try { return IsProcessorFeaturePresent(f); } catch { return false; } }

    /// <summary>
    /// Reads the generation from the model text: "i5-10400" gives 10, while "i7-4770" gives 4 and
    /// fails the minimum of 8; for the second pattern, the first digit of the four-digit model, 3
    /// in "5 3600", must be at least 2.
    /// </summary>
    static bool Win11CpuGuess(string cpu)
    {
        var s = cpu.ToLowerInvariant();
        var m = Regex.Match(s, @"i[3579]-(\d{4,5})");
        if (m.Success)
        {
            string n = m.Groups[1].Value;
            int gen = n.Length == 5 ? int.Parse(n.Substring(0, 2)) : int.Parse(n.Substring(0, 1));
            return gen >= 8;
        }
        m = Regex.Match(s, @"ryzen \d (\d)\d{3}");
        if (m.Success) return int.Parse(m.Groups[1].Value) >= 2;
        // Text matching neither pattern passes only when it contains one of the two family words
        // tested here, the second one only without 1600, 1700 or 1800.
        return s.Contains("core ultra") || (s.Contains("ryzen") && !s.Contains("1600") && !s.Contains("1700") && !s.Contains("1800"));
    }

    /// <summary>
    /// Checks only the model name of the disk WMI lists at index 0 against fixed substrings; a
    /// failed query gives an empty name and false.
    /// </summary>
    public static bool IsSsd()
    {
        string m = (Wmi(@"root\cimv2", "SELECT Model FROM Win32_DiskDrive WHERE Index=0", "Model") ?? "").ToLowerInvariant();
        return m.Contains("ssd") || m.Contains("nvme") || m.Contains("solid") || m.Contains("evo") || m.Contains("kingston sa");
    }
}
}
