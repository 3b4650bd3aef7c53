using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux;

/// <summary>
/// One cutting step of a layout: the entity it works on, the cut configuration it follows, and its
/// own settings overrides. Laser steps (LaserStep), punch steps (PunchStep) and step groups derive
/// from it.
/// </summary>
public abstract class CutStep : ISheafSite, ISheafEditListener, INotifyPropChanged
{
	protected ESFlags mFlags;
	PropChangedHandler mPCHandler;
	Dictionary<SH, object> mSHDict;

	public Entity2 Entity;
	public CutConfig Config;

	/// <summary>The next step on the same entity (the chain a step collection keeps per entity).</summary>
	public CutStep Next;

	/// <summary>This step and the ones chained after it through Next.</summary>
	public IEnumerable<CutStep> Ns
	{
		get
		{
			for (var s = this; s != null; s = s.Next)
				yield return s;
		}
	}

	/// <summary>
	/// A setting of a configuration changed: a step under that configuration which does not
	/// override the setting itself is made dirty.
	/// </summary>
	public virtual void SettingModified(SH sh, CutConfig config)
	{
		if (config == Config && (mSHDict == null || !mSHDict.ContainsKey(sh)))
			Dirty();
	}

	protected CutStep(Entity2 ent, CutConfig config)
	{
		Entity = ent;
		Config = config;
	}

	/// <summary>For filtering/copying.</summary>
	protected CutStep()
	{
	}

	public ESFlags Flags
	{
		get => mFlags;
		set => mFlags = value;
	}

	public bool IsSelected
	{
		get => (mFlags & ESFlags.Selected) != 0;
		set => mFlags = value ? mFlags | ESFlags.Selected : mFlags & ~ESFlags.Selected;
	}

	public bool IsFullCut => (mFlags & ESFlags.FullCut) != 0;

	public abstract Point2 Start { get; }
	public abstract Point2 End { get; }
	public abstract Bound2 Bound { get; }
	public abstract Bound2 HeadBound { get; }
	public abstract Bound2 GetBound(Matrix2 xfm);
	public abstract double DistTo(Point2 pt);
	public abstract void Dirty();
	public abstract void AccumulateEst(EstAccumulator eacc);

	/// <summary>Reverses the step direction; with really false it only asks whether it can.</summary>
	public virtual bool Flip(bool really) => false;

	public virtual bool Crossing(Bound2 b, Matrix2 xfm = null) => GetBound(xfm).Intersects(b);

	public virtual void GenCode(ICodeGenerator cg)
	{
	}

	public virtual void Dump(TextWriter tw, int flags) => tw.WriteLine(ToString());

	/// <summary>
	/// A copy of this step on another entity, under another configuration (this one's when null):
	/// fields are copied, the settings overrides are copied too, and no watcher is carried over.
	/// Derived steps deepen the copy where they hold mutable objects.
	/// </summary>
	public virtual CutStep Clone(Entity2 ent, CutConfig config = null)
	{
		var c = (CutStep)MemberwiseClone();
		c.Entity = ent;
		c.Config = config ?? Config;
		c.mSHDict = mSHDict == null ? null : new Dictionary<SH, object>(mSHDict);
		c.mPCHandler = null;
		c.mFlags &= ~ESFlags.Selected;
		return c;
	}

	/// <summary>A copy of this step on the same entity under another configuration.</summary>
	public CutStep Clone(CutConfig config) => Clone(Entity, config);

	public virtual bool IsMarking => false;
	public virtual bool IsWirejointed => false;
	public virtual bool HasVaporizationStep => false;
	public virtual bool ModifiedWhileRouting => false;
	public virtual Point2 LabelPoint => Bound.Center;

	public virtual IEnumerable<(Pline, EContourType)> GetToolingPlines()
	{
		yield break;
	}

	public virtual IEnumerable<(Pline, NestContour.EType)> GetNestingPlines()
	{
		yield break;
	}

	int mEntityUID = -1;

	/// <summary>Drops the entity link (keeping its id) before the step is stored apart from its drawing.</summary>
	internal virtual void DelinkEntity()
	{
		if (Entity != null)
			mEntityUID = Entity.UID;
		Entity = null;
	}

	/// <summary>Restores the entity link from the map of entity ids.</summary>
	internal virtual void RelinkEntity(Dictionary<int, Entity2> entMap)
	{
		if (mEntityUID >= 0 && entMap.TryGetValue(mEntityUID, out var ent))
			Entity = ent;
	}

	/// <summary>
	/// Same kind of step on the same entity with the same settings overrides; with ignoreAutos the
	/// automatically set flags do not count.
	/// </summary>
	public virtual bool IsIdentical(CutStep other, bool ignoreAutos = false)
	{
		if (other == null || other.GetType() != GetType() || other.Entity != Entity || other.Config != Config)
			return false;
		var mask = ignoreAutos ? ~(ESFlags.Selected | ESFlags.AutoJointOnLayout) : ~ESFlags.Selected;
		if ((mFlags & mask) != (other.mFlags & mask))
			return false;
		var a = mSHDict;
		var b = other.mSHDict;
		if ((a?.Count ?? 0) != (b?.Count ?? 0))
			return false;
		return a == null || a.All(kv => b.TryGetValue(kv.Key, out var v) && Equals(v, kv.Value));
	}

	/// <summary>Copies this step's settings overrides to another step.</summary>
	public virtual void CopySettingsTo(CutStep other)
	{
		other.mSHDict = mSHDict == null ? null : new Dictionary<SH, object>(mSHDict);
	}

	public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
	{
		BA.PWatch(ref mPCHandler, handler, file, line);
	}

	public void PUnwatch(PropChangedHandler handler)
	{
		BA.PUnwatch(ref mPCHandler, handler);
	}

	public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

	#region ISheafSite
	public virtual string SHName => GetType().Name;

	Dictionary<SH, object> ISheafSite.SHDict
	{
		get => mSHDict;
		set => mSHDict = value;
	}

	public virtual ISheafSite SHParent => Config;

	public virtual void OnSheafModified(SH name) => Dirty();
	#endregion
}

/// <summary>Raised when a step is added to (removed false) or removed from a step collection.</summary>
public delegate void ChildrenChanged<T>(IStepCollection sender, T child, bool removed);
