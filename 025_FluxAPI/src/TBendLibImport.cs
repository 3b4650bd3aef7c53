/*
 * Drives an inner tool-library importer. Load hands the files to it, Save forwards to it, RAImport
 * reads and sets its flag, and the result properties read its current Imported, Updated,
 * Duplicate, Skipped, Unsupported and Failed state. IDToShape and ShapeToID convert between a
 * shape id and a name through the inner type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux.API;

public class TBendLibImport {
	internal readonly Flux.TBendLibImport Q;
	protected internal TBendLibImport(Flux.TBendLibImport q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static TBendLibImport Wrap(Flux.TBendLibImport q) => q is not null ? new TBendLibImport(q) : null;

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is TBendLibImport p && p.Q.Equals(this.Q);

	public TBendLibImport() => Q = new Flux.TBendLibImport();

	/// <summary>
	/// Each result list is rebuilt with fresh wrappers from the inner importer on every read, so it
	/// reflects the importer at that moment and edits to the returned list are not kept.
	/// </summary>
	public List<BTool> Duplicate => Q.Duplicate.Select(BTool.Wrap).ToList();
	/// <summary>
	/// Unlike the tool lists, this dictionary is not rebuilt here; it is returned as the inner
	/// property gives it.
	/// </summary>
	public Dictionary<string, string> Failed => Q.Failed;
	public List<BTool> Imported => Q.Imported.Select(BTool.Wrap).ToList();
	public List<BTool> Skipped => Q.Skipped.Select(BTool.Wrap).ToList();
	public List<BTool> Unsupported => Q.Unsupported.Select(BTool.Wrap).ToList();
	public List<BTool> Updated => Q.Updated.Select(BTool.Wrap).ToList();
	public bool RAImport { get => Q.RAImport; set => Q.RAImport = value; }
	public List<BTool> Tools => Q.Tools.Select(BTool.Wrap).ToList();
	public static string IDToShape(int id) => Flux.TBendLibImport.IDToShape(id);
	public void Load(string[] files) => Q.Load(files);
	public void Save() => Q.Save();
	public static int ShapeToID(string name) => Flux.TBendLibImport.ShapeToID(name);
}
