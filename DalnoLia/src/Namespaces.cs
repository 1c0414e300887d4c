// Namespaces that files of this program import while none of the types they use lives there;
// they are declared empty so that those using lines compile.
namespace RRC.ScanFrameworkData { }
namespace RRC_Common { }
namespace RRC_Common.JsonPref { }
namespace UnicodeRegistry { }
namespace DalnoLia.Enums { }
namespace DalnoLia.Windows { }
namespace DorviTia.Enums { }
namespace DorviTia.Utilities { }
namespace DorviTia.Misc { }
namespace DorrilixRegCleaner.Native { }
namespace DorriLix_Common.comClasses { }
namespace DalnoLia.ObjectsEasy { }
namespace DalnoLia.CtrlGrid { }
namespace DalnoLia.DataModelRoot { }
namespace DalnoLia.Classes { }
namespace DalnoLia.Update { }
