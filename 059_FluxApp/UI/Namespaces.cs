// Namespaces the main window and the scaler name in their using directives; nothing of theirs is
// used by this program.
namespace Backstage { }
namespace Whistler { }
namespace Bend { }
namespace Flux.Loader { }
namespace Flux.StackCAM { }
namespace Flux.UI.Designs.Render { }
namespace Flux.API.CircuitDesigns { }
