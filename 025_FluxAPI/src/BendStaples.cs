/*
 * Public copy of the inner bend staples values. The internal constructor copies all seven float
 * and bool fields by value, so later changes to the source do not reach this copy.
 */
extern alias B;
using Flux;
using B::Flux;

namespace Flux.API {
public struct BendStaples {
    public float Force;
    public float Deduction;
    public float BendStroke;
    public float SpringbackD;
    public float ActualRadius;
    public bool Custom;
    public bool DINFormula;

    internal BendStaples(B::Flux.BendStaples staples) {
        this.Force = staples.Force;
        this.Deduction = staples.Deduction;
        this.BendStroke = staples.BendStroke;
        this.SpringbackD = staples.SpringbackD;
        this.ActualRadius = staples.ActualRadius;
        this.Custom = staples.Custom;
        this.DINFormula = staples.DINFormula;
    }
}

}
