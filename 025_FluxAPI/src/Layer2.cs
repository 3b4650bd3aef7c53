/*
 * Drawing layer wrapper whose properties read and write the engine Flux.Layer2 directly. Colours
 * convert through Color32.Q, and line type and use convert by numeric value between the API and
 * engine enums.
 */
using mf;
using Flux;
using System;

namespace Flux.API;

public class Layer2
{
	/// <summary>
	/// Conversions to the engine enum go by numeric value, so these members must stay in step with
	/// Flux.Layer2.EUse.
	/// </summary>
	public enum EUse
	{
		Unknown,
		Std,
		Aux,
		MBend,
		VBend,
		Inner,
		Outer,
		Mark,
		ApproachMarker,
		SequenceMarker,
		FormCenter,
		FormFootprint,
		Tooling,
		CutTooling,
		Evaporate,
		DotMarking,
		Info
	}

	internal readonly Flux.Layer2 Q;

	public Color32 Color
	{
		get
		{
			return new Color32(Q.Color);
		}
		set
		{
			Q.Color = value.Q;
		}
	}

	public ELType LineType
	{
		get
		{
			return (Flux.API.ELType)Q.LineType;
		}
		set
		{
			Q.LineType = (Flux.ELType)value;
		}
	}

	public string Name
	{
		get
		{
			return Q.Name;
		}
		set
		{
			Q.Name = value;
		}
	}

	public EUse Use
	{
		get
		{
			return (Flux.API.Layer2.EUse)Q.Use;
		}
		set
		{
			Q.Use = (Flux.Layer2.EUse)value;
		}
	}

	public bool Visible
	{
		get
		{
			return Q.Visible;
		}
		set
		{
			Q.Visible = value;
		}
	}

	public Layer2(string name, Color32 color, ELType ltype = ELType.Continuous, EUse use = EUse.Unknown)
	{
		// Use goes through Enum.ToObject, which gives the engine value with the same number even
		// if the engine enum has no such member. The line type is a direct numeric cast.
		Q = new Flux.Layer2(name, color.Q, (Flux.ELType)ltype, (Flux.Layer2.EUse)Enum.ToObject(typeof(Flux.Layer2.EUse), (int)use));
	}

	protected internal Layer2(Flux.Layer2 q)
	{
		Q = q;
	}

	internal static Layer2 Wrap(Flux.Layer2 q)
	{
		if (q != null)
		{
			return new Layer2(q);
		}
		return null;
	}

	public override string ToString()
	{
		return ((object)Q).ToString();
	}

	public override int GetHashCode()
	{
		return ((object)Q).GetHashCode();
	}

	public override bool Equals(object obj)
	{
		// Two layers are equal when the engine layers they wrap are equal.
		return obj is Layer2 layer && ((object)layer.Q).Equals((object)Q);
	}
}
