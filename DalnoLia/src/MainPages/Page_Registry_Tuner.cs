using System.Windows.Controls;

namespace DalnoLia.MainPages
{
    /// <summary>The registry tuner page; its tuner controls are filed by category.</summary>
    public class Page_Registry_Tuner : Page, BasePage
    {
        public enum TunerCategories { Other }
    }
}
