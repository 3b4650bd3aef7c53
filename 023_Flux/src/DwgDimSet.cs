/*
 * Holds dimension styling values: arrow and text sizes, font, decimal counts, offset and
 * extension.
 */
namespace Flux
{
   [Used]
   public class DwgDimSet
   {
      public float ArrowSize;
      public string Fontname;
      public int LinDecimals;
      public int AngDecimals;
      public float Offset;
      public float Extend;
      public float TxtSize;
   }
}
