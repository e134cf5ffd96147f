/*
 * Shows the preparation steps in a two-column list and runs the pending ones on a background
 * thread, either when Start is pressed or at once after a reboot resume. RunSteps owns the
 * sequence: an optional restore point, then each unfinished step in list order. It stops on the
 * first error or when a step needs a reboot. Every UI change goes through Ui, which marshals it
 * onto the form's thread. When all steps finish, the main program is launched and the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZenmeNex.Start
{
    // Окно подготовки: список шагов из prep.txt, их состояние и кнопка запуска.
    internal sealed class StartForm : Form
    {
        private readonly List<PrepStep> _steps;
        private readonly bool _afterReboot;
        private readonly ListView _list = new ListView();
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Label _status = new Label();
        private readonly Button _go = new Button();

        public StartForm(List<PrepStep> steps, bool afterReboot)
        {
            _steps = steps;
            _afterReboot = afterReboot;
            Text = "AlneNex 7 Edition";
            ClientSize = new Size(560, 380);
            StartPosition = FormStartPosition.CenterScreen;

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _list.Columns.Add("Шаг", 360);
            _list.Columns.Add("Состояние", 170);
            _list.SetBounds(12, 12, 536, 260);
            foreach (PrepStep s in steps)
            {
                // Steps already done show "уже было" and are skipped later by RunSteps; rows are
                // added in the same order as _steps.
                s.State = s.Done ? "уже было" : "ждёт";
                _list.Items.Add(new ListViewItem(new[] { s.Title, s.State }));
            }
            _bar.SetBounds(12, 282, 536, 18);
            _status.SetBounds(12, 306, 536, 36);
            _status.Text = steps.TrueForAll(s => s.Done) ? "Всё уже готово." : "Нажмите «Начать», чтобы подготовить систему.";
            _go.Text = "Начать";
            _go.SetBounds(428, 344, 120, 28);
            _go.Click += (o, e) => Start();
            Controls.AddRange(new Control[] { _list, _bar, _status, _go });
            // После перезагрузки (/resume) продолжаем сразу, без нажатия.
            Shown += (o, e) => { if (_afterReboot) Start(); };
        }

        private void Start()
        {
            // Disabling the button keeps a second worker from starting while one runs; it is
            // re-enabled only after an error.
            _go.Enabled = false;
            // A background thread does not keep the process alive once the form's message loop
            // ends.
            new Thread(RunSteps) { IsBackground = true }.Start();
        }

        private void Ui(Action a)
        {
            // Calls after the form is gone are dropped; Invoke blocks the worker until the UI
            // change is done.
            if (IsDisposed) return;
            try { Invoke(a); } catch (ObjectDisposedException) { }
        }

        private void SetState(PrepStep s, string state)
        {
            s.State = state;
            // The row index is the step's position in _steps, which matches the order the
            // constructor added the rows in.
            int i = _steps.IndexOf(s);
            Ui(() => _list.Items[i].SubItems[1].Text = state);
        }

        private void Status(string text, int percent)
        {
            // Percent is clamped to 0–100, the bar's default range, because ProgressBar.Value
            // throws outside Minimum..Maximum.
            Ui(() => { _status.Text = text; _bar.Value = Math.Max(0, Math.Min(100, percent)); });
        }

        private void RunSteps()
        {
            // Точка восстановления — один раз и только когда есть что ставить; неудачу Prep лишь пишет в журнал.
            if (!_steps.TrueForAll(s => s.Done))
            {
                Status("Создаю точку восстановления…", 0);
                Prep.RestorePoint("AlneNex 7 Edition: подготовка");
            }
            // Steps run strictly in list order, and any step already marked Done is skipped.
            foreach (PrepStep s in _steps)
            {
                if (s.Done) continue;
                int code = 0;
                try
                {
                    SetState(s, "ставлю…");
                    Status(s.Title, 0);
                    switch (s.Kind)
                    {
                        case "tls": Prep.ConfigureTls(); break;
                        case "roots": Prep.ImportRoots(s); break;
                        default:
                            // A file found by Prep.Locate is used as it is; only when none is
                            // found is it downloaded, with the download percent driving the bar.
                            string file = Prep.Locate(s);
                            if (file == null)
                                file = Prep.Download(s, pc => Status("Скачиваю: " + s.Title + " — " + pc + "%", pc));
                            Status("Устанавливаю: " + s.Title, 100);
                            // The installer's code is kept; code 1 takes the reboot path below
                            // even when the step is not marked RebootAfter.
                            code = Prep.Install(s, file);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The first failing step ends the run: the error is logged and shown, the
                    // button is re-enabled, and a new press runs RunSteps again from the first
                    // unfinished step.
                    Prep.Log("шаг " + s.Id + ": " + ex);
                    SetState(s, "ошибка: " + ex.Message);
                    Status("Не получилось: " + ex.Message + ". Можно попробовать ещё раз.", 0);
                    Ui(() => _go.Enabled = true);
                    return;
                }
                // Done is set only after the step succeeded, so a failed step stays pending for
                // the retry.
                s.Done = true;
                SetState(s, "поставлено");
                if (code == 1 || s.RebootAfter)
                {
                    // Остальное — после перезагрузки: RunOnce запустит нас с /resume.
                    Prep.ScheduleResume(Application.ExecutablePath);
                    Status("Нужна перезагрузка, после неё подготовка продолжится сама.", 100);
                    // The question is asked on the UI thread; after No the machine stays up and
                    // the form stays open with the button still disabled.
                    Ui(() =>
                    {
                        if (MessageBox.Show(this, "Чтобы продолжить, компьютер нужно перезагрузить. Перезагрузить сейчас?",
                                "AlneNex 7 Edition", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0")
                                { UseShellExecute = false, CreateNoWindow = true });
                    });
                    // Returning leaves the remaining steps for the resumed run.
                    return;
                }
            }
            // Reached only when every step is done.
            Prep.DisableEosNag();
            Status("Готово.", 100);
            // Launch and Close both run on the UI thread, so the form closes after the main
            // program has been started.
            Ui(() => { Program.Launch(); Close(); });
        }
    }
}
