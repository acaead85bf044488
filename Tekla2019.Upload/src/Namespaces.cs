// Namespaces that files of this program import without using a type from them.
namespace Tekla2019.Upload.Wizard.Dialogs { }
namespace PluginCore.CrossPlatform { }
namespace PluginCore.Environment { }
namespace PluginCore.Upload.Services { }
namespace PluginCore.Utility { }
namespace PluginCore.Utils { }
namespace PluginCore.WindowsNative { }
namespace RalsaRo.RPC.Messages { }
namespace TeklaShared.Common.Geometry { }
namespace TeklaShared.Interoperability { }
namespace TeklaShared.Types { }
namespace TeklaShared.UI { }
namespace TeklaShared.Upload { }
