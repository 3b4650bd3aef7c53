/*
 * Bend calculations driven by material thickness: the die V range, suggested die width and punch
 * radius, and the bend radius factor. It also provides BendStaples for one bend, taken either from
 * a part or from a material with its name and part id.
 */
namespace Flux;

public interface IBendCalc
{
    void GetDieVRange(double thickness, out int min, out int max);

    double SuggestDieWidth(double thickness, double radius, double interiorAngle);

    double SuggestPunchRadius(double thickness);

    /// <summary>
    /// It is ratio from punch radius. So, e.g., Bend radius = punch_radius * BendRadiusFactor
    /// </summary>
    double GetBendRadiusFactor(double thickness, double interiorAngle);

    BendStaples GetBendStaples(Part part, double thick, double bendLen, double bendAngle,
        double punchR, double punchA, double dieV, double dieR,double dieAngleD, EBendKind kind);

    BendStaples GetBendStaples(Material material, string matlName, Guid partGuid, double thick, double bendLen, double bendAngle,
        double punchR, double punchA, double dieV, double dieR, double dieAngleD, EBendKind kind);
}
