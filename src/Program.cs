/*
 * Runs as a single-window WPF program that either installs the app for the current user or, when
 * started with /uninstall, removes it again. The window layout comes from an embedded XAML
 * resource, and Prepare wires its named elements to static handlers. Navigation is a page index
 * into InstallPages or RemovePages, redrawn by Show and Buttons. The install and remove work runs
 * on a pool thread and sends progress and completion back to the window through Ui. The busy flag
 * is shared between the two threads: it blocks closing and the Next button until the worker
 * reports back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Garroria.Setup
{
    // Garroria Object Builder setup and uninstaller, built from the same source.
    public static class Program
    {
        /// <summary>
        /// Several of these names are rebuilt elsewhere rather than stored: shortcut names, the
        /// settings folder, the install subfolder and the process name are all derived from AppName
        /// or ExeName.
        /// </summary>
        const string AppName = "Garroria Object Builder";
        const string ExeName = "Garroria Object Builder.exe";
        const string UninstallerName = "Uninstall Garroria Object Builder.exe";
        /// <summary>
        /// Lives under HKEY_CURRENT_USER, so the uninstall entry is per-user; Prepare reads
        /// InstallLocation from it to find an earlier install.
        /// </summary>
        const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarroriaObjectBuilder";
        const string ProgId = "GarroriaObjectBuilder.Project";

        /// <summary>
        /// These are names of XAML elements, and the positions matter: StartInstall calls Show(3)
        /// for PageProgress and the worker calls Show(4) for PageDone.
        /// </summary>
        static readonly string[] InstallPages = { "PageWelcome", "PageLicence", "PageOptions", "PageProgress", "PageDone" };
        /// <summary>
        /// Show(1) and Show(2) in StartRemove index this list, landing on PageProgress and
        /// PageDone.
        /// </summary>
        static readonly string[] RemovePages = { "PageRemove", "PageProgress", "PageDone" };

        /// <summary>
        /// Holds the window loaded from XAML; every Get lookup and dispatcher call goes through it.
        /// </summary>
        static Window win;
        static bool uninstall;
        /// <summary>
        /// True while the worker thread installs or removes; it disables Next and Close and cancels
        /// window closing.
        /// </summary>
        static bool busy;
        /// <summary>
        /// Index into whichever page list is active, not into InstallPages alone.
        /// </summary>
        static int page;
        static string installedAt;
        /// <summary>
        /// Total uncompressed size of the payload entries, used both for the space message and as
        /// the denominator of install progress.
        /// </summary>
        static long payloadBytes;

        [STAThread]
        public static int Main(string[] args)
        {
            // The switch is matched anywhere in the arguments, case-insensitively, and that is the
            // only argument read.
            uninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));

            // Closing the main window ends the application, which is what Finish, TryClose and the
            // missing-payload path rely on.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            try
            {
                using (var s = Resource("Setup.xaml"))
                    win = (Window)XamlReader.Load(s);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The setup window could not be opened.\n\n" + ex.Message, AppName);
                // Exit code 1 is returned only when the XAML cannot be loaded; every other path
                // returns 0 after the window closes.
                return 1;
            }
            Prepare();
            app.Run(win);
            return 0;
        }

        /// <summary>A resource embedded in this program.</summary>
        static Stream Resource(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

        /// <summary>
        /// Checked before Resource is used, because a missing resource would otherwise surface as a
        /// null stream later.
        /// </summary>
        static bool HasResource(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains(name);

        /// <summary>
        /// Returns null when no element has that name or it is of another type, so a misnamed
        /// control fails at the member access that follows.
        /// </summary>
        static T Get<T>(string name) where T : class => win.FindName(name) as T;

        /// <summary>
        /// Queues the action on the window's thread without waiting, so worker code continues while
        /// the UI updates.
        /// </summary>
        static void Ui(Action a) => win.Dispatcher.BeginInvoke(a);

        /// <summary>Where the program lands unless the person chooses otherwise.</summary>
        static string DefaultFolder() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Programs", AppName);

        /// <summary>
        /// Divides by 1048576 (bytes in a mebibyte) and rounds to whole numbers; for example
        /// 157286400 bytes shows as "150 MB".
        /// </summary>
        static string FormatSize(long bytes) => (bytes / 1048576.0).ToString("0") + " MB";

        static void Error(string text) => Get<TextBlock>("ErrorText").Text = text ?? "";

        /// <summary>
        /// Used for the borderless window's title and side areas; DragMove errors are swallowed so
        /// a stray click cannot end the program.
        /// </summary>
        static void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            try { win.DragMove(); }
            catch { }
        }

        static void Prepare()
        {
            // Inter is the interface font. XAML resolves a font only from a folder, so it is
            // written there once and named with '#'.
            try
            {
                // The file is copied only when absent, so later runs reuse the font already
                // written to the temp folder.
                string folder = Path.Combine(Path.GetTempPath(), "GarroriaObjectBuilderSetup");
                Directory.CreateDirectory(folder);
                string font = Path.Combine(folder, "Inter.ttf");
                if (!File.Exists(font))
                    using (Stream s = Resource("Inter.ttf"))
                    using (FileStream f = File.Create(font))
                        s.CopyTo(f);
                // The base URI needs its trailing slash so that "./#Inter" resolves to the Inter
                // family inside that folder; the other names are fallbacks.
                win.FontFamily = new FontFamily(
                    new Uri(folder.Replace('\\', '/') + "/", UriKind.Absolute),
                    "./#Inter, Segoe UI Variable Text, Segoe UI");
            }
            catch { /* falls back to Segoe UI */ }

            try
            {
                // OnLoad makes EndInit read the whole stream, so the image stays usable without
                // the resource stream being kept open.
                var logo = new BitmapImage();
                logo.BeginInit();
                logo.StreamSource = Resource("logo.png");
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.EndInit();
                Get<Image>("Logo").Source = logo;
                win.Icon = logo;
            }
            catch { /* setup still runs without the logo */ }

            try
            {
                using (var r = new StreamReader(Resource("LICENSE.txt")))
                    Get<TextBlock>("LicenceText").Text = r.ReadToEnd();
            }
            catch { }

            // The same version string is written to the upgrade note and to DisplayVersion in
            // Install; all three must be changed together.
            Get<TextBlock>("VersionText").Text = "Version 2.2.0";
            win.Title = uninstall ? AppName + " Uninstall" : AppName + " Setup";

            Get<Border>("DragArea").MouseLeftButtonDown += Drag;
            Get<Border>("Side").MouseLeftButtonDown += Drag;
            Get<Button>("CloseBtn").Click += (s, e) => TryClose();
            Get<Button>("CancelBtn").Click += (s, e) => TryClose();
            // Show ignores an index below zero, so Back on the first page does nothing.
            Get<Button>("BackBtn").Click += (s, e) => Show(page - 1);
            Get<Button>("NextBtn").Click += (s, e) => Next();
            Get<CheckBox>("Accept").Checked += (s, e) => Buttons();
            Get<CheckBox>("Accept").Unchecked += (s, e) => Buttons();
            Get<Button>("Browse").Click += (s, e) => BrowseFolder();
            // Editing the path refreshes the free-space text and clears any earlier error at once.
            Get<TextBox>("Folder").TextChanged += (s, e) => { UpdateSpace(); Error(null); };
            win.PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) TryClose(); };
            // Escape, the close button and the title bar all end up here, so no route can close
            // the window mid-install.
            win.Closing += (s, e) => { if (busy) e.Cancel = true; };

            // Where it is already installed, for an upgrade or the uninstaller.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                if (k != null) installedAt = k.GetValue("InstallLocation") as string;

            // In uninstall mode the registry location wins, and the folder of the running file is
            // used only when no location was recorded.
            if (uninstall)
            {
                string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(installedAt)) installedAt = here;
                // The uninstaller has fewer pages, so its steps are renamed and its two spare dots hidden.
                Get<TextBlock>("Step0").Text = "Remove";
                // With three remove pages only Step0 to Step2 are used; Show still styles all five
                // dots.
                Get<TextBlock>("Step1").Text = "Removing";
                Get<TextBlock>("Step2").Text = "Done";
                ((FrameworkElement)Get<TextBlock>("Step3").Parent).Visibility = Visibility.Collapsed;
                ((FrameworkElement)Get<TextBlock>("Step4").Parent).Visibility = Visibility.Collapsed;
                Show(0);
                return;
            }

            // Without the payload the window closes as soon as it loads, which ends the
            // application.
            if (!HasResource("payload.zip"))
            {
                MessageBox.Show("This setup program is incomplete (no app inside). Build it again with npm run dist:win.", AppName);
                win.Loaded += (s, e) => win.Close();
                return;
            }
            // Sums uncompressed entry lengths, matching the bytes Install counts while extracting,
            // so progress reaches exactly 1.
            using (var z = new ZipArchive(Resource("payload.zip"), ZipArchiveMode.Read))
                payloadBytes = z.Entries.Sum(x => x.Length);

            // An earlier install location is offered first so that an upgrade replaces files in
            // place.
            Get<TextBox>("Folder").Text = string.IsNullOrEmpty(installedAt) ? DefaultFolder() : installedAt;

            // An upgrade is recognised only when the recorded folder still holds the main
            // executable.
            if (!string.IsNullOrEmpty(installedAt) && File.Exists(Path.Combine(installedAt, ExeName)))
            {
                Get<TextBlock>("WelcomeTitle").Text = "Update Garroria Object Builder";
                TextBlock note = Get<TextBlock>("UpgradeNote");
                note.Text = "Object Builder is already installed. Continuing replaces it with version 2.2.0. " +
                            "Your projects and settings are kept.";
                note.Visibility = Visibility.Visible;
            }
            Show(0);
        }

        /// <summary>
        /// Every page name from both lists is visited so that the page of the other mode is also
        /// collapsed. Example: uninstall with n = 1 shows PageProgress, fills Dot0 and Dot1,
        /// whitens Step1, gives Step0 the Text2 brush and mutes the rest.
        /// </summary>
        static void Show(int n)
        {
            string[] pages = uninstall ? RemovePages : InstallPages;
            // Out-of-range requests are ignored, so page keeps its old value.
            if (n < 0 || n >= pages.Length) return;
            page = n;
            foreach (string name in InstallPages.Concat(RemovePages).Distinct())
                Get<FrameworkElement>(name).Visibility = name == pages[n] ? Visibility.Visible : Visibility.Collapsed;

            var accent = (Brush)win.FindResource("Accent");
            var line = (Brush)win.FindResource("Line");
            var muted = (Brush)win.FindResource("Muted");
            for (int i = 0; i < 5; i++)
            {
                Get<Border>("Dot" + i).Background = i <= n ? accent : line;
                Get<TextBlock>("Step" + i).Foreground = i == n ? Brushes.White : (i < n ? (Brush)win.FindResource("Text2") : muted);
                Get<TextBlock>("Step" + i).FontWeight = i == n ? FontWeights.SemiBold : FontWeights.Normal;
            }

            Error(null);
            // The space text is refreshed on arrival at the options page, because payloadBytes is
            // set before any folder edit.
            if (pages[n] == "PageOptions") UpdateSpace();
            Buttons();
        }

        static void Buttons()
        {
            string[] pages = uninstall ? RemovePages : InstallPages;
            string id = pages[page];
            Button next = Get<Button>("NextBtn"), back = Get<Button>("BackBtn"), cancel = Get<Button>("CancelBtn");
            // Back shows only in install mode on PageLicence and PageOptions; page < 3 keeps it
            // off PageProgress and PageDone.
            back.Visibility = (!uninstall && page > 0 && page < 3) ? Visibility.Visible : Visibility.Collapsed;
            cancel.Visibility = (id == "PageProgress" || id == "PageDone") ? Visibility.Collapsed : Visibility.Visible;
            // On the licence page Next stays disabled until Accept is checked; the Checked and
            // Unchecked handlers rerun this.
            next.IsEnabled = !busy && (id != "PageLicence" || Get<CheckBox>("Accept").IsChecked == true);
            next.Visibility = id == "PageProgress" ? Visibility.Collapsed : Visibility.Visible;
            next.Content = id == "PageOptions" ? "Install" : id == "PageRemove" ? "Remove"
                         : id == "PageDone" ? (uninstall ? "Close" : "Finish") : "Next";
            Get<Button>("CloseBtn").IsEnabled = !busy;
        }

        /// <summary>
        /// Next either advances one page or, on the options, remove and done pages, starts the work
        /// that page's button names.
        /// </summary>
        static void Next()
        {
            string[] pages = uninstall ? RemovePages : InstallPages;
            string id = pages[page];
            if (id == "PageOptions") StartInstall();
            else if (id == "PageRemove") StartRemove();
            else if (id == "PageDone") Finish();
            else Show(page + 1);
        }

        static void TryClose()
        {
            if (!busy) win.Close();
        }

        static void BrowseFolder()
        {
            // The WinForms folder dialog is used here; it is disposed when the block ends.
            using (var d = new System.Windows.Forms.FolderBrowserDialog())
            {
                d.Description = "Choose a folder for " + AppName;
                d.ShowNewFolderButton = true;
                string start = Get<TextBox>("Folder").Text;
                if (Directory.Exists(start)) d.SelectedPath = start;
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string picked = d.SelectedPath;
                // The app always goes into a folder of its own name inside the chosen one.
                if (!Path.GetFileName(picked.TrimEnd('\\')).Equals(AppName, StringComparison.OrdinalIgnoreCase))
                    picked = Path.Combine(picked, AppName);
                Get<TextBox>("Folder").Text = picked;
            }
        }

        static void UpdateSpace()
        {
            string text = "Needs about " + FormatSize(payloadBytes) + ".";
            try
            {
                // The typed text is made absolute first so that a relative path still has a drive
                // root.
                string root = Path.GetPathRoot(Path.GetFullPath(Get<TextBox>("Folder").Text));
                var drive = new DriveInfo(root);
                // If the path is invalid or the drive cannot be read, the catch leaves only the
                // size part; a root of "C:\" prints as "C:".
                text += " " + FormatSize(drive.AvailableFreeSpace) + " free on " + root.TrimEnd('\\') + ".";
            }
            catch { }
            Get<TextBlock>("SpaceText").Text = text;
        }

        static bool AppRunning()
        {
            // Processes are matched by the executable name without ".exe"; a failed query counts
            // as not running.
            try { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)).Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Callable from the worker thread because all control updates are queued through Ui.
        /// </summary>
        static void Progress(double fraction, string file) => Ui(() =>
        {
            // The bar is read here as a 0 to 1000 scale; fraction 0.5 gives 500 and "50%". Only
            // the bar value is clamped.
            Get<ProgressBar>("Bar").Value = Math.Max(0, Math.Min(1, fraction)) * 1000;
            Get<TextBlock>("PercentText").Text = (int)Math.Round(fraction * 100) + "%";
            Get<TextBlock>("FileText").Text = file ?? "";
        });

        static void StartInstall()
        {
            string folder;
            // Environment variables are expanded and the path made absolute; any failure keeps the
            // person on the options page with an error.
            try { folder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(Get<TextBox>("Folder").Text.Trim())); }
            catch { Error("That folder name is not valid."); return; }
            if (AppRunning()) { Error("Please close " + AppName + " first, then choose Install again."); return; }
            // A non-empty folder that is not an existing install gets an AppName subfolder, so the
            // install never mixes with unrelated files. Example: "D:\Apps" holding other things
            // becomes "D:\Apps\" plus AppName.
            if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any() && !File.Exists(Path.Combine(folder, ExeName)))
                folder = Path.Combine(folder, AppName);

            // The checkboxes are read here on the UI thread because the worker thread cannot touch
            // controls.
            bool desktop = Get<CheckBox>("Desktop").IsChecked == true,
                 start = Get<CheckBox>("StartMenu").IsChecked == true,
                 assoc = Get<CheckBox>("Associate").IsChecked == true;
            // Set before Show so that Buttons, and the close guards, already see the install as
            // running.
            busy = true;
            Show(3);
            Get<TextBlock>("ProgressTitle").Text = "Installing…";
            Get<TextBlock>("ProgressBody").Text = "Copying " + AppName + " to " + folder;
            Task.Run(() =>
            {
                // installedAt is updated only on success; Finish later uses it to start the
                // installed app.
                try { Install(folder, desktop, start, assoc); Ui(() => { busy = false; installedAt = folder; Show(4); }); }
                catch (Exception ex) { Ui(() => { busy = false; Show(2); Error("Install failed: " + ex.Message); }); }
            });
        }

        /// <summary>
        /// Runs on the worker thread: clears an old version, extracts the payload, then writes
        /// shortcuts and registry entries. Any exception propagates to StartInstall's handler,
        /// leaving whatever was written so far.
        /// </summary>
        static void Install(string folder, bool desktop, bool start, bool assoc)
        {
            // An upgrade clears the old version first; saved projects live elsewhere and are not touched.
            if (Directory.Exists(folder) && File.Exists(Path.Combine(folder, ExeName)))
            {
                Progress(0, "Removing the old version…");
                // Top-level files go through DeleteFile, which ignores failures, while subfolder
                // deletion can throw and abort the install.
                foreach (string f in Directory.GetFiles(folder)) DeleteFile(f);
                foreach (string d in Directory.GetDirectories(folder)) Directory.Delete(d, true);
            }
            Directory.CreateDirectory(folder);

            // Counts bytes actually written, so the progress fraction follows extraction rather
            // than the entry count.
            long done = 0;
            var buffer = new byte[65536];
            using (var z = new ZipArchive(Resource("payload.zip"), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in z.Entries)
                {
                    // Zip names use forward slashes; the result is made absolute so the
                    // containment check compares real paths.
                    string target = Path.GetFullPath(Path.Combine(folder, entry.FullName.Replace('/', '\\')));
                    if (!target.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) continue;   // never write outside the folder
                    // Entries whose name ends in "/" are directory entries and carry no data.
                    if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream inStream = entry.Open())
                    using (FileStream outStream = File.Create(target))
                    {
                        int read;
                        while ((read = inStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            outStream.Write(buffer, 0, read);
                            done += read;
                        }
                    }
                    // An empty payload reports 1 so the bar still completes instead of dividing by
                    // zero.
                    Progress(payloadBytes > 0 ? (double)done / payloadBytes : 1, entry.FullName);
                }
            }

            Progress(1, "Adding shortcuts…");
            string exe = Path.Combine(folder, ExeName);
            string uninstaller = Path.Combine(folder, UninstallerName);

            string shortcutDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string startMenuShortcut = Path.Combine(shortcutDir, AppName + ".lnk");
            string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
            // An unticked option deletes any shortcut left by an earlier install, so the shortcuts
            // match the current choices.
            if (start) Shortcut(startMenuShortcut, exe, folder); else DeleteFile(startMenuShortcut);
            if (desktop) Shortcut(desktopShortcut, exe, folder); else DeleteFile(desktopShortcut);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", "2.2.0");
                key.SetValue("Publisher", "Garroria");
                // The ",0" suffix selects the first icon inside the executable.
                key.SetValue("DisplayIcon", exe + ",0");
                key.SetValue("InstallLocation", folder);
                // The path is quoted because the file name contains spaces; /uninstall starts it in uninstall mode.
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // Written in kilobytes as a DWORD; for example 157286400 bytes is stored as
                // 153600.
                key.SetValue("EstimatedSize", (int)(payloadBytes / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            // The association is written only when ticked; an unticked upgrade leaves any earlier
            // association in place.
            if (assoc)
            {
                using (RegistryKey ext = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.waybuilding"))
                    ext.SetValue("", ProgId);
                using (RegistryKey prog = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
                {
                    prog.SetValue("", "Garroria building project");
                    using (RegistryKey icon = prog.CreateSubKey("DefaultIcon")) icon.SetValue("", exe + ",0");
                    // "%1" is replaced by the opened file's path, quoted so paths with spaces
                    // arrive as one argument.
                    using (RegistryKey cmd = prog.CreateSubKey(@"shell\open\command")) cmd.SetValue("", "\"" + exe + "\" \"%1\"");
                }
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);   // SHCNE_ASSOCCHANGED
            }
        }

        /// <summary>
        /// Creates a .lnk through the late-bound WScript.Shell COM object, because no typed
        /// shortcut API is referenced. The folder is created first so Save has somewhere to write.
        /// </summary>
        static void Shortcut(string link, string target, string workDir)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            try
            {
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                Type s = sc.GetType();
                s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
                s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Make buildings for Garroria Studio and OMSI 2" });
                s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                Marshal.FinalReleaseComObject(sc);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>
        /// Clears attributes such as read-only before deleting; every error is swallowed so one
        /// locked file cannot stop an install or removal.
        /// </summary>
        static void DeleteFile(string f)
        {
            try { if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } }
            catch { }
        }

        static void StartRemove()
        {
            // The RemoveData choice and installedAt are captured here on the UI thread before the
            // worker starts.
            if (AppRunning()) { Error("Please close " + AppName + " first, then choose Remove again."); return; }
            bool removeData = Get<CheckBox>("RemoveData").IsChecked == true;
            string folder = installedAt;
            busy = true;
            Show(1);
            Get<TextBlock>("ProgressTitle").Text = "Removing…";
            Get<TextBlock>("ProgressBody").Text = "Taking " + AppName + " off this PC.";
            Task.Run(() =>
            {
                // On success the done page is reworded for removal and the launch option is
                // hidden, since nothing is left to start.
                try { Remove(folder, removeData); Ui(() => { busy = false; Get<TextBlock>("DoneTitle").Text = AppName + " has been removed"; Get<TextBlock>("DoneBody").Text = removeData ? "Your settings were removed too. Saved projects were left where they are." : "Your saved projects and settings were left in place."; Get<CheckBox>("Launch").Visibility = Visibility.Collapsed; Show(2); }); }
                catch (Exception ex) { Ui(() => { busy = false; Show(0); Error("Could not remove everything: " + ex.Message); }); }
            });
        }

        /// <summary>
        /// Reports fixed progress steps: 0.1 shortcuts, 0.2 registry, 0.25 to 0.85 files, 0.9
        /// settings, then 1. Most steps swallow their own errors, so partial removal still reaches
        /// the end.
        /// </summary>
        static void Remove(string folder, bool data)
        {
            Progress(0.1, "Shortcuts");
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"));

            Progress(0.2, "Registry");
            try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); } catch { }
            try
            {
                // The extension key is deleted only if it still points to this ProgId, so an
                // association taken over by another program survives; the key is closed before its
                // tree is deleted.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.waybuilding"))
                    if (k != null && (k.GetValue("") as string) == ProgId) { k.Close(); Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.waybuilding", false); }
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }

            // The uninstaller cannot delete its own file while it is running, so it is removed last by a command that outlives it.
            string self = Assembly.GetExecutingAssembly().Location;
            // Files are deleted only when the folder still holds the main executable, so a wrong
            // recorded location cannot empty an unrelated folder.
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder) && File.Exists(Path.Combine(folder, ExeName)))
            {
                // The running uninstaller is skipped here; Finish deletes it after this process
                // exits.
                var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => !f.Equals(self, StringComparison.OrdinalIgnoreCase)).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    DeleteFile(files[i]);
                    // Progress is sent every tenth file. Example: 100 files at i = 50 gives 0.25 +
                    // 0.6 × 50 / 100 = 0.55.
                    if (i % 10 == 0) Progress(0.25 + 0.6 * i / Math.Max(1, files.Count), Path.GetFileName(files[i]));
                }
                // Longest paths go first so deeper folders are tried before their parents, and a
                // failure on one does not stop the others.
                foreach (string dir in Directory.GetDirectories(folder).OrderByDescending(x => x.Length))
                    try { Directory.Delete(dir, true); } catch { }
            }

            if (data)
            {
                Progress(0.9, "Settings");
                // Settings are taken to live in a Roaming AppData folder named AppName; saved
                // projects elsewhere are not touched.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
                try { if (Directory.Exists(userData)) Directory.Delete(userData, true); } catch { }
            }
            Progress(1, "");
        }

        /// <summary>
        /// For install, optionally starts the installed app and closes; for uninstall, schedules
        /// deletion of its own file and closes.
        /// </summary>
        static void Finish()
        {
            if (uninstall)
            {
                // The uninstaller sits inside the folder it is deleting, so it hands the job to a
                // command that runs once this process has gone.
                string self = Assembly.GetExecutingAssembly().Location;
                string folder = installedAt;
                try
                {
                    // The ping to the local host is only a pause of a few seconds, so this process
                    // has exited before del runs on its file.
                    string command = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + self + "\"";
                    // The folder itself is removed only when the uninstaller runs directly from
                    // the recorded install folder.
                    if (!string.IsNullOrEmpty(folder) && Path.GetDirectoryName(self).Equals(folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        command += " & rmdir /s /q \"" + folder + "\"";
                    // The command runs in a hidden window and is not awaited; closing the window
                    // right after ends this process.
                    var psi = new ProcessStartInfo("cmd.exe", command) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
                    Process.Start(psi);
                }
                catch { }
                win.Close();
                return;
            }

            // installedAt was set by the successful install, so the path points at the freshly
            // installed executable; launch errors are ignored.
            if (Get<CheckBox>("Launch").IsChecked == true)
                try { var psi = new ProcessStartInfo(Path.Combine(installedAt, ExeName)) { WorkingDirectory = installedAt, UseShellExecute = true }; Process.Start(psi); }
                catch { }
            win.Close();
        }

        /// <summary>
        /// Tells the shell that file associations changed, so icons and open commands refresh
        /// without signing out.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
    }
}
