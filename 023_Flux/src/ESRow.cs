using System.Xml.Serialization;
using System.Xml.Schema;
using System.Diagnostics.CodeAnalysis;

namespace Flux
{
	/// <summary>
	/// Punch and Die come first as tool-in rows; members below Machine are not all defined in the
	/// TBS table, as the inline comments note.
	/// </summary>
	public enum ESRow: int
	{
		Punch,      // tool-in row
		Die,		// tool-in row
		Gauge,

        Machine,    // tbs table only
        ACB,
        BendAid,
        SSTable,
        Clamp,
        Robot,
        Gripper,
        Cell,
        Part,

        Flange,     // other-motion in simulation, not defined in TBS
        FGauge,
        BlankHolder,

        Blade,      // punchless die, sfb TBS

        FACB,       // other-motion in simulation, not defined in TBS
        
        PartHandling // added for simulation
    }
}
