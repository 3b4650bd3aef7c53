namespace Dradetor.Nesting
{
}
