namespace Flux.API
{
    // This enumeration describes the type of cut: cut all the way through (Cut) or simply mark the metal (Mark)
    public enum ECut : short
    {
        Cut,
        Vaporize,
        Mark,
        DotMark,
    }
}
