using DalnoLia.Settings;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>
    /// The update window as MainWindow makes it at start, not shown: DoWork reads the update
    /// description, and the window then does what the start asked of it. DoWork hands its results
    /// to the window's dispatcher, so fields set in the object initializer are there first.
    /// </summary>
    public partial class Dlg_Update
    {
        /// <summary>The daily check: the window shows only when the description names a newer
        /// version (DoWork's compare: any version other than this one); with "Auto update" on, that
        /// version downloads unseen and the portable updater runs with -silent.</summary>
        public bool bDailyCheck;

        /// <summary>After a silent update: Dlg_Update_Completed opens with the description's
        /// what's-new address.</summary>
        public bool bUpdateCompleted;

        private bool bSilentUpdate;

        /// <summary>
        /// Called by DoWork once the description is read, or could not be. Returns false when the
        /// window is not to show; a window opened from the start that doesn't show closes.
        /// </summary>
        private bool DescriptionRead()
        {
            if (!bDailyCheck && !bUpdateCompleted) return true;
            VSSettings.VSGetSettings("General\\", VSSettings.VAL_AUTO_UPDATE, out long lAutoUpdate, VSSettings.DEF_AUTO_UPDATE);
            if (bDailyCheck && btnDownload.IsEnabled && (lAutoUpdate != 1 || !Proactivated))
            {
                Show();
                return true;
            }
            if (bDailyCheck && btnDownload.IsEnabled)
            {
                bSilentUpdate = true;
                btnDownload_Click(this, null);
                // A finished download shuts the program down for the updater; a failed one closes
                // this unseen window, and the next day's check tries again.
                client.DownloadFileCompleted += (s, e) => { if (e.Cancelled || e.Error != null) Close(); };
                return false;
            }
            if (bUpdateCompleted && WhatsNewUrl.Length > 0)
                new Dlg_Update_Completed(WhatsNewUrl) { Owner = Owner }.Show();
            Close();
            return false;
        }
    }
}
