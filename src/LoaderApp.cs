/*
 * Builds and runs a WPF loader window from embedded XAML. Create loads the layout and icon,
 * restores settings from settings.json in the data directory, fills the input fields and wires the
 * buttons; most go through Safe, so an exception becomes a logged status message instead of a
 * crash. ReadSettings copies the fields into a validated settings object. Refresh asks
 * Release.Check whether the files are in place and sets the ready flag, which decides whether the
 * main button installs or launches. Install runs Release.Install on a worker thread while the busy
 * flag blocks closing and disables buttons. Main chooses self-test, render or normal mode from the
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace StarDlc
{
    public sealed class LoaderApp
    {
        /// <summary>
        /// In-memory log shown on the Log page; Log trims it once it grows past 64000 characters.
        /// </summary>
        private readonly StringBuilder journal = new StringBuilder();
        private Window window;
        private LoaderSettings settings;
        private readonly string dataDirectory;
        /// <summary>
        /// True while an install runs; it blocks re-entry to Install, blocks closing the window and
        /// disables the action buttons.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Result of the last Release.Check; it decides whether the main button launches or
        /// installs.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Non-null only in --render mode. The game and minecraft folders are then forced under it,
        /// and a preview is rendered after the first paint.
        /// </summary>
        private readonly string renderDirectory;

        public LoaderApp(string data, string render) { dataDirectory = data; renderDirectory = render; }

        public Window Create()
        {
            // Get looks elements up by name with FindName, so the element names in this embedded
            // XAML must match the names used in this class.
            using (MemoryStream s = new MemoryStream(Release.Resource("MainWindow.xaml"))) window = (Window)XamlReader.Load(s);
            using (MemoryStream s = new MemoryStream(Release.Resource("StarIcon.png"))) window.Icon = BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            settings = new LoaderSettings();
            // Holds a settings load error so it can be logged after the startup line.
            string startup = null;
            try
            {
                string path = Path.Combine(dataDirectory, "settings.json");
                // A missing file keeps the defaults, and a null result from deserialization is
                // replaced by defaults. If Validate throws, the catch discards the loaded values.
                if (File.Exists(path)) settings = Json.Serializer().Deserialize<LoaderSettings>(File.ReadAllText(path)) ?? new LoaderSettings();
                settings.Validate();
            }
            catch (Exception ex) { settings = new LoaderSettings(); startup = "Настройки не загружены: " + ex.Message; }
            // In render mode both folders point inside the render folder, overriding whatever was
            // saved.
            if (renderDirectory != null) { settings.GameDirectory = Path.Combine(renderDirectory, "game"); settings.MinecraftDirectory = Path.Combine(renderDirectory, "minecraft"); }
            // An empty launcher path is filled from Release.DetectLauncher; if that is empty too,
            // Launch falls back to searching the shell Apps folder.
            if (string.IsNullOrEmpty(settings.LauncherPath)) settings.LauncherPath = Release.DetectLauncher();
            Get<TextBox>("GamePath").Text = settings.GameDirectory;
            Get<TextBox>("MinecraftPath").Text = settings.MinecraftDirectory;
            Get<TextBox>("LauncherPath").Text = settings.LauncherPath;
            Get<Slider>("Memory").Value = settings.MemoryGb;
            Get<TextBlock>("MemoryLabel").Text = settings.MemoryGb + " ГБ";
            // The label shows the slider value truncated to whole gigabytes, so 7.6 shows as 7.
            Get<Slider>("Memory").ValueChanged += delegate(object s, RoutedPropertyChangedEventArgs<double> e) { Get<TextBlock>("MemoryLabel").Text = ((int)e.NewValue) + " ГБ"; };
            // DragMove is only valid while the left button is held, hence the check.
            Get<Grid>("TitleBar").MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) window.DragMove(); };
            Click("Minimize", delegate { window.WindowState = WindowState.Minimized; });
            Click("CloseApp", delegate { window.Close(); });
            // Closing is cancelled while an install is writing files, and the user is told why.
            window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (busy) { e.Cancel = true; Get<TextBlock>("StatusDetail").Text = "Дождитесь окончания записи файлов."; } };
            Click("NavHome", delegate { ShowPage("Home"); });
            Click("NavInstall", delegate { ShowPage("Install"); });
            Click("NavSettings", delegate { ShowPage("Settings"); });
            Click("NavLog", delegate { ShowPage("Log"); });
            Click("Website", delegate { OpenUrl("https://client-site.example"); });
            Click("BrowseGame", delegate { BrowseFolder("GamePath"); });
            Click("BrowseMinecraft", delegate { BrowseFolder("MinecraftPath"); });
            Click("BrowseLauncher", delegate
            {
                OpenFileDialog d = new OpenFileDialog { Title = "Выберите MinecraftLauncher.exe", Filter = "Приложение Windows (*.exe)|*.exe", CheckFileExists = true };
                if (d.ShowDialog(window) == true) Get<TextBox>("LauncherPath").Text = d.FileName;
            });
            // ReadSettings runs first, so invalid input throws into Safe before anything is
            // written.
            Click("SaveSettings", delegate { ReadSettings(); Save(); Refresh(); Log("Настройки сохранены"); Get<TextBlock>("StatusDetail").Text = "После изменения памяти обновите профиль кнопкой «Переустановить»."; });
            Click("OpenGame", delegate { ReadSettings(); if (!Directory.Exists(settings.GameDirectory)) throw new DirectoryNotFoundException("Папка игры ещё не создана. Сначала установите клиент."); Process.Start(new ProcessStartInfo(settings.GameDirectory) { UseShellExecute = true }); });
            Click("Verify", delegate { ReadSettings(); Refresh(); foreach (string line in Release.Check(settings).Messages) Log(line); });
            Click("CopyLog", delegate { Clipboard.SetText(journal.ToString()); Get<TextBlock>("StatusDetail").Text = "Журнал скопирован в буфер обмена."; });
            // When ready, the click launches through Safe; otherwise it awaits Install, which
            // catches its own exceptions.
            Get<Button>("MainAction").Click += async delegate { if (ready) Safe(Launch); else await Install(); };
            Get<Button>("Repair").Click += async delegate { await Install(); };
            ShowPage("Home");
            Refresh();
            Log("Star DLC Loader 0.1.0 запущен");
            if (startup != null) Log(startup);
            // ApplicationIdle priority defers the capture until the work queued after the first
            // paint has finished.
            if (renderDirectory != null) window.ContentRendered += delegate { window.Dispatcher.BeginInvoke(new Action(RenderPreview), System.Windows.Threading.DispatcherPriority.ApplicationIdle); };
            return window;
        }

        /// <summary>
        /// Returns null for a missing name or a wrong type, and callers use the result directly, so
        /// every name used here must exist in the XAML.
        /// </summary>
        private T Get<T>(string name) where T : class { return window.FindName(name) as T; }

        /// <summary>
        /// Every button wired this way runs its action through Safe.
        /// </summary>
        private void Click(string name, Action action) { Get<Button>(name).Click += delegate { Safe(action); }; }

        private void Safe(Action action) { try { action(); } catch (Exception ex) { Error(ex); } }

        /// <summary>
        /// Shows the message in the log, in both status lines and in the check details panel.
        /// </summary>
        private void Error(Exception e)
        {
            Log("ОШИБКА: " + e.Message);
            Get<TextBlock>("StatusTitle").Text = "Не удалось завершить действие";
            Get<TextBlock>("StatusDetail").Text = e.Message;
            Get<TextBlock>("CheckDetails").Text = e.Message;
        }

        /// <summary>
        /// Exactly one of the four page grids is visible; its nav button gets the highlight colors
        /// and the others get a transparent background.
        /// </summary>
        private void ShowPage(string page)
        {
            string[] names = { "Home", "Install", "Settings", "Log" };
            foreach (string name in names)
            {
                Get<Grid>(name + "Page").Visibility = name == page ? Visibility.Visible : Visibility.Collapsed;
                Get<Button>("Nav" + name).Background = new SolidColorBrush(name == page ? Color.FromRgb(43, 36, 62) : Colors.Transparent);
                Get<Button>("Nav" + name).Foreground = new SolidColorBrush(name == page ? Color.FromRgb(191, 173, 247) : Color.FromRgb(143, 135, 160));
            }
        }

        /// <summary>
        /// Builds and validates a new object before assigning it, so a failing Validate leaves the
        /// previous settings in place.
        /// </summary>
        private void ReadSettings()
        {
            LoaderSettings candidate = new LoaderSettings { GameDirectory = Get<TextBox>("GamePath").Text, MinecraftDirectory = Get<TextBox>("MinecraftPath").Text, LauncherPath = Get<TextBox>("LauncherPath").Text, MemoryGb = (int)Get<Slider>("Memory").Value };
            candidate.Validate();
            settings = candidate;
        }

        /// <summary>
        /// Writes the current settings as UTF-8 JSON to settings.json through
        /// FileChange.AtomicWrite.
        /// </summary>
        private void Save() { FileChange.AtomicWrite(Path.Combine(dataDirectory, "settings.json"), Encoding.UTF8.GetBytes(Json.Write(settings)), null); }

        /// <summary>
        /// Recomputes ready from Release.Check and updates the status texts, the main button label
        /// and the progress bar (100 when ready, 0 otherwise). If the check throws, ready becomes
        /// false and the error is shown.
        /// </summary>
        private void Refresh()
        {
            try
            {
                CheckResult result = Release.Check(settings);
                ready = result.Ready;
                Get<TextBlock>("CheckDetails").Text = string.Join(Environment.NewLine, result.Messages);
                Get<TextBlock>("StatusTitle").Text = ready ? "Star DLC готов к запуску" : "Клиент ещё не установлен";
                Get<TextBlock>("StatusDetail").Text = ready ? "Выберите профиль Star DLC 1.21.1 в Minecraft Launcher" : "Minecraft 1.21.1 · Fabric · Alpha";
                Get<Button>("MainAction").Content = ready ? "Открыть Minecraft Launcher" : "Установить клиент";
                Get<ProgressBar>("InstallProgress").Value = ready ? 100 : 0;
            }
            catch (Exception ex) { ready = false; Error(ex); }
        }

        /// <summary>
        /// Only these buttons are disabled; the navigation, copy-log and open-folder buttons stay
        /// usable during an install.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            foreach (string name in new[] { "MainAction", "Repair", "Verify", "SaveSettings", "BrowseGame", "BrowseMinecraft", "BrowseLauncher" }) Get<Button>(name).IsEnabled = !value;
        }

        private async System.Threading.Tasks.Task Install()
        {
            // A second click during an install returns at once.
            if (busy) return;
            try
            {
                // Reading and saving happen before SetBusy(true), so a validation or save error
                // never enters the busy state; the finally block still calls SetBusy(false), which
                // leaves it unchanged.
                ReadSettings();
                Save();
                SetBusy(true);
                ShowPage("Install");
                Get<TextBlock>("StatusTitle").Text = "Устанавливаем Star DLC";
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // this handler can update controls while Install runs on a worker.
                Progress<ProgressInfo> progress = new Progress<ProgressInfo>(delegate(ProgressInfo p)
                {
                    Get<ProgressBar>("InstallProgress").Value = p.Percent;
                    Get<TextBlock>("StatusDetail").Text = p.Message;
                    Log(p.Message);
                });
                // The worker gets this reference, so a later ReadSettings that replaces the field
                // does not change the settings the install uses.
                LoaderSettings snapshot = settings;
                await System.Threading.Tasks.Task.Run(delegate { Release.Install(snapshot, progress, true); });
                // After success, ready is recomputed from the files rather than assumed.
                Refresh();
                Log("Установка завершена. Файлы проверены.");
            }
            catch (Exception ex)
            {
                // On failure the button offers a retry, and ready being false makes the next click
                // install.
                ready = false;
                Get<Button>("MainAction").Content = "Повторить установку";
                Error(ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void Launch()
        {
            // Files are checked again before launching; if they are not ready, the UI is refreshed
            // and the exception stops the launch.
            ReadSettings();
            CheckResult check = Release.Check(settings);
            if (!check.Ready) { Refresh(); throw new InvalidOperationException("Перед запуском установите или восстановите файлы клиента."); }
            string launcher = settings.LauncherPath;
            if (!string.IsNullOrEmpty(launcher))
            {
                // A set path must name an existing file with an .exe extension, compared
                // case-insensitively.
                if (!File.Exists(launcher) || !string.Equals(Path.GetExtension(launcher), ".exe", StringComparison.OrdinalIgnoreCase)) throw new FileNotFoundException("Не найден MinecraftLauncher.exe. Выберите файл в настройках.");
                Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true });
            }
            else
            {
                // With no path, the shell Apps folder is enumerated through late-bound COM, and
                // the first item whose name matches, ignoring case, is opened.
                bool opened = false;
                try
                {
                    Type shellType = Type.GetTypeFromProgID("Shell.Application");
                    dynamic shell = Activator.CreateInstance(shellType);
                    dynamic folder = shell.NameSpace("shell:AppsFolder");
                    foreach (dynamic item in folder.Items())
                    {
                        string name = item.Name as string;
                        if (name != null && name.Equals("Minecraft Launcher", StringComparison.OrdinalIgnoreCase)) { item.InvokeVerb("open"); opened = true; break; }
                    }
                }
                catch (Exception ex) { Log("Автоопределение лаунчера: " + ex.Message); }
                // COM errors are only logged; whenever nothing was opened, the Settings page is
                // shown and an error is thrown.
                if (!opened)
                {
                    ShowPage("Settings");
                    throw new InvalidOperationException("Minecraft Launcher не найден. Установите официальный лаунчер с minecraft.net или выберите MinecraftLauncher.exe в настройках.");
                }
            }
            // Reached only after a process start or a shell open.
            Get<TextBlock>("StatusTitle").Text = "Minecraft Launcher открыт";
            Get<TextBlock>("StatusDetail").Text = "Выберите «Star DLC 1.21.1» и нажмите «Играть».";
            Log("Отправлена команда открытия Minecraft Launcher");
        }

        private void BrowseFolder(string field)
        {
            // The WinForms folder dialog starts at the field's current text; cancelling leaves the
            // field unchanged.
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Выберите папку", SelectedPath = Get<TextBox>(field).Text, ShowNewFolderButton = true })
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) Get<TextBox>(field).Text = dialog.SelectedPath;
        }

        private static void OpenUrl(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }

        /// <summary>
        /// Each line is timestamped, added to the journal and the on-screen box, then appended to
        /// loader.log.
        /// </summary>
        private void Log(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
            journal.AppendLine(line);
            // Keeps the newest 48000 characters. For example, at 64010 characters it removes the
            // first 16010.
            if (journal.Length > 64000) journal.Remove(0, journal.Length - 48000);
            Get<TextBox>("LogText").Text = journal.ToString();
            Get<TextBox>("LogText").ScrollToEnd();
            // File errors are swallowed so logging never breaks the action that called it.
            try
            {
                Directory.CreateDirectory(dataDirectory);
                string path = Path.Combine(dataDirectory, "loader.log");
                // Once the file passes 1048576 bytes, it is emptied before the next append.
                if (File.Exists(path) && new FileInfo(path).Length > 1048576) File.WriteAllText(path, "");
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// For each page it shows the page, forces layout and saves a PNG named after the page,
        /// then writes a pass marker. Any error writes render-error.txt and sets exit code 1, and
        /// finally closes the window, which ends Application.Run.
        /// </summary>
        private void RenderPreview()
        {
            try
            {
                Directory.CreateDirectory(renderDirectory);
                string[] names = { "Home", "Install", "Settings", "Log" };
                foreach (string name in names)
                {
                    ShowPage(name);
                    window.UpdateLayout();
                    FrameworkElement root = (FrameworkElement)window.Content;
                    // The bitmap size is the root's laid-out size truncated to whole pixels, at 96
                    // DPI.
                    RenderTargetBitmap bitmap = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(root);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (FileStream stream = File.Create(Path.Combine(renderDirectory, name + ".png"))) encoder.Save(stream);
                }
                File.WriteAllText(Path.Combine(renderDirectory, "render-result.txt"), "PASS: XAML parsed; all four pages laid out and rendered.");
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(renderDirectory, "render-error.txt"), ex.ToString()); Environment.ExitCode = 1; }
            finally { window.Close(); }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // These switches are set before any path work so that long paths are handled for the
            // rest of the run.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            try
            {
                // --self-test <dir> runs Tests without creating a window and returns its result as
                // the exit code.
                if (args.Length == 2 && args[0] == "--self-test") return Tests.Run(args[1]);
                // Each option is recognised only when exactly two arguments are given, so only one
                // option applies per run. For example, --render out puts data in out\data.
                string render = args.Length == 2 && args[0] == "--render" ? Path.GetFullPath(args[1]) : null;
                string data = render != null ? Path.Combine(render, "data") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StarDLC");
                // --data-dir replaces the default data folder under LocalApplicationData.
                if (args.Length == 2 && args[0] == "--data-dir") data = Path.GetFullPath(args[1]);
                Application application = new Application();
                LoaderApp app = new LoaderApp(data, render);
                // Run blocks until the application shuts down, and its return value becomes the
                // process exit code.
                return application.Run(app.Create());
            }
            catch (Exception ex)
            {
                // In render or self-test mode the exception is written to fatal.txt in the given
                // folder instead of showing a message box.
                if (args.Length == 2 && (args[0] == "--render" || args[0] == "--self-test")) { Directory.CreateDirectory(args[1]); File.WriteAllText(Path.Combine(args[1], "fatal.txt"), ex.ToString()); }
                else MessageBox.Show(ex.Message, "Star DLC Loader", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
