namespace DalnoLia
{
    /// <summary>An options page: the options window asks each page to save its settings on OK.</summary>
    public interface IControlOption
    {
        /// <summary>Saves the page's settings; true where a setting changed.</summary>
        bool SaveSettings();
    }

    public interface ISettingsPage : IControlOption { }
    public interface IOptionsPage : IControlOption { }
    public interface IWizard : IControlOption { }
    public interface WindowBase : IControlOption { }

    /// <summary>A page of the main window.</summary>
    public interface BasePage { }
}
