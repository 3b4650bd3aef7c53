/*
 * Splits a nine-way direction into its horizontal and vertical parts, tests enum flags and single
 * bits, and reads the SemanticsAttribute attached to an enum member.
 */
namespace Dradetor; 

using System;

public static partial class EnumExtensions {
	/// <summary>
	/// Treats the value as a cell in a grid three wide. The column (value mod 3) gives W for 0, E
	/// for 2 and Nil for the middle; e.g. 5 gives 2, so E.
	/// </summary>
	public static EDir9 Horizontal( this EDir9 dir ) {
		switch ( (int)dir % 3 ) {
			case 0: return EDir9.W;
			case 2: return EDir9.E;
			default: return EDir9.Nil;
			}
		}

	/// <summary>
	/// The row (value / 3) gives N for 0, S for 2 and Nil for any other row; e.g. 5 gives 1, so
	/// Nil.
	/// </summary>
	public static EDir9 Vertical( this EDir9 dir ) {
		switch ( (int)dir / 3 ) {
			case 0: return EDir9.N;  
			case 2: return EDir9.S;  
			default: return EDir9.Nil;
			}
		}

	public static bool IsNull(this Str str) 
		=> str == Str.Nil;

	//--------------------------------------------------------------------

	public static bool HasFlag( this Enum e, params Enum[] flags) 
		=> flags.Any( f => e.HasFlag(f));


	public static bool IsBit(this Enum e) 
		=> PX.Convert<long>(e).IsBit();

	//--------------------------------------------------------------------
	// Out of Enum. 
	//--------------------------------------------------------------------

	public static ESemantics Semantic(this Enum e) {
		// A value that names no single member finds nothing, so the result is None, as it is for a
		// member without the attribute.
		var members = e.GetType().GetMember( e.ToString() );
		if (members.IsBlank()) return ESemantics.None;
		var attrs = members[0].GetCustomAttributes( typeof(SemanticsAttribute), true);
		if (attrs.IsBlank()) return ESemantics.None;
		return ((SemanticsAttribute)attrs[0]).Value;
		}
	}
