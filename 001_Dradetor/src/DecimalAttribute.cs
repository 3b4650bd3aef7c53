/*
 * Attribute recording a number of decimals for an enum, property or field.
 */
namespace Dradetor
{
  [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field)]
  public class DecimalAttribute : Attribute
  {
    public readonly int Decimals;
    public DecimalAttribute(int d)
    {
      Decimals = d;
    }
  }
}
