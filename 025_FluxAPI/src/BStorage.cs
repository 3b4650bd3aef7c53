/*
 * Maps the inner hierarchy of cell items onto matching API wrappers for grippers, furniture,
 * regrip stations and storage. BCellItem.Wrap dispatches on the inner object's runtime type, and
 * BGripper.Wrap and BStorage.Wrap dispatch again one level down, so a wrapped item comes back as
 * its most specific wrapper type. Each wrapper passes the same inner object up through its
 * constructors, so Q and the typed Q2 or Q3 fields all refer to it, which keeps hashing and
 * equality consistent. Static members such as All and Get look up inner objects and wrap them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux.API;

public class BCellItem {
	internal readonly Flux.BCellItem Q;
	protected internal BCellItem(Flux.BCellItem q) { Q = q; }
	/// <summary>
	/// The cases are tried from top to bottom. An inner type that matches none of them throws
	/// instead of producing a bare BCellItem.
	/// </summary>
	[return: NotNullIfNotNull(nameof(q))]
	internal static BCellItem Wrap(Flux.BCellItem q) => q switch {
		null => null,
		Flux.BGripper qq => BGripper.Wrap(qq),
		Flux.BFurniture qq => BFurniture.Wrap(qq),
		Flux.BRegripStn qq => BRegripStn.Wrap(qq),
		Flux.BStorage qq => BStorage.Wrap(qq),
		_ => throw new Exception($"Unmapped type {q.GetType().FullName}")
	};

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is BCellItem p && p.Q.Equals(this.Q);

	public int Id => Q.Id;
	public string Name => Q.Name;
	/// <summary>
	/// Builds a new Size3 from the inner size on every read.
	/// </summary>
	public Size3 Size => new(Q.Size);
}

public class BRegripStn : BCellItem {
	internal readonly Flux.BRegripStn Q2;
	protected internal BRegripStn(Flux.BRegripStn q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BRegripStn Wrap(Flux.BRegripStn q) => q is not null ? new BRegripStn(q) : null;

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	public override bool Equals(object obj) => obj is BRegripStn p && p.Q.Equals(this.Q);

	public float Payload => Q2.Payload;
	public bool Right => Q2.Right;

	/// <summary>
	/// Looks up the inner station by id and wraps it, and a null lookup result gives null.
	/// </summary>
	public static BRegripStn Get(int id) => Wrap(Flux.BRegripStn.Get(id));
}

public class BDispenser : BStorage {
	internal readonly Flux.BDispenser Q3;
	/// <summary>
	/// The q passed in goes up through BStorage to BCellItem, so Q, Q2 and Q3 all hold this same
	/// dispenser.
	/// </summary>
	protected internal BDispenser(Flux.BDispenser q) : base(q) { Q3 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BDispenser Wrap(Flux.BDispenser q) => q is not null ? new BDispenser(q) : null;

	public override string ToString() => Q3.ToString();
	public override int GetHashCode() => Q3.GetHashCode();
	public override bool Equals(object obj) => obj is BDispenser p && p.Q.Equals(this.Q);

	public float Lift => Q3.Lift;
}

public class BGripper : BCellItem {
	internal readonly Flux.BGripper Q2;
	protected internal BGripper(Flux.BGripper q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BGripper Wrap(Flux.BGripper q) => q switch {
		null => null,
		Flux.BJawGrip qq => BJawGrip.Wrap(qq),
		Flux.BCupGrip qq => BCupGrip.Wrap(qq),
		_ => throw new Exception($"Unmapped type {q.GetType().FullName}")
	};

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	public override bool Equals(object obj) => obj is BGripper p && p.Q.Equals(this.Q);
	public float Weight => Q2.Weight;
}

public class BCupGrip : BGripper {
	internal readonly Flux.BCupGrip Q3;
	protected internal BCupGrip(Flux.BCupGrip q) : base(q) { Q3 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BCupGrip Wrap(Flux.BCupGrip q) => q is not null ? new BCupGrip(q) : null;

	public override string ToString() => Q3.ToString();
	public override int GetHashCode() => Q3.GetHashCode();
	public override bool Equals(object obj) => obj is BCupGrip p && p.Q.Equals(this.Q);
	/// <summary>
	/// Converts every cup position into a new Point2 array on each read, so replacing elements of
	/// the returned array does not reach the inner gripper.
	/// </summary>
	public Point2[] CupPos => Q3.CupPos.Select(a => new Point2(a)).ToArray();
	/// <summary>
	/// Unlike CupPos, this array is not rebuilt here; it is returned as the inner property gives
	/// it.
	/// </summary>
	public string[] CupType => Q3.CupType;
	public float DZCup => Q3.DZCup;
	public float Radius => Q3.Radius;
	public float ZCup => Q3.ZCup;

	/// <summary>
	/// Wraps the whole inner list into an array at the moment of reading, so later changes to the
	/// inner list only show up on another read.
	/// </summary>
	public static BCupGrip[] All => Flux.BCupGrip.All.Select(Wrap).ToArray();
	public static BCupGrip Get(string name) => Wrap(Flux.BCupGrip.Get(name));
	/// <summary>
	/// Writes the inner cup gripper to the given file.
	/// </summary>
	public void SaveAs(string file) => Q3.SaveAs(file);
}

public class BJawGrip : BGripper {
	internal readonly Flux.BJawGrip Q3;
	protected internal BJawGrip(Flux.BJawGrip q) : base(q) { Q3 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BJawGrip Wrap(Flux.BJawGrip q) => q is not null ? new BJawGrip(q) : null;

	public override string ToString() => Q3.ToString();
	public override int GetHashCode() => Q3.GetHashCode();
	public override bool Equals(object obj) => obj is BJawGrip p && p.Q.Equals(this.Q);
	/// <summary>
	/// Unlike BCupGrip.All, this is lazy. The inner list is wrapped again on every enumeration,
	/// which creates fresh wrappers each time.
	/// </summary>
	public static IEnumerable<BJawGrip> All => Flux.BJawGrip.All.Select(Wrap);
	/// <summary>
	/// Builds a new Point3 on every read.
	/// </summary>
	public Point3 GripPt => new(Q3.GripPt);
	public float Height => Q3.Height;
	public float Length => Q3.Length;
	public float Width => Q3.Width;

	/// <summary>
	/// Looks up the inner gripper by name, and a null result from that lookup gives null.
	/// </summary>
	public static BJawGrip Get(string name) => Wrap(Flux.BJawGrip.Get(name));
}

public class BFurniture : BCellItem {
	internal readonly Flux.BFurniture Q2;
	protected internal BFurniture(Flux.BFurniture q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BFurniture Wrap(Flux.BFurniture q) => q is not null ? new BFurniture(q) : null;

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	public override bool Equals(object obj) => obj is BFurniture p && p.Q.Equals(this.Q);

	/// <summary>
	/// This is also lazy, so each enumeration re-reads the inner list and wraps it anew.
	/// </summary>
	public static IEnumerable<BFurniture> All => Flux.BFurniture.All.Select(Wrap);
}

public class BStorage : BCellItem {
	internal readonly Flux.BStorage Q2;
	protected internal BStorage(Flux.BStorage q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BStorage Wrap(Flux.BStorage q) => q switch {
		null => null,
		Flux.BDispenser qq => BDispenser.Wrap(qq),
		Flux.BPallet qq => BPallet.Wrap(qq),
		_ => throw new Exception($"Unmapped type {q.GetType().FullName}")
	};

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	public override bool Equals(object obj) => obj is BStorage p && p.Q.Equals(this.Q);

	/// <summary>
	/// Builds a new Bound2 from the inner floor on every read.
	/// </summary>
	public Bound2 Floor => new(Q2.Floor);
	public float FloorHeight => Q2.FloorHeight;

	/// <summary>
	/// Each item goes through BStorage.Wrap during enumeration, so an unmapped inner storage type
	/// throws partway through iterating.
	/// </summary>
	public static IEnumerable<BStorage> All => Flux.BStorage.All.Select(Wrap);
	/// <summary>
	/// Forwards to the inner static Flush. The wrappers here hold no cached state of their own.
	/// </summary>
	public static void Flush() => Flux.BStorage.Flush();
}
