using System.Collections.Generic;
using DalnoLia.Helper_Dialogs;
using static DalnoLia.Utils.Utils;

namespace RRCsrv
{
    /// <summary>Lists the items that an auto clean removed, titled with the auto clean's name.</summary>
    public class Dlg_Auto_Clean_Details(List<RegistryGridItem> listOperations) : Dlg_List_Details(listOperations)
    {
        public string strAutoCleanName { get => Title; set => Title = value; }
    }
}
