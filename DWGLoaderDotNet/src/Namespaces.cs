// Namespaces the loader's files import (using lines) without using a type from them.
namespace RalsaRo.Common { }
namespace RalsaRo.DVG { }
namespace RalsaRo.KML { }
namespace RalsaRo.Settings { }
namespace RalsaRo.Logging { }
namespace RalsaRo.DWG.Utility { }
namespace RalsaRo.DWG.IO { }
namespace DWGLoaderInterface { }
