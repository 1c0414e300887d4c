using Microsoft.Win32;
using DalnoLia;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

using static DalnoLia.Utils.Utils;
namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// Fills in the display name, type and description for each local result and adds it to
        /// listItems unless it is excluded or whitelisted. bChecked is always cleared, so nothing
        /// starts out selected.
        /// </summary>
        private void ___addResultToList(List<RegistryGridItem> arLocalResults, List<RegistryGridItem> listItems)
        {
            if (bCancelScan)
            {
                return;
            }
            for (int i = 0; i < arLocalResults.Count; i++)
            {
                RegistryGridItem ri = arLocalResults[i];
                try
                {
                    ri.bChecked = false;
                    // Value-level items show "key | value". Key-level items, which have an empty
                    // strValueName, show only the key path.
                    if (arLocalResults[i].strValueName.Length > 0)
                    {
                        ri.Name = arLocalResults[i].strRegKeyPath + " | " + arLocalResults[i].strValueName;
                    }
                    else
                    {
                        ri.Name = arLocalResults[i].strRegKeyPath;
                    }

                    ri.strTypeResName = "COM and ActiveX missing components/invalid paths";
                    // The English text serves as the resource key. A key not found in the
                    // application resources gives a null strType.
                    ri.strType = (string)System.Windows.Application.Current.Resources[ri.strTypeResName];
                    ri.strDescriptionResName = "Invalid registrations of COM and ActiveX components where file and related data is missing.";
                    ri.strDescription = (string)System.Windows.Application.Current.Resources[ri.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, ri, true))
                    {
                        continue;
                    }

                    // The whitelist only applies while bExcludeWindowsDefaults is set. The exclude list always applies.
                    if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(ri))
                    {
                        continue;
                    }

                    listItems.Add(ri);
                }
                catch (Exception e)
                {
                    Utils.appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + e.Message + "\n" + e.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }
    }
}
