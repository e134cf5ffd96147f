/*
 * Runs a fixed sequence of probes and appends one timestamped result line per probe to the file at
 * path, ending with "done". The part helper catches each probe's exception and writes it as an
 * error line, so one failing probe does not stop the rest. The catalogue probe stores the loaded
 * catalogue in cat, and the offline-kit probe reuses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZenmeNex
{
    // Самотест (--selftest): проверяет каждую часть программы на этом компьютере, ничего в системе не меняя.
    public static class SelfTest
    {
        public static void Run(string path, string iso)
        {
            // Appends rather than overwrites, so repeated runs pile up in one file; each line
            // starts with the time of day.
            Action<string> w = s => File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n");
            // Каждая часть — под своим try: сбой одной не останавливает остальные.
            Action<string, Func<string>> part = (name, f) =>
            {
                string line;
                try { line = "OK    " + name + ": " + f(); }
                catch (Exception ex) { line = "ОШИБКА " + name + ": " + ex.Message; }
                w(line);
            };
            // This must run before the first part call, because AppendAllText does not create
            // missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // cat stays a fresh CatalogFile if Catalog.Load throws. When Load succeeds but an app
            // lacks a build, cat is assigned before the throw, so the kit plan still sees the real
            // catalogue.
            CatalogFile cat = new CatalogFile();
            part("каталог", () =>
            {
                cat = Catalog.Load();
                // An app fails this probe when it has no Manual value and Pick is null or has no
                // Url.
                var bad = cat.Apps.Where(a => string.IsNullOrEmpty(a.Manual) && (a.Pick == null || string.IsNullOrEmpty(a.Pick.Url))).Select(a => a.Id).ToArray();
                if (bad.Length > 0) throw new InvalidOperationException("нет сборки для этой Windows: " + string.Join(", ", bad));
                return "программ " + cat.Apps.Count + ", у всех есть сборка для этой Windows";
            });
            part("корневые сертификаты", () => Net.RootCount + " шт.");
            part("проверки", () =>
            {
                var cs = Checks.RunAll(CancellationToken.None);
                return cs.Count + ", из них плохо: " + cs.Count(c => c.Level == Level.Bad);
            });
            part("устройства", () => "без драйвера: " + Drivers.Problems().Count);
            part("железо", () => string.Join(", ", Moving.Analyze().verdicts.Select(v => v.Target + " — " + v.Level).ToArray()));
            part("разбор ошибок", () =>
            {
                var ds = Repair.Diagnose("Запуск программы невозможен, так как на компьютере отсутствует MSVCP140.dll");
                if (ds.Count == 0) throw new InvalidOperationException("известная ошибка не узнана");
                return ds[0].Title;
            });
            part("автономный комплект", () =>
            {
                // A null arch plans both bitnesses with apps included, the largest kit Plan can
                // build.
                var plan = Offline.Plan(cat, null, true);
                return "файлов " + plan.Count + ", программы ≈ " + Offline.TotalMB(plan).ToString("0") + " МБ";
            });
            part("своё TLS", () =>
            {
                // Makes a real HEAD request to github.com, so on a machine without network this
                // line is written as an error.
                var r = Net.Head("https://github.com/", CancellationToken.None);
                return "github.com ответил " + r.Status + " (" + r.TlsInfo + ")";
            });
            // The image probe runs only when an ISO path was given.
            if (iso != null)
                part("образ", () =>
                {
                    string src = IsoTool.Sources(iso);
                    return string.Join(", ", IsoTool.Indexes(Path.Combine(src, "install.wim")).Select(x => x.Index + ": " + x.Name).ToArray());
                });
            w("done");
        }
    }
}
