// Namespaces the files import whose types this program no longer uses; declared so the imports resolve.
namespace PaxCore.UI.Machines { }
namespace XFrame { }
namespace Flux.UC { }
