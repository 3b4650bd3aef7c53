namespace Flux;

public interface IThumbnailsSource
{
    /// <summary> Publish a property set shared by all pages. May be null </summary>
    object MakePropertySet();

    /// <summary> Number of thumbnails to be rendered </summary>
    int Count { get; }

    /// <summary> Publish flags describing how the render device is to be handled. </summary>
    RIPicture.ERender Flags { get; }

    /// <summary> Render one thumbnail on <paramref name="render"/> device given the properties from MakePropertySet and <paramref name="bound"/>. </summary>
    void Render(IPageDevice render, RIThumbnails tns, Bound2 bound, object props, int index);

    /// <summary> Notify that rendering has completed. </summary>
    void EndRender();
}
