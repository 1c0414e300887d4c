using System.IO;
using System.Reflection;

namespace DalnoLia
{
    public partial class MainWindow
    {
        /// <summary>
        /// After the portable updater ran with -silent, the marker it leaves in the install folder
        /// (the folder above the program's, as Dlg_Update hands it to the updater) opens
        /// Dlg_Update_Completed once: the marker is removed.
        /// </summary>
        private void ShowUpdateCompleted()
        {
            string strMarker = Path.Combine(Directory.GetParent(Directory.GetParent(Assembly.GetExecutingAssembly().Location).ToString()).ToString(), "updated.dat");
            if (!File.Exists(strMarker)) return;
            File.Delete(strMarker);
            new Helper_Dialogs.Dlg_Update { Owner = this, bUpdateCompleted = true };
        }
    }
}
