namespace Dradetor
{
  public partial class Layout
  {
    /// <summary>The size and margin of the sheet the layout is nested on.</summary>
    public void SetSheetSize(float width, float height, Margin2 margin)
    {
      Width = width;
      Height = height;
      SheetMargin = margin;
    }

    /// <summary><see cref="SetSheetSize(float, float, Margin2)"/> with the margin of a Flux layout.</summary>
    public void SetSheetSize(float width, float height, Flux.API.Margin2 margin) => SetSheetSize(width, height, new Margin2(margin));
  }
}
