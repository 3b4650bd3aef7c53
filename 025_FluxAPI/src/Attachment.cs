/*
 * Wraps a core attachment and exposes its data, file name and flags read-only. Text, hashing and
 * equality all defer to the wrapped object, so two wrappers of one attachment compare equal.
 */
using System.Collections.Immutable;

namespace Flux.API;

public class Attachment
{
	internal readonly Flux.Attachment Q;

	protected internal Attachment(Flux.Attachment q)
	{
		Q = q;
	}

	internal static Attachment? Wrap(Flux.Attachment? q)
	{
		if (q != null)
		{
			return new Attachment(q);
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

	public override bool Equals(object? obj)
	{
		return obj is Attachment attachment && ((object)attachment.Q).Equals((object)Q);
	}

	public ImmutableArray<byte> Data => Q.Data.ToIArrayFast();

	public bool ExportNC => Q.ExportNC;

	public string File => Q.File;

	public bool Link => Q.Link;
}
