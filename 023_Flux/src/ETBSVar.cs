using System.Xml.Serialization;
using System.Xml.Schema;

namespace Flux
{
	/// <summary>
	/// The order must stay fixed because positions are used as the underlying values.
	/// </summary>
	public enum ETBSVar
    {
        IInsideBendAngleUnloaded,   // unbent inside angle of bendset
        Force,                      // punch force
        PunchDisplacement,          // depth of punch penetration into die
        BendDeduction,              // bend allowance caused by one bend
        BendDeductionDIN,           // bend allowance per DIN
        SpringbackAngle,
        SpringbackPunchDispacement, // used for angle compensation, SpringbackAngle convert to SpringbackPunchDispacement
        InnerRadius,
        OuterRadius,
        BendDeductionEdge,
        BendDeductionEdgeDIN,
	}
}
