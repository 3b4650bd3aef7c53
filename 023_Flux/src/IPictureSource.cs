/*
 * Renders a picture, optionally using a property set it creates.
 */
namespace Flux;

public interface IPictureSource
{
    object MakePropertySet();           // may be null

    RIPicture.ERender Flags { get; }

    void Render(IPageDevice render, RIPicture pic, object? props);
}
