/*
 * Attribute holding either a numeric string ID or a Str; XL translates the ID when positive,
 * otherwise the Str.
 */
namespace Dradetor
{
    public sealed class GroupNomAttribute : Attribute
    {
        public GroupNomAttribute(int n) { StrID = n; }
        public GroupNomAttribute(Str str) => Str = str;

        int StrID { get; set; }
        Str Str { get; set; }
        public string XL()
        {
            if (StrID <= 0)
                return XLator.XL(this.Str);
            return XLator.XL(StrID);
        }
    }
}
