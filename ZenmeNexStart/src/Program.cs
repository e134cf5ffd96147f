/*
 * Loads the prep steps, checks each one, and then either starts the main application or opens the
 * preparation window. It launches directly only when neither /prep nor /resume was given, every
 * step is done, .NET 4.8 is present and the app executable exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenmeNex.Start
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool forcePrep = args.Any(a => a.Equals("/prep", StringComparison.OrdinalIgnoreCase));
            bool afterReboot = args.Any(a => a.Equals("/resume", StringComparison.OrdinalIgnoreCase));
            Prep.Log("запуск " + String.Join(" ", args) + " | Windows " + Environment.OSVersion.Version +
                     " " + Prep.Arch);

            List<PrepStep> steps = Prep.Load();
            foreach (PrepStep s in steps) s.Done = SafeDone(s);
            // An empty step list, as when prep.txt is missing, counts as all done.
            bool allDone = Array.TrueForAll(steps.ToArray(), delegate(PrepStep s) { return s.Done; });

            // обычный путь: подготовка уже сделана — просто открываем программу
            if (!forcePrep && !afterReboot && allDone && Prep.DotNet48() && File.Exists(Prep.AppExe))
            {
                Launch();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new StartForm(steps, afterReboot));
        }

        /// <summary>
        /// A check that throws is logged and treated as not done, so the step is shown instead of
        /// start-up failing.
        /// </summary>
        private static bool SafeDone(PrepStep s)
        {
            try { return Prep.IsDone(s); }
            catch (Exception ex) { Prep.Log("проверка " + s.Id + ": " + ex.Message); return false; }
        }

        public static void Launch()
        {
            try
            {
                // If the app cannot start, an error box is shown instead of an exception.
                Process.Start(new ProcessStartInfo(Prep.AppExe) { UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(Prep.AppExe) });
            }
            catch (Exception ex) { MessageBox.Show("Не удалось открыть основное окно:\n" + ex.Message,
                "AlneNex 7 Edition", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
