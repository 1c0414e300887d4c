/*
 * Runs registry scans over fixed keys under HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE, or a hive under
 * HKEY_USERS named by the caller's userSubKey. Each method creates a fresh local buffer and opens
 * each key with VSOpenKey. It hands the key to one search helper: SearchRecursivePath,
 * SearchAppPaths, SearchForEmptyKeys, SearchRecursiveForCLSIDs or
 * SearchRecursiveAndMarkWholeFirstKey. It then passes the buffer to the matching Fill method,
 * which writes into the caller's listItems, and clears the buffer. When a method opens several
 * keys, all findings share one buffer and one Fill call. No method here assigns a field directly;
 * besides their parameters, they read only the startupRunKeyPaths table and listCLSIDs.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using DalnoLia.Utils;
using static DalnoLia.Utils.Utils;
using static DalnoLia.App;

namespace DalnoLia.Utils;

public partial class RegistryScanner
{
    /// <summary>
    /// Nine Run, RunOnce, RunOnceEx, RunServices and policy Run locations. Each is written relative
    /// to a hive root with no leading backslash, so a caller prefixes a subkey and a separator. For
    /// userSubKey "U", the first entry becomes "U\SOFTWARE\Microsoft\Windows\CurrentVersion\Run".
    /// </summary>
    private static readonly string[] startupRunKeyPaths =
    {
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
        "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run",
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunServices",
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunServicesOnce",
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce",
        "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnce",
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\\Run",
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx",
        "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx"
    };

    /// <summary>
    /// Scans every startup Run path under one user's hive. All findings are buffered locally and
    /// then passed through FillStartupListItems, unlike most scans here, which use FillListItems.
    /// </summary>
    private void ScanUserRunKeys(string userSubKey, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // There is one SearchRecursivePath call per table entry, nine in all, each feeding the
        // same buffer, so FillStartupListItems receives the findings of every Run path at once.
        foreach (string runKeyPath in startupRunKeyPaths)
            SearchRecursivePath(Registry.Users.VSOpenKey(userSubKey + "\\" + runKeyPath, false, true), null, scanItems, null, "", 1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

        // Only what FillStartupListItems copies into listItems survives. The buffer is cleared
        // right after, so nothing else may keep a reference to it.
        FillStartupListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanUserClassesRunKeys(string userSubKey, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // The user's classes hive is named by appending _Classes to the user's subkey, and each
        // Run path from the table is then joined onto this prefix.
        string classesKey = string.Concat(userSubKey, "_Classes\\");
        foreach (string runKeyPath in startupRunKeyPaths)
            SearchRecursivePath(Registry.Users.VSOpenKey(classesKey + "\\" + runKeyPath, false, true), null, scanItems, null, "", 1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

        // This uses the same startup fill as ScanUserRunKeys rather than FillListItems, so the
        // classes-hive Run findings go through the same handling as those from the user's own
        // hive.
        FillStartupListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanApplications(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // The app-path scans use SearchAppPaths instead of SearchRecursivePath, and all four of
        // its calls in these methods pass the same trailing arguments.
        SearchAppPaths(Registry.LocalMachine.VSOpenKey(@"SOFTWARE\Classes\Applications", false, true), scanItems, false, -1, null, true);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanHtmlHelp(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // The HTML Help key under HKEY_LOCAL_MACHINE is searched with exactly the argument list
        // the Run scans use.
        SearchRecursivePath(Registry.LocalMachine.VSOpenKey("SOFTWARE\\Microsoft\\Windows\\HTML Help", false, true), null, scanItems, null, "", 1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanFontsAndLayers(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // The Fonts key uses the Run-scan arguments. The Layers key below swaps the seventh and
        // eighth arguments to true, false, the combination the key-entry scans also use. Both
        // results share one buffer and one FillListItems call.
        SearchRecursivePath(Registry.LocalMachine.VSOpenKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", false, true), null, scanItems, null, "", 1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
        SearchRecursivePath(Registry.LocalMachine.VSOpenKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", false, true), null, scanItems, null, "", 1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanCurrentUserAppPaths(string keyPath, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // keyPath is chosen by the caller and resolved relative to HKEY_CURRENT_USER.
        SearchAppPaths(Registry.CurrentUser.VSOpenKey(keyPath, false, true), scanItems, false, -1, null, true);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanUserAppPaths(string userSubKey, string keyPath, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // Two keys are read for one user. With userSubKey "U" and keyPath "K", the method searches
        // first "U\K" and then "U_Classes\K", and collects both before the single fill.
        SearchAppPaths(Registry.Users.VSOpenKey(userSubKey + "\\" + keyPath, false, true), scanItems, false, -1, null, true);
        SearchAppPaths(Registry.Users.VSOpenKey(userSubKey + "_Classes\\" + keyPath, false, true), scanItems, false, -1, null, true);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanCurrentUserKeyEntries(string keyPath, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // The seventh and eighth arguments are true, false here, as in the Layers search and
        // ScanUserKeyEntries, rather than the false, true of the Run scans.
        SearchRecursivePath(Registry.CurrentUser.VSOpenKey(keyPath, false, true), null, scanItems, null, "", 1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanUserKeyEntries(string userSubKey, string keyPath, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // As in ScanUserAppPaths, both the user's hive and its _Classes companion are searched for
        // the same keyPath, into one buffer.
        SearchRecursivePath(Registry.Users.VSOpenKey(userSubKey + "\\" + keyPath, false, true), null, scanItems, null, "", 1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
        SearchRecursivePath(Registry.Users.VSOpenKey(userSubKey + "_Classes\\" + keyPath, false, true), null, scanItems, null, "", 1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanLocalMachineInvalidAppPaths(string keyPath, List<string> skipPaths, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // Unlike the other recursive scans, this passes the caller's skipPaths, passes -1 instead
        // of 1 as the sixth argument, and uses the escInvalid_applications_paths category in place
        // of escUndefined. The current-user and per-user variants below pass the same arguments.
        SearchRecursivePath(Registry.LocalMachine.VSOpenKey(keyPath, false, true), null, scanItems, skipPaths, "", -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanCurrentUserInvalidAppPaths(string keyPath, List<string> skipPaths, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // The arguments are the same as in ScanLocalMachineInvalidAppPaths, with keyPath resolved
        // relative to HKEY_CURRENT_USER.
        SearchRecursivePath(Registry.CurrentUser.VSOpenKey(keyPath, false, true), null, scanItems, skipPaths, "", -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanUserInvalidAppPaths(string userSubKey, string keyPath, List<string> skipPaths, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // Only the path under the user's own subkey is opened here. No _Classes path is searched,
        // unlike ScanUserAppPaths and ScanUserKeyEntries.
        SearchRecursivePath(Registry.Users.VSOpenKey(userSubKey + "\\" + keyPath, false, true), null, scanItems, skipPaths, "", -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
        FillListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanCurrentUserEmptyKeys(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // Empty-key searches start at a SOFTWARE root and feed FillEmptyKeyListItems. The six
        // variants differ only in the hive and in whether the root is SOFTWARE or
        // SOFTWARE\WOW6432Node.
        SearchForEmptyKeys(Registry.CurrentUser.VSOpenKey("SOFTWARE", false, true), scanItems);
        FillEmptyKeyListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanCurrentUserWow64EmptyKeys(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // WOW6432Node is opened here as its own root and filled through its own
        // FillEmptyKeyListItems call, separate from the SOFTWARE scan.
        SearchForEmptyKeys(Registry.CurrentUser.VSOpenKey("SOFTWARE\\WOW6432Node", false, true), scanItems);
        FillEmptyKeyListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanLocalMachineEmptyKeys(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        SearchForEmptyKeys(Registry.LocalMachine.VSOpenKey("SOFTWARE", false, true), scanItems);
        FillEmptyKeyListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanLocalMachineWow64EmptyKeys(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        SearchForEmptyKeys(Registry.LocalMachine.VSOpenKey("SOFTWARE\\WOW6432Node", false, true), scanItems);
        FillEmptyKeyListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanUserEmptyKeys(string userSubKey, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // userSubKey names a hive under HKEY_USERS. This method appends "\SOFTWARE" to it, and the
        // Wow64 variant below appends "\SOFTWARE\WOW6432Node".
        SearchForEmptyKeys(Registry.Users.VSOpenKey(userSubKey + "\\SOFTWARE", false, true), scanItems);
        FillEmptyKeyListItems(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanUserWow64EmptyKeys(string userSubKey, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        SearchForEmptyKeys(Registry.Users.VSOpenKey(userSubKey + "\\SOFTWARE\\WOW6432Node", false, true), scanItems);
        FillEmptyKeyListItems(scanItems, listItems);
        scanItems.Clear();
    }

    /// <summary>
    /// Findings are added to listItems only when bAddToList is true. Otherwise the search still
    /// runs, and its results are discarded when the buffer is cleared.
    /// </summary>
    private void ScanLocalMachineWow64ClassesClsids(List<string> clsids, bool bAddToList, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // All six CLSID scans pass the same arguments except the eighth. It is true for the four
        // WOW6432Node paths and false for the two plain Classes\CLSID paths. The caller's clsids
        // list is passed through unchanged.
        SearchRecursiveForCLSIDs(Registry.LocalMachine.VSOpenKey("SOFTWARE\\WOW6432Node\\Classes\\CLSID", false, true), clsids, scanItems, 3, true, "", null, true, false, null);
        if (bAddToList)
            FillMarkedListForCLSIDs(scanItems, listItems);

        scanItems.Clear();
    }

    private void ScanLocalMachineClassesWow64Clsids(List<string> clsids, bool bAddToList, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // WOW6432Node comes after Classes in this path, while ScanLocalMachineWow64ClassesClsids
        // uses the form with it before Classes. The two are opened and searched as separate keys.
        SearchRecursiveForCLSIDs(Registry.LocalMachine.VSOpenKey("SOFTWARE\\Classes\\WOW6432Node\\CLSID", false, true), clsids, scanItems, 3, true, "", null, true, false, null);
        if (bAddToList)
            FillMarkedListForCLSIDs(scanItems, listItems);

        scanItems.Clear();
    }

    private void ScanLocalMachineClsids(List<string> clsids, bool bAddToList, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        SearchRecursiveForCLSIDs(Registry.LocalMachine.VSOpenKey("SOFTWARE\\Classes\\CLSID", false, true), clsids, scanItems, 3, true, "", null, false, false, null);
        // As in every CLSID scan, findings reach listItems only when bAddToList is true; the
        // search runs either way.
        if (bAddToList)
            FillMarkedListForCLSIDs(scanItems, listItems);

        scanItems.Clear();
    }

    private void ScanCurrentUserWow64ClassesClsids(List<string> clsids, bool bAddToList, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // This is the current-user counterpart of ScanLocalMachineWow64ClassesClsids, with
        // identical search arguments.
        SearchRecursiveForCLSIDs(Registry.CurrentUser.VSOpenKey("SOFTWARE\\WOW6432Node\\Classes\\CLSID", false, true), clsids, scanItems, 3, true, "", null, true, false, null);
        if (bAddToList)
            FillMarkedListForCLSIDs(scanItems, listItems);

        scanItems.Clear();
    }

    private void ScanCurrentUserClassesWow64Clsids(List<string> clsids, bool bAddToList, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        SearchRecursiveForCLSIDs(Registry.CurrentUser.VSOpenKey("SOFTWARE\\Classes\\WOW6432Node\\CLSID", false, true), clsids, scanItems, 3, true, "", null, true, false, null);
        if (bAddToList)
            FillMarkedListForCLSIDs(scanItems, listItems);

        scanItems.Clear();
    }

    private void ScanCurrentUserClsids(List<string> clsids, bool bAddToList, List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // This is the current-user counterpart of ScanLocalMachineClsids, with the same eighth
        // argument set to false.
        SearchRecursiveForCLSIDs(Registry.CurrentUser.VSOpenKey("SOFTWARE\\Classes\\CLSID", false, true), clsids, scanItems, 3, true, "", null, false, false, null);
        if (bAddToList)
            FillMarkedListForCLSIDs(scanItems, listItems);

        scanItems.Clear();
    }

    private void ScanShellExtensions(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // listCLSIDs is passed to each of the three searches. All three fill one buffer before
        // FillMarkedListForCLSIDs, the same fill the CLSID scans use. Registry key names are
        // case-insensitive, so "Software" and "SOFTWARE" open the same key.
        SearchRecursiveAndMarkWholeFirstKey(Registry.CurrentUser.VSOpenKey("Software\\Microsoft\\Windows\\CurrentVersion\\Ext", false, true), scanItems, listCLSIDs, false, 3, null, 0);
        SearchRecursiveAndMarkWholeFirstKey(Registry.LocalMachine.VSOpenKey("Software\\Microsoft\\Windows\\CurrentVersion\\Ext", false, true), scanItems, listCLSIDs, false, 3, null, 0);
        SearchRecursiveAndMarkWholeFirstKey(Registry.LocalMachine.VSOpenKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects", false, true), scanItems, listCLSIDs, false, 3, null, 0);
        FillMarkedListForCLSIDs(scanItems, listItems);
        scanItems.Clear();
    }

    private void ScanInternetExplorerExtensions(List<RegistryGridItem> listItems)
    {
        List<RegistryGridItem> scanItems = new();
        // This combines two Extensions keys, one per hive, with the machine-wide Explorer Bars key
        // in one buffer, using the same search arguments as ScanShellExtensions.
        SearchRecursiveAndMarkWholeFirstKey(Registry.LocalMachine.VSOpenKey("SOFTWARE\\Microsoft\\Internet Explorer\\Extensions", false, true), scanItems, listCLSIDs, false, 3, null, 0);
        SearchRecursiveAndMarkWholeFirstKey(Registry.CurrentUser.VSOpenKey("SOFTWARE\\Microsoft\\Internet Explorer\\Extensions", false, true), scanItems, listCLSIDs, false, 3, null, 0);
        SearchRecursiveAndMarkWholeFirstKey(Registry.LocalMachine.VSOpenKey("SOFTWARE\\Microsoft\\Internet Explorer\\Explorer Bars", false, true), scanItems, listCLSIDs, false, 3, null, 0);
        FillMarkedListForCLSIDs(scanItems, listItems);
        scanItems.Clear();
    }
}
