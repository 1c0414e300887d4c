namespace DorviTia
{
    using System.Collections.Generic;
    public class CommonDefs
    {
        /// <summary>
        /// Registry-watcher event kinds; numbering starts at 0 and each following member adds one,
        /// so inserting a member shifts every later value.
        /// </summary>
        public enum eRW_EventTypes
        {
            DeletedKey = 0,
            ValueSet,
            DeletedValue,
            SetInformationKey,
            RenamedKey,
            EnumerateKey,
            EnumerateValueKey,
            QueryKey,
            QueryValueKey,
            QueryMultipleValueKey,
            PreCreateKey,
            PostCreateKey,
            PreOpenKey,
            PostOpenKey,
            KeyHandleClose,
            PostDeleteKey,
            PostSetValueKey,
            PostDeleteValueKey,
            PostSetInformationKey,
            PostRenameKey,
            PostEnumerateKey,
            PostEnumerateValueKey,
            PostQueryKey,
            PostQueryValueKey,
            PostQueryMultipleValueKey,
            PostKeyHandleClose,
            PreCreateKeyEx,
            PostCreateKeyEx,
            PreOpenKeyEx,
            PostOpenKeyEx,
            PreFlushKey,
            PostFlushKey,
            PreLoadKey,
            PostLoadKey,
            PreUnLoadKey,
            PostUnLoadKey,
            PreQueryKeySecurity,
            PostQueryKeySecurity,
            PreSetKeySecurity,
            PostSetKeySecurity,
            CallbackContextCleanup
        }

        /// <summary>
        /// Numbering matches the Windows registry value types, e.g. DWord = 4 and QWord = 11.
        /// </summary>
        public enum eRW_ValueDataTypes
        {
            None = 0,
            String = 1,
            ExpandableString = 2,
            Binary = 3,
            DWord = 4,
            DWordBigEndian = 5,
            Link = 6,
            MultiString = 7,
            ResourceList = 8,
            FullResourceDescriptor = 9,
            ResourceRequirementsList = 10,
            QWord = 11
        };


        /// <summary>
        /// Display text for event kinds; all four create variants share "Created Key", and kinds
        /// without an entry here throw on indexer lookup, so use TryGetValue.
        /// </summary>
        public static Dictionary<eRW_EventTypes, string> dictEventTypeToLangString = new() {
            { eRW_EventTypes.DeletedKey, @"Deleted Key" } ,
            { eRW_EventTypes.ValueSet, @"Value Set" } ,
            { eRW_EventTypes.DeletedValue, @"Deleted Value" } ,
            { eRW_EventTypes.SetInformationKey, @"Set Information Key" } ,
            { eRW_EventTypes.RenamedKey, @"Renamed Key" } ,
            { eRW_EventTypes.EnumerateKey, @"Enumerate Key" } ,
            { eRW_EventTypes.EnumerateValueKey, @"Enumerate Value Key" } ,
            { eRW_EventTypes.QueryKey, @"Query Key" } ,
            { eRW_EventTypes.QueryValueKey, @"Query Value Key" } ,
            { eRW_EventTypes.QueryMultipleValueKey, @"Query Multiple Value Key" } ,
            { eRW_EventTypes.PreCreateKey, @"Created Key" } ,
            { eRW_EventTypes.PostCreateKey, @"Created Key" } ,
            { eRW_EventTypes.PreCreateKeyEx, @"Created Key" } ,
            { eRW_EventTypes.PostCreateKeyEx, @"Created Key" }
        };

        // 2.2.5.0
        public static string vfd = @"AtcAH8N1";
    
    }
}
