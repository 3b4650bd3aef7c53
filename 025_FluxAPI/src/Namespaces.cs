// Namespaces that files of this library name in using directives; the types they held are
// reached through Flux and Flux.API.

namespace mf
{
}

namespace Flux.NC
{
}

namespace Flux.Base
{
}

namespace Flux.Dwg
{
}

namespace Flux.S3
{
}

namespace Flux.Desktop
{
}

namespace Flux.Shell
{
}

namespace Flux.DocIO
{
}

namespace Flux.Options
{
}

namespace Sheaf.DataModel
{
}
