using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32.TaskScheduler;
using DalnoLia.Settings;
using WF = System.Windows.Forms;

namespace DalnoLia.Utils
{
    /// <summary>
    /// Window placement, theme and font, licence state, and the background watcher's process and
    /// autorun task.
    /// </summary>
    public static partial class Utils
    {
        // Kept in its own class so that Utils loads where WPF is missing.
        public static Popup popupWindow { get => PopupHolder.popup; set => PopupHolder.popup = value; }
        private static class PopupHolder { public static Popup popup; }
        public static bool bLowResolution => SystemParameters.PrimaryScreenHeight < 800;
        public static WF.Screen currentScreen { get => screen ??= WF.Screen.PrimaryScreen; set => screen = value; }
        private static WF.Screen screen;
        public static UIData uiData = new();
        public static bool bSaveUIData = true;

        // Licence state: set only by the licence check; a program that has not passed it runs free.
        public static bool bIsActivated;
        public static bool IsPROactivated;
        public static bool IsFreeVersion = true;
        public static int nLicenseDays;
        public static DateTime LicenseExpirationDate = DateTime.MinValue;

        public const string RRCSRV_NAME = "RRCsrv";
        /// <summary>Held by a running watcher, so the portable updater waits for it to end.</summary>
        public static readonly System.Threading.Mutex mutexRRCsrvPortable = new System.Threading.Mutex(false, RRCSRV_NAME + "Portable");

        /// <summary>The main window's place, kept between starts.</summary>
        public class UIData
        {
            public Rect mainPostion = new(0, 0, 1000, 700);
        }

        /// <summary>A window's place and state, kept while it is minimized.</summary>
        public class WindowStatus(Window window)
        {
            private readonly Rect bounds = new(window.Left, window.Top, window.Width, window.Height);
            private readonly WindowState state = window.WindowState;

            public void Restore(Window w)
            {
                w.WindowState = state;
                w.Left = bounds.Left; w.Top = bounds.Top; w.Width = bounds.Width; w.Height = bounds.Height;
            }
        }

        /// <summary>
        /// The index of the screen that holds the centre of the given rectangle, or -1 where none
        /// does; screenIndex gets the index of the screen to use (the primary one for -1).
        /// </summary>
        public static int GetActiveScreenIndex(double left, double top, double width, double height, out int screenIndex)
        {
            var centre = new System.Drawing.Point((int)(left + width / 2), (int)(top + height / 2));
            var screens = WF.Screen.AllScreens;
            int found = Array.FindIndex(screens, s => s.Bounds.Contains(centre));
            screenIndex = found >= 0 ? found : Array.IndexOf(screens, WF.Screen.PrimaryScreen);
            return found;
        }

        public static void CenterWindowOnScreen(Window window, WF.Screen screen, double dpiScale)
        {
            var area = screen.WorkingArea;
            window.Left = (area.Left + (area.Width - window.Width * dpiScale) / 2) / dpiScale;
            window.Top = (area.Top + (area.Height - window.Height * dpiScale) / 2) / dpiScale;
        }

        public static void DeleteUIData()
        {
            uiData = new UIData();
            VSDeleteFileSync(appDirPath + "uidata.dat");
        }

        /// <summary>Loads the dictionary of the theme from the Themes folder beside the program.</summary>
        public static void SetTheme(string theme)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Themes", theme + ".xaml");
            if (!File.Exists(file)) return;
            var dic = new ResourceDictionary { Source = new Uri(file, UriKind.Absolute) };
            Application.Current.Resources.MergedDictionaries.Add(dic);
        }

        /// <summary>
        /// The default colours, as the types the code reads them with: brushes, and the pressed
        /// icon's shadow as a Color. A theme's dictionary merged after them replaces them.
        /// </summary>
        public static ResourceDictionary DefaultColors() => new()
        {
            ["colorActiveButtonBG"] = new SolidColorBrush(Color.FromRgb(0xCC, 0xE4, 0xF7)),
            ["colorBG"] = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)),
            ["colorFG"] = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
            ["colorHover"] = new SolidColorBrush(Color.FromRgb(0xE5, 0xF1, 0xFB)),
            ["colorIconPressed"] = Color.FromRgb(0x33, 0x99, 0xFF),
            ["colorLeftPaneBG"] = new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3)),
            ["colorWindowTitle"] = new SolidColorBrush(Color.FromRgb(0x2B, 0x57, 0x9A)),
        };

        /// <summary>
        /// Keeps the text size under "TextFontSize", which the text style in App.xaml reads, apart
        /// from the language strings; 0, the default, is the system's size.
        /// </summary>
        public static void SetFontSize(long size)
        {
            Application.Current.Resources["TextFontSize"] = size > 0 ? size : SystemFonts.MessageFontSize;
        }

        public static string GetVersionString()
        {
            return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version.ToString() ?? "";
        }

        public static void RestartApplication()
        {
            Process.Start(System.Reflection.Assembly.GetEntryAssembly().Location);
            Application.Current.Shutdown();
        }

        public static void StartRRCifNotRunning()
        {
            if (Process.GetProcessesByName(RRCSRV_NAME).Length == 0)
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RRCSRV_NAME + ".exe"));
        }

        public static void StopRRCsrv()
        {
            VSSettings.evWatcherStop?.Set();
            foreach (var p in Process.GetProcessesByName(RRCSRV_NAME))
            {
                try { if (!p.WaitForExit(3000)) p.Kill(); } catch { }
            }
        }

        /// <summary>Registers the task that starts the background watcher at logon.</summary>
        public static void CreateTaskForRRCAutorun()
        {
            using var ts = new TaskService();
            var td = ts.NewTask();
            td.Triggers.Add(new LogonTrigger { UserId = Environment.UserName });
            td.Actions.Add(new ExecAction(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RRCSRV_NAME + ".exe")));
            td.Principal.RunLevel = TaskRunLevel.Highest;
            ts.RootFolder.RegisterTaskDefinition(RRCSRV_NAME, td);
        }

        public static void DeleteTaskForRRCAutorun()
        {
            using var ts = new TaskService();
            ts.RootFolder.DeleteTask(RRCSRV_NAME, false);
        }

        /// <summary>Asks Windows for a system restore point; false where that can't be done.</summary>
        public static bool CreateSystemRestorePoint(string description)
        {
            try
            {
                using var systemRestore = new System.Management.ManagementClass(@"\\.\root\default", "SystemRestore", null);
                var args = systemRestore.GetMethodParameters("CreateRestorePoint");
                args["Description"] = description;
                args["RestorePointType"] = 12;
                args["EventType"] = 100;
                return (uint)systemRestore.InvokeMethod("CreateRestorePoint", args, null)["ReturnValue"] == 0;
            }
            catch { return false; }
        }

        /// <summary>Exports the key to a .reg file with the Windows registry editor.</summary>
        public static void ExportRegistryKey(string key, string file)
        {
            using var p = Process.Start(new ProcessStartInfo("reg.exe", $"export \"{key}\" \"{file}\" /y") { UseShellExecute = false, CreateNoWindow = true });
            p.WaitForExit();
        }
    }

    /// <summary>Removes the icon from a dialog's title bar.</summary>
    public static class IconHelper
    {
        public static void RemoveIcon(Window window) => window.Icon = null;
    }
}
