namespace Flux
{
}
