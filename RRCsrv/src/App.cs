using System;
using System.Threading;
using System.Windows;
using DalnoLia.Settings;
using RRCsrv.Registry_Watcher;

namespace RRCsrv
{
    /// <summary>
    /// The watcher program: it starts the registry watcher and runs until the main program asks
    /// it to stop (evWatcherStop, see Utils.StopRRCsrv) or the watcher ends the process itself.
    /// The watcher reaches it as ((App)Application.Current).
    /// </summary>
    public partial class App : Application
    {
        public RegistryWatcherManager objRegistryWatcher;

        [STAThread]
        public static void Main()
        {
            VSSettings.InitSettings();
            // Held while running, so the portable updater waits for this process to end.
            try { DalnoLia.Utils.Utils.mutexRRCsrvPortable.WaitOne(0); }
            catch (AbandonedMutexException) { }

            App app = new App();
            // Its notice and export windows come and go: only evWatcherStop ends it.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/DalnoLia;component/Res/Langs/English.xaml") });
            VSSettings.VSGetSettings(@"General\", "Language", out string strLang, VSSettings.DEF_LANGUAGE);
            DalnoLia.Utils.Utils.SetLanguageDictionary(strLang);

            app.objRegistryWatcher = new RegistryWatcherManager();
            app.objRegistryWatcher.Start();
            new AutoCleanWorker().Start(app);
            ExportTaskWaiter.Start(app);
            new Thread(() =>
            {
                VSSettings.evWatcherStop.WaitOne();
                app.Dispatcher.Invoke(app.Shutdown);
            }) { IsBackground = true }.Start();
            app.Run();

            RegistryWatcherManager.dll_DriverUnload();
            app.objRegistryWatcher.WriteAllData();
        }
    }
}
