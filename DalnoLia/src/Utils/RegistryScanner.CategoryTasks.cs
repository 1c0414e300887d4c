/*
 * Collects candidate registry entries for a cleaner by walking fixed key paths under
 * HKEY_LOCAL_MACHINE, HKEY_CURRENT_USER and each selected user hive under HKEY_USERS, with one
 * public method per scan category. Each search opens a key through Utils.VSOpenKey, hands it to a
 * search helper that fills a list local to that search, then passes the list to the caller's
 * listItems through one of the Fill helpers and clears it. Most searches are started with
 * Task.Run and never awaited, so every method except the synchronous part of ScanSystemStartup
 * returns while searches may still be running, and items reach listItems in no fixed order. The
 * user hives come from m_sUserSIDsToScan, trimmed by Utils.TrimUserIDSeparators and expanded by
 * Utils.ScanTempKeys, and several categories also read the matching "_Classes" hive of each user.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using DalnoLia.Utils;
using System.Drawing.Imaging;
using System.Threading.Tasks;

using static DalnoLia.Utils.Utils;
namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// Scans Category: System startup.
        /// 
        /// The user hives are scanned on worker threads.
        ///</summary>
        ///<!-- 2.2.0 added '_Classes' subkey to HKEY_USERS -->
        public void ScanSystemStartup(List<RegistryGridItem> listItems)
        {
            // Machine-wide startup entries are gathered here on the calling thread, before any
            // task starts; the list is handed to listItems only at the very end, after the
            // per-user tasks have been launched.
            List<RegistryGridItem> listTmp = new List<RegistryGridItem>();

            // All nine HKLM calls pass the same argument set and differ only in the key path, so a
            // new startup location is added by copying one call and changing the path string.
            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine, 
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false, true), null, listTmp,
                null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            // Wow6432Node is the registry view used by 32-bit programs on 64-bit Windows, so Run,
            // RunOnce and RunOnceEx are each read twice, once per view, to catch entries written
            // by either kind of program.
            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", false, true), null, 
                listTmp, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            // RunServices and RunServicesOnce are read in the native view only; no Wow6432Node
            // counterpart is listed for them here or in the per-user tasks.
            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunServices", false, true), null, listTmp,
                null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            // Like every call in this method, this one appends to the same listTmp, so items from
            // all nine machine paths end up in one list in the order the calls run.
            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunServicesOnce", false, true), null, listTmp,
                null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            // RunOnce is read with the same arguments as Run; nothing in this method treats
            // one-time entries differently from permanent ones.
            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", false, true), null, listTmp,
                null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnce", false, true), null,
                listTmp, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            // The Policies\Explorer\Run path is scanned here as a startup location; ScanAppPaths
            // reads the same path again with a different category and number argument, so an entry
            // there can be reported by both scans.
            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\\Run", false, true), null,
                listTmp, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            // RunOnceEx closes the machine-wide block; the order of these calls only sets the
            // order of items in listTmp and has no other effect.
            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx", false, true), null,
                listTmp, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx", false, true), null,
                listTmp, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                ScanCategories.escUndefined, null, null, false);

            // -->
            foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
            {
                // C# gives each foreach iteration its own userSubKey variable, so this lambda keeps
                // the user key of its own iteration even though the task may run after the loop
                // has moved on. The task is not awaited, so the method can return before it
                // finishes.
                Task.Run(() =>
                {
                    // listFound belongs to this task alone, so the nine searches write into a list
                    // no other thread touches; the shared listItems is touched only through the
                    // FillStartupListItems call at the end of the task.
                    List<RegistryGridItem> listFound = new List<RegistryGridItem>();

                    // Run
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // The user path is built by plain concatenation: a userSubKey of "S-1-5-21-X"
                    // gives "S-1-5-21-X\SOFTWARE\Microsoft\Windows\CurrentVersion\Run" relative to
                    // HKEY_USERS, so userSubKey must not end in a backslash.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // RunServices
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunServices", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // Same nine-path list as the machine block above, with identical arguments, so
                    // a change to one block usually has to be repeated in the other two.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunServicesOnce", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // RunOnce
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // The 32-bit view of the user's RunOnce key is read inside the same task as
                    // the native view, so both land in listFound together.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnce", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // Policies + RunOnceEx
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\\Run", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // RunOnceEx is read last for the user hive; once it returns, listFound holds
                    // every startup item found for this one user.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // This is the ninth and last search of the first per-user task; the hand-off
                    // below follows it directly.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // Each user task hands its own list over as soon as its searches end, so the
                    // items of different users interleave in listItems according to which task
                    // finishes first. This method uses FillStartupListItems throughout, while the other
                    // scans use FillListItems or their own helpers.
                    this.FillStartupListItems(listFound, listItems);
                    // Clearing after the hand-off empties only the local list, which is dropped
                    // when the task ends.
                    listFound.Clear();
                });

                // A second task per user reads the same nine startup paths under the hive named by
                // userSubKey with "_Classes" appended, so each selected user costs two tasks running
                // side by side.
                Task.Run(() =>
                {
                    List<RegistryGridItem> listFound = new List<RegistryGridItem>();

                    // RUN
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // In this task the "_Classes" suffix is followed by two backslash characters
                    // in the literal, unlike the single separator used in ScanAppPaths, so the
                    // resulting path string differs between the two methods.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);
                    //  RUNSERVICE
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunServices", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);
                    // The arguments match the first user task exactly; only the hive prefix
                    // changes, so both tasks tag their items the same way.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunServicesOnce", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);
                    // RUNONCE
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);
                    // Wow6432Node RunOnce under the "_Classes" hive; if the key cannot be opened,
                    // the outcome depends on what VSOpenKey returns and how SearchRecursivePath
                    // treats it.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnce", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);
                    // POLICIES + RUNONCEEX
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\\Run", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);
                    // RunOnceEx follows the Policies path here just as in the native user block,
                    // keeping the three blocks in the same order.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);
                    // Last search of the "_Classes" task; all nine results sit in this task's own
                    // listFound.
                    this.SearchRecursivePath(Utils.VSOpenKey(
                    Registry.Users, userSubKey + "_Classes\\\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\RunOnceEx", false, true), null,
                    listFound, null, "", 1, false, true, -1, -1, false, false, null, true, "", false,
                    ScanCategories.escUndefined, null, null, false);

                    // Hand-off for the "_Classes" hive, independent of the first task of the same
                    // user, so either may reach listItems first.
                    this.FillStartupListItems(listFound, listItems);
                    // Only the task-local list is emptied; listItems is not touched here.
                    listFound.Clear();
                });
            } // end foreach
            // <--

            // Add found Items
            this.FillStartupListItems(listTmp, listItems);
            // The machine-wide items are handed over only after every user task has been started,
            // so they may arrive before, between or after the per-user items.
            listTmp.Clear();
        }

        /// <summary>
        /// Scans Category: Windows application paths and invalid application paths.
        ///
        /// All processes in this category are threaded.
        ///</summary>
        ///<!-- 2.2.0 added '_Classes' subkey to HKEY_USERS -->
        public void ScanAppPaths(List<RegistryGridItem> listItems)
        {
            // Search for item in HKEY_LOCAL_MACHINE\SOFTWARE\Classes\Applications
            Task.Run(() =>
            {
                // Each task in this method creates its own list, so the only data shared between
                // tasks is listItems, which is reached solely through FillListItems.
                List<RegistryGridItem> listTmp = new();
                // SearchAppPaths, not SearchRecursivePath, handles the Applications key; it
                // receives the key, the target list and fixed values false, -1, null and true.
                this.SearchAppPaths(Utils.VSOpenKey(
                Registry.LocalMachine, @"SOFTWARE\Classes\Applications", false, true), listTmp, false, -1, null, true);
                // FillListItems is the hand-off used by every task of this method, in contrast
                // to FillStartupListItems in ScanSystemStartup.
                this.FillListItems(listTmp, listItems);
                // The list is cleared after hand-off and then discarded with the task.
                listTmp.Clear();
            });

            // Search for item in HKEY_LOCAL_MACHINE/SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths
            Task.Run(() =>
            {
                // Machine-wide App Paths run in a task of their own, in parallel with the
                // Applications key above.
                List<RegistryGridItem> listTmp = new();
                // Same SearchAppPaths arguments as the Applications search; only the key path
                // differs.
                this.SearchAppPaths(Utils.VSOpenKey(
                Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", false, true), listTmp, false, -1, null, true);
                this.FillListItems(listTmp, listItems);
                listTmp.Clear();
            });

            // Search for item in HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows/HTML Help
            Task.Run(() =>
            {
                // HTML Help is walked with SearchRecursivePath rather than SearchAppPaths, using
                // the same argument set as the startup keys in ScanSystemStartup.
                List<RegistryGridItem> listTmp = new();
                this.SearchRecursivePath(Utils.VSOpenKey(
                Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\HTML Help", false, true), null, listTmp, null, "",
                1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
                // HTML Help items are handed over in their own batch, separate from the
                // application path batches.
                this.FillListItems(listTmp, listItems);
                listTmp.Clear();
            });

            // Search for item in HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows NT/CurrentVersion/*
            Task.Run(() =>
            {
                // Fonts and AppCompatFlags\Layers share one task and one list, so their items are
                // handed over together in a single batch.
                List<RegistryGridItem> listTmp = new();
                // Fonts uses the argument set of the startup scans: 1, then false, true.
                this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", false, true), null, listTmp,
                null, "", 1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

                // Layers differs from the Fonts call only in the two flags after the 1, passing
                // true, false instead of false, true; the per-user HTML Help, Fonts and Layers
                // searches below all use this true, false pairing.
                this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", false, true),
                null, listTmp, null, "", 1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

                // A single hand-off covers both Fonts and Layers results.
                this.FillListItems(listTmp, listItems);
                listTmp.Clear();
            });

            // Application paths of the current user and of every scanned user
            foreach (string subKey in new[] { @"SOFTWARE\Classes\Applications", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths" })
            {
                // For each of the two application path keys, one task reads HKEY_CURRENT_USER and
                // one task per selected user reads HKEY_USERS; subKey is a fresh variable per
                // foreach iteration, so each lambda keeps its own path.
                Task.Run(() =>
                {
                    // Local list for the current user's copy of this subKey only.
                    List<RegistryGridItem> listTmp = new();
                    // The same SearchAppPaths arguments are used as for the machine-wide keys.
                    this.SearchAppPaths(Utils.VSOpenKey(Registry.CurrentUser, subKey, false, true), listTmp, false, -1, null, true);
                    // Each current-user batch is handed over on its own, one per subKey.
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });

                // This inner loop runs once per application path key, so with two keys and three
                // users it starts six user tasks plus the two HKCU tasks above.
                foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
                {
                    // userSubKey and subKey are both captured; each task sees the pair from its own
                    // iterations.
                    Task.Run(() =>
                    {
                        // One list holds both the plain and the "_Classes" hive results for this
                        // user and key.
                        List<RegistryGridItem> listTmp = new();
                        // Path built as userSubKey, a backslash, then subKey, relative to HKEY_USERS.
                        this.SearchAppPaths(Utils.VSOpenKey(Registry.Users,
                        userSubKey + "\\" + subKey, false, true), listTmp, false, -1, null, true);

                        // The "_Classes" hive of the same user is read into the same list, so its
                        // items follow the plain hive items in one batch.
                        this.SearchAppPaths(Utils.VSOpenKey(Registry.Users,
                        userSubKey + "_Classes\\" + subKey, false, true), listTmp, false, -1, null, true);

                        // Add found Items
                        this.FillListItems(listTmp, listItems);
                        // Local list cleared; the user's combined results have already gone
                        // through FillListItems.
                        listTmp.Clear();
                    });
                }
            }

            // HTML Help of the current user and of every scanned user
            {
                // subKey is declared inside a plain block so each category below can reuse the
                // name without clashing with the loop variable of the application path loop.
                string subKey = @"SOFTWARE\Microsoft\Windows\HTML Help";
                // The current user's HTML Help is read with the true, false flag pairing, unlike
                // the machine-wide HTML Help call, which uses false, true.
                Task.Run(() =>
                {
                    // Task-local list, as everywhere in this method.
                    List<RegistryGridItem> listTmp = new();
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.CurrentUser, subKey, false, true), null, listTmp, null, "",
                    1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
                    // Current-user HTML Help items go out as their own batch.
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });

                // One task per selected user reads both that user's hive and its "_Classes" hive.
                foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
                {
                    // Each task captures this iteration's userSubKey and the block-level subKey,
                    // which no code changes after it is set.
                    Task.Run(() =>
                    {
                        // Shared by the two searches that follow for this user.
                        List<RegistryGridItem> listTmp = new();
                        // Plain user hive first, same arguments as the HKCU call above.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users,
                        userSubKey + "\\" + subKey, false, true), null, listTmp, null, "",
                        1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

                        // Then the "_Classes" hive, appended to the same list.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users,
                        userSubKey + "_Classes\\" + subKey, false, true), null, listTmp, null, "",
                        1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

                        // Add found Items
                        this.FillListItems(listTmp, listItems);
                        // The two hives of this user have been handed over as one batch.
                        listTmp.Clear();
                    });
                }
            }

            // Fonts of the current user and of every scanned user
            {
                // Same layout as the HTML Help block: one HKCU task, then one task per user
                // covering the plain and "_Classes" hives.
                string subKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
                // Current-user Fonts run with the true, false pairing, while the machine-wide
                // Fonts call uses false, true.
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    // Only this subKey under HKEY_CURRENT_USER is searched in this task.
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.CurrentUser, subKey, false, true), null, listTmp, null, "",
                    1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });

                // The user list is re-read from m_sUserSIDsToScan for every category, so a change
                // to that field while this method runs can give later categories a different set
                // of users.
                foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
                {
                    Task.Run(() =>
                    {
                        List<RegistryGridItem> listTmp = new();
                        // Plain hive of this user.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users,
                        userSubKey + "\\" + subKey, false, true), null, listTmp, null, "",
                        1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

                        // "_Classes" hive of this user, same list.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users,
                        userSubKey + "_Classes\\" + subKey, false, true), null, listTmp, null, "",
                        1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

                        // Add found Items
                        this.FillListItems(listTmp, listItems);
                        // This user's Fonts items have already been handed over by now.
                        listTmp.Clear();
                    });
                }
            }

            // AppCompatFlags\Layers of the current user and of every scanned user
            {
                // AppCompatFlags\Layers follows the same pattern; together with the machine-wide
                // call earlier, Layers is read under HKLM, HKCU and each user's two hives.
                string subKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
                // Current-user Layers task.
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    // Same arguments as the per-user Layers searches below.
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.CurrentUser, subKey, false, true), null, listTmp, null, "",
                    1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });

                // One task per user for Layers, covering both of that user's hives.
                foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
                {
                    Task.Run(() =>
                    {
                        List<RegistryGridItem> listTmp = new();
                        // Plain hive first.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users,
                        userSubKey + "\\" + subKey, false, true), null, listTmp, null, "",
                        1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

                        // "_Classes" hive second, into the same list.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users,
                        userSubKey + "_Classes\\" + subKey, false, true), null, listTmp, null, "",
                        1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);

                        // Add found Items
                        this.FillListItems(listTmp, listItems);
                        // Local list cleared after the hand-off.
                        listTmp.Clear();
                    });
                }
            }

            // Invalid application paths without search patterns
            {
                // From here on the searches pass -1 where the earlier ones pass 1, and
                // ScanCategories.escInvalid_applications_paths instead of escUndefined, so these
                // items carry their own category.
                string subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run";
                // Machine-wide copy of the Policies Explorer Run key; the null fourth argument is
                // what the block heading calls no search patterns.
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    // The false, true pairing returns here, as in the startup scans.
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine, subKey, false, true), null, listTmp, null, "",
                    -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });
                // Current-user copy, in a parallel task.
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    // Same arguments as the HKLM call; only the root differs.
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.CurrentUser, subKey, false, true), null, listTmp, null, "",
                    -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });

                // For this category only the plain user hive is read; no "_Classes" search is
                // made.
                foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
                {
                    // One task per user, capturing this iteration's userSubKey.
                    Task.Run(() =>
                    {
                        List<RegistryGridItem> listTmp = new();
                        // Single search per user, so the batch holds only this hive's items.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users, userSubKey + "\\" + subKey, false, true), null, listTmp, null, "",
                        -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                        // Handed over as soon as this user's search ends.
                        this.FillListItems(listTmp, listItems);
                        listTmp.Clear();
                    });
                }
            }

            // Invalid application paths in SOFTWARE\Microsoft\.NETFramework
            {
                // The .NETFramework and VisualStudio blocks differ from the Policies block only in
                // subKey and in passing a pattern list instead of null.
                string subKey = @"SOFTWARE\Microsoft\.NETFramework";
                // The pattern list is created once and captured by every task of this block, which
                // only pass it on; the code shown here never changes it after creation.
                List<string> patterns = new List<string> { "HKLM", "HKCU" };
                // Machine-wide .NETFramework search.
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    // patterns goes in the fourth argument, where all earlier calls pass null.
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine, subKey, false, true), null, listTmp, patterns, "",
                    -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });
                // Current-user .NETFramework search, sharing the same patterns instance.
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.CurrentUser, subKey, false, true), null, listTmp, patterns, "",
                    -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });

                // As with the Policies block, only the plain hive of each user is read here.
                foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
                {
                    Task.Run(() =>
                    {
                        List<RegistryGridItem> listTmp = new();
                        // Per-user search with the shared pattern list.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users, userSubKey + "\\" + subKey, false, true), null, listTmp, patterns, "",
                        -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                        this.FillListItems(listTmp, listItems);
                        listTmp.Clear();
                    });
                }
            }

            // Invalid application paths in SOFTWARE\Microsoft\VisualStudio
            {
                // Second pattern-based block; it creates its own list with the same two entries
                // rather than reusing the one above, because that one is scoped to the
                // .NETFramework block.
                string subKey = @"SOFTWARE\Microsoft\VisualStudio";
                // Captured by the three kinds of task below.
                List<string> patterns = new List<string> { "HKLM", "HKCU" };
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    // Machine-wide VisualStudio search, tagged as invalid application paths.
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.LocalMachine, subKey, false, true), null, listTmp, patterns, "",
                    -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    // Current-user VisualStudio search.
                    this.SearchRecursivePath(Utils.VSOpenKey(Registry.CurrentUser, subKey, false, true), null, listTmp, patterns, "",
                    -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                    this.FillListItems(listTmp, listItems);
                    listTmp.Clear();
                });

                // Per-user VisualStudio tasks; once this loop ends, ScanAppPaths returns while any
                // of its tasks may still be running.
                foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
                {
                    Task.Run(() =>
                    {
                        List<RegistryGridItem> listTmp = new();
                        // Plain user hive only, with the shared patterns.
                        this.SearchRecursivePath(Utils.VSOpenKey(Registry.Users, userSubKey + "\\" + subKey, false, true), null, listTmp, patterns, "",
                        -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_applications_paths, null, null, false);
                        this.FillListItems(listTmp, listItems);
                        listTmp.Clear();
                    });
                }
            }
        }

        /// <summary>
        /// Scans Category: Empty subkeys.
        ///
        /// All processes in this category are threaded.
        /// 
        ///</summary>
        public void ScanEmptyKeys(List<RegistryGridItem> listItems)
        {
            // HKCU\SOFTWARE
            Task.Run(() =>
            {
                // Each root gets its own task and list; found items go through
                // FillEmptyKeyListItems, a hand-off used only by this category.
                List<RegistryGridItem> listTmp = new();
                // SearchForEmptyKeys takes only the opened key and the list, so nothing here
                // limits how far it goes.
                this.SearchForEmptyKeys(Utils.VSOpenKey(Registry.CurrentUser,
                "SOFTWARE", false, true), listTmp);
                // Handed over when this root's search ends, independently of the other roots.
                this.FillEmptyKeyListItems(listTmp, listItems);
                listTmp.Clear();
            });
            // HKCU\SOFTWARE\WOW6432Node
            Task.Run(() =>
            {
                // The 32-bit view of HKCU SOFTWARE is searched in a separate task started from the
                // WOW6432Node path itself.
                List<RegistryGridItem> listTmp = new();
                this.SearchForEmptyKeys(Utils.VSOpenKey(Registry.CurrentUser,
                "SOFTWARE\\WOW6432Node", false, true), listTmp);
                this.FillEmptyKeyListItems(listTmp, listItems);
                listTmp.Clear();
            });

            // HKLM\SOFTWARE
            Task.Run(() =>
            {
                // Machine-wide SOFTWARE, in parallel with the user roots.
                List<RegistryGridItem> listTmp = new();
                this.SearchForEmptyKeys(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE", false, true), listTmp);
                this.FillEmptyKeyListItems(listTmp, listItems);
                listTmp.Clear();
            });

            // HKLM\SOFTWARE\WOW6432Node
            Task.Run(() =>
            {
                // Machine-wide WOW6432Node, in its own task.
                List<RegistryGridItem> listTmp = new();
                this.SearchForEmptyKeys(Utils.VSOpenKey(Registry.LocalMachine,
                "SOFTWARE\\WOW6432Node", false, true), listTmp);
                this.FillEmptyKeyListItems(listTmp, listItems);
                listTmp.Clear();
            });

            // HKEY_USERS\...
            foreach (string userSubKey in Utils.ScanTempKeys(Utils.TrimUserIDSeparators(m_sUserSIDsToScan)))
            {
                // Two tasks per selected user, one per view; the "_Classes" hives are not searched
                // in this category.
                Task.Run(() =>
                {
                    // Task-local list for this user's SOFTWARE key.
                    List<RegistryGridItem> listTmp = new();
                    this.SearchForEmptyKeys(Utils.VSOpenKey(Registry.Users,
                    userSubKey + "\\SOFTWARE", false, true), listTmp);
                    this.FillEmptyKeyListItems(listTmp, listItems);
                    listTmp.Clear();
                });

                // Second task for the same user, reading the WOW6432Node view.
                Task.Run(() =>
                {
                    List<RegistryGridItem> listTmp = new();
                    this.SearchForEmptyKeys(Utils.VSOpenKey(Registry.Users,
                    userSubKey + "\\SOFTWARE\\WOW6432Node", false, true), listTmp);
                    this.FillEmptyKeyListItems(listTmp, listItems);
                    listTmp.Clear();
                });
            } // end foreach
        }

        /// <summary>
        /// Scans Category: Invalid CLSIDS.
        ///
        /// All processes in this category are threaded.
        /// </summary>
        public void ScanInvalidCLSIDs(bool bAddToList, List<RegistryGridItem> listItems)
        {
            // Read once before any task starts, so all six tasks get the same list reference; if
            // pathsToCheck is null, what happens depends on SearchRecursiveForCLSIDs.
            List<string> pathsToCheck = Locator.PathsToCheck;

            // Check CLSIDs for path validity
            // ------------------------------
            Task.Run(() =>
            {
                // Six tasks follow, one per root and layout: for HKLM and then HKCU, WOW6432Node
                // under Classes, Classes under WOW6432Node, and plain Classes.
                List<RegistryGridItem> listTmp = new();
                // The same argument set is used for each of the six roots: pathsToCheck, the list,
                // 3, true, "", null, then a flag, false and null.
                this.SearchRecursiveForCLSIDs(Utils.VSOpenKey(Registry.LocalMachine,
                @"SOFTWARE\WOW6432Node\Classes\CLSID", false, true), pathsToCheck,
                listTmp, 3, true, "", null, true, false, null);
                // When bAddToList is false the search still runs in full, but its items are never
                // handed to listItems and are dropped by the Clear below.
                if (bAddToList)
                {
                    this.FillMarkedListForCLSIDs(listTmp, listItems);
                }
                // Runs whether or not the items were handed over.
                listTmp.Clear();
            });

            // The second 32-bit layout, with WOW6432Node below Classes instead of above it.
            Task.Run(() =>
            {
                List<RegistryGridItem> listTmp = new();
                // Passes true in the eighth position, like the other WOW6432Node roots.
                this.SearchRecursiveForCLSIDs(Utils.VSOpenKey(Registry.LocalMachine,
                @"SOFTWARE\Classes\WOW6432Node\CLSID", false, true), pathsToCheck,
                listTmp, 3, true, "", null, true, false, null);
                if (bAddToList)
                {
                    this.FillMarkedListForCLSIDs(listTmp, listItems);
                }
                listTmp.Clear();
            });

            // Native machine-wide CLSID key.
            Task.Run(() =>
            {
                List<RegistryGridItem> listTmp = new();
                // Only the two plain Classes\CLSID roots pass false in the eighth position; all
                // four WOW6432Node roots pass true.
                this.SearchRecursiveForCLSIDs(Utils.VSOpenKey(Registry.LocalMachine,
                @"SOFTWARE\Classes\CLSID", false, true), pathsToCheck,
                listTmp, 3, true, "", null, false, false, null);
                // Same bAddToList gate as in every task of this method.
                if (bAddToList)
                {
                    this.FillMarkedListForCLSIDs(listTmp, listItems);
                }
                listTmp.Clear();
            });

            // The same three layouts are repeated under HKEY_CURRENT_USER; users under HKEY_USERS
            // are not scanned in this category.
            Task.Run(() =>
            {
                List<RegistryGridItem> listTmp = new();
                this.SearchRecursiveForCLSIDs(Utils.VSOpenKey(Registry.CurrentUser,
                @"SOFTWARE\WOW6432Node\Classes\CLSID", false, true), pathsToCheck,
                listTmp, 3, true, "", null, true, false, null);
                if (bAddToList)
                {
                    this.FillMarkedListForCLSIDs(listTmp, listItems);
                }
                listTmp.Clear();
            });

            // Current user, WOW6432Node below Classes.
            Task.Run(() =>
            {
                List<RegistryGridItem> listTmp = new();
                this.SearchRecursiveForCLSIDs(Utils.VSOpenKey(Registry.CurrentUser,
                @"SOFTWARE\Classes\WOW6432Node\CLSID", false, true), pathsToCheck,
                listTmp, 3, true, "", null, true, false, null);
                if (bAddToList)
                {
                    this.FillMarkedListForCLSIDs(listTmp, listItems);
                }
                listTmp.Clear();
            });

            // Current user, native Classes\CLSID, again with false in the eighth position.
            Task.Run(() =>
            {
                List<RegistryGridItem> listTmp = new();
                // Mirrors the HKLM native call on the current-user root.
                this.SearchRecursiveForCLSIDs(Utils.VSOpenKey(Registry.CurrentUser,
                @"SOFTWARE\Classes\CLSID", false, true), pathsToCheck,
                listTmp, 3, true, "", null, false, false, null);
                if (bAddToList)
                {
                    this.FillMarkedListForCLSIDs(listTmp, listItems);
                }
                listTmp.Clear();
            });
        }

        /// <summary>
        /// Scans Category: Shell extensions, browser helper objects and browser extensions.
        ///
        /// Looking for entries that point to CLSIDs that no longer exist.
        ///
        /// All processes in this category are threaded.
        /// </summary>
        public void ScanInvalidExtensions(List<RegistryGridItem> listItems)
        {
            // Shell extensions and browser helper objects
            Task.Run(() =>
            {
                // Three roots share one task and one list here, so their items reach listItems as
                // a single batch through FillMarkedListForCLSIDs.
                List<RegistryGridItem> listTmp = new();
                // Every call passes the same this.listCLSIDs field, false, 3, null and 0; only the
                // root and path change.
                this.SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Registry.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\Ext", false, true), listTmp, this.listCLSIDs, false, 3, null, 0);
                // Machine-wide Ext key in the same batch as the current user's.
                this.SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Registry.LocalMachine,
                    @"Software\Microsoft\Windows\CurrentVersion\Ext", false, true), listTmp, this.listCLSIDs, false, 3, null, 0);
                // Browser Helper Objects are read machine-wide only.
                this.SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Registry.LocalMachine,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects", false, true), listTmp, this.listCLSIDs, false, 3, null, 0);

                // Add items
                this.FillMarkedListForCLSIDs(listTmp, listItems);
                // Cleared after the single hand-off for the three roots.
                listTmp.Clear();
            });

            // Internet Explorer extensions and explorer bars
            Task.Run(() =>
            {
                // The second task runs in parallel with the first and also reads this.listCLSIDs;
                // neither task writes to that field in the code shown here.
                List<RegistryGridItem> listTmp = new();
                // Internet Explorer extensions, machine-wide.
                this.SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Registry.LocalMachine,
                    @"SOFTWARE\Microsoft\Internet Explorer\Extensions", false, true), listTmp, this.listCLSIDs, false, 3, null, 0);
                // Current-user extensions, added to the same list.
                this.SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Registry.CurrentUser,
                    @"SOFTWARE\Microsoft\Internet Explorer\Extensions", false, true), listTmp, this.listCLSIDs, false, 3, null, 0);
                // Explorer Bars are read machine-wide only, as are Browser Helper Objects.
                this.SearchRecursiveAndMarkWholeFirstKey(Utils.VSOpenKey(Registry.LocalMachine,
                    @"SOFTWARE\Microsoft\Internet Explorer\Explorer Bars", false, true), listTmp, this.listCLSIDs, false, 3, null, 0);

                // Add items
                this.FillMarkedListForCLSIDs(listTmp, listItems);
                // Both tasks end with a hand-off and Clear; the method itself has already returned
                // by then.
                listTmp.Clear();
            });
        }
    }
}
