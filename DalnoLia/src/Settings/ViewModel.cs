/*
 * Declares SaveSettings with a default body that returns false.
 */
namespace DalnoLia.Settings
{
    internal interface ViewModel
    {
        bool SaveSettings();
    }
}
