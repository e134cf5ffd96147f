/*
 * Turns the text of a program-start error into advice by matching it against a fixed table. It
 * also guesses from the CPU name whether Windows Update will refuse the machine, resets the
 * Windows Update cache and creates a System Restore point through WMI. Diagnose only reads its
 * input string. The other three methods touch the registry, services, folders or WMI and report
 * through Checks.Log. ResetWindowsUpdate stops the services before renaming the cache folders and
 * restarts them afterwards, even when a rename fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZenmeNex
{
    // Починка: разбор текста ошибки, сброс Центра обновления, точка восстановления.
    public static class Repair
    {
        public sealed class Diagnosis
        {
            public string Title;
            public string Text;
            public string CatalogId;   // программа каталога, которая лечит; null — такой нет
        }

        // Что ищем в тексте ошибки (без учёта регистра) → что сказать.
        static readonly (string[] names, string title, string text, string id)[] Causes =
        {
            (new[] { "msvcp140", "vcruntime140", "concrt140", "mfc140", "vccorlib140", "vcomp140" },
                "Нет Visual C++ 2015–2022", "Программе нужна библиотека Microsoft Visual C++ 2015–2022. Поставьте её — на 64-битной системе ставятся обе версии, x86 и x64.", "vcredist"),
            (new[] { "api-ms-win-crt-", "ucrtbase" },
                "Нет универсальной библиотеки C (UCRT)", "На семёрке она приходит обновлением KB2999226; проще всего поставить Visual C++ 2015–2022 — он добавит её сам.", "vcredist"),
            (new[] { "msvcr120", "msvcp120", "mfc120" },
                "Нет Visual C++ 2013", "Программе нужна библиотека Microsoft Visual C++ 2013 (x86 и x64) с сайта Microsoft.", null),
            (new[] { "msvcr110", "msvcp110", "mfc110" },
                "Нет Visual C++ 2012", "Программе нужна библиотека Microsoft Visual C++ 2012 Update 4 (x86 и x64) с сайта Microsoft.", null),
            (new[] { "msvcr100", "msvcp100", "mfc100" },
                "Нет Visual C++ 2010", "Программе нужна библиотека Microsoft Visual C++ 2010 SP1. Поставьте её.", "vcredist-2010"),
            (new[] { "msvcr90", "msvcp90", "msvcr80", "msvcp80", "msvcr71" },
                "Нет старой библиотеки Visual C++ (2005/2008)", "Программе нужна Microsoft Visual C++ 2005 или 2008 (цифры 80 и 90 в имени файла) с сайта Microsoft.", null),
            (new[] { "d3dx9_", "d3dx10_", "d3dx11_", "xinput1_", "xaudio2_", "x3daudio1_", "d3dcompiler_4" },
                "Нет частей DirectX 9", "Игре нужны дополнительные библиотеки DirectX (пакет June 2010). Поставьте их — старые версии не удаляются.", "directx"),
            (new[] { "api-ms-win-core-", "kernel32.dll", "точка входа", "entry point" },
                "Программа для более новой Windows", "Эта версия программы сделана для Windows 8/10 и на семёрке не запустится. Поищите более старую версию — часто она есть во вкладке «Программы».", null),
            (new[] { ".net framework", "mscoree", "clr20r3" },
                "Нужен .NET Framework", ".NET Framework 4.8 ставит «Подготовка» (кнопка «Исправить всё» на вкладке «Состояние»). Если просят 3.5 — включите его в «Компонентах Windows».", null),
        };

        /// <summary>
        /// Lowercases the text, with null treated as empty, and returns one Diagnosis per table row
        /// that has any matching name. Results follow table order, and each row appears at most
        /// once. "…отсутствует MSVCP140.dll" becomes "…msvcp140.dll" and matches only the first
        /// row. A message naming both msvcp140.dll and api-ms-win-crt-runtime gives two entries,
        /// both pointing to vcredist. Table names must stay lowercase, because only the text is
        /// lowercased.
        /// </summary>
        public static List<Diagnosis> Diagnose(string text)
        {
            string t = (text ?? "").ToLowerInvariant();
            return Causes.Where(c => c.names.Any(n => t.Contains(n)))
                .Select(c => new Diagnosis { Title = c.title, Text = c.text, CatalogId = c.id }).ToList();
        }

        // Центр обновления Windows 7 отказывает новым процессорам («Неподдерживаемое оборудование»).
        public static bool NewCpuBlocksUpdates(out string why)
        {
            // Registry.GetValue gives null when the key is missing and the default "" when the
            // value is missing; both become an empty string, which matches no pattern and returns
            // false. why keeps the original case for display.
            why = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "") as string ?? "";
            why = why.Trim();
            string s = why.ToLowerInvariant();
            // Intel Core: «i5-7400» — 7-е поколение, «i7-10700» — 10-е.
            var m = Regex.Match(s, @"i[3579]-(\d{4,5})");
            if (m.Success)
            {
                // Five digits carry a two-digit generation and four digits a one-digit one:
                // "i7-10700" gives 10 and "i5-7400" gives 7, both true, while "i5-4590" gives 4,
                // false. When the Core pattern matches, the Ultra/Ryzen test below is not reached.
                string n = m.Groups[1].Value;
                return int.Parse(n.Length == 5 ? n.Substring(0, 2) : n.Substring(0, 1)) >= 7;
            }
            // «Intel(R) Core(TM) Ultra 7 155H»
            return Regex.IsMatch(s, @"core(\(tm\))? ultra") || s.Contains("ryzen");
        }

        public static string ResetWindowsUpdate(Action<string> progress)
        {
            // The same three services are stopped and later started; net.exe runs once per
            // service, and its outcome is not checked here.
            string[] services = { "wuauserv", "bits", "cryptsvc" };
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The stamp is local time to the second, so each reset gives its backups their own
            // names beside the original folders.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var moved = new List<string>();
            progress("Останавливаю службы обновления…");
            foreach (string s in services) Checks.RunHidden("net.exe", "stop " + s);
            try
            {
                foreach (string dir in new[] { Path.Combine(win, "SoftwareDistribution"), Path.Combine(win, @"System32\catroot2") })
                {
                    // A missing folder is skipped and not listed, so with neither folder present
                    // the message says there was no cache.
                    if (!Directory.Exists(dir)) continue;
                    // Ничего не удаляем: старый кэш остаётся рядом с датой в имени.
                    string bak = dir + "." + stamp + ".bak";
                    progress("Переименовываю " + dir + "…");
                    Directory.Move(dir, bak);
                    moved.Add(bak);
                }
            }
            finally
            {
                // This runs even when Directory.Move throws, so the services come back up; the
                // exception then still propagates, and the log line and result message below are
                // skipped.
                progress("Запускаю службы обратно…");
                foreach (string s in services) Checks.RunHidden("net.exe", "start " + s);
            }
            Checks.Log("сброс Центра обновления: " + string.Join(", ", moved.ToArray()));
            return "Готово: службы перезапущены, старый кэш сохранён (" + (moved.Count == 0 ? "кэша не было" : string.Join(", ", moved.ToArray())) + "). Запустите поиск обновлений — первый раз он долгий.";
        }

        public static bool RestorePoint(string description)
        {
            try
            {
                // The SystemRestore WMI class is reached in root\default on the local machine.
                var mc = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
                // Protection is switched on for the system drive root, such as "C:\", first; a
                // failure here is only logged, and creation is still attempted and reports its own
                // result.
                try { mc.InvokeMethod("Enable", new object[] { Path.GetPathRoot(Environment.SystemDirectory) }); }
                catch (Exception ex) { Checks.Log("restore enable: " + ex.Message); }
                ManagementBaseObject prm = mc.GetMethodParameters("CreateRestorePoint");
                prm["Description"] = description;
                prm["RestorePointType"] = 0;       // APPLICATION_INSTALL
                prm["EventType"] = 100;            // BEGIN_SYSTEM_CHANGE
                // ReturnValue 0 counts as success and any other code returns false; any exception,
                // such as a missing WMI class, is logged and also returns false.
                int rv = Convert.ToInt32(mc.InvokeMethod("CreateRestorePoint", prm, null)["ReturnValue"]);
                Checks.Log("точка восстановления → " + rv);
                return rv == 0;
            }
            catch (Exception ex) { Checks.Log("точка восстановления: " + ex.Message); return false; }
        }
    }
}
