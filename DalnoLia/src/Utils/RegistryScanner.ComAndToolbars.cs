/*
 * Finds suspect toolbar, explorer bar, shell extension, interface, type library and CLSID
 * registrations in HKCU, HKLM and the 32-bit WOW6432Node views, as one part of RegistryScanner.
 * Each method gathers hits from several keys into its own local list, checking them against a
 * shared list (listCLSIDs, listCLSIDsx86 or listTypeLibs). It then hands that list to
 * AddUniqueItems with the caller's listItems and clears it.
 */
using System.Collections.Generic;
using Microsoft.Win32;

using static DalnoLia.Utils.Utils;
namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// The explicit values fix each member's integer, from 0 for undefined up to 3 for monthly.
        /// </summary>
        public enum AutoTaskPeriods
        {
            atpUndefined = 0,
            atpDaily = 1,
            atpWeekly = 2,
            atpMonthly = 3
        }

#pragma warning disable CA1416 // Validate platform compatibility

        #region Toolbars & Explorer Bars
        /// <summary>
        /// Marks whole first-level keys under the Explorer Bars and ControlPanel NameSpace keys
        /// against listCLSIDs. The 32-bit Shell Extensions values are checked separately.
        /// </summary>
        private void SearchForNonListedToolbars(List<RegistryGridItem> listItems)
        {
            List<RegistryGridItem> list = new List<RegistryGridItem>();
            SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, "SOFTWARE\\Microsoft\\Internet Explorer\\Explorer Bars", false, true),
              list, listCLSIDs, false, 2, null);

            SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ControlPanel\\NameSpace", false, true),
              list, listCLSIDs, false, 2, null);

            // WOW6432Node holds the 32-bit registry view on 64-bit Windows, so it is checked
            // against listCLSIDsx86 rather than listCLSIDs.
            SearchValuesInListRecursive(Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Shell Extensions", false, true),
              list, listCLSIDsx86, -1);

            // All three searches fill the same local list, so only one merge into listItems is
            // needed; the list is emptied once its entries are handed on.
            AddUniqueItems(list, listItems);
            list.Clear();
        }
        /// <summary>
        /// Checks values under both hives' Shell Extensions keys and HKLM's Internet Explorer
        /// Toolbar key against listCLSIDs. The same -1 argument is used for every search.
        /// </summary>
        private void SearchForMissingToolbars(List<RegistryGridItem> listItems)
        {
            List<RegistryGridItem> list = new List<RegistryGridItem>();
            SearchValuesInListRecursive(Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Shell Extensions", false, true),
              list, listCLSIDs, -1);
            SearchValuesInListRecursive(Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Shell Extensions", false, true),
              list, listCLSIDs, -1);
            SearchValuesInListRecursive(Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Microsoft\\Internet Explorer\\Toolbar", false, true),
              list, listCLSIDs, -1);

            AddUniqueItems(list, listItems);
            list.Clear();
        }

        /// <summary>
        /// Mixes two checks: HKCU Internet Explorer Toolbar values go against listCLSIDs, while
        /// both hives' Interface keys go against listTypeLibs.
        /// </summary>
        private void SearchForMissingInternetExplorerToolbars(List<RegistryGridItem> listItems)
        {
            List<RegistryGridItem> list = new List<RegistryGridItem>();
            SearchValuesInListRecursive(Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, "SOFTWARE\\Microsoft\\Internet Explorer\\Toolbar", false, true),
              list, listCLSIDs, -1);


            SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, "SOFTWARE\\Classes\\Interface", false, true),
              list, listTypeLibs, false, -1, null);
            SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Classes\\Interface", false, true),
              list, listTypeLibs, false, -1, null);

            AddUniqueItems(list, listItems);
            list.Clear();
        }

        /// <summary>
        /// Repeats the Interface key checks against listTypeLibs for the 32-bit WOW6432Node view in
        /// both hives.
        /// </summary>
        private void SearchForMissingInternetExplorerToolbars_x86(List<RegistryGridItem> listItems)
        {
            List<RegistryGridItem> list = new List<RegistryGridItem>();

            SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, "SOFTWARE\\Classes\\WOW6432Node\\Interface", false, true),
              list, listTypeLibs, false, -1, null);
            SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Classes\\WOW6432Node\\Interface", false, true),
              list, listTypeLibs, false, -1, null);

            AddUniqueItems(list, listItems);
            list.Clear();
        }



        #endregion Toolbars

        #region COM Scanning
        /// <summary>
        /// Walks the TypeLib tree in HKCU and then HKLM with identical arguments, comparing against
        /// listTypeLibs. Every hit is filed under the COM and ActiveX category.
        /// </summary>
        private void ScanForInvalidTypeLibs(List<RegistryGridItem> listItems)
        {
            string regRootPath = "SOFTWARE\\Classes\\TypeLib";
            List<RegistryGridItem> list = new List<RegistryGridItem>();
            SearchRecursivePath(Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, regRootPath, false, true),
              null, list, listTypeLibs, "", 5, false, true, -1, -1, false, true, null,
              true, "", false, ScanCategories.escCOM_and_ActiveX_missing_compomnents, null);
            SearchRecursivePath(Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, regRootPath, false, true),
              null, list, listTypeLibs, "", 5, false, true, -1, -1, false, true, null,
              true, "", false, ScanCategories.escCOM_and_ActiveX_missing_compomnents, null);
            AddUniqueItems(list, listItems);
            list.Clear();
        }

        /// <summary>
        /// Same walk as the type library scan, but over the CLSID tree and compared against
        /// listCLSIDs.
        /// </summary>
        private void ScanForInvalidCLSIDs(List<RegistryGridItem> listItems)
        {
            string regRootPath = "SOFTWARE\\Classes\\CLSID";
            List<RegistryGridItem> list = new List<RegistryGridItem>();
            SearchRecursivePath(Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, regRootPath, false, true),
              null, list, listCLSIDs, "", 5, false, true, -1, -1, false, true, null,
              true, "", false, ScanCategories.escCOM_and_ActiveX_missing_compomnents, null);
            SearchRecursivePath(Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, regRootPath, false, true),
              null, list, listCLSIDs, "", 5, false, true, -1, -1, false, true, null,
              true, "", false, ScanCategories.escCOM_and_ActiveX_missing_compomnents, null);
            AddUniqueItems(list, listItems);
            list.Clear();
        }
        #endregion COM Scanning

#pragma warning restore CA1416 // Validate platform compatibility
    }

}
