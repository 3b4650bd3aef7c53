/*
 * Read-only view of an engine DLDUnfolder.DLDFlex. Each property reads the wrapped object on every
 * call and turns engine polylines, planes and flexes into API wrappers, so array properties return
 * a new array each time. Equality, hashing and text all use the wrapped object, so two wrappers of
 * the same engine object compare equal.
 */
using Flux;
using System;
using System.Linq;

namespace Flux.API;

public class DLDFlex
{
	internal readonly Flux.DLDUnfolder.DLDFlex Q;

	/// <summary>
	/// Null passes through as null rather than becoming an empty array. The other line properties
	/// have no such check and call Select directly on the engine array.
	/// </summary>
	public Pline[] ActualLeewardLines
	{
		get
		{
			Flux.Pline[] actualLeewardLines = Q.ActualLeewardLines;
			if (actualLeewardLines == null)
			{
				return null;
			}
			return actualLeewardLines.Select(Pline.Wrap).ToArray();
		}
	}

	public Pline[] ActualWindwardLines
	{
		get
		{
			Flux.Pline[] actualWindwardLines = Q.ActualWindwardLines;
			if (actualWindwardLines == null)
			{
				return null;
			}
			return actualWindwardLines.Select(Pline.Wrap).ToArray();
		}
	}

	public Pline[] BendLines => Q.BendLines.Select(Pline.Wrap).ToArray();

	public Pline[] BendRegions => Q.BendRegions.Select(Pline.Wrap).ToArray();

	public E3Flex Flex => E3Flex.Wrap(Q.Flex);

	public bool Flip => Q.Flip;

	public DLDPlane Leeward => DLDPlane.Wrap(Q.Leeward);

	public Pline[] LeewardLines => Q.LeewardLines.Select(Pline.Wrap).ToArray();

	public Tuple<double, double> LeftShiftInBendLine => Q.LeftShiftInBendLine;

	public int Step => Q.Step;

	public DLDPlane Windward => DLDPlane.Wrap(Q.Windward);

	public Pline[] WindwardLines => Q.WindwardLines.Select(Pline.Wrap).ToArray();

	public int UID => Q.UID;

	protected internal DLDFlex(Flux.DLDUnfolder.DLDFlex q)
	{
		Q = q;
	}

	/// <summary>
	/// Returns null for null, so optional engine results can be wrapped without a separate check.
	/// </summary>
	internal static DLDFlex Wrap(Flux.DLDUnfolder.DLDFlex q)
	{
		if (q != null)
		{
			return new DLDFlex(q);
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

	/// <summary>
	/// Two wrappers are equal when the engine objects they hold are equal, whether or not they are
	/// the same wrapper.
	/// </summary>
	public override bool Equals(object obj)
	{
		return obj is DLDFlex dLDFlex && ((object)dLDFlex.Q).Equals((object)Q);
	}
}
