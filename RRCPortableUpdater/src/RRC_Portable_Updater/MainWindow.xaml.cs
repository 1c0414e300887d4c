/*
 * Waits until related processes have stopped, then copies every folder and file from the folder
 * above the executable's folder into a target folder given as the first command-line argument, and
 * reports progress in a borderless WPF window. The constructor reads the arguments, points the
 * settings at that folder, merges the language and theme resources and detects "-silent". Loaded
 * starts a background thread that polls, then copies, and sends each UI change back through
 * Dispatcher.Invoke. Cancel only sets a flag, which the thread checks before each file. The
 * remaining handlers drive the custom title bar: the window commands, dragging, and maximizing on
 * double-click.
 */
using DalnoLia.Utils;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;

namespace RRC_Portable_Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Attaching to the parent's console lets Console.WriteLine reach the window the updater
        /// was started from, since a WPF process has no console of its own.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();

        const uint ATTACH_PARENT_PROCESS = 0x0ffffffff;

        /// <summary>
        /// Set on the UI thread by the Cancel button and read by the copy thread before each file,
        /// so a cancel takes effect before the next file.
        /// </summary>
        Boolean bCancel = false;
        /// <summary>
        /// Set only in the constructor, before the copy thread starts.
        /// </summary>
        Boolean bSilent = false;

        /// <summary>
        /// Drag state recorded at mouse down: the cursor position in screen pixels and the window
        /// position in DIPs. Each move is measured from these, not from the previous move.
        /// </summary>
        private System.Drawing.Point _windowMoveMouseStart;
        private double _windowMoveStartTop;
        private double _windowMoveStartLeft;

        public MainWindow()
        {
            InitializeComponent();

            // args[0] is the executable path, so args[1] is the first real argument: the settings
            // folder, which is also the copy target.
            var args = Environment.GetCommandLineArgs();

            AttachConsole(ATTACH_PARENT_PROCESS);
            // Without the target folder there is nothing to update, so the window closes before
            // the Loaded and Closing handlers are attached.
            if (args.Length < 2)
            {
                Console.WriteLine("\n\nCMD params needed.\n");
                FreeConsole();
                Close();
                return;
            }

            // Must be set before InitSettings, which works from this folder.
            DalnoLia.Settings.VSSettings.settingsDirPath = args[1];
            DalnoLia.Settings.VSSettings.InitSettings();


            // English is merged first, so the language merged afterwards overrides its keys, and
            // any key the chosen language lacks still resolves to English.
            ResourceDictionary dict = new ResourceDictionary();
            dict.Source = new System.Uri("..\\Res\\Langs\\English.xaml", UriKind.Relative);
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(dict);

            DalnoLia.Settings.VSSettings.VSGetSettings(DalnoLia.Settings.VSSettings.CAT_GENERAL, DalnoLia.Settings.VSSettings.VAL_LANGUAGE, out string strLang, DalnoLia.Settings.VSSettings.DEF_LANGUAGE);
            SetLanguageDictionary(strLang);

            DalnoLia.Settings.VSSettings.VSGetSettings(DalnoLia.Settings.VSSettings.CAT_GENERAL, DalnoLia.Settings.VSSettings.VAL_THEME, out string strTheme, DalnoLia.Settings.VSSettings.DEF_THEME);
            DalnoLia.Utils.Utils.SetTheme(strTheme);

            // The flag is matched case-insensitively in any position. For example, "Updater.exe
            // D:\Settings -SILENT" sets bSilent, while a lone folder argument never does.
            if (args.Length > 2)
            {
                for (int iArg = 0; iArg < args.Length; iArg++)
                {
                    if (args[iArg].ToLower().CompareTo("-silent") == 0)
                    {
                        bSilent = true;
                    }
                }
            }
            if (bSilent)
            {
                // Collapsed here and Hidden in Loaded, so a silent update never shows its window
                // unless it fails.
                Visibility = Visibility.Collapsed;
            }

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            FreeConsole();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (bSilent)
            {
                Visibility = Visibility.Hidden;
            }

            // The wait and the copy run off the UI thread so the window keeps responding. As a
            // background thread, it does not keep the process alive once the window has closed.
            new Thread(() =>
            {
                Boolean bAppsRunning = false;
                string strRunningApps = "";
                // Each pass starts from a clean result and sleeps 100 ms. The loop ends only on a
                // pass where no matching process is found and the mutex is free.
                do
                {
                    bAppsRunning = false;
                    strRunningApps = "";

                    Process[] processes = Process.GetProcessesByName("DalnoLia");
                    if (processes != null && processes.Length > 0)
                    {
                        bAppsRunning = true;
                        strRunningApps = "Dorrilix Registry Cleaner";
                    }
                    try
                    {
                        // A zero timeout tests the mutex without blocking. False means another
                        // holder has it, so a stop is requested and the loop tries again. True
                        // means this thread got it and releases it at once. An exception leaves
                        // this check counted as not running.
                        if (!DalnoLia.Utils.Utils.mutexRRCsrvPortable.WaitOne(TimeSpan.Zero, true))
                        {
                            bAppsRunning = true;
                            if (strRunningApps.Length > 0)
                            {
                                strRunningApps += ", RRCsrv";
                            }
                            else
                            {
                                strRunningApps = "RRCsrv";
                            }
                            DalnoLia.Utils.Utils.StopRRCsrv();
                        }
                        else
                            DalnoLia.Utils.Utils.mutexRRCsrvPortable.ReleaseMutex();
                    }
                    catch
                    {
                        //skip
                    }

                    // Status text is only shown when the window is visible. It goes through the
                    // dispatcher because the controls belong to the UI thread.
                    if (bAppsRunning && !bSilent)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            txtInfo.Text = string.Format("Waiting for processes to end ({0})", strRunningApps);
                        }));
                    }

                    Thread.Sleep(100);
                } while (bAppsRunning);


                // The trailing separator is cut off so that GetParent returns the folder above.
                // For example, "X:\A\B\" becomes "X:\A\B", whose parent is "X:\A".
                var strSourcePath = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.Substring(0, AppDomain.CurrentDomain.BaseDirectory.Length - 1))?.ToString() ?? "";
                var targetPath = DalnoLia.Settings.VSSettings.settingsDirPath;

                // bOK is cleared by a failed copy or a folder error, and it selects between the
                // success and error summaries.
                Boolean bOK = true;
                Int32 nCount = 0;
                string strInfo = "";
                try
                {
                    //Now Create all of the directories
                    foreach (string dirPath in Directory.GetDirectories(strSourcePath, "*", SearchOption.AllDirectories))
                        Directory.CreateDirectory(dirPath.Replace(strSourcePath, targetPath));

                    //Copy all the files & Replaces any files with the same name
                    string[] arrFiles = Directory.GetFiles(strSourcePath, "*.*", SearchOption.AllDirectories);
                    // Percent added per copied file. For example, 200 files gives 0.5. With no
                    // files the loop never runs, and the summary sets the bar to 100.
                    double nStep = 100.0 / arrFiles.Length;

                    foreach (string srcFilePath in arrFiles)
                    {
                        if (bCancel)
                        {
                            if (!bSilent)
                            {
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    btnCancel.Visibility = Visibility.Collapsed;
                                    btnClose.Visibility = Visibility.Visible;
                                }));
                            }
                            // Returning here skips the final summary, so the bar and text keep
                            // their last values and only the buttons are swapped.
                            return;
                        }
                        nCount++;

                        // The resource key is the English format text itself, looked up in the
                        // merged dictionaries.
                        strInfo = string.Format(Application.Current.Resources["Updating {0} of {1} files"] as string, nCount, arrFiles.Length);

                        try
                        {
                            // The target path is built by plain text replacement of the source folder
                            // prefix. Every occurrence of strSourcePath inside the path is replaced, not
                            // only the leading one. The final true lets a copy overwrite a file of the
                            // same name.
                            File.Copy(srcFilePath, srcFilePath.Replace(strSourcePath, targetPath), true);
                        }
                        catch (Exception ex)
                        {
                            // The first failed copy stops the loop, and the remaining files are
                            // not copied.
                            strInfo = Application.Current.Resources["Error"] as string + ": " + ex.Message;

                            bOK = false;
                            break;
                        }

                        if (!bSilent)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                progressBar.Value += nStep;
                                txtInfo.Text = strInfo;
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A folder that cannot be read or created ends the update with its error in the
                    // summary, as a failed copy does.
                    strInfo = Application.Current.Resources["Error"] as string + ": " + ex.Message;
                    bOK = false;
                }

                // The summary runs on the UI thread and always swaps Cancel for Close.
                Dispatcher.Invoke(new Action(() =>
                {
                    btnCancel.Visibility = Visibility.Collapsed;
                    btnClose.Visibility = Visibility.Visible;

                    if (bOK)
                    {
                        progressBar.Value = 100;
                        txtInfo.Text = Application.Current.Resources["Update completed successfully!"] as string;

                        if (bSilent)
                        {
                            try
                            {
                                // In silent mode a successful run leaves a marker file in the
                                // target folder. A failure to write it is ignored, so the window
                                // still closes.
                                using (var fileStream = new FileStream(targetPath + "\\updated.dat", FileMode.Create))
                                {
                                    using (var streamWriter = new StreamWriter(fileStream))
                                    {
                                        streamWriter.WriteLine("1");
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                //skip
                            }

                            // Closing raises Closing, which detaches from the console.
                            this.Close();
                            return;
                        }
                    }
                    else
                    {
                        txtInfo.Text = (Application.Current.Resources["There were errors during update process."] as string) + "\n" + strInfo;
                        // A silent update that failed shows its window with the errors.
                        if (bSilent)
                            Visibility = Visibility.Visible;
                    }
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The title-bar commands are always enabled.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>
        /// The border and the Restore or Maximize button follow the window state: 8 on every side
        /// when maximized, and 3, 0, 3, 3 otherwise.
        /// </summary>
        private void MainWindowStateChangeRaised(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(3, 0, 3, 3);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The pattern test binds senderElement, which is needed to subscribe to its moves and
            // capture the mouse.
            if (!(sender is UIElement senderElement))
                return;

            _windowMoveMouseStart = System.Windows.Forms.Control.MousePosition;
            _windowMoveStartTop = this.Top;
            _windowMoveStartLeft = this.Left;

            // Capturing the mouse keeps moves arriving while the cursor is outside the element.
            // The subscription lasts until the next move that finds the button released.
            senderElement.MouseMove += Handle_MouseMove;
            senderElement.CaptureMouse();
        }

        private void Handle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is UIElement senderElement))
                return;

            // The drag ends on the first move seen with the button up. The handler unsubscribes
            // and releases capture here.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                senderElement.MouseMove -= Handle_MouseMove;
                senderElement.ReleaseMouseCapture();
                return;
            }
            System.Drawing.Point current = System.Windows.Forms.Control.MousePosition;
            int diffX = current.X - _windowMoveMouseStart.X;
            int diffY = current.Y - _windowMoveMouseStart.Y;

            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            diffX = (int)(diffX / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            diffY = (int)(diffY / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);
            // Left is not limited. Top is kept above the bottom of the work area: with a height of
            // 1040, a start of 900 and a diffY of 200, the sum is 1100, so Top becomes 1030.
            this.Left = _windowMoveStartLeft + diffX;
            if (_windowMoveStartTop + diffY < SystemParameters.WorkArea.Height - 10)
            {
                this.Top = _windowMoveStartTop + diffY;
            }
            else
            {
                this.Top = SystemParameters.WorkArea.Height - 10;
            }

            // When the work area starts below zero, for example at 40, the window's top is kept at
            // 45 or lower on screen.
            if (SystemParameters.WorkArea.Top > 0)
            {
                if (_windowMoveStartTop + diffY < SystemParameters.WorkArea.Top + 5)
                {
                    this.Top = SystemParameters.WorkArea.Top + 5;
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles between maximized and normal.
            if (e.ClickCount == 2)
            {
                if (this.WindowState == WindowState.Maximized)
                    this.WindowState = WindowState.Normal;
                else
                    this.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Builds the path from the language folder, the language name and ".xaml". Setting Source
        /// loads the file, so a missing file throws here, and the method returns false. The
        /// constructor ignores the result, so English stays in effect.
        /// </summary>
        public bool SetLanguageDictionary(string strLanguage)
        {
            try
            {
                string strPath = DalnoLia.Utils.Utils.strLangDirPath + strLanguage + ".xaml";

                ResourceDictionary dict = new ResourceDictionary();
                dict.Source = new System.Uri(strPath, UriKind.RelativeOrAbsolute);

                System.Windows.Application.Current.Resources.MergedDictionaries.Add(dict);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the flag. The copy thread stops before its next file.
            bCancel = true;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
