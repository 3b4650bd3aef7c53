/*
 * Attribute naming an item by numeric string ID or Str; XL translates the ID when positive, else
 * the Str value.
 */
namespace Dradetor
{
    public sealed class NomAttribute : Attribute
    {
        public Str Str { get; private set; }
        public NomAttribute(int n) => StrID = n;
        public NomAttribute(Str str) => Str = str;

        int StrID { get; set; }
        public string XL()
        {
            if (StrID <= 0)
                return XLator.XL(Str);
            return XLator.XL(StrID);
        }
    }
}
