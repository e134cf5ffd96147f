/*
 * Starts the WPF application and, before any window opens, installs crash handlers and checks the
 * command line for three unattended modes. UI-thread exceptions are logged, shown in a message box
 * and marked handled; background exceptions are only logged. The flags are checked in the order
 * --install-all, --selftest, --report. The first one found runs, then the app calls Shutdown(0)
 * and returns without base.OnStartup, so no normal UI appears. Each mode takes an output path as
 * the next argument, defaulting to a file under Checks.DataDir.
 */
using System;
using System.Windows;

namespace ZenmeNex
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += (s, a) =>
            {
                Checks.Log("сбой: " + a.Exception);
                MessageBox.Show("Что-то пошло не так:\n" + a.Exception.Message +
                    "\n\nПодробности — в журнале %ProgramData%\\ZenmeNex\\app.log",
                    "AlneNex 7 Edition", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Marking the exception handled keeps WPF from ending the process after the dialog
                // closes.
                a.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, a) =>
                Checks.Log("сбой (фон): " + a.ExceptionObject);
            Checks.Log("запуск 1.1.0 | Windows " + Environment.OSVersion.Version);

            // Установка всего комплекта без участия человека — для проверки.
            int k = Array.FindIndex(e.Args, a => a.Equals("--install-all", StringComparison.OrdinalIgnoreCase));
            if (k >= 0)
            {
                // The application now ends only when Shutdown is called, whatever windows open or
                // close along the way, such as a crash message box.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The argument right after the flag is always the log path, so an id list needs a
                // path before it: "--install-all out.txt a,b" logs to out.txt and installs only a
                // and b.
                string log = k + 1 < e.Args.Length ? e.Args[k + 1]
                    : System.IO.Path.Combine(Checks.DataDir, "install-all.txt");
                // Файл может быть занят другим процессом — повторяем запись.
                void W(string s)
                {
                    // Makes up to 20 attempts 500 ms apart, about 10 seconds in all; if every
                    // attempt fails, the line is dropped without an error.
                    for (int i = 0; i < 20; i++)
                    {
                        try { System.IO.File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n"); return; }
                        catch { System.Threading.Thread.Sleep(500); }
                    }
                }
                // При втором параметре ставим только перечисленные (через запятую).
                var only = k + 2 < e.Args.Length ? e.Args[k + 2].Split(',') : null;
                foreach (var x in Catalog.Load().Apps)
                {
                    // Skips entries with a manual note and entries with no package for this
                    // Windows bitness.
                    if (!string.IsNullOrEmpty(x.Manual) || x.Pick == null) continue;
                    if (only != null && Array.IndexOf(only, x.Id) < 0) continue;
                    DateTime t0 = DateTime.Now;
                    try
                    {
                        Catalog.Install(x, (s, p) => { }, System.Threading.CancellationToken.None);
                        // Detection uses a fresh list of installed programs, so the line shows
                        // what the system reports after the installer finished; the elapsed time
                        // is truncated to whole seconds.
                        bool ok = Catalog.IsInstalled(x, Checks.InstalledApps(), out var now);
                        W((ok ? "OK    " : "НЕ ВИДНО ") + x.Id + " " + x.Version + (ok ? " (найдено " + now + ")" : "") + ", " + (int)(DateTime.Now - t0).TotalSeconds + " с");
                    }
                    catch (Exception ex)
                    {
                        W("ОШИБКА " + x.Id + ": " + ex.Message);
                    }
                }
                W("done");
                Shutdown(0);
                return;
            }

            // Самотест: результат пишется в файл.
            int n = Array.FindIndex(e.Args, a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase));
            if (n >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                string path = n + 1 < e.Args.Length ? e.Args[n + 1]
                    : System.IO.Path.Combine(Checks.DataDir, "selftest.txt");
                string iso = n + 2 < e.Args.Length ? e.Args[n + 2] : null;
                SelfTest.Run(path, iso);
                Shutdown(0);
                return;
            }

            int r = Array.FindIndex(e.Args, a => a.Equals("--report", StringComparison.OrdinalIgnoreCase));
            if (r >= 0)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Без пути — в %ProgramData%\ZenmeNex\report.txt.
                string path = r + 1 < e.Args.Length ? e.Args[r + 1]
                    : System.IO.Path.Combine(Checks.DataDir, "report.txt");
                try { Report.Save(path, true); }
                catch (Exception ex) { Checks.Log("отчёт: " + ex); }
                Shutdown(0);
                return;
            }
            base.OnStartup(e);
        }
    }
}
