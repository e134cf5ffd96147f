/*
 * Writes a plain-text system report: a header, one line per check from Checks.RunAll and, when
 * full is set, devices without drivers and the installed programs sorted by name. The text is
 * built in memory and written in one go with a UTF-8 BOM, replacing any existing file at path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZenmeNex
{
    // Текстовый отчёт о системе — его прикладывают к вопросу на форуме.
    public static class Report
    {
        public static void Save(string path, bool full)
        {
            var sb = new StringBuilder();
            sb.AppendLine("AlneNex 7 Edition 1.1.0 — отчёт от " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine("Windows " + Environment.OSVersion.Version + ", " + (Checks.Is64 ? "64" : "32") + " бита");
            sb.AppendLine();
            // Each check becomes mark, title and detail, plus " → fix" only when FixText is set,
            // as in "[✕] Title: Detail → FixText".
            foreach (Check c in Checks.RunAll(CancellationToken.None))
                sb.AppendLine(Mark(c.Level) + " " + c.Title + ": " + c.Detail + (c.FixText != null ? " → " + c.FixText : ""));
            if (full)
            {
                sb.AppendLine();
                sb.AppendLine("Устройства без драйвера:");
                // A failure to read drivers is written into the report instead of stopping it; the
                // installed-programs list has no such guard.
                try
                {
                    var ds = Drivers.Problems();
                    if (ds.Count == 0) sb.AppendLine("  нет");
                    foreach (Drivers.Device d in ds)
                        sb.AppendLine("  " + d.Name + " — " + d.Kind + ", " + d.ErrorText + " — " + d.HardwareId);
                }
                catch (Exception ex) { sb.AppendLine("  не удалось прочитать: " + ex.Message); }
                sb.AppendLine();
                sb.AppendLine("Установленные программы:");
                foreach (var a in Checks.InstalledApps().OrderBy(a => a.Key))
                    sb.AppendLine("  " + a.Key + " " + a.Value);
            }
            // GetFullPath comes first so a bare file name still yields a folder; GetDirectoryName
            // of a bare name is empty, and CreateDirectory throws on an empty path.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // С BOM — Блокнот семёрки иначе не узнает UTF-8.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            Checks.Log("отчёт: " + path);
        }

        static string Mark(Level l)
        {
            // Any level not listed falls through to the informational "[i]" mark.
            switch (l) { case Level.Bad: return "[✕]"; case Level.Warn: return "[!]"; case Level.Ok: return "[✓]"; default: return "[i]"; }
        }
    }
}
