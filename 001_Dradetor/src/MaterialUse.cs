namespace Dradetor;

/// <summary>Whether stock data can go: a material, raw material or sheet is in use while parts or
/// layouts name it.</summary>
public static class MaterialUseExtensions
{
    public static bool IsInUse(this RawMaterial rm)
        => DB.Query<Id>("SELECT TOP 1 ID FROM Parts WHERE RM={0}", rm.Name) > 0
        || DB.Query<Id>("SELECT TOP 1 ID FROM Layouts WHERE RM={0}", rm.Name) > 0;

    public static bool IsInUse(this Material mtl)
        => DB.Query<Id>("SELECT TOP 1 ID FROM Parts WHERE Material={0}", mtl.Name) > 0
        || mtl.RawMaterials.Any(x => x.IsInUse());

    public static bool AnyInUse(this IEnumerable<Sheet> sheets)
        => DB.Query<Id>("SELECT TOP 1 ID FROM Layouts WHERE SheetID IN ({0})", sheets.Select(x => x.ID).ToList()) > 0;
}
