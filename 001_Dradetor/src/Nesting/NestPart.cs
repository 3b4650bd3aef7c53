using Flux.API;

namespace Dradetor.Nesting
{
}
