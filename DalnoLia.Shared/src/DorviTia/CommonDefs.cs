/*
 * Defines the numeric codes for registry event kinds and value data kinds used by the registry
 * watcher, plus display text for some of the event kinds.
 */
using System.Collections.Generic;

namespace DorviTia
{
    public partial class CommonDefs
    {
        //must be the same as registry event filter
        public enum eRW_EventTypes
        {
            /// <summary>
            /// Values 0 through 40 follow the order of the Windows kernel REG_NOTIFY_CLASS codes,
            /// so a raw number converts directly. Inserting or renumbering a member would shift the
            /// meaning of every later code.
            /// </summary>
            DeletedKey = 0,
            ValueSet = 1,
            DeletedValue =2,
            SetInformationKey =3,
            RenamedKey=4,
            EnumerateKey = 5,
            EnumerateValueKey = 6,
            QueryKey = 7,
            QueryValueKey = 8,
            QueryMultipleValueKey = 9,
            PreCreateKey = 10,
            PostCreateKey = 11,
            PreOpenKey = 12,
            PostOpenKey = 13,
            KeyHandleClose = 14,
            PostDeleteKey = 15,            
            PostSetValueKey = 16,
            PostDeleteValueKey = 17,
            PostSetInformationKey = 18,
            PostRenameKey = 19,
            PostEnumerateKey = 20,
            PostEnumerateValueKey = 21,
            PostQueryKey = 22,
            PostQueryValueKey = 23,
            PostQueryMultipleValueKey = 24,
            PostKeyHandleClose = 25,
            PreCreateKeyEx = 26,
            PostCreateKeyEx = 27,
            PreOpenKeyEx = 28,
            PostOpenKeyEx = 29,
            PreFlushKey = 30,
            PostFlushKey = 31,
            PreLoadKey = 32,
            PostLoadKey = 33,
            PreUnLoadKey = 34,
            PostUnLoadKey = 35,
            PreQueryKeySecurity = 36,
            PostQueryKeySecurity = 37,
            PreSetKeySecurity = 38,
            PostSetKeySecurity = 39,
            CallbackContextCleanup = 40
        }

        public enum eRW_ValueDataTypes
        {
            /// <summary>
            /// Numbers match the Win32 registry type constants from REG_NONE (0) through REG_QWORD
            /// (11), so a raw type code converts directly.
            /// </summary>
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
            QWord = 11,
            // The names the registry watcher reads the driver's type codes under.
            eRW_GEN_BINARY_SHELL = None,
            eRW_STRING = String,
            eRW_EXPAND_STRING = ExpandableString,
            eRW_BINARY = Binary,
            eRW_UINT32 = DWord,
            eRW_UINT32_BIG_ENDIAN = DWordBigEndian,
            eRW_STRING_LINK = Link,
            eRW_MULTI_STRING = MultiString,
            eRW_BINARY_RESOURCE_LIST = ResourceList,
            eRW_BINARY_ALIAS = FullResourceDescriptor,
            eRW_UINT64 = QWord,
            // No registry type recorded.
            RT_UNKNOWN = -1
        }

        /// <summary>
        /// Covers only the first ten event types and the four create variants, which share the text
        /// "Created Key". Looking up any other type, such as PostOpenKey, with the indexer throws
        /// KeyNotFoundException, so use TryGetValue for arbitrary events.
        /// </summary>
        public static Dictionary<eRW_EventTypes, string> dictEventTypeToLangString = new Dictionary<eRW_EventTypes, string>
        {
            { eRW_EventTypes.DeletedKey, "Deleted Key" },
            { eRW_EventTypes.ValueSet, "Value Set" },
            { eRW_EventTypes.DeletedValue, "Deleted Value" },
            { eRW_EventTypes.SetInformationKey, "Set Information Key" },
            { eRW_EventTypes.RenamedKey, "Renamed Key" },
            { eRW_EventTypes.EnumerateKey, "Enumerate Key" },
            { eRW_EventTypes.EnumerateValueKey, "Enumerate Value Key" },
            { eRW_EventTypes.QueryKey, "Query Key" },
            { eRW_EventTypes.QueryValueKey, "Query Value Key" },
            { eRW_EventTypes.QueryMultipleValueKey, "Query Multiple Value Key" },
            { eRW_EventTypes.PreCreateKey, "Created Key" },
            { eRW_EventTypes.PostCreateKey, "Created Key" },
            { eRW_EventTypes.PreCreateKeyEx, "Created Key" },
            { eRW_EventTypes.PostCreateKeyEx, "Created Key" },
        };

        public static string vfd = "AtcAH8N1";


    }
}
