/*
 * Holds one shared character constant, the right-arrow symbol.
 */
namespace Excel.Cmd;

public static class Sym
{
    public const char RightArrow = '⭢';
}
