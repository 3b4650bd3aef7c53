namespace Flux;

/// <summary>Extensions to type `char`.</summary>
public static class CharExtensions
{
    /// <returns>True iff ch is an ASCII digit.</returns>
    public static bool IsDigit(this char ch) => ch >= '0' && ch <= '9';

    /// <returns>True iff ch is an identifier character: A-Za-z0-9_.</returns>
    public static bool InIdentifier(this char ch) => ch == '_' || ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z';

    /// <returns>True iff `ch' is an identifier start character: A-Za-z_.</returns>
    public static bool IsIdentifierStart(this char ch) => char.IsLetter(ch) || ch == '_';

    /// <returns>Upper-case version of ch</returns>
    public static char ToUpper(this char ch) => char.ToUpper(ch);
}
