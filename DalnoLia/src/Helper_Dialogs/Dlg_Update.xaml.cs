/*
 * Runs the update dialog, which shows the running and the latest version, a "what's new" page and
 * a download button. The latest version and its URLs are either passed in by the caller or fetched
 * by DoWork on a worker thread from an XML description, whose results reach the UI through
 * Dispatcher.Invoke. A download click saves a zip with WebClient, reports progress, extracts the
 * zip to the temp folder, starts the updater in it and shuts the application down. The cancel
 * button and Closing set isDownloadCancelPending and detach the client's handlers, so late events
 * leave the UI alone. The title bar drag and the window command handlers are also handled here.
 */
using DalnoLia.Settings;
using DalnoLia.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>
    /// Interaction logic for Dlg_Update.xaml
    /// </summary>
    public partial class Dlg_Update : Window
    {
        #region VARIABLES

        /// <summary>
        /// Set by the constructor or by DoWork; LoadWebPage builds a Uri from it, so it must hold
        /// an absolute URL before LoadWebPage runs.
        /// </summary>
        private string WhatsNewUrl = "";
        private string DownloadUrl = "";
        /// <summary>
        /// Null until the first download click, so Closing checks it before detaching the handlers.
        /// </summary>
        private WebClient client;
        /// <summary>
        /// Cursor position in screen pixels and window position in DIPs, taken when a title bar
        /// drag starts; Window_MouseMove measures offsets from them.
        /// </summary>
        private System.Drawing.Point mousePoint;
        private double formLeft;
        private double formTop;
        /// <summary>
        /// Set by cancel and close so that progress events still queued stop writing to the dialog.
        /// </summary>
        private bool isDownloadCancelPending = false;
        private bool isDownloading = false;
        /// <summary>
        /// Cleared by DoWork when the license has expired before the release date; the download
        /// button then opens the renew dialog instead.
        /// </summary>
        private bool Proactivated = true;
        /// <summary>
        /// Lets the first Navigating event through; each later navigation is cancelled and opened
        /// in the default browser.
        /// </summary>
        bool skipNav = true;

        #endregion VARIABLES

        #region INITIATION

        /// <summary>
        /// With an empty current version the dialog fetches the update data itself; otherwise it
        /// shows the values the caller supplies.
        /// </summary>
        public Dlg_Update(string strCurrVersion = "", string strLatestVersion = "", string strWhatsNewUrl = "", string strDownloadUrl = "")
        {
            InitializeComponent();
            if (strCurrVersion.Length == 0)
            {
                txtCurrVersion.Text = Utils.Utils.GetVersionString();

                // Check for updates
                CheckForUpdate();
            }
            else
            {
                txtCurrVersion.Text = strCurrVersion;
                txtLatestVersion.Text = strLatestVersion;
                WhatsNewUrl = strWhatsNewUrl;
                DownloadUrl = strDownloadUrl;

                // The string comparison only tests for any difference, so "2.0" against "2.1"
                // enables the button just as "2.1" against "2.0" does.
                if (strLatestVersion.CompareTo(strCurrVersion) != 0)
                {
                    // there's some new versione on the website
                    btnDownload.IsEnabled = true;
                }

                LoadWebPage();
            }
            DownloadUrl = strDownloadUrl;

            this.Closing += Dlg_Update_Closing;
        }
        /// <summary>
        /// The handlers are removed before CancelAsync, so the completion event raised by the
        /// cancel never reaches Client_DownloadFileCompleted; any error here is swallowed so
        /// closing goes on.
        /// </summary>
        private void Dlg_Update_Closing(object? sender, CancelEventArgs e)
        {
            try
            {
                isDownloadCancelPending = true;
                progressBar.Value = 0;
                if (client != null)
                {
                    client.DownloadProgressChanged -= client_DownloadProgressChanged;
                    client.DownloadFileCompleted -= Client_DownloadFileCompleted;
                    client.CancelAsync();
                }
            }
            catch { }
        }
        #endregion INITIATION


        #region UPDATE A NEW VERSION

        public void CheckForUpdate()
        {
            // The description is downloaded with a blocking call, so it runs off the UI thread to
            // keep the dialog responsive.
            Thread thread = new(new ThreadStart(DoWork));
            thread.Start();
        }

        private async void LoadWebPage()
        {
            // Reads the browser control's non-public ActiveXInstance by reflection; setting Silent
            // on it stops the embedded browser from showing its own script error dialogs.
            var webbrowser = webView.GetType().InvokeMember("ActiveXInstance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty, null, webView, new object[] { });
            if (webbrowser != null)
            {
                dynamic activeX = webbrowser;
                activeX.Silent = true;
            }

            // Redirect to site
            webView.Navigate(new Uri(WhatsNewUrl));

            webView.Visibility = Visibility.Visible;
        }

        #endregion UPDATE A NEW VERSION


        #region EVENTS

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // When DoWork found the license expired before this release, the renew dialog is shown
            // modally over a blurred main window and no download starts.
            if (!Proactivated)
            {
                // show renew license dialog
                Dlg_Renew_Subscription dlg = new();
                Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                dlg.Owner = this;
                dlg.ShowDialog();
                Application.Current.MainWindow.Effect = null;
                return;
            }
            isDownloading = true;
            btnDownload.IsEnabled = false;
            isDownloadCancelPending = false;
            // A new WebClient is made for each click; the button is disabled so that a second
            // download cannot start while this one runs.
            client = new WebClient();
            string outFile = "RRCPort.zip";

            client.DownloadProgressChanged += client_DownloadProgressChanged;
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            // The target name is appended directly to VSGetTempPath's result, which must therefore
            // already end in a separator; the completion handler rebuilds the same path.
            client.DownloadFileAsync(new Uri(DownloadUrl), Utils.Utils.VSGetTempPath() + outFile);
        }

        private void Client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // On cancel or error the button is enabled again so the user can retry, though
            // isDownloading stays true.
            if (e.Cancelled || e.Error != null)
            {
                client.Dispose();
                btnDownload.IsEnabled = true;
            }
            else
            {
                // for the portable version use the zip

                string zipFile = Utils.Utils.VSGetTempPath() + "RRCPort.zip";
                string extractTo = Utils.Utils.VSGetTempPath() + "RRCPUpd";

                // clean dir
                Utils.Utils.VSDeleteDirectory(extractTo, true);

                Directory.CreateDirectory(extractTo);

                ZipFile.ExtractToDirectory(zipFile, extractTo);

                new Process
                {
                    // The updater receives, in quotes, the parent of the directory holding the
                    // running assembly: an assembly in C:\App\x86\ passes "C:\App". A silent flag
                    // is appended when bSilentUpdate is set.
                    StartInfo = new ProcessStartInfo("\"" + extractTo + "\\Dorrilix Registry Cleaner Portable\\x86\\RRC Portable Updater.exe\"",
                                                     "\"" + Directory.GetParent(Directory.GetParent(Assembly.GetExecutingAssembly().Location).ToString())?.ToString() + "\"" + (bSilentUpdate ? " -silent" : "")) { UseShellExecute = false }
                }.Start();


                // close the current version
                Utils.Utils.isAppClosing = true;
                // Both flags are set before Shutdown so that the closing code sees them while the
                // windows close.
                Utils.Utils.isAppClosingForUpdate = true; // added to avoid annoying the user with confirmation dlg
                Application.Current.Shutdown();
            }
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (isDownloadCancelPending)
                return;

            // Displays the transfer progress.
            double mbReceived = e.BytesReceived / 1024f / 1024f;
            double mbTotal = e.TotalBytesToReceive / 1024f / 1024f;

            // The format string is looked up in the application resources by its English text and
            // filled with the two sizes.
            txtReceived.Text = String.Format((String)App.Current.Resources["Downloaded {0} MB of {1}"],
                                                mbReceived.ToString("0.##"),
                                                mbTotal.ToString("0.##"));

            progressBar.Value = e.ProgressPercentage;
        }

        private void CommandBinding_CanExecuteClose(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_ExecutedMinimize(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.SystemCommands.MinimizeWindow(this);
            // Minimizing this dialog also minimizes the main window and saves its state;
            // Window_Activated restores it.
            if (Application.Current.MainWindow is MainWindow)
                ((MainWindow)Application.Current.MainWindow).MinimizeAndSaveWindowStatus();
        }

        private void CommandBinding_ExecutedMaximize(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_ExecutedRestore(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_ExecutedClose(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.SystemCommands.CloseWindow(this);
        }

        void Window_Activated(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow)
                ((MainWindow)Application.Current.MainWindow).RestoreAndLoadWindowStatus();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                // Maximized, the dialog gets a uniform thickness of 8 and shows Restore in place
                // of Maximize. Otherwise it has no top border and shows Maximize.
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

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement titleBar = sender as UIElement;
            if (titleBar == null)
                return;

            mousePoint = System.Windows.Forms.Control.MousePosition;
            formTop = this.Top;
            formLeft = this.Left;

            // Capturing the mouse keeps MouseMove events coming when the cursor leaves the title
            // bar. The handler unsubscribes itself once the left button is up.
            titleBar.MouseMove += Window_MouseMove;
            titleBar.CaptureMouse();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            UIElement titleBar = sender as UIElement;
            if (titleBar == null)
                return;

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                titleBar.MouseMove -= Window_MouseMove;
                titleBar.ReleaseMouseCapture();
            }
            else
            {
                System.Drawing.Point p = System.Windows.Forms.Control.MousePosition;

                int dx = p.X - mousePoint.X;
                int dy = p.Y - mousePoint.Y;
                // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
                dx = (int)(dx / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
                dy = (int)(dy / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);

                this.Left = formLeft + dx;

                // The top edge is kept above the work area height minus 10. With a height of 1040,
                // formTop 1000 and dy 50 give Top 1030 rather than 1050.
                if (formTop + dy < SystemParameters.WorkArea.Height - 10)
                {
                    this.Top = formTop + dy;
                }
                else
                {
                    this.Top = SystemParameters.WorkArea.Height - 10;
                }

                // A positive work area top means space is taken above it, so the window is kept at
                // least 5 DIPs below that top.
                if (SystemParameters.WorkArea.Top > 0)
                {
                    if (formTop + dy < SystemParameters.WorkArea.Top + 5)
                    {
                        this.Top = SystemParameters.WorkArea.Top + 5;
                    }
                }
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void webView_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // The first navigation, which LoadWebPage starts, loads inside the dialog. Any link
            // followed later is cancelled here and handed to the shell.
            if (skipNav)
            {
                skipNav = false;
                return;
            }
            e.Cancel = true;
            Process.Start(new ProcessStartInfo { FileName = e.Uri.ToString(), UseShellExecute = true });
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            isDownloadCancelPending = true;
            // The handlers are detached after CancelAsync, and the progress display is cleared,
            // before the window closes; Closing then repeats the same steps.
            if (isDownloading)
            {
                client.CancelAsync();
                txtReceived.Text = "";
                progressBar.Value = 0;
                client.DownloadProgressChanged -= client_DownloadProgressChanged;
                client.DownloadFileCompleted -= Client_DownloadFileCompleted;
            }
            this.Close();
        }

        #endregion EVENTS


        #region HELP FUNCTIONS

        /// <summary>
        /// Shows the connection error in place of the update's details.
        /// </summary>
        private void ShowConnectionError()
        {
            // Called from the worker thread, so every control change is marshalled to the UI
            // thread.
            Dispatcher.Invoke(() =>
            {
                btnDownload.IsEnabled = false;
                txtLatestVersion.Text = (String)App.Current.Resources["Connection error..."];
                webView.Visibility = Visibility.Hidden;
                txtOfflineError.Visibility = Visibility.Visible;
                DescriptionRead();
            });
        }

        private void DoWork()
        {
            // The description is saved to a temp file and parsed from there. Only a WebException
            // counts as a connection error at this step.
            using var wc = new WebClient();
            string downloadedTmpPath = Utils.Utils.VSGetTempFileName();

            try
            {
                // The update description's address; the setting points it at another server, such as
                // the stand-in of stubs/UpdateServer.
                VSSettings.VSGetSettings("General\\", "Update description URL", out string strUpdateUrl, "https://updates.example/rrcupdate.xml");
                wc.DownloadFile(strUpdateUrl, downloadedTmpPath);
            }
            catch (WebException)
            {
                ShowConnectionError();
                return;
            }
            string currVersionNumber = Utils.Utils.GetVersionString();
            string newVersionNumber, whatsNewUrl;
            // A description that is not XML or lacks a node read below is shown as a connection
            // error, as an unreachable server is.
            try
            {
                System.Xml.XmlDocument xmlDoc = new();
                xmlDoc.Load(downloadedTmpPath);
                // The root must have an INFO child with VERSION and the download links, plus
                // language nodes that hold WHATSNEWURL. Any missing node throws and ends in the
                // catch below.
                System.Xml.XmlNode infoNode = xmlDoc.DocumentElement.SelectSingleNode("INFO");
                System.Xml.XmlNode? versionNode = infoNode.SelectSingleNode("VERSION");
                newVersionNumber = versionNode.InnerText;
                // Only for an activated license with no days left: a DATE in dd-MM-yyyy later than
                // the expiration date clears Proactivated. The parsed date takes the expiration
                // date's Kind so the two compare alike.
                if (Utils.Utils.IsPROactivated && (Utils.Utils.nLicenseDays <= 0))
                {
                    System.Xml.XmlNode? dateNode = infoNode.SelectSingleNode("DATE");
                    if ((dateNode != null) && (DateTime.SpecifyKind(DateTime.ParseExact(dateNode.InnerText, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),
                                                                                     Utils.Utils.LicenseExpirationDate.Kind) > Utils.Utils.LicenseExpirationDate))
                    {
                        Proactivated = false;
                    }
                }

                // The language node's name comes from the "_WebLang" resource; ENG is used when
                // that node is absent.
                System.Xml.XmlNode? webLangNode = xmlDoc.DocumentElement.SelectSingleNode((String)App.Current.Resources["_WebLang"]);
                if (webLangNode == null)
                {
                    // fallback to ENG
                    webLangNode = xmlDoc.DocumentElement.SelectSingleNode("ENG");
                }
                whatsNewUrl = webLangNode.SelectSingleNode("WHATSNEWURL").InnerText;


                string downloadUrl = "";
                // get free or pro link depending on current version
                if (Utils.Utils.IsFreeVersion)
                    downloadUrl = infoNode.SelectSingleNode("DOWNLOAD_FREE_PORTABLE").InnerText;
                else
                    downloadUrl = infoNode.SelectSingleNode("DOWNLOAD_PRO_PORTABLE").InnerText;

                // Written on the worker thread and read on the UI thread by the download click.
                DownloadUrl = downloadUrl;
            }
            catch (Exception)
            {
                ShowConnectionError();
                return;
            }

            // Delete the temp file
            try
            {
                if (File.Exists(downloadedTmpPath))
                    File.Delete(downloadedTmpPath);
            }
            catch { }

            // show result
            Dispatcher.Invoke(() =>
            {
                // The button is enabled on any difference between the two version strings, as in
                // the constructor.
                if (newVersionNumber.CompareTo(currVersionNumber) != 0)
                {
                    // there's some new versione on the website
                    btnDownload.IsEnabled = true;
                }

                txtLatestVersion.Text = newVersionNumber;
                this.WhatsNewUrl = whatsNewUrl;
                // The what's new page is loaded only when DescriptionRead returns true.
                if (!DescriptionRead()) return;

                LoadWebPage();
            });
        }

        #endregion HELP FUNCTIONS
    }
}
