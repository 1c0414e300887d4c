/*
 * Filters a batch of scan results for invalid COM and ActiveX registrations and appends the kept
 * items to the caller's list. Each item is unchecked, named from its key path and value name, and
 * given a type and description looked up in application resources. It is then dropped if it
 * matches the exclude list, or the whitelist when defaults are excluded.
 */
using Microsoft.Win32;
using DalnoLia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using static DalnoLia.Utils.Utils;
namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        private void AddResultsToList(List<RegistryGridItem> arLocalResults, List<RegistryGridItem> listItems)
        {
            // Once a scan is cancelled, nothing from this batch is added.
            if (bCancelScan)
            {
                return;
            }
            for (int i = 0; i < arLocalResults.Count; i++)
            {
                RegistryGridItem item = arLocalResults[i];
                try
                {
                    item.bChecked = false;
                    // For example, path "HKCR\CLSID\{x}" with value "InprocServer32" gives
                    // "HKCR\CLSID\{x} | InprocServer32", while an empty value name leaves only the
                    // path.
                    if (arLocalResults[i].strValueName.Length > 0)
                    {
                        item.Name = arLocalResults[i].strRegKeyPath + " | " + arLocalResults[i].strValueName;
                    }
                    else
                    {
                        item.Name = arLocalResults[i].strRegKeyPath;
                    }

                    item.strTypeResName = "COM and ActiveX missing components/invalid paths";
                    item.strType = (string)System.Windows.Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Invalid registrations of COM and ActiveX components where file and related data is missing.";
                    item.strDescription = (string)System.Windows.Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item, true))
                    {
                        continue;
                    }

                    // The whitelist only applies while bExcludeWindowsDefaults is set. The exclude list always applies.
                    if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                    {
                        continue;
                    }

                    listItems.Add(item);
                }
                catch (Exception e)
                {
                    // A failure on one item is logged with the method name and stack trace, and
                    // the loop moves on to the next item.
                    Utils.appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + e.Message + "\n" + e.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }
    }
}
