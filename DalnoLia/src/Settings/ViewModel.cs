/*
 * Declares SaveSettings, as IControlOption does; no type implements it.
 */
namespace DalnoLia.Settings
{
    internal interface ViewModel
    {
        bool SaveSettings();
    }
}
