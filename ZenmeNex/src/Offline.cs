/*
 * Builds a download list for the offline kit and fetches it into the offline folder under
 * Checks.Root. The list comes from redist\prep.txt and, optionally, from catalogue apps. Plan
 * turns both sources into Item records whose Dest sets where each file lands and also which
 * entries count as duplicates. TotalMB sums their sizes. Download walks the plan in order and
 * skips files already present with a matching hash. Each fetch is written to a .part file first,
 * and Dest is replaced only by a .part file that passed the status and checksum tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZenmeNex
{
    // Автономный комплект: обновления «Подготовки» и программы каталога в папке offline рядом с программой.
    public static class Offline
    {
        public static string Dir { get { return Path.Combine(Checks.Root, "offline"); } }
        public static string AppsDir { get { return Path.Combine(Dir, "apps"); } }
        // Здесь их ищет Prep.Locate у «Подготовки».
        static string KbDir { get { return Path.Combine(Dir, "kb"); } }

        /// <summary>
        /// One file to fetch. Sha256 is stored lowercased and may be empty, which turns the hash
        /// test off for that file; SizeMB stays 0 for prep.txt entries because that file gives no
        /// size.
        /// </summary>
        public sealed class Item
        {
            public string Url;
            public string Sha256;
            public string Dest;
            public double SizeMB;
            public string Title;
        }

        /// <summary>
        /// arch: null — для обеих разрядностей, "x64" или "x86".
        /// </summary>
        public static List<Item> Plan(CatalogFile catalog, string arch, bool withApps)
        {
            var list = new List<Item>();
            // Adds an item unless one with the same Dest, compared case-insensitively, is already
            // listed; the first one wins, so two sources that map to one path are fetched once.
            Action<Item> add = it =>
            {
                if (!list.Any(x => string.Equals(x.Dest, it.Dest, StringComparison.OrdinalIgnoreCase))) list.Add(it);
            };
            // prep.txt: id|kind|arch|title|url|sha256|file|args|reboot — как его читает Prep.Load.
            string prep = Path.Combine(Checks.Root, @"redist\prep.txt");
            if (File.Exists(prep))
                foreach (string raw in File.ReadAllLines(prep, Encoding.UTF8))
                {
                    string l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    string[] p = l.Split('|');
                    // Lines with fewer than nine fields, or with no url (field 4) or file name
                    // (field 6), are skipped; an empty sha256 field is kept and means no hash
                    // test.
                    if (p.Length < 9 || p[4].Length == 0 || p[6].Length == 0) continue;
                    // A null arch keeps every line; otherwise a line passes only if its arch field
                    // is "any" or equals arch exactly, so arch "x86" drops lines marked "x64".
                    if (p[2] != "any" && arch != null && p[2] != arch) continue;
                    add(new Item { Url = p[4], Sha256 = p[5].ToLowerInvariant(), Dest = Path.Combine(KbDir, p[6]), Title = p[3] });
                }
            if (withApps)
                foreach (AppItem a in catalog.Apps)
                {
                    // Apps with a Manual value are left out of the kit entirely.
                    if (!string.IsNullOrEmpty(a.Manual)) continue;
                    // x64 — то, что Pick выбрал бы на 64-битной Windows, и x86-сборка, если ставятся обе.
                    Pkg[] pkgs = arch == null ? new[] { a.X64, a.X86 }
                        : arch == "x64" ? new[] { a.X64 ?? a.X86, a.Both ? a.X86 : null }
                        : new[] { a.X86 };
                    // Null packages and packages without a Url are dropped here, so for arch "x64"
                    // with Both false the null second slot falls away.
                    foreach (Pkg pkg in pkgs)
                        if (pkg != null && !string.IsNullOrEmpty(pkg.Url))
                            add(new Item { Url = pkg.Url, Sha256 = (pkg.Sha256 ?? "").ToLowerInvariant(), Dest = Path.Combine(AppsDir, Catalog.FileNameOf(a, pkg)),
                                           SizeMB = pkg.SizeMB, Title = a.Name + " " + a.Version });
                }
            return list;
        }

        /// <summary>
        /// Prep entries add 0, so the total covers only catalogue packages.
        /// </summary>
        public static double TotalMB(List<Item> plan) { return plan.Sum(x => x.SizeMB); }

        public static (int downloaded, int present, int failed) Download(List<Item> plan, Action<string, double> progress, CancellationToken ct)
        {
            // Each item raises exactly one of got, had or failed, so the three add up to
            // plan.Count unless cancellation ends the loop early.
            int got = 0, had = 0, failed = 0, i = 0;
            foreach (Item it in plan)
            {
                ct.ThrowIfCancellationRequested();
                string head = "(" + (++i) + " из " + plan.Count + ") " + it.Title;
                // A file already at Dest counts as present when no hash is expected or its hash
                // matches; a file with a different hash is fetched again and replaced.
                if (File.Exists(it.Dest) && (string.IsNullOrEmpty(it.Sha256) || Catalog.Sha256(it.Dest) == it.Sha256)) { had++; continue; }
                string part = it.Dest + ".part";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(it.Dest));
                    progress(head, 0);
                    // Bytes are shown as megabytes by shifting right 20 bits: 5 242 880 of 10 485
                    // 760 bytes reads "5 из 10 МБ" with fraction 0.5; when the total is unknown (t
                    // ≤ 0) the fraction is -1.
                    var r = Net.Download(it.Url, part, (g, t) => progress(head + ": " + (g >> 20) + (t > 0 ? " из " + (t >> 20) : "") + " МБ", t > 0 ? (double)g / t : -1), ct);
                    if (r.Status != 200) throw new IOException("сервер ответил " + r.Status + " " + r.Reason);
                    if (!string.IsNullOrEmpty(it.Sha256) && Catalog.Sha256(part) != it.Sha256) throw new IOException("контрольная сумма не совпала");
                    // File.Move fails when the target exists, so an old or mismatching Dest is
                    // removed first.
                    if (File.Exists(it.Dest)) File.Delete(it.Dest);
                    File.Move(part, it.Dest);
                    got++;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // When cancellation was requested, the filter lets the exception escape and
                    // the whole run stops; any other failure is logged and counted, its partial
                    // file is deleted, and the loop goes on to the next item.
                    failed++;
                    Checks.Log("комплект: " + it.Url + ": " + ex.Message);
                    try { File.Delete(part); } catch { }
                }
            }
            Checks.Log("комплект → " + Dir + ": скачано " + got + ", уже было " + had + ", ошибок " + failed);
            return (got, had, failed);
        }
    }
}
