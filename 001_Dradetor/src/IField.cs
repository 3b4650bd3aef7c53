/*
 * Names a field by short, full and Str names, and tags it with an ESemantics kind.
 */
namespace Dradetor
{
    public interface IField
    {
        string Name { get; }
        string FullName { get; }
        Str FName { get; }
        ESemantics Semantics { get; }
    }
}
