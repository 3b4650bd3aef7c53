using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Flux;

/// <summary>
/// Base of a part's 3D process technologies (BendTech, FoldTech, TrimTech): the owning part and
/// the property-change notification the views watch.
/// </summary>
public abstract class Tech : INotifyPropChanged
{
	protected Part mOwner;
	PropChangedHandler mPCHandler;

	/// <summary>For loading.</summary>
	protected Tech()
	{
	}

	protected Tech(Part owner)
	{
		mOwner = owner;
	}

	public virtual Part Owner
	{
		get => mOwner;
		set => mOwner = value;
	}

	/// <summary>Set when the process changed since the part was last saved.</summary>
	public bool Dirty;

	/// <summary>The NC programs and reports generated last; null until generated.</summary>
	protected List<ProgOutput> _outputs;

	public IReadOnlyList<ProgOutput> Outputs => _outputs ?? (IReadOnlyList<ProgOutput>)Array.Empty<ProgOutput>();

	/// <summary>The machine this process is made for.</summary>
	public Machine Machine { get; set; }

	/// <summary>For loading: the machine is saved by its id.</summary>
	string MachineIdStr { set => Machine = Machine.Get(value); }

	/// <summary>The sheet thickness of the owning part.</summary>
	public double Thickness => mOwner?.Thickness ?? double.NaN;

	int mLastUID;

	/// <summary>A new id for an operation of this tech, unique within it.</summary>
	public int GetNextUID() => ++mLastUID;

	/// <summary>True while the owning part renders its thumbnail.</summary>
	public bool Thumbnailing { get; internal set; }

	public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
	{
		BA.PWatch(ref mPCHandler, handler, file, line);
	}

	public void PUnwatch(PropChangedHandler handler)
	{
		BA.PUnwatch(ref mPCHandler, handler);
	}

	public void PFire(EProp prop)
	{
		if (DeferDepth > 0) { if (!Deferred.Contains(prop)) Deferred.Add(prop); }
		else mPCHandler.Fire(this, prop);
	}

	/// <summary>Open DeferTechNotify scopes and the notifications they hold back.</summary>
	internal int DeferDepth;
	internal readonly List<EProp> Deferred = new();
}
