namespace RRC_Portable_Updater {

    /// <summary>
    /// App
    /// </summary>
    public partial class App : global::System.Windows.Application {
    }
}
