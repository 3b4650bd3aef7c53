// Stand-in for MetaCAM's COM type library (the MetaCAMLib interop assembly): the enumerations of
// entity types, segment and part property codes and tool patterns that callers pass as numbers.
namespace MetaCAMLib
{
	public enum MCtEntityType { mcPlineType = 1 }

	/// <summary>Entity type codes (GetEntityType).</summary>
	public enum SEG_TYPE { SEG_TYPE_TEXT = 4 }

	/// <summary>Segment properties of a polyline (GetSegProp).</summary>
	public enum MCtSegProps { mcSegPropsStartX = 0, mcSegPropsStartY = 1, mcSegPropsEndX = 2, mcSegPropsEndY = 3 }

	public enum MCtPatternType { mcToolPatternNone = 0 }

	/// <summary>Numeric part properties (GetNumericProp): 11 size in X, 12 size in Y, 30 tooled bend lines.</summary>
	public enum propIndex { PART_W = 11, PART_BENDLINES = 30 }

	public enum EPartProp { PART_CUST_PART_NUM = 2, PART_OAL = 11 }

	/// <summary>String part properties (GetStringProp).</summary>
	public enum IE_PART_STRING { IE_PART_FILENAME_NOEXT = 1 }
}
