/*
 * Exposes an inner tool library through the API: its identity, its tools and its inventory. It
 * also offers static calls that find tools, fetch a library by id, and install or uninstall
 * libraries by id, all forwarded to the inner library type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux.API;

public class BToolLibrary {
	internal readonly Flux.BToolLibrary Q;
	protected internal BToolLibrary(Flux.BToolLibrary q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BToolLibrary Wrap(Flux.BToolLibrary q) => q is not null ? new BToolLibrary(q) : null;

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is BToolLibrary p && p.Q.Equals(this.Q);

	public int Id => Q.Id;
	public string Name => Q.Name;
	/// <summary>
	/// Builds a new list of fresh wrappers on every read, so adding to or removing from it changes
	/// nothing in the library. Use DeleteTool to remove a tool.
	/// </summary>
	public List<BTool> Tools => Q.Tools.Select(BTool.Wrap).ToList();
	public int Version => Q.Version;
	/// <summary>
	/// Setting null passes null on to the inner library.
	/// </summary>
	public BToolList Inventory { get => BToolList.Wrap(Q.Inventory); set => Q.Inventory = value?.Q; }

	public bool DeleteTool(BTool tool) => Q.DeleteTool(tool?.Q);

	/// <summary>
	/// Searches through the inner library type, and a null result comes back as null.
	/// </summary>
	public static BTool FindTool(Guid id) => BTool.Wrap(Flux.BToolLibrary.FindTool(id));
	public static BTool FindTool(string name) => BTool.Wrap(Flux.BToolLibrary.FindTool(name));

	/// <summary>
	/// evenIfNotInstalled is passed unchanged to the inner lookup, and a null result gives null.
	/// </summary>
	public static BToolLibrary Get(int idTS, bool evenIfNotInstalled = false)
		=> Wrap(Flux.BToolLibrary.Get(idTS, evenIfNotInstalled));

	/// <summary>Install a specific tool library by its ID</summary>
	public static void Install(int id) => Flux.BToolLibrary.Install(id);
	/// <summary>Uninstall a specific tool library by its ID</summary>
	public static void Uninstall(int id, bool deleteFolder) => Flux.BToolLibrary.Uninstall(id, deleteFolder);
}
