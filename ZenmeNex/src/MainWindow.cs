/*
 * Builds the main window of a Windows 7 maintenance tool, where a navigation control picks a page
 * key and Show clears the shared Page panel and rebuilds that page from code. Each page is
 * assembled from small builder helpers (headings, cards, buttons, check rows and action rows) and
 * gets its data from Checks, Catalog, Net, Drivers, Repair, Offline, IsoTool, Tweaks and Moving.
 * Slow work runs on the thread pool through Bg, which logs any exception and shows it in a message
 * box instead of letting it escape. Results return to the UI thread either through await or by
 * posting to the captured SynchronizationContext. The window-wide _cts token stops background work
 * when the window closes, and _pageGen lets late results notice that their page has been replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZenmeNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor; if loading fails it holds an empty CatalogFile, so pages
        /// test item counts rather than null.
        /// </summary>
        CatalogFile _catalog;
        /// <summary>
        /// One token for the whole window lifetime, cancelled on Closed; it is passed to the full
        /// check run, installs, the own-connection probe, offline downloads and the driver fetch.
        /// </summary>
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Worked example: the state page opens with generation 5 and starts its checks; the user
        /// switches page, Show raises the counter to 6, and when the checks return the captured 5
        /// no longer matches, so the results are dropped.
        /// </summary>
        int _pageGen;  // чтобы поздний ответ фоновой проверки не дорисовал не ту страницу

        public MainWindow()
        {
            InitializeComponent();
            var wa = SystemParameters.WorkArea;           // не шире и не выше экрана — все кнопки видны
            // Clamps the designed size to the work area with 16 units spare, e.g. a designed
            // height of 800 on a 728-high work area becomes 712.
            Width = Math.Min(Width, wa.Width - 16);
            Height = Math.Min(Height, wa.Height - 16);
            // The minimums are lowered to the clamped size; if MinWidth or MinHeight stayed
            // larger, WPF would enforce them and push the window past the screen again.
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);
            VerText.Text = "Версия 1.1.0\nдля Windows 7 SP1";
            // A broken or missing catalog must not stop the window: the error is logged and an
            // empty catalog is used, which makes the apps and replacement pages show their "not
            // found" text.
            try { _catalog = Catalog.Load(); }
            catch (Exception ex) { Checks.Log("каталог: " + ex); _catalog = new CatalogFile(); }
            // The first page is drawn only once the window is loaded; from then on Nav_Checked is
            // also allowed to switch pages.
            Loaded += (s, e) => Show("state");
            // Cancelling here signals every background operation that received _cts.Token to stop
            // after the window closes.
            Closed += (s, e) => _cts.Cancel();
        }

        void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Navigation radio buttons can raise Checked while the XAML is still being built,
            // before Page and Scroll are ready; those events are ignored and the Loaded handler
            // shows the start page instead.
            if (!IsLoaded) return;
            // The sender's Tag carries the page key matched in Show, e.g. "apps" or "repair".
            Show((string)((FrameworkElement)sender).Tag);
        }

        void Show(string page)
        {
            // Bumping the generation first is what lets pages with pending background work detect
            // that they are stale.
            _pageGen++;
            // Every page is rebuilt from scratch on each visit, so no page keeps widgets or state
            // between visits.
            Page.Children.Clear();
            Scroll.ScrollToTop();
            // A key not listed here leaves the cleared page empty.
            switch (page)
            {
                case "state": StatePage(); break;
                case "apps": AppsPage(); break;
                case "net": NetPage(); break;
                case "replace": ReplacePage(); break;
                case "tweaks": TweaksPage(); break;
                case "move": MovePage(); break;
                case "drivers": DriversPage(); break;
                case "repair": RepairPage(); break;
                case "offline": OfflinePage(); break;
                case "about": AboutPage(); break;
            }
        }

        // ---------- кисти и значки ----------
        Brush Res(string k) { return (Brush)FindResource(k); }
        /// <summary>
        /// Maps a level to a named resource brush; Info and any other value fall to the default
        /// branch.
        /// </summary>
        Brush LevelBrush(Level l)
        {
            switch (l) { case Level.Bad: return Res("StatusDanger"); case Level.Warn: return Res("StatusWarning"); case Level.Ok: return Res("StatusSuccess"); default: return Res("StatusInfo"); }
        }
        /// <summary>
        /// Text marks drawn inside the coloured circle of a check row, paired with the brushes of
        /// LevelBrush.
        /// </summary>
        static string LevelMark(Level l)
        {
            switch (l) { case Level.Bad: return "✕"; case Level.Warn: return "!"; case Level.Ok: return "✓"; default: return "i"; }
        }

        // ---------- кирпичики страниц ----------
        TextBlock H1(string t)
        {
            // The builders below share one look: resource brushes and styles are looked up by key
            // each time, so a missing key throws when the element is created.
            return new TextBlock { Text = t, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        }
        TextBlock Sub(string t)
        {
            return new TextBlock { Text = t, Foreground = Res("TextSecondary"), Margin = new Thickness(0, 0, 0, 18) };
        }
        TextBlock Small(string t)
        {
            return new TextBlock { Text = t, Foreground = Res("TextSecondary"), FontSize = 12 };
        }
        TextBlock Bold(string t, double top = 0)
        {
            return new TextBlock { Text = t, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, top, 0, 4), TextWrapping = TextWrapping.Wrap };
        }
        Button Btn(string t, bool primary = false)
        {
            // Primary buttons use the "BtnPrimary" style and all others "Btn"; both must exist in
            // the window resources.
            return new Button { Content = t, Style = (Style)FindResource(primary ? "BtnPrimary" : "Btn") };
        }
        Border Card(UIElement child)
        {
            return new Border { Style = (Style)FindResource("Card"), Child = child };
        }
        // Картинка берётся из подпапки img внутри программы.
        Grid Header(string title, string sub, string img)
        {
            // Two columns: the left column takes the remaining width for title and subtitle, and
            // the Auto column holds the optional picture.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(H1(title));
            left.Children.Add(Sub(sub));
            g.Children.Add(left);
            if (img != null)
            {
                // The picture is loaded through a pack URI from the img folder built into the
                // application; the negative top margin lifts it level with the title.
                var pic = new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/img/" + img)),
                    Height = 110,
                    Margin = new Thickness(16, -10, 0, 0)
                };
                // High-quality scaling keeps the picture smooth when it is drawn at 110 units
                // high.
                RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.HighQuality);
                Grid.SetColumn(pic, 1);
                g.Children.Add(pic);
            }
            return g;
        }
        /// <summary>
        /// Disables the button and shows progress text; callers must re-enable it and set its final
        /// label themselves once the work ends.
        /// </summary>
        void Busy(Button b, string text)
        {
            b.IsEnabled = false;
            b.Content = text;
        }

        // Задача в фоне; ошибка — не исключение, а запись и честное сообщение
        async Task Bg(Func<Task> work)
        {
            // Exceptions are logged and shown to the user but never rethrown, so callers detect
            // failure through a flag or a changed state set only at the end of the successful
            // path.
            try { await work(); }
            catch (Exception ex) { Checks.Log("ошибка: " + ex); MessageBox.Show(this, ex.Message, "AlneNex 7 Edition", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // ---------- Состояние семёрки ----------
        void StatePage()
        {
            // The generation is captured before the background check starts and compared again
            // when the results arrive.
            int gen = _pageGen;
            Page.Children.Add(Header("Состояние семёрки", "Венчик проверяет, что мешает Windows 7 жить в современном интернете.", "venchik-reading.png"));
            var summary = new TextBlock { Text = "Проверяю…", FontSize = 15, Margin = new Thickness(0, 0, 0, 12) };
            var fixAll = Btn("Исправить всё", true);
            fixAll.Margin = new Thickness(0, 0, 10, 0);
            fixAll.Visibility = Visibility.Collapsed;
            var save = Btn("Сохранить отчёт");
            save.ToolTip = "Текстовый файл на рабочем столе — его удобно приложить к вопросу на форуме";
            // Writes a text report to the desktop; the button is restored afterwards and shows a
            // tick only if Report.Save finished without throwing.
            save.Click += async (s, e) =>
            {
                Busy(save, "Собираю отчёт…");
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Отчёт AlneNex 7 Edition.txt");
                bool saved = false;
                // The saved flag is set only after Save returns, because Bg swallows the exception
                // and the caller has no other way to tell success from failure.
                await Bg(() => Task.Run(() => { Report.Save(path, true); saved = true; }));   // вне потока окна
                // This line runs even after a failure, since Bg never throws; on failure the label
                // simply goes back to the original text.
                save.IsEnabled = true; save.Content = saved ? "Отчёт на рабочем столе ✓" : "Сохранить отчёт";
            };
            var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            bar.Children.Add(fixAll);
            bar.Children.Add(save);
            var list = new StackPanel();
            Page.Children.Add(summary);
            Page.Children.Add(bar);
            Page.Children.Add(list);
            // The task is not awaited: the page finishes building immediately with "checking"
            // text, and the results fill summary and list later.
            Bg(async () =>
            {
                // All checks run on the thread pool with the window token; the continuation
                // resumes on the UI thread, where the widgets can be changed.
                List<Check> checks = await Task.Run(() => Checks.RunAll(_cts.Token));
                if (gen != _pageGen) return;
                // Warn-level checks count as neither ok nor bad, so ok plus bad can be less than
                // the total.
                int ok = checks.Count(c => c.Level == Level.Ok), bad = checks.Count(c => c.Level == Level.Bad);
                // Example: 10 checks with 8 Ok, 1 Bad and 1 Warn give "Нашлось, что починить: 1. В
                // порядке — 8 из 10."; with no Bad checks the "in shape" wording is used instead.
                summary.Text = bad == 0 ? "Семёрка в форме: " + ok + " из " + checks.Count + " в порядке."
                                        : "Нашлось, что починить: " + bad + ". В порядке — " + ok + " из " + checks.Count + ".";
                // Only checks that carry a Fix delegate take part in "fix all"; the button stays
                // hidden when there are none.
                var fixable = checks.Where(c => c.Fix != null).ToList();
                if (fixable.Count > 0)
                {
                    fixAll.Visibility = Visibility.Visible;
                    // The handler is attached once per page build, because every rebuild creates a
                    // new button and a new check run.
                    fixAll.Click += async (s, e) =>
                    {
                        Busy(fixAll, "Исправляю…");
                        await Bg(async () =>
                        {
                            // Delegate equality compares the target and the method, so any Fix
                            // that was created from the static Checks.RunPrep method group matches
                            // here, however many checks share it.
                            var prep = fixable.Where(c => c.Fix == (Action)Checks.RunPrep).ToList();
                            // Separate fixes run one after another on the thread pool; an
                            // exception from any of them ends the whole sequence inside Bg.
                            foreach (Check c in fixable.Except(prep)) await Task.Run(c.Fix);
                            // RunPrep is called directly on the UI thread, after the other fixes
                            // and only once even when several checks point to it.
                            if (prep.Count > 0) Checks.RunPrep();   // общий сценарий запускается один раз, после остальных исправлений
                        });
                        // The page is rebuilt afterwards, whether the fixes failed or not, so the
                        // checks run again and show the new state.
                        Show("state");
                    };
                }
                foreach (Check c in checks) list.Children.Add(CheckRow(c));
            });
        }

        /// <summary>
        /// Three columns: a 34-unit status circle, the title and detail text, and an Auto column
        /// for either a fix button or a hint.
        /// </summary>
        UIElement CheckRow(Check c)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var dot = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = LevelBrush(c.Level),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0),
                Child = new TextBlock { Text = LevelMark(c.Level), Foreground = Res("AccentForeground"), FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            grid.Children.Add(dot);

            var text = new StackPanel();
            Grid.SetColumn(text, 1);
            text.Children.Add(new TextBlock { Text = c.Title, FontWeight = FontWeights.SemiBold });
            text.Children.Add(Small(c.Detail));
            grid.Children.Add(text);

            // A row without FixText has no third-column content; with FixText it becomes a button
            // when Fix exists and plain hint text otherwise.
            if (c.FixText != null)
            {
                if (c.Fix != null)
                {
                    Button b = Btn(c.FixText);
                    b.VerticalAlignment = VerticalAlignment.Center;
                    b.Margin = new Thickness(12, 0, 0, 0);
                    // The fix runs on the thread pool, and the state page is then reopened and
                    // re-checked, whichever page showed this row.
                    b.Click += async (s, e) =>
                    {
                        Busy(b, "…");
                        await Bg(() => Task.Run(c.Fix));
                        Show("state");
                    };
                    Grid.SetColumn(b, 2);
                    grid.Children.Add(b);
                }
                else
                {
                    // A hint is text only, capped at 220 units wide so long advice wraps instead
                    // of squeezing the title column.
                    TextBlock hint = Small(c.FixText);
                    hint.VerticalAlignment = VerticalAlignment.Center;
                    hint.Margin = new Thickness(12, 0, 0, 0);
                    hint.MaxWidth = 220;
                    Grid.SetColumn(hint, 2);
                    grid.Children.Add(hint);
                }
            }
            return Card(grid);
        }

        // ---------- Программы ----------
        void AppsPage()
        {
            // Apps page: one card per catalog entry, filtered by category through radio buttons
            // above the list.
            Page.Children.Add(Header("Программы для семёрки", "Последние версии, которые точно работают на Windows 7. Венчик ставит их и выключает автообновление, которое сломало бы программу.", "venchik.png"));
            // An empty catalog, whether missing or failed to load, ends the page after a single
            // message.
            if (_catalog.Apps.Count == 0) { Page.Children.Add(Small("Каталог не найден (app\\catalog7.json).")); return; }
            // Dashes in the catalog version become dots, e.g. "1-2-3" is shown as "1.2.3"; a null
            // version becomes an empty string.
            var note = Small("Версии и контрольные суммы проверены " + (_catalog.Version ?? "").Replace("-", ".") + ". Новые версии придут со следующим выпуском AlneNex 7 Edition — программа сама в интернет за обновлениями не ходит.");
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(0, -8, 0, 12);
            Page.Children.Add(note);

            // The installed-programs list is read once per page build and shared by every row,
            // including rows rebuilt by the category filter.
            var installed = Checks.InstalledApps();
            // Categories are listed in order of first appearance in the catalog, without
            // duplicates.
            var cats = _catalog.Apps.Select(a => a.Category).Distinct().ToList();
            var filter = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            var list = new StackPanel();
            Page.Children.Add(filter);
            Page.Children.Add(list);

            // Rebuilds the list for one category; null means every app is shown.
            Action<string> show = cat =>
            {
                list.Children.Clear();
                foreach (AppItem a in _catalog.Apps.Where(x => cat == null || x.Category == cat)) list.Children.Add(AppRow(a, installed));
            };
            // Категории — кнопками-фильтрами над списком.
            Func<string, string, RadioButton> tab = (text, cat) =>
            {
                // All category buttons share GroupName "cat", so checking one unchecks the others
                // and raises Checked only for the new one.
                var rb = new RadioButton { Content = text, Style = (Style)FindResource("Nav"), GroupName = "cat", Margin = new Thickness(0, 0, 6, 6), FontSize = 13 };
                rb.Checked += (s, e) => show(cat);
                return rb;
            };
            // The first tab has empty text and a null category and stands for "all".
            RadioButton first = tab("", null);
            filter.Children.Add(first);
            foreach (string cat in cats) filter.Children.Add(tab(cat, cat));
            // Setting IsChecked raises Checked, which calls show(null) and fills the list for the
            // first time.
            first.IsChecked = true;
        }

        // Строка программы общая для «Программ» и экрана неисправностей (Repair) —
        // поэтому виджеты установки берутся из строки, а не из лямбд конкретной страницы.
        UIElement AppRow(AppItem a, List<KeyValuePair<string, string>> installed)
        {
            // Left column: name, version, notes and live install status with a progress bar; right
            // column: size, installed marker and the install button or a manual text.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var title = new TextBlock();
            title.Inlines.Add(new System.Windows.Documents.Run(a.Name) { FontWeight = FontWeights.SemiBold });
            title.Inlines.Add(new System.Windows.Documents.Run("  " + a.Version) { Foreground = Res("AccentColor") });
            left.Children.Add(title);
            if (!string.IsNullOrEmpty(a.Desc)) left.Children.Add(Small(a.Desc));
            if (!string.IsNullOrEmpty(a.Note))
            {
                TextBlock note = Small("⚠ " + a.Note);
                note.Foreground = Res("StatusWarning");
                note.Margin = new Thickness(0, 2, 0, 0);
                left.Children.Add(note);
            }
            if (!string.IsNullOrEmpty(a.NoUpdateText)) left.Children.Add(Small("Автообновление: " + a.NoUpdateText));
            var status = Small("");
            status.Margin = new Thickness(0, 4, 0, 0);
            left.Children.Add(status);

            var bar = new ProgressBar { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0), Maximum = 1 };
            left.Children.Add(bar);
            grid.Children.Add(left);

            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(right, 1);
            string have;
            // IsInstalled also returns the installed version in have, which is shown above the
            // button.
            bool installedNow = Catalog.IsInstalled(a, installed, out have);   // «стоит 1.2.19» — чтобы было видно, на какой версии
            Pkg pkg = a.Pick;
            // No install button when the entry has a manual text or no package for this machine's
            // bitness.
            if (!string.IsNullOrEmpty(a.Manual) || pkg == null)
            {
                // With neither a package nor a manual text, the note reports the missing 32- or
                // 64-bit build; otherwise the manual text is shown as it stands.
                right.Children.Add(new TextBlock { Text = pkg == null && string.IsNullOrEmpty(a.Manual) ? "нет сборки для " + (Checks.Is64 ? "64" : "32") + " бит" : a.Manual, Foreground = Res("TextSecondary"), FontSize = 12, MaxWidth = 240 });
            }
            else
            {
                // A not-yet-installed app gets the primary button style, and an installed one a
                // plain "reinstall" button.
                Button b = Btn(installedNow ? "Переустановить" : "Установить", !installedNow);
                if (pkg.SizeMB > 0)
                {   // размер — чтобы было видно заранее
                    // The size is rounded to whole megabytes, e.g. 12.6 is shown as "13 МБ"; a
                    // size of 0 or below is not shown.
                    right.Children.Add(new TextBlock { Text = pkg.SizeMB.ToString("0") + " МБ", Foreground = Res("TextSecondary"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 4) });
                }
                right.Children.Add(b);
                // The whole install runs inside Bg, and the label "Готово" doubles as the success
                // marker checked after Bg returns.
                b.Click += async (s, e) =>
                {
                    Busy(b, "…");
                    bar.Visibility = Visibility.Visible;
                    await Bg(async () =>
                    {
                        // Captured while still on the UI thread, before Task.Run, so progress
                        // callbacks from the worker can be posted back to it.
                        SynchronizationContext ui = SynchronizationContext.Current;
                        // Catalog.Install reports text and progress; a negative progress switches
                        // the bar to indeterminate, and any other value is used directly against
                        // Maximum 1, i.e. as a fraction from 0 to 1.
                        await Task.Run(() => Catalog.Install(a, (t, p) => ui.Post(_ =>
                        {
                            status.Text = t;
                            if (p < 0) { bar.IsIndeterminate = true; }
                            else { bar.IsIndeterminate = false; bar.Value = p; }
                        }, null), _cts.Token));
                        // Builds the final status: ", автообновление выключено" is added when the
                        // entry lists NoUpdate items, and a reboot note when Catalog.NeedsReboot
                        // says so.
                        status.Text = "Установлено" + ((a.NoUpdate != null && a.NoUpdate.Count > 0) ? ", автообновление выключено" : "") + (Catalog.NeedsReboot(a) ? ". Заработает после перезагрузки компьютера" : "");
                        status.Foreground = Res("StatusSuccess");
                        b.Content = "Готово";
                    });
                    bar.Visibility = Visibility.Collapsed;
                    // «Готово» ставится только после удачной установки; иначе кнопка — «Повторить».
                    if ((string)b.Content != "Готово")
                    {
                        // Reached when Install threw and Bg swallowed it, which leaves the button
                        // on "…": it is re-enabled as a retry and the status turns red.
                        b.IsEnabled = true; b.Content = "Повторить";
                        status.Text = "Не удалось — подробности в журнале";
                        status.Foreground = Res("StatusDanger");
                    }
                };
            }
            // Inserted at index 0 so the installed version sits above the size and the button.
            if (installedNow)
                right.Children.Insert(0, new TextBlock { Text = "стоит " + have, Foreground = Res("StatusSuccess"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 4) });
            grid.Children.Add(right);
            return Card(grid);
        }

        // ---------- Почему не открывается сайт ----------
        void NetPage()
        {
            // The page compares reaching a site through the system HTTPS stack with the program's
            // own Net connection.
            Page.Children.Add(Header("Почему не открывается сайт", "Венчик проверит адрес двумя способами: так, как его видит Windows 7, и своим современным соединением — и объяснит разницу.", "venchik-scratch.png"));
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var go = Btn("Проверить", true);
            // The button is added first and docked right, so the text box, added last, fills the
            // rest of the row.
            DockPanel.SetDock(go, System.Windows.Controls.Dock.Right);
            go.Margin = new Thickness(10, 0, 0, 0);
            var box = new TextBox { Text = "github.com" };
            row.Children.Add(go);
            row.Children.Add(box);
            var outp = new StackPanel();
            Page.Children.Add(row);
            Page.Children.Add(outp);
            go.Click += async (s, e) =>
            {
                outp.Children.Clear();
                Busy(go, "Проверяю…");
                string host = box.Text.Trim().Replace("https://", "").Replace("http://", "").Split('/')[0];
                // SiteCheck blocks on the network, so it runs on the thread pool; the rows are
                // added back on the UI thread.
                List<Check> cs = await Task.Run(() => SiteCheck(host));
                foreach (Check c in cs) outp.Children.Add(CheckRow(c));
                go.IsEnabled = true; go.Content = "Проверить";
            };
            var hint = Small("Если сайт открывается «своим соединением», но не открывается в браузере — дело в браузере: поставьте живой браузер во вкладке «Программы». Если не открывается нигде — проверьте часы и корневые сертификаты на вкладке «Состояние».");
            hint.Margin = new Thickness(0, 10, 0, 0);
            Page.Children.Add(hint);
        }

        /// <summary>
        /// Four stages in order: DNS lookup, TCP to port 443, the system HTTPS stack, and the own
        /// connection; a DNS or TCP failure returns at once, while both HTTPS stages always run.
        /// </summary>
        List<Check> SiteCheck(string host)
        {
            var res = new List<Check>();
            // 1. DNS
            System.Net.IPAddress[] ips;
            // At most the first three addresses are listed in the detail.
            try { ips = Dns.GetHostAddresses(host); res.Add(new Check { Title = "Адрес найден", Detail = string.Join(", ", ips.Take(3).Select(i => i.ToString()).ToArray()), Level = Level.Ok }); }
            catch (Exception ex) { res.Add(new Check { Title = "Адрес не найден", Detail = "DNS не знает «" + host + "»: " + ex.Message + ". Проверьте написание или интернет.", Level = Level.Bad }); return res; }
            // 2. TCP 443
            try
            {
                using (var tc = new TcpClient())
                {
                    // The connect waits at most 8000 ms; without a reply it throws
                    // TimeoutException, which is reported like any other connect failure.
                    IAsyncResult ar = tc.BeginConnect(host, 443, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(8000)) throw new TimeoutException("нет ответа");
                    tc.EndConnect(ar);
                }
                res.Add(new Check { Title = "Сервер отвечает", Detail = "Порт 443 открыт", Level = Level.Ok });
            }
            catch (Exception ex) { res.Add(new Check { Title = "Сервер не отвечает", Detail = ex.Message + ". Возможно, сайт заблокирован провайдером или лежит.", Level = Level.Bad }); return res; }
            // 3. системное соединение
            try
            {
                // This is a process-wide setting, so it also affects any other HttpWebRequest the
                // program makes afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create("https://" + host + "/");
                // HEAD with redirects off: any reply, including a 3xx or an error status, proves
                // the TLS handshake and the request succeeded.
                req.Method = "HEAD"; req.Timeout = 15000; req.AllowAutoRedirect = false;
                req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) ZenmeNex/1.0";
                // A WebException that carries a response still means the server answered, so it is
                // treated as success; only failures without any response reach the outer catch.
                try { using (req.GetResponse()) { } }
                catch (WebException wex) when (wex.Response != null) { using (wex.Response) { } }
                res.Add(new Check { Title = "Windows 7 (системное соединение)", Detail = "Открывается — значит, и Internet Explorer, и старые программы до сайта достучатся", Level = Level.Ok });
            }
            catch (Exception ex)
            {
                // The inner exception usually carries the TLS or socket reason, which is more
                // telling than the outer "connection closed" text.
                string why = (ex.InnerException != null) ? ex.InnerException.Message : ex.Message;
                res.Add(new Check { Title = "Windows 7 (системное соединение)", Detail = "Не открывается: " + why + ". Системное шифрование семёрки устарело для этого сайта.", Level = Level.Bad });
            }
            // 4. своё соединение
            try
            {
                // The own connection uses the window token, so closing the window can end this
                // probe.
                Net.Response r = Net.Head("https://" + host + "/", _cts.Token);
                res.Add(new Check { Title = "Своё соединение AlneNex", Detail = "Открывается (" + r.TlsInfo + ", ответ " + r.Status + ")", Level = Level.Ok });
            }
            catch (Exception ex)
            {
                // Takes the message at most two levels deep: the inner exception's inner one if
                // present, else the inner one, else the exception itself.
                string why = (ex.InnerException != null && ex.InnerException.InnerException != null) ? ex.InnerException.InnerException.Message : (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                res.Add(new Check { Title = "Своё соединение AlneNex", Detail = "Не открывается: " + why, Level = Level.Bad });
            }
            return res;
        }

        // ---------- Чем заменить ----------
        void ReplacePage()
        {
            // One card per replacement: the item name with an optional warning status, and the
            // suggested replacement below it.
            Page.Children.Add(Header("Чем заменить", "Что перестало работать на Windows 7 и что поставить взамен.", "venchik-scratch.png"));
            if (_catalog.Replaces.Count == 0) { Page.Children.Add(Small("Список не найден.")); return; }
            foreach (Replace r in _catalog.Replaces)
            {
                var cardBody = new StackPanel();
                var t = new TextBlock();
                t.Inlines.Add(new System.Windows.Documents.Run(r.What) { FontWeight = FontWeights.SemiBold });
                if (!string.IsNullOrEmpty(r.Status)) t.Inlines.Add(new System.Windows.Documents.Run("  — " + r.Status) { Foreground = Res("StatusWarning") });
                cardBody.Children.Add(t);
                cardBody.Children.Add(new TextBlock { Text = "→ " + r.Use, Foreground = Res("TextSecondary"), Margin = new Thickness(0, 2, 0, 0) });
                Page.Children.Add(Card(cardBody));
            }
        }

        // ---------- Настройки ----------
        void TweaksPage()
        {
            // One card per tweak, each with a checkbox that shows the current state and toggles
            // it.
            Page.Children.Add(Header("Настройки", "Безопасные настройки, которые чаще всего просят на семёрке. Любую можно вернуть тем же переключателем.", "venchik-office.png"));
            foreach (Tweak t in Tweaks.All)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var col = new StackPanel();
                col.Children.Add(new TextBlock { Text = t.Title, FontWeight = FontWeights.SemiBold });
                col.Children.Add(Small(t.Detail));
                grid.Children.Add(col);
                bool cur;
                // A tweak whose state cannot be read is shown as off rather than breaking the
                // page.
                try { cur = t.IsOn(); } catch { cur = false; }
                var cb = new CheckBox { IsChecked = cur, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
                Grid.SetColumn(cb, 1);
                grid.Children.Add(cb);
                // The checkbox is disabled while Set runs on the thread pool, so clicks cannot
                // overlap.
                cb.Click += async (s, e) =>
                {
                    bool v = cb.IsChecked == true;
                    cb.IsEnabled = false;
                    await Bg(() => Task.Run(() => t.Set(v)));
                    // The checkbox is set from a fresh read, so a failed Set shows the real state;
                    // if that read throws, the box keeps the state from the click.
                    try { cb.IsChecked = t.IsOn(); } catch { }
                    cb.IsEnabled = true;
                };
                Page.Children.Add(Card(grid));
            }
        }

        // ---------- Куда переехать ----------
        void MovePage()
        {
            // Same stale-result guard as the state page: the hardware analysis may finish after
            // the user has left.
            int gen = _pageGen;
            Page.Children.Add(Header("Куда переехать", "Если семёрке пора на покой — Венчик посмотрит, что потянет этот компьютер.", "venchik-reading.png"));
            var wait = Small("Смотрю на железо…");
            Page.Children.Add(wait);
            Bg(async () =>
            {
                // Analyze returns a tuple of facts and verdicts that is unpacked here.
                var (facts, verdicts) = await Task.Run(() => Moving.Analyze());
                if (gen != _pageGen) return;
                Page.Children.Remove(wait);
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                int r = 0;
                foreach (Moving.Fact f in facts)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var k = Small(f.Name);
                    Grid.SetRow(k, r);
                    k.Margin = new Thickness(0, 3, 0, 3);
                    // Info-level values use the normal text colour; other levels are coloured by
                    // LevelBrush.
                    var v = new TextBlock { Text = f.Value, Foreground = f.Level == Level.Info ? Res("TextPrimary") : LevelBrush(f.Level), Margin = new Thickness(0, 3, 0, 3) };
                    Grid.SetRow(v, r); Grid.SetColumn(v, 1);
                    grid.Children.Add(k);
                    grid.Children.Add(v);
                    r++;
                }
                Page.Children.Add(Card(grid));
                // Verdicts reuse CheckRow; with no FixText these rows have no button or hint.
                foreach (Moving.Verdict v in verdicts)
                    Page.Children.Add(CheckRow(new Check { Title = v.Target, Detail = v.Text, Level = v.Level }));
                var hints = Small("Перед переездом сохраните документы, фото и пароли браузера на флешку или в облако. Ключ Windows 7 не активирует Windows 10/11 официально.");
                hints.Margin = new Thickness(0, 6, 0, 0);
                Page.Children.Add(hints);
            });
        }

        // ---------- О программе ----------
        void AboutPage()
        {
            // Static page; only the root certificate count and the data folder path come from
            // code.
            Page.Children.Add(Header("О программе", "AlneNex 7 Edition 1.1.0 — бесплатная программа для тех, кто остаётся на Windows 7.", "venchik-about.png"));
            var card = new StackPanel();
            card.Children.Add(new TextBlock { Text = "Что умеет", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            foreach (string b in new string[] {
                "• доставляет обязательные обновления Microsoft, корневые сертификаты, TLS 1.2 и .NET 4.8;",
                "• ставит последние версии программ, которые работают на семёрке, и выключает у них автообновление;",
                "• объясняет, почему не открывается сайт, и подсказывает, чем заменить умершие программы;",
                "• находит устройства без драйвера и подсказывает, где взять драйвер для семёрки; делает копию драйверов;",
                "• чинит Центр обновления, разбирает ошибки запуска программ, создаёт точку восстановления;",
                "• собирает флешку для компьютера без интернета и встраивает драйверы USB 3.0/NVMe в ваш установочный образ;",
                "• безопасные настройки и проверка «потянет ли ПК Windows 10/11 или Linux»."})
                card.Children.Add(Small(b));
            card.Children.Add(new TextBlock { Text = "Честно", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
            card.Children.Add(Small("Windows 7 больше не получает исправлений безопасности ядра — никакая программа этого не изменит. AlneNex 7 Edition продлевает ей жизнь и снижает риск, но для банков и важных паролей лучше использовать поддерживаемую систему."));
            card.Children.Add(new TextBlock { Text = "Сделано на", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
            // Net.RootCount is read each time the page is built.
            card.Children.Add(Small(".NET Framework 4.8 · BouncyCastle (лицензия MIT) — собственное защищённое соединение · корневые сертификаты Mozilla (" + Net.RootCount + " шт.) · обновления берутся напрямую с серверов Microsoft."));
            card.Children.Add(new TextBlock { Text = "Журналы", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
            card.Children.Add(Small(Checks.DataDir));
            Page.Children.Add(Card(card));
        }

        // ---------- Драйверы ----------
        void DriversPage()
        {
            // The device scan is guarded by the generation; the backup and install cards below are
            // built at once and do not wait for it.
            int gen = _pageGen;
            Page.Children.Add(Header("Драйверы", "Какие устройства остались без драйвера, что это за железо и где взять драйвер именно для Windows 7.", "venchik-scratch.png"));
            StackPanel list = new StackPanel();
            TextBlock wait = Small("Смотрю устройства…");
            Page.Children.Add(wait);
            Page.Children.Add(list);
            Bg(async () =>
            {
                // Drivers.Problems runs on the thread pool; an empty list gives a single "all
                // devices work" row.
                List<Drivers.Device> probs = await Task.Run(() => Drivers.Problems());
                if (gen != _pageGen) return;
                Page.Children.Remove(wait);
                if (probs.Count == 0)
                {
                    list.Children.Add(CheckRow(new Check { Title = "Все устройства работают", Detail = "Диспетчер устройств не видит проблем.", Level = Level.Ok }));
                }
                else
                {
                    foreach (Drivers.Device d in probs)
                    {
                        var body = new StackPanel();
                        // The vendor is added after a dot only when it is known.
                        body.Children.Add(Bold(d.Name + (d.Vendor != null ? " · " + d.Vendor : ""), 0));
                        TextBlock err = Small(d.Kind + " — " + d.ErrorText);
                        // Harmless problems are greyed; others are shown in the danger colour.
                        err.Foreground = Res(d.Harmless ? "TextSecondary" : "StatusDanger");
                        body.Children.Add(err);
                        TextBlock adv = Small(d.Advice);
                        adv.TextWrapping = TextWrapping.Wrap;
                        adv.Margin = new Thickness(0, 4, 0, 4);
                        body.Children.Add(adv);
                        body.Children.Add(Small("Код оборудования (по нему ищут драйвер):"));
                        // The hardware ID is put in a read-only box so the user can select and
                        // copy it.
                        body.Children.Add(Copyable(d.HardwareId));
                        list.Children.Add(Card(body));
                    }
                }
            });

            var bk = new StackPanel();
            bk.Children.Add(Bold("Копия драйверов", 0));
            bk.Children.Add(Small("Перед переустановкой Windows сохраните все установленные драйверы в папку — потом они ставятся одной кнопкой, даже без интернета."));
            // ActionRow runs this delegate on the thread pool, so the folder dialog has to be
            // opened through Dispatcher.Invoke on the UI thread.
            bk.Children.Add(ActionRow("Сохранить копию драйверов…", false, p =>
            {
                string dir = null;
                // The Func form is used so Invoke blocks until the dialog closes; the result is
                // passed out through the captured dir.
                Dispatcher.Invoke(new Func<string>(() => dir = PickFolder("Куда сохранить копию драйверов (будет создана папка внутри)", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))));
                // Returning null tells ActionRow that nothing happened, so no success text is
                // shown.
                if (dir == null) return null;
                // The backup goes into a new subfolder named after the machine and the current
                // date in year-month-day form.
                string sub = System.IO.Path.Combine(dir, "Драйверы " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd"));
                int n = Drivers.Backup(sub, p);
                return "Сохранено пакетов драйверов: " + n + " → " + sub;
            }));
            bk.Children.Add(Bold("Поставить драйверы из папки", 14));
            bk.Children.Add(Small("Укажите папку с драйверами (копию, распакованный архив производителя) — Венчик найдёт все .inf и поставит подходящие."));
            bk.Children.Add(ActionRow("Выбрать папку и поставить…", false, p =>
            {
                string dir = null;
                Dispatcher.Invoke(new Func<string>(() => dir = PickFolder("Папка с драйверами (.inf)", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))));
                if (dir == null) return null;
                // InstallFrom returns a pair: drivers added, and drivers that did not match any
                // device here.
                var r = Drivers.InstallFrom(dir, p);
                return "Готово: добавлено " + r.Item1 + (r.Item2 > 0 ? ", не подошло " + r.Item2 + " (это нормально для драйверов от других устройств)" : "") + ". Загляните в «Диспетчер устройств».";
            }));
            Page.Children.Add(Card(bk));
        }

        /// <summary>
        /// Read-only, borderless and monospaced, so it looks like plain text but still allows
        /// selection and copying.
        /// </summary>
        TextBox Copyable(string t)
        {
            return new TextBox
            {
                Text = t, IsReadOnly = true, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, Foreground = Res("TextSecondary"),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Shows the folder dialog and returns the chosen path, or null when the user cancels.
        /// </summary>
        string PickFolder(string description, string start)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog())
            {
                d.Description = description;
                d.ShowNewFolderButton = true;
                // The start folder is used only when it exists; otherwise the dialog opens at its
                // default.
                if (!string.IsNullOrEmpty(start) && System.IO.Directory.Exists(start)) d.SelectedPath = start;
                return d.ShowDialog() == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
            }
        }

        // Кнопка с фоновой работой и строкой состояния — общий кирпичик экранов с действиями
        StackPanel ActionRow(string text, bool primary, Func<Action<string>, string> work)
        {
            // Shared action block: a button, a status line below it, and a delegate that runs on
            // the thread pool and gets a progress callback.
            StackPanel col = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            Button b = Btn(text, primary);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            TextBlock st = Small("");
            st.Margin = new Thickness(0, 6, 0, 0);
            st.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(b);
            col.Children.Add(st);
            b.Click += async (s, e) =>
            {
                // The original label is kept so it can be restored after the work, whatever
                // happens.
                object label = b.Content;
                Busy(b, "…");
                SynchronizationContext ui = SynchronizationContext.Current;
                string res = null;
                // Progress texts from the worker are posted to the UI thread; the returned text
                // lands in res only if work finishes without throwing.
                await Bg(() => Task.Run(() => res = work(t => ui.Post(_ => st.Text = t, null))));
                // A null result, from a cancelled choice or a failure swallowed by Bg, leaves the
                // last progress text unchanged; a non-null result replaces it in green.
                if (res != null) { st.Text = res; st.Foreground = Res("StatusSuccess"); }
                b.IsEnabled = true;
                b.Content = label;
            };
            return col;
        }

        // ---------- Починка ----------
        void RepairPage()
        {
            // Three repair cards: error text diagnosis, Windows Update reset, and restore point
            // creation.
            Page.Children.Add(Header("Починка", "Частые поломки семёрки: Центр обновления, ошибки при запуске программ, откат изменений.", "venchik-office.png"));

            // 1) разбор текста ошибки
            StackPanel box1 = new StackPanel();
            box1.Children.Add(Bold("Программа не запускается или не ставится", 0));
            box1.Children.Add(Small("Вставьте текст ошибки (или название файла из неё) — Венчик скажет, чего не хватает."));
            TextBox txt = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, Margin = new Thickness(0, 8, 0, 8), Padding = new Thickness(6) };
            StackPanel res = new StackPanel();
            Button go = Btn("Разобрать", true);
            go.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            go.Click += (s, e) =>
            {
                res.Children.Clear();
                // Diagnosis runs synchronously on the UI thread; an empty result shows the
                // fallback advice.
                List<Repair.Diagnosis> ds = Repair.Diagnose(txt.Text);
                if (ds.Count == 0)
                {
                    res.Children.Add(Small("Не узнаю эту ошибку. Сохраните отчёт на вкладке «Состояние» и приложите его к вопросу на форуме вместе с текстом ошибки."));
                    return;
                }
                foreach (Repair.Diagnosis d in ds)
                {
                    StackPanel blk = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
                    blk.Children.Add(new TextBlock { Text = d.Title, FontWeight = FontWeights.SemiBold, Foreground = Res("AccentColor") });
                    TextBlock body = Small(d.Text);
                    body.TextWrapping = TextWrapping.Wrap;
                    blk.Children.Add(body);
                    // A diagnosis that names a catalog id is linked to that entry by exact Id
                    // match.
                    AppItem item = d.CatalogId == null ? null : _catalog.Apps.FirstOrDefault(a => a.Id == d.CatalogId);
                    // The install row is embedded only for entries with a package for this machine
                    // and a Manual that is null; an empty-string Manual still passes this test.
                    if (item != null && item.Pick != null && item.Manual == null)
                        blk.Children.Add(AppRow(item, Checks.InstalledApps()));
                    res.Children.Add(blk);
                }
            };
            box1.Children.Add(txt);
            box1.Children.Add(go);
            box1.Children.Add(res);
            Page.Children.Add(Card(box1));

            // 2) Центр обновления
            StackPanel box2 = new StackPanel();
            box2.Children.Add(Bold("Центр обновления завис или выдаёт ошибки", 0));
            box2.Children.Add(Small("Бесконечный «Поиск обновлений», ошибки 0x80… — сбрасываем службы и кэш загрузок (старый кэш сохраняется рядом, ничего не удаляется)."));
            string why;
            // Checked once while the page is built; when true, the reason in why is shown as a
            // warning above the reset button.
            if (Repair.NewCpuBlocksUpdates(out why))
            {
                TextBlock warn = Small("На этом процессоре (" + why + ") Windows 7 сама блокирует Центр обновления с сообщением «Неподдерживаемое оборудование». Сброс этого не снимет — но и не нужно: всё важное ставит «Подготовка».");
                warn.Foreground = Res("StatusWarning");
                warn.TextWrapping = TextWrapping.Wrap;
                warn.Margin = new Thickness(0, 4, 0, 0);
                box2.Children.Add(warn);
            }
            // The reset runs in ActionRow on the thread pool, and its returned text becomes the
            // final status.
            box2.Children.Add(ActionRow("Сбросить Центр обновления", false, p => Repair.ResetWindowsUpdate(p)));
            Page.Children.Add(Card(box2));

            // 3) точка восстановления
            StackPanel box3 = new StackPanel();
            box3.Children.Add(Bold("Точка восстановления", 0));
            box3.Children.Add(Small("Снимок системных файлов и реестра: если после установки драйвера или программы что-то сломалось — Пуск → «Восстановление системы» вернёт как было. «Подготовка» создаёт такую точку сама."));
            box3.Children.Add(ActionRow("Создать точку сейчас", false, p =>
            {
                p("Создаю… (до минуты)");
                // The description carries day.month and hour:minute; a false result is shown as
                // the failure text, not as an error.
                return Repair.RestorePoint("AlneNex 7 Edition: вручную " + DateTime.Now.ToString("dd.MM HH:mm")) ? "Точка создана." : "Не получилось — возможно, защита системы выключена политикой. Подробности в журнале.";
            }));
            Page.Children.Add(Card(box3));
        }

        // ---------- Без интернета / образ для нового ПК ----------
        void OfflinePage()
        {
            // Two cards: downloading an offline bundle for the chosen architecture, and adding
            // drivers and updates to an unpacked install image.
            Page.Children.Add(Header("Без интернета", "Подготовить всё на одном компьютере и принести на флешке на другой — или сделать установочный образ Windows 7 для нового железа.", "venchik.png"));

            // --- 1. флешка для ПК без интернета
            StackPanel off = new StackPanel();
            off.Children.Add(Bold("Собрать флешку для ПК без интернета", 0));
            off.Children.Add(Small("Скачивает обновления «Подготовки», .NET 4.8 и программы каталога в папку offline рядом с программой. Потом скопируйте всю папку «AlneNex 7 Edition» на флешку — на другом компьютере всё поставится без сети."));
            // Index of the chosen architecture button: 0 for both, 1 for 64-bit, 2 for 32-bit,
            // turned into a string by ArchOf.
            int archSel = 0;
            WrapPanel archRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            TextBlock size = Small("");
            size.Margin = new Thickness(0, 6, 0, 0);
            size.TextWrapping = TextWrapping.Wrap;
            var appsBox = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
            Action recalc = () =>
            {
                // Recomputes the plan from the current choices to show the file count and the size
                // of the catalog programs.
                List<Offline.Item> plan = Offline.Plan(_catalog, ArchOf(archSel), appsBox.IsChecked == true);
                // Program size is shown only when TotalMB is above zero, e.g. no size part when
                // the apps box is cleared.
                size.Text = "Файлов: " + plan.Count + (Offline.TotalMB(plan) > 0 ? ", программы ≈ " + Offline.TotalMB(plan).ToString("0") + " МБ" : "") + " · обновления и .NET ≈ 1–1,5 ГБ · папка: " + Offline.Dir;
            };
            string[] archTitle = { "Для 32 и 64 бит", "Только 64 бита", "Только 32 бита" };
            for (int i = 0; i < archTitle.Length; i++)
            {
                // A copy of the loop variable, so each button's handler keeps its own index.
                int k = i;
                // IsChecked is set in the initializer before the Checked handler is attached, so
                // building the buttons does not call recalc.
                RadioButton rb = new RadioButton { Content = archTitle[i], Style = (Style)FindResource("Nav"), GroupName = "offarch", Margin = new Thickness(0, 0, 6, 6), FontSize = 13, IsChecked = (i == 0) };
                rb.Checked += (s, e) => { archSel = k; recalc(); };
                archRow.Children.Add(rb);
            }
            StackPanel appsRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            appsRow.Children.Add(appsBox);
            appsRow.Children.Add(new TextBlock { Text = "И программы из каталога", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            appsBox.Click += (s, e) => recalc();
            // The first recalc is called here once, since no event fired during construction.
            recalc();
            off.Children.Add(archRow);
            off.Children.Add(appsRow);
            off.Children.Add(size);
            off.Children.Add(ActionRow("Скачать", true, p =>
            {
                string a = null; bool wa = true;
                // The worker reads the current choices from the UI controls through
                // Dispatcher.Invoke before building the plan.
                Dispatcher.Invoke(new Action(() => { a = ArchOf(archSel); wa = appsBox.IsChecked == true; }));
                // Download returns three counts: downloaded, already present, and failed; the
                // numeric progress argument is dropped and only the text is shown.
                var r = Offline.Download(Offline.Plan(_catalog, a, wa), (t, x) => p(t), _cts.Token);
                return "Готово: скачано " + r.Item1 + ", уже было " + r.Item2 + (r.Item3 > 0 ? ", не скачалось " + r.Item3 + " (подробности в журнале — можно повторить)" : "") + ". Папка: " + Offline.Dir;
            }));
            Page.Children.Add(Card(off));

            // --- 2. образ для нового компьютера
            StackPanel img = new StackPanel();
            img.Children.Add(Bold("Установочный образ Windows 7 для нового компьютера", 0));
            img.Children.Add(Small("На новых платах установка семёрки не видит мышь, клавиатуру (USB 3.0) и диск NVMe. Венчик встроит драйверы и исправления в ВАШ оригинальный образ: распакуйте ISO 7-Zip'ом в папку (или выберите флешку, записанную Rufus) и укажите её ниже."));
            // Both input folders are created when the page is built, so the paths shown to the
            // user exist.
            System.IO.Directory.CreateDirectory(IsoTool.DefaultDriversDir);
            System.IO.Directory.CreateDirectory(IsoTool.DefaultHotfixDir);
            img.Children.Add(Small("Драйверы (.inf, можно с подпапками) кладите в: " + IsoTool.DefaultDriversDir + "\nИсправления (.msu/.cab) — в: " + IsoTool.DefaultHotfixDir));
            // The fetch runs as an ActionRow task with the window token, and its returned text
            // becomes the status.
            img.Children.Add(ActionRow("Скачать драйвер Intel USB 3.0 в папку драйверов", false, p => IsoTool.FetchIntelUsb3(p, _cts.Token)));
            string root = null;
            List<IsoTool.WimIndex> idx = null;
            TextBlock picked = Small("Образ не выбран");
            picked.Margin = new Thickness(0, 6, 0, 0);
            WrapPanel editions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            Button pick = Btn("Выбрать папку с образом…");
            pick.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            pick.Margin = new Thickness(0, 8, 0, 0);
            pick.Click += async (s, e) =>
            {
                // The dialog opens without a start folder and is called directly, since this
                // handler already runs on the UI thread.
                string d = PickFolder("Папка с распакованным образом Windows 7 (в ней есть sources)", null);
                if (d == null) return;
                editions.Children.Clear();
                // root is cleared before reading, so the inject action refuses while an image is
                // being read or after a read fails.
                root = null;
                picked.Text = "Читаю образ…";
                await Bg(async () =>
                {
                    IsoTool.Sources(d);
                    // The edition list is read from sources\install.wim inside the chosen folder
                    // on the thread pool.
                    idx = await Task.Run(() => IsoTool.Indexes(System.IO.Path.Combine(d, "sources\\install.wim")));
                    // root is set only after the edition list was read, so it always refers to an
                    // image whose editions are listed.
                    root = d;
                    picked.Text = "Образ: " + d + " — отметьте выпуски, которые будете ставить:";
                    foreach (IsoTool.WimIndex wi in idx)
                    {
                        StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 6) };
                        // The edition index is kept in Tag; an edition is pre-checked when its
                        // name holds either of two marker words or when it is the only one.
                        row.Children.Add(new CheckBox { Tag = wi.Index, IsChecked = (wi.Name.Contains("Ultimate") || wi.Name.Contains("Максимальная") || idx.Count == 1), VerticalAlignment = VerticalAlignment.Center });
                        row.Children.Add(new TextBlock { Text = wi.Name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
                        editions.Children.Add(row);
                    }
                });
                // When Bg swallowed an error, root is still null and the label goes back to "not
                // chosen".
                if (root == null) picked.Text = "Образ не выбран";
            };
            img.Children.Add(pick);
            img.Children.Add(picked);
            img.Children.Add(editions);
            img.Children.Add(ActionRow("Встроить драйверы и исправления", true, p =>
            {
                // root is read from the worker thread without the dispatcher; it is written only
                // on the UI thread.
                if (root == null) return "Сначала выберите папку с образом.";
                List<int> sel = null;
                // Collects the Tag index of every ticked edition checkbox on the UI thread, since
                // the panel belongs to it.
                Dispatcher.Invoke(new Func<List<int>>(() => sel = editions.Children.OfType<StackPanel>().SelectMany(r => r.Children.OfType<CheckBox>()).Where(c => c.IsChecked == true).Select(c => (int)c.Tag).ToList()));
                // With no edition ticked, nothing is changed and a hint is returned as the status.
                if (sel.Count == 0) return "Отметьте хотя бы один выпуск.";
                string log = IsoTool.Inject(root, IsoTool.DefaultDriversDir, IsoTool.DefaultHotfixDir, sel, p);
                return "Готово. Образ можно записывать на флешку (Rufus из каталога) или собирать обратно в ISO.\n" + log;
            }));
            Page.Children.Add(Card(img));
        }

        /// <summary>
        /// Worked mapping: 2 gives "x86", 1 gives "x64", and 0 or any other value gives null,
        /// meaning both architectures.
        /// </summary>
        static string ArchOf(int i) { return i == 2 ? "x86" : (i == 1 ? "x64" : null); }
    }
}
