/*
 * Shows a small progress window that slides up at the bottom right of the primary screen while
 * registry-change records are written to Excel workbooks through Office interop. When the window
 * loads, a worker thread walks the list of export tasks. A single-file task turns one record file
 * into one workbook, and a multiple-file task turns one numbered record file per watched key into
 * one workbook per key. ExportToExcel fills a sheet row by row and spreads lists of more than
 * about a million records over several numbered workbooks; each written record raises a counter
 * that the UI thread reads to redraw the progress bar. When all tasks finish or Excel fails, the
 * window switches to its completed panel, from which the user can open the result, hide the window
 * or close it.
 */
using Microsoft.Office.Interop.Excel;
using DalnoLia.Settings;
using DalnoLia.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using Task = System.Threading.Tasks.Task;
using Window = System.Windows.Window;
using DalnoLia;
using DalnoLia.MainPages;
using static DalnoLia.Utils.Utils;

namespace RRCsrv
{
    /// <summary>
    /// Interaction logic for Dlg_Export_Task.xaml
    /// </summary>
    public partial class Dlg_Export_Task : Window
    {
        /// <summary>
        /// Gap kept between the bottom of the screen and the window once it has slid in, in
        /// device-independent units. For example, a 1080 high screen with a full-screen client
        /// height of 1017 and a caption height of 23 gives 40.
        /// </summary>
        double bottomMargin;
        /// <summary>
        /// Primary screen size cut to whole units; its Height is both the off-screen start and the
        /// base for the slide-in target.
        /// </summary>
        System.Drawing.Rectangle displayRectangle;
        const int SPACING = 7;
        /// <summary>
        /// The first entry alone decides the completion message and what the Open button opens.
        /// </summary>
        List<ExportTaskData> m_exportTaskDatas;
        /// <summary>
        /// Set to true on the UI thread once the export ends, whether it succeeded or Excel could
        /// not be used.
        /// </summary>
        public bool bCompleted = false;
        /// <summary>
        /// Record count of the file being exported now, shown as the total in the progress text.
        /// </summary>
        int numOfRecordsToExport;
        public Dlg_Export_Task(List<ExportTaskData> exportTaskDatas)
        {
            InitializeComponent();

            m_exportTaskDatas = exportTaskDatas;
            // Apply theme
            VSSettings.VSGetSettings("General\\", "Theme", out string strTheme, VSSettings.DEF_THEME);
            Utils.SetTheme(strTheme);

            bCompleted = false;
            displayRectangle = new System.Drawing.Rectangle(0, 0
                , (int)System.Windows.SystemParameters.PrimaryScreenWidth
                , (int)System.Windows.SystemParameters.PrimaryScreenHeight);
            bottomMargin = System.Windows.SystemParameters.PrimaryScreenHeight - System.Windows.SystemParameters.FullPrimaryScreenHeight - System.Windows.SystemParameters.WindowCaptionHeight;
            // Starting at the right edge with Top equal to the screen height keeps the window
            // below the visible area until the visibility handler slides it up.
            Left = displayRectangle.Width - Width;
            Top = displayRectangle.Height;
            this.IsVisibleChanged += Dlg_Export_Task_IsVisibleChanged;
            this.Closing += Dlg_Export_Task_Closing;
            Loaded += Dlg_Export_Task_Loaded;
        }

        private void Dlg_Export_Task_Loaded(object sender, RoutedEventArgs e)
        {
            // The export runs on its own thread so the window stays responsive; every touch of
            // controls goes through Dispatcher.Invoke, which waits until the UI thread has run it.
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                // Header order must match the order in which ExportToExcel writes the nine cells
                // of each row.
                List<string> listColumnHeaders = new List<string>
                {
                    (string)Application.Current.Resources["Time"],
                    (string)Application.Current.Resources["Process Name"],
                    (string)Application.Current.Resources["PID"],
                    (string)Application.Current.Resources["Operation"],
                    (string)Application.Current.Resources["Key"],
                    (string)Application.Current.Resources["Value"],
                    (string)Application.Current.Resources["New Data"],
                    (string)Application.Current.Resources["Old Data"],
                    (string)Application.Current.Resources["Data Type"]
                };
                // Tasks run in list order; the first failure stops the loop, so later tasks are
                // not exported.
                foreach (ExportTaskData exportTaskData in m_exportTaskDatas)
                {
                    if (exportTaskData.type == ExportTaskData.ExportTaskType.ETT_SINGLE_FILE)
                    {
                        var records = Utils.ReadRegistryChanges(exportTaskData.strInputFile);
                        numOfRecordsToExport = records.Count;
                        m_processedRecords = 0;
                        Dispatcher.Invoke(() =>
                        {
                            progressBar.Maximum = numOfRecordsToExport;
                            // The counter is reset for each task, so the bar and text count
                            // within the current file only.
                            progressBar.Value = m_processedRecords;
                            txtProgress.Text = string.Format((string)Application.Current.Resources["Processing items {0} of {1}"], m_processedRecords, numOfRecordsToExport);
                            txtProgressFile.Text = string.Format((string)Application.Current.Resources["File {0} of {1}"], 1, 1);
                        });
                        // ExportToExcel returns false when Excel cannot be started or when writing
                        // or saving throws.
                        if (!ExportToExcel(exportTaskData.strOutputFile, true, listColumnHeaders, records))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                bCompleted = true;
                                txtOutput.Text = (string)Application.Current.Resources["Error opening Excel!"];
                                this.Visibility = Visibility.Visible;
                                this.gridProcessing.Visibility = Visibility.Hidden;
                                this.gridCompleted.Visibility = Visibility.Visible;
                            });
                            return;
                        }
                    }
                    else if (exportTaskData.type == ExportTaskData.ExportTaskType.ETT_MULTIPLE_FILES)
                    {
                        // The watched key at position i is paired with the record file numbered i,
                        // so the key list order must match the order in which those files were
                        // written. For example, key HKLM\Software\X at index 2 reads
                        // regchanges_2.dat and writes HKLM_Software_X.xlsx in the output folder.
                        List<TreeNode> listWatchedKeys = Page_Registry_Watcher.ReadWatchedKeys();
                        for (int i = 0; i < listWatchedKeys.Count; ++i)
                        {
                            // Backslashes in the key path become underscores so the whole path
                            // forms one file name rather than subfolders.
                            string strFileName = exportTaskData.strOutputFile
                                + "\\" + listWatchedKeys[i].strFullPath.Replace('\\', '_') + ".xlsx";
                            List<Utils.CRegWatcherRecord> records = Utils.ReadRegistryChanges(exportTaskData.strInputFile
                                + "\\" + "regchanges_" + i.ToString() + ".dat");
                            numOfRecordsToExport = records.Count;
                            m_processedRecords = 0;
                            
                            // The lambda captures the loop variable i, which is safe here because
                            // Invoke runs it before the loop moves on.
                            Dispatcher.Invoke(() =>
                            {
                                progressBar.Maximum = numOfRecordsToExport;
                                progressBar.Value = m_processedRecords;
                                txtProgress.Text = string.Format((string)Application.Current.Resources["Processing items {0} of {1}"], m_processedRecords, numOfRecordsToExport);
                                txtProgressFile.Text = string.Format((string)Application.Current.Resources["File {0} of {1}"], i + 1, listWatchedKeys.Count);
                            });
                            if (!ExportToExcel(strFileName, true, listColumnHeaders, records))
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    bCompleted = true;
                                    txtOutput.Text = (string)Application.Current.Resources["Error opening Excel!"];
                                    this.Visibility = Visibility.Visible;
                                    this.gridProcessing.Visibility = Visibility.Hidden;
                                    this.gridCompleted.Visibility = Visibility.Visible;
                                });
                                return;
                            }
                        }
                    }
                }
                // Reached only when every task finished without an Excel failure.
                Dispatcher.Invoke(() =>
                {
                    bCompleted = true;
                    if (m_exportTaskDatas[0].type == ExportTaskData.ExportTaskType.ETT_SINGLE_FILE)
                    {
                        txtOutput.Text = (string)Application.Current.Resources["File:"] + " " + System.IO.Path.GetFileName(m_exportTaskDatas[0].strOutputFile);
                    }
                    else
                    {
                        // GetFileName on the folder path yields its last segment, so only the
                        // folder name is shown.
                        txtOutput.Text = (string)Application.Current.Resources["Folder:"] + " " + System.IO.Path.GetFileName(m_exportTaskDatas[0].strOutputFile);
                    }
                    this.Visibility = Visibility.Visible;
                    this.gridProcessing.Visibility = Visibility.Hidden;
                    this.gridCompleted.Visibility = Visibility.Visible;
                });
            });
            thread.Start();
        }
        /// <summary>
        /// Writes records from nStartIndex onward into a new workbook and saves it, then calls
        /// itself with the next start index while records remain, producing one workbook per chunk.
        /// Returns false on the first failure; earlier chunks already saved stay on disk.
        /// </summary>
        public bool ExportToExcel(string strFileName, bool bExportToFile, List<string> listColumnHeaders, List<Utils.CRegWatcherRecord> listRecords, int nStartIndex = 0)
        {
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            Workbook workBook = null;
            object misValue = Type.Missing;
            Worksheet worksheet = null;
            try
            {
                // Creating the Excel application fails when Excel is not installed or cannot be
                // started, which the caller reports as an Excel error.
                excelApp = new Microsoft.Office.Interop.Excel.Application();
            }
            catch
            {
                return false;
            }
            try
            {
                workBook = excelApp.Workbooks.Add(Type.Missing);
                worksheet = (Worksheet)excelApp.ActiveSheet;
                worksheet.Columns.AutoFit();
                // Every column gets a fixed width of 25 after AutoFit, so the fixed width is what
                // stays.
                worksheet.Columns.EntireColumn.ColumnWidth = 25;
                for (int i = 0; i < listColumnHeaders.Count; ++i)
                {
                    worksheet["A1"].Offset[0, i].Value = listColumnHeaders[i];
                    // The text format "@" on each header column stores values such as PIDs, times
                    // and data as typed text, so Excel does not turn them into numbers or dates.
                    worksheet["A1"].Offset[0, i].EntireColumn.NumberFormat = "@";
                }
                // Row 1 holds the headers, so records start at row 2.
                int numRow = 2;
                // Each chunk covers up to 1,000,001 records, from nStartIndex through nStartIndex
                // + 1000000, which with the header row stays below the Excel sheet limit of
                // 1,048,576 rows.
                int nExcelLimit = nStartIndex + 1000000;
                int index = 0;
                for (index = nStartIndex; index < listRecords.Count; ++index)
                {
                    Utils.CRegWatcherRecord record = listRecords[index];
                    // Null entries are skipped without using a row, but they still count toward
                    // the chunk limit because index advances.
                    if (record != null)
                    {
                        int numCol = 1;
                        worksheet.Cells[numRow, numCol++] = record.dateTime.ToString("MM/dd HH:mm:ss.fff");
                        worksheet.Cells[numRow, numCol++] = record.strProcessName;
                        worksheet.Cells[numRow, numCol++] = record.processId.ToString();
                        worksheet.Cells[numRow, numCol++] = record.strEventType;
                        worksheet.Cells[numRow, numCol++] = record.strRegPath;
                        worksheet.Cells[numRow, numCol++] = record.strValueName;
                        worksheet.Cells[numRow, numCol++] = record.strDataNew;
                        worksheet.Cells[numRow, numCol++] = record.strDataOld;
                        worksheet.Cells[numRow, numCol++] = record.strDataTypeNew;
                        numRow++;
                        m_processedRecords++;
                        // Invoke blocks this thread until the UI thread has redrawn the progress
                        // for this record.
                        Dispatcher.Invoke(UpdateProgress);
                    }
                    // The check runs after the record is written, so the record at the limit index
                    // lands in this chunk.
                    if (index >= nExcelLimit)
                    {
                        break;
                    }
                }
                if (bExportToFile)
                {
                    // Turning alerts off lets SaveAs overwrite an existing file without a prompt.
                    excelApp.DisplayAlerts = false;
                    if (nStartIndex == 0)
                    {
                        workBook.SaveAs(strFileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    else
                    {
                        // Later chunks get a numbered name; for 2,500,000 records the chunks start
                        // at 0, 1,000,001 and 2,000,002, giving name.xlsx, name_1.xlsx and
                        // name_2.xlsx. Replace changes every ".xlsx" in the path, not only the
                        // extension.
                        workBook.SaveAs(strFileName.Replace(".xlsx", "_" + (nStartIndex / 1000000).ToString() + ".xlsx"), Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    if (excelApp.ActiveWorkbook != null)
                    {
                        excelApp.ActiveWorkbook.Save();
                    }
                    // COM objects are released from the inner one outwards: worksheet, workbook, then
                    // the application. Quit is called so the Excel process can end.
                    // Only COM objects are released; the Excel stand-in's objects are plain ones.
                    if (excelApp != null)
                    {
                        if (workBook != null)
                        {
                            if (worksheet != null)
                            {
                                if (System.Runtime.InteropServices.Marshal.IsComObject(worksheet))
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(worksheet);
                            }
                            workBook.Close(false, Type.Missing, Type.Missing);
                            if (System.Runtime.InteropServices.Marshal.IsComObject(workBook))
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(workBook);
                        }
                        excelApp.Quit();
                        if (System.Runtime.InteropServices.Marshal.IsComObject(excelApp))
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                    }
                }
                else
                {
                    excelApp.Visible = true;
                    workBook.Activate();
                }
                // After a break at the limit, index is the last written record, so the next chunk
                // starts at index + 1; when the loop ran to the end, index equals the count and no
                // further chunk is made. Because m_processedRecords is not reset here, the
                // progress count carries on across chunks of the same file.
                if (index < listRecords.Count-1)
                {
                    return ExportToExcel(strFileName, bExportToFile, listColumnHeaders, listRecords, index + 1);
                }
            }
            catch
            {
                // A failed export, such as a save to a file open elsewhere, quits Excel without
                // saving, so it does not stay running hidden, and the caller shows the error.
                excelApp.DisplayAlerts = false;
                // Excel was created before this try block, so excelApp is not null here.
                excelApp.Quit();
                foreach (object comObject in new object[] { worksheet, workBook, excelApp })
                    if (comObject != null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                return false;
            }
            return true;
        }
        private void Dlg_Export_Task_Closing(object? sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Runs on both show and hide; only showing starts the slide-in. Fading in from opacity 0
        /// also restarts cleanly after Hide, whose fade-out leaves opacity held at 0.
        /// </summary>
        private void Dlg_Export_Task_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                DoubleAnimation doubleAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 0.9,
                    Duration = TimeSpan.FromSeconds(1.2)
                };
                DoubleAnimation doubleAnimationTop = new DoubleAnimation
                {
                    From = displayRectangle.Height,
                    To = displayRectangle.Height - this.Height - bottomMargin,
                    Duration = TimeSpan.FromSeconds(1.0)
                };
                this.BeginAnimation(Window.OpacityProperty, doubleAnimation);
                this.BeginAnimation(Window.TopProperty, doubleAnimationTop);
            }
        }
        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }
        /// <summary>
        /// Slides the window down off the screen while fading it out. The opacity fade is the
        /// longer of the two animations, so Close runs only after both have ended.
        /// </summary>
        public void CloseWithAnimation()
        {
            DoubleAnimation doubleAnimation = new DoubleAnimation
            {
                From = 0.9,
                To = 0,
                Duration = TimeSpan.FromSeconds(1.2)
            };
            DoubleAnimation doubleAnimationTop = new DoubleAnimation
            {
                From = displayRectangle.Height - this.Height - bottomMargin,
                To = displayRectangle.Height,
                Duration = TimeSpan.FromSeconds(1.0)
            };
            this.BeginAnimation(Window.TopProperty, doubleAnimationTop);

            doubleAnimation.Completed += new EventHandler((o, a) => Close());
            this.BeginAnimation(Window.OpacityProperty, doubleAnimation);
        }

        private void Button_Open_Click(object sender, RoutedEventArgs e)
        {
            if (m_exportTaskDatas[0].type == ExportTaskData.ExportTaskType.ETT_SINGLE_FILE)
            {
                // With shell execute the workbook opens in whatever program the system associates
                // with the file.
                ProcessStartInfo processStartInfo = new ProcessStartInfo(m_exportTaskDatas[0].strOutputFile);
                processStartInfo.UseShellExecute = true;
                Process process = new Process();
                process.StartInfo = processStartInfo;
                process.Start();
            }
            else if (m_exportTaskDatas[0].type == ExportTaskData.ExportTaskType.ETT_MULTIPLE_FILES)
            {
                // For a multiple-file export the output path is a folder, which Explorer opens.
                Process.Start("explorer.exe", m_exportTaskDatas[0].strOutputFile);
            }
            CloseWithAnimation();
        }

        private void Button_Hide_Click(object sender, RoutedEventArgs e)
        {
            // Same slide-down and fade as closing, but the window is only hidden, so the worker
            // thread keeps exporting and the window can be shown again when the export finishes.
            DoubleAnimation doubleAnimation = new DoubleAnimation
            {
                From = 0.9,
                To = 0,
                Duration = TimeSpan.FromSeconds(1.2)
            };
            DoubleAnimation doubleAnimationTop = new DoubleAnimation
            {
                From = displayRectangle.Height - this.Height - bottomMargin,
                To = displayRectangle.Height,
                Duration = TimeSpan.FromSeconds(1.0)
            };
            this.BeginAnimation(Window.TopProperty, doubleAnimationTop);

            doubleAnimation.Completed += new EventHandler((o, a) => Visibility = Visibility.Hidden);
            this.BeginAnimation(Window.OpacityProperty, doubleAnimation);
        }

        /// <summary>
        /// This counter is shared by the worker and UI threads. Each task and each key file resets
        /// it to 0.
        /// </summary>
        int m_processedRecords = 1;
        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke after each written record; the total
        /// comes from the file being exported now.
        /// </summary>
        private void UpdateProgress()
        {
            progressBar.Value = m_processedRecords;
            txtProgress.Text = string.Format((string)Application.Current.Resources["Processing items {0} of {1}"], m_processedRecords, numOfRecordsToExport);
        }

    }
}
