using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux;

// Contains a list of BendMounts. Owned by a BendTech object.
public class BendSetup : INotifyPropChanged
{
	public const double MCOverhang = 25;
	public readonly int UID;
	private PropChangedHandler mPCHandler;
	private bool _acbNumbered;
	private bool _adapterGapChecked;
	private float _maxStationHeight;
	private List<List<BendMount>> _stations;
	private List<List<BendMount>> _stationGroups;
	private bool _acbColliding;
	private (Collider,BendMount,double,BSensorDisk)[] _acbColliders;
	private float[] mClampPos;
	private ClampProxy[] _clampProxies;
	private DRange[] _clampSpans;
	public const int MaxOverhang = 500;
	private BendTech mOwner;
	private int mOptimizeID;
	private bool? _unevenDies;
	private readonly Dictionary<BendMount, bool> _excessMounts = [];
	private int _anyExcess = -1;
	private double _dieTop = double.NaN;
	private double _punchBottom = double.NaN;
	private DRange _mountSpan = DRange.Empty;
	private BendMachine mBMachine;

	private AList<BendMount> mMounts = [];

	private BendSetup() {}

	public BendSetup(BendTech owner) : this()
	{
		Owner = owner;
		mBMachine = owner.BMachine;
		mMounts.Changed += MountsChanged;
		UID = owner.GetNextSetupUID();
	}

	private BendSetup(BendSetup src) => FX.CopyFields(src, this, 5);

	public BendSetup Clone(BendTech tech)
	{
		var setup = new BendSetup(tech);
		setup.mMounts.AddRange(mMounts.Select(a => a.Clone(setup)));
		return setup;
	}

	public ulong ComputeHash()
	{
		if (BA.Testing) return 0;

		// compute 64-bit hash
		var sw = new StringWriter();
		Dump(sw);
		// Two 32-bit string hashes, one of them over the lowercased dump, fill the high and low
		// halves of the result. string.GetHashCode is randomized per process in .NET, so the value
		// is only comparable within one run.
		var hash0 = (uint)sw.ToString().GetHashCode();
		var hash1 = (uint)sw.ToString().ToLowerInvariant().GetHashCode();
		return ((ulong)hash0 << 32) + hash1;
	}

	public void Dump(TextWriter w)
	{
		if (BMachine.HasPunchClamps && ClampPos.Length > 1)
		{
			w.Write("  Clamp  [");
			// Clamp positions are kept relative to the table centre; adding half the table length
			// writes them from the left end. For example, table 3000 and clamp -1200 is written as
			// 300.
			double dx = BMachine.TableLength / 2;
			w.Write(string.Join(",", ClampPos.Select(a => (a + dx).ToS(2))));
			w.WriteLine("]");
		}

		foreach (var bm in Mounts)
		{
			w.Write("  '{0}'  [", bm.Tool.Name);
			w.Write(string.Join("+", bm.Pieces));
			w.Write("]  X={0}", bm.MountPt.X.ToS(1));
			if (!bm.MountPt.Z.IsZero())
				w.Write("  Z={0}", bm.MountPt.Z.ToS(1));
			if (bm.IsFlipped)
				w.Write("  Flip");
			if (bm.SensorPair != null)
				w.Write("  Disk={0}", bm.SensorPair.NiceName);
			w.WriteLine();
		}
	}

	/// <summary>
	/// Classifies how tool0's station changes when tool replaces it. Replace swaps the tool as is,
	/// AddAdapter puts a holder under the new tool, ChangeAdapter swaps the existing holder,
	/// RemoveAdapter drops it, and Fail means no holder in the list fits.
	/// </summary>
	public EAdapt GetAdaptCode(List<BAdapter> adapters, BTool tool0, BTool tool)
	{
		var bmc = Owner.BMachine;

		var has0 = bmc.CanUse(tool0);
		// The new tool fits the machine directly, so any holder under the old tool is no longer
		// needed.
		if (bmc.CanUse(tool))
			return has0
				? EAdapt.Replace : EAdapt.RemoveAdapter;

		if (tool.IsUpper)
		{
			// punch
			if (tool.TopValency == tool0.TopValency)
				return EAdapt.Replace;
			if (adapters.Any(a => a.CanHold(tool as BPunch)))
				return has0
					? EAdapt.AddAdapter : EAdapt.ChangeAdapter;
		}
		else
		{
			if (tool.BottomValency == tool0.BottomValency)
			{
				if (tool.BottomValency == EBValency.Custom)
				{
					// Custom bottom valencies only match when both dies name the same holder,
					// compared case-insensitively.
					if (tool is BDie w && tool0 is BDie d && !w.CustomHolder.EqualsIC(d.CustomHolder))
						return EAdapt.Fail;
				}

				return EAdapt.Replace;
			}

			if (tool is BDie die)
				return adapters.Any(a => a.CanHold(die)) ? has0 ? EAdapt.AddAdapter : EAdapt.ChangeAdapter : EAdapt.Fail;

			// adapter, altadapter, machine adapter, clamp
			if (adapters.Any(a => a.TopValency == tool.BottomValency))
				return has0
					? EAdapt.AddAdapter : EAdapt.ChangeAdapter;
		}

		return EAdapt.Fail;
	}

	/// <summary>
	/// Find the best adapter out of a list of holders, for a particular punch or die tool.
	/// </summary>
	/// <param name="adapters">Holder choices.</param>
	/// <param name="tool">Tool we're trying to hold.</param>
	/// <returns></returns>
	public BAdapter GetBestAdapter(List<BAdapter> adapters, BTool tool)
	{
		if (tool is BAdapter adapter)
			return adapters.FirstOrDefault(a => a.CanHold(adapter));
		if (tool is BPunch punch)
			return adapters.FirstOrDefault(a => a.CanHold(punch));
		if (tool is BDie die)
			return adapters.FirstOrDefault(a => a.CanHold(die));

		// Tools that are not adapters, punches or dies match a holder purely on valency.
		return adapters.FirstOrDefault(a => a.TopValency == tool.BottomValency);
	}

	// Find a combination of adapters such that the last one can hold the given tool.
	public Queue<BAdapter> GetBestAdapterCombination(List<BAdapter> adapters, BTool tool)
	{
		var renderingProcess = GetBestAdapter(adapters, tool);
		if (renderingProcess == null)
			return null;

		var holders = new Queue<BAdapter> { renderingProcess };
		if (mBMachine.CanUse(renderingProcess))
			return holders;

		// The queue order runs from the holder next to the tool down to the one the machine takes.
		for (int _ = 0; _ < 2; _++)
		{
			renderingProcess = GetBestAdapter(adapters, renderingProcess);
			if (renderingProcess == null)
				return null;
			holders.Add(renderingProcess);
			if (mBMachine.CanUse(renderingProcess))
				return holders;
		}

		return null;
	}

	// True if this setup (config) is (functionally) identical to another.
	public bool IdenticalTo(BendSetup other)
	{
		// Both lists are sorted first, so two setups holding the same mounts in a different list
		// order still compare equal.
		var list = Mounts.Sorted().ToList();
		var otherList = other.Mounts.Sorted().ToList();
		if (list.Count != otherList.Count)
			return false;
		for (int i = 0; i < list.Count; i++)
		{
			var a = list[i];
			var b = otherList[i];
			if (a.Tool != b.Tool || !a.Length.EQ(b.Length) || a.IsFlipped != b.IsFlipped)
				return false;
			if (!a.MountPt.EQ(b.MountPt))
				return false;
		}

		return true;
	}

	public static BendSetup Load(string file)
	{
		using var fs = File.OpenRead(file);
		using var zf = new ZipArchive(fs, ZipArchiveMode.Read);
		return (BendSetup)zf.GetObject("Data");
	}

	public static BendSetup LoadFromBNC(string file, BendTech owner)
	{
		var mach = owner.BMachine;
		var setup = new BendSetup(owner);
		var reader = new BNCReader(file);
		var tools = reader.GetTable("WERKZEUGSTAMM");
		var mounts = reader.GetTable("WERKZEUGGRUPPE");

		// The tool table is read sequentially across all mounts: mount i owns the next nPieces
		// rows. The cursor therefore carries over between mounts and is never reset.
		int rowStep = 0;
		for (int i = 0; i < mounts.Rows.Count; i++)
		{
			double x = mounts[i, 60].ToDouble();
			double z = mounts[i, 70].ToDouble();
			bool flip = mounts[i, 80] == "1";
			int nPieces = mounts[i, 90].ToInt();
			var pieces = new List<BTool.Piece>();
			string pname = "";
			double len = 0;
			for (int j = 0; j < nPieces; j++)
			{
				pname = tools[rowStep, 20];
				int etype = tools[rowStep, 40].ToInt();
				double plen = tools[rowStep, 80].ToDouble();
				string sequence = tools[rowStep, 120];
				string mntBackTool = tools[rowStep, 130];
				pieces.Add(new BTool.Piece((float)plen, (BTool.EPiece)etype));
				len += plen;
				rowStep++;
			}

			// Only the last piece row's name picks the tool, and mounts whose tool is not in the
			// library are dropped silently.
			var tool = BToolLibrary.FindTool(pname);
			if (tool != null)
				setup.Mounts.Add(new BendMount(setup, tool, pieces, Geo.P3(x + (len / 2) - mach.NCXCenter, 0, z), flip));
		}

		// fix upper tools' z positions
		var fixedMounts = new AList<BendMount>();
		foreach (var a in setup.Mounts)
		{
			if (!fixedMounts.Contains(a))
			{
				// Mounts overlapping in X on the same side are restacked from Z zero, highest Z
				// first, each one offset by the height of the one before it. Punches stack
				// downward and dies upward.
				var grp =
					from b in setup.Mounts
					where b.IsUpper == a.Tool.IsUpper && b.XSpan.Overlaps(a.XSpan)
					orderby
					b.MountPt.Z descending
					select b;
				double z = 0;
				foreach (var b in grp)
				{
					var pos = b.MountPt;
					b.MountPt = Geo.P3(pos.X, pos.Y, z);
					z += (b.IsUpper ? -1 : 1) * b.Tool.Height;
				}

				// Every member of a stack is marked as fixed so it is not restacked again when the
				// loop reaches it.
				fixedMounts.AddRange(grp);
			}
		}

		// fix hembloc y positions
		foreach (var a in setup.Mounts)
		{
			if (a.Tool.SplFlavor == BTool.ESplFlavor.HemBlock)
			{
				var a1 = a;
				var die = setup.Mounts.FirstOrDefault(b => b.Tool is BDie && b.MountPt.X.EQ(a1.MountPt.X));
				if (die != null)
				{
					// SplParams[0] being zero puts the hem block on the negative Y side of the die
					// at the same X.
					float hyp = (a.Tool.SplParams[0].IsZero() ? -1 : 1) * ((BDie)die.Tool).HemBlockMountPos;
					a.MountPt = Geo.P3(a.MountPt.X, hyp, die.MountPt.Z);
				}
			}

			if (a.Tool.SplFlavor == BTool.ESplFlavor.ZBendDie)
			{
				var a1 = a;
				var hold = setup.Mounts.FirstOrDefault(b => b.Tool is BAdapter && b.MountPt.X.EQ(a1.MountPt.X));
				if (hold != null)
					a.MountPt = Geo.P3(a.MountPt.X, ((BAdapter)hold.Tool).YShift, a.MountPt.Z);
			}
		}

		return setup;
	}

	public bool MountHasExcess(BendMount bm)
	{
		// Reading HasExcess fills _excessMounts when that cache is stale, so the lookup below sees
		// current values.
		var _ = HasExcess;
		return _excessMounts.SafeGet(bm);
	}

	public void Save(string file)
	{
		// The ZipArchive owns the stream and closes it when it is disposed.
		var fs = new FileStream(file, FileMode.Create);
		using var zf = new ZipArchive(fs, ZipArchiveMode.Create);
		zf.AddObject("Data", this);
	}

	/// <summary>
	/// Sort the mounts out by location order.
	/// </summary>
	public void SortMounts()
	{
		var newList = Mounts.ToList();
		newList.Sort();
		// The list is only rewritten when the order actually changes, because every Clear and Add
		// raises Changed and invalidates all caches.
		if (!newList.EQ(Mounts))
		{
			Mounts.Clear();
			Mounts.AddRange(newList);
		}
	}

	/// <summary>
	/// If mounts are not used by any op, remove 'em, then re-center and snap stations.
	/// </summary>
	/// <returns></returns>
	public bool RemoveUnusedMounts()
	{
		var unusedMounts = new List<BendMount>();

		var ops = Owner.Ops.Where(a => a.Setup == this).ToList();
		foreach (var m in Mounts)
		{
			// all the X-spans used by all the ops. transform by the operation's X-position.

			var usageSpans = ops.SelectMany(op => op.XSpans.Select(sp => sp.Translated(op.MappingPt.X))).ToList();
			// Op spans are shifted by each op's mapping X, so they are compared in the same table
			// coordinates as the mount spans.
			if (usageSpans.Any(a => a.Overlaps(m.XSpan)))
				continue; // mount span collides with usage spans, do not delete
			unusedMounts.Add(m);
		}

		// at the time of writing there's no way to have a single setup
		// with a blank mount. so we just take them all out.
		foreach (var m in unusedMounts)
			Mounts.Remove(m);

		// Centring and snapping only happen when something was removed, and the return value
		// reports that.
		if (unusedMounts.Count > 0)
		{
			DoCenterAndSnap();
			return true;
		}

		return false;
	}

	public void ReplaceTools(BendMount[] prototype, List<BAdapter> holders, List<BendMount> rmvMounts, BendMount[] adapterMounts, Dictionary<BendMount, Point3> shifted, BTool tool, bool isPreview)
	{
		var newMounts = new List<BendMount>();
		// The adapt code is worked out once from the first prototype mount and then applied to
		// every prototype mount.
		var adapt = GetAdaptCode(holders, prototype[0].Tool, tool);
		var dontRemove = new List<BendMount>();
		var prevCombination = new Queue<BAdapter>();

		// other tools currently mounted in the same machine section
		foreach (var mount in prototype)
		{
			// Lengths are rounded to the nearest whole millimetre before composing, e.g. 499.6
			// becomes 500.
			var newm = BendMount.Compose(tool, this, mount, (int)(mount.Length + 0.5), EMountFlags.CopyEars | EMountFlags.TryFullInventory);
			if (newm != null)
			{
				var oldTool = mount.Tool;
				newm.MountPt = mount.MountPt;
				if (tool.SplFlavor == BTool.ESplFlavor.HemBlock &&
				    oldTool.SplFlavor == BTool.ESplFlavor.HemBlock)
				{
					// new style bends
					mount.CopyPiecesTo(newm);

					// get the y shift from the existing die
					var hb = Mounts.FirstOrDefault(a =>
						a.Tool.Kind == BTool.EKind.Die &&
						a.XSpan.Overlaps(mount.XSpan) &&
						a.Tool.SplFlavor != BTool.ESplFlavor.HemBlock);
					// The hem block's Y comes from the die it sits beside: that die's Y plus or
					// minus its HemBlockMountPos. If no such die overlaps, the Y is kept.
					if (hb != null)
					{
						double hyp = hb.MountPt.Y + ((tool.SplParams[0].IsZero() ? -1 : 1) * ((BDie)hb.Tool).HemBlockMountPos);
						newm.MountPt = Geo.P3(newm.MountPt.X, hyp, newm.MountPt.Z);
					}
				}

				newm.IsFlipped = mount.IsFlipped;

				newm.IsSelected = true;
				newm.IsPreview = isPreview;
				// an adapter was removed/changed or added from the inventory, somewhere underneath the die
				if (adapt is EAdapt.AddAdapter or EAdapt.ChangeAdapter)
				{
					// The first holder in the chain is mounted here; any holders still left in
					// prevCombination are stacked after the loop.
					prevCombination = GetBestAdapterCombination(holders, tool);
					if (prevCombination == null)
						return;
					var adapterFirst = prevCombination.Dequeue();
					var newadapter = BendMount.Compose(adapterFirst, this, null, (int)(mount.Length + 0.5), EMountFlags.TryFullInventory);
					newadapter.MountPt = Geo.P3(newm.MountPt.X, 0, mount.MountPt.Z);

					if (adapt == EAdapt.ChangeAdapter)
					{
						var oldadapter = GetAdapterMounts(mount).FirstOrDefault(a => a.Tool.BottomValency == mount.Tool.TopValency);
						// could be null if machine adapter, or if there is no adapter directly atop the current die;
						// in that case the replacement adapter goes to Z zero.
						if (oldadapter != null)
							// set the replacement adapter z position accordingly
							newadapter.MountPt = Geo.P3(newm.MountPt.X, 0, oldadapter.MountPt.Z);
						else
							newadapter.MountPt = Geo.P3(newm.MountPt.X, 0, 0);
					}

					if (BToolExtensions.CanFlip(adapterFirst, mBMachine))
						// set flip state to whatever mounted tool is
						newadapter.IsFlipped = mount.IsFlipped;

					newadapter.IsPreview = isPreview;

					newMounts.Add(newadapter);

					// The new tool sits on top of the adapter, i.e. the adapter's Z plus its
					// height for dies, or minus it for punches.
					double heightShift = adapterFirst.Height * (tool.IsUpper ? -1 : 1);
					// With AddAdapter and a holder that has no Y shift, the tool keeps its own Y.
					// Otherwise it takes the holder's shift, mirrored if the holder is flipped.
					double hyp = adapterFirst.YShift.IsZero() && adapt == EAdapt.AddAdapter
						? newm.MountPt.Y
						: (newadapter.IsFlipped ? -1 : 1) * adapterFirst.YShift;
					newm.MountPt = Geo.P3(newm.MountPt.X, hyp, heightShift + newadapter.MountPt.Z);
				}
				else if (adapt == EAdapt.RemoveAdapter)
				{
					newm.MountPt = Geo.P3(newm.MountPt.X, 0, 0);

					var rm2 = adapterMounts.Where(a => a.XSpan.Overlaps(mount.XSpan)).ToList();
					// When several adapters lie under the mount and the first passes the same
					// valency through, all but the last are kept. The tool is stacked on the
					// highest kept one.
					if (rm2.Count > 1 && rm2[0].Tool.BottomValency == rm2[0].Tool.TopValency)
					{
						for (int i = 0; i < rm2.Count - 1; i++)
						{
							dontRemove.Add(rm2[i]);
							newm.MountPt = Geo.P3(newm.MountPt.X, 0, rm2[i].MountPt.Z + (rm2[i].Tool.Height * (mount.IsUpper ? -1 : 1)));
						}
					}
				}
			}

			newMounts.Add(newm);
		}


		// Each extra holder raises or lowers every new mount by its height and is placed at Z zero
		// below them.
		if (prevCombination.Count > 0)
		{
			// we had to add multiple adapters - extend the last few new mounts to the back

			foreach (var adapter2 in prevCombination)
			{
				var tool1 = newMounts.Last();
				var holder2 = BendMount.Compose(adapter2, this, null, (int)(tool1.Length + 0.5), EMountFlags.TryFullInventory);
				holder2.IsPreview = isPreview;
				holder2.MountPt = Geo.P3(tool1.MountPt.X, 0, 0);
				if (BToolExtensions.CanFlip(adapter2, mBMachine))
					holder2.IsFlipped = tool1.IsFlipped;

				foreach (var newm in newMounts)
				{
					double heightShift = adapter2.Height * (tool.IsUpper ? -1 : 1);
					double hyp = adapter2.YShift.IsZero() && adapt == EAdapt.AddAdapter
						? newm.MountPt.Y
						: (holder2.IsFlipped ? -1 : 1) * adapter2.YShift;
					newm.MountPt = Geo.P3(newm.MountPt.X, hyp, heightShift + newm.MountPt.Z);
				}

				newMounts.Add(holder2);
			}
		}

		// A failed compose leaves a null entry, and in that case the setup is left unchanged apart
		// from the hem flip check and the sort below.
		if (newMounts.All(a => a != null))
		{
			// Heights are summed once per distinct Z level so that side-by-side pieces at one
			// level count only once.
			double heightnm = newMounts.DistinctBy(a => a.MountPt.Z).Sum(a => a.Tool.Height);
			double heightm;
			if (rmvMounts.Count > 0)
			{
				// used when changing sequences containing pneumatic hem tools
				// in this instance the mounts to be removed are greater
				// than the protoype mounts
				heightm = rmvMounts.DistinctBy(a => a.MountPt.Z).Sum(a => a.Tool.Height);
				Mounts.RemoveRange(rmvMounts);
			}
			else
			{
				heightm = prototype[0].Tool.Height;
				Mounts.RemoveRange(prototype);
				if (adapt is EAdapt.ChangeAdapter or EAdapt.RemoveAdapter)
				{
					if (adapterMounts.Any())
						heightm += adapterMounts.Sum(a => a.Tool.Height);
				}
			}

			if (adapt is EAdapt.ChangeAdapter or EAdapt.RemoveAdapter)
				Mounts.RemoveRange(adapterMounts.Where(a => !dontRemove.Contains(a)));
			else if (adapterMounts.Any(a => !Mounts.Contains(a)))
				Mounts.AddRange(adapterMounts);

			Mounts.AddRange(newMounts);

			if (tool is BDie die)
			{
				var d1 = (BDie)prototype[0].Tool;
				var d2 = die;

				var laz = Overlapping(prototype).Where(a => a.Tool.SplFlavor == BTool.ESplFlavor.HemBlock);
				double hb1 = d1.HemBlockMountPos;
				double hb2 = d2.HemBlockMountPos;

				// dies - whack in a seperate hembloc on each edge of the die
				// also do this in case where we might be switching away
				// from custom hem dies
				if (hb1 > 0.001 && (hb2 > 0.001 || d2.IsSelfHemDie))
				{
					// in the rare case when there were multiple hemblocs under each bin
					// (happens on really long dies only?) retrieve the num and order
					// of all the bins, then put em back under the new die.
					var removeMounts = new List<BendMount>();
					var newBins = new List<BendMount>();

					double y = newMounts.FirstOrDefault(a => a.Tool == tool).MountPt.Y;
					foreach (var bin in laz)
					{
						// we're replacing the current hemblocs under the die, but not SetupTransform'd them yet.
						// collect the old data
						if (!shifted.ContainsKey(bin))
							shifted[bin] = bin.MountPt;
						// Y of hemblock center is actual hemblock right edge
						double binY = y + (bin.Tool.SplParams[0].IsZero() ? -1 : 1) * hb2;
						bin.MountPt = Geo.P3(bin.MountPt.X, binY, bin.MountPt.Z);

						// we're going to swap this person out for a new one, with adequate height.
						var blocs = Owner.Inventory.Tools.Where(a => a.SplFlavor == BTool.ESplFlavor.HemBlock && a.Height.EQ(tool.Height, 5));
						var newHemTool = blocs.FirstOrDefault(a => a.Name.Replace("/H", "") == bin.Tool.Name.Replace("/H", ""));
						if (newHemTool == null) // if the tool does not specify the holder geometry, use the first tool matching the thickness we need.
							newHemTool = blocs.FirstOrDefault();
						if (newHemTool != null)
						{
							var hemMount = BendMount.Compose(newHemTool, this, bin, (int)(bin.Length + 0.5));
							if (hemMount != null)
							{
								removeMounts.Add(bin);
								newBins.Add(hemMount);
							}
						}
					}

					Mounts.RemoveRange(removeMounts);

					if (hb2 > 0.001)
						Mounts.AddRange(newBins);
				}
			}

			if (tool is BAdapter a1)
			{
				// cache stuff we'll shift
				var newMount = newMounts.FirstOrDefault(a => a.Tool == tool);
				var heightShift = (heightnm - heightm) * (tool.IsUpper ? -1 : 1);
				// due to the consolidating effect of sorting by height, some mounts lower in the list
				// Z-wise interfere with the sequence of hembloc y-shifts and render the bend kind wrong.
				double shiftAmt = a1.YShift;
				double shiftPrototype = ((BAdapter)prototype[0].Tool).YShift;
				// If the holder shift is unchanged it is reapplied in full; otherwise only the
				// difference from the old holder's shift is applied.
				double shiftAdjustment = shiftAmt.EQ(shiftPrototype) ? shiftAmt : shiftAmt - shiftPrototype;

				// immediate downstream mounts
				var moveMounts = new HashSet<BendMount>();
				foreach (var m in newMounts)
					moveMounts.AddRange(GetDownstreamMounts(m));

				if ((!heightShift.IsZero() || !shiftAdjustment.IsZero()))
				{
					foreach (var dsm in moveMounts)
					{
						if (dsm == newMount) continue;
						if (!shifted.ContainsKey(dsm))
							shifted[dsm] = dsm.MountPt;
						// Mounts stacked on the holder move by the change in total stack height,
						// and their Y is set to the new shift, mirrored when flipped.
						dsm.MountPt = Geo.P3(dsm.MountPt.X, shiftAmt * (dsm.IsFlipped ? -1 : 1), dsm.MountPt.Z + heightShift);
					}
				}

				foreach (var dsm in moveMounts)
				{
					if (!(dsm.Tool is BDie) || tool.IsDVHolder)
						continue;

					// Original positions are recorded only the first time, so callers can restore
					// the state from before this whole call.
					if (!shifted.ContainsKey(dsm))
						shifted[dsm] = dsm.MountPt;
					if (shiftAdjustment.IsZero() && !dsm.Tool.IsHemBlock) // leave hub on hembocs
						dsm.MountPt = Geo.P3(dsm.MountPt.X, 0, dsm.MountPt.Z);

					// force op to bend position recalc on y shift
					Owner.Ops.Where(a => a.Setup == this).ForEach(a => { a.IAxisPosition = double.NaN; });
				}


				if (tool.IsUpper)
				{
					// punch adapters work differently, see Optimization::ScoreStarterPieces() dragalong
					// punches to be their final position.
					// need to restore their pre-shifted state.
					//
					// this is pretty hacky and we reposition them by calling ReseatPunches(), in a loop,
					// to make sure they "stack up correctly".
					//
					// This would be simpler if we replaced (or overloaded) the snapshot-based approach with
					// one where we just remembered the mount being replaced,
					// then set its z position according to its children directly.

					var oldPositions = new Dictionary<BendMount, Point3>();
					// Positions are snapshotted before reseating so that each reseated punch's
					// pre-move point can be recorded in shifted.
					foreach (var bm in mMounts)
						oldPositions[bm] = bm.MountPt;

					foreach (var reseatPunch in ReseatPunches())
						if (!shifted.ContainsKey(reseatPunch))
							shifted[reseatPunch] = oldPositions[reseatPunch];
				}
			}

			rmvMounts.Clear();
			// rmvMounts is handed back holding the new mounts, so the caller can remove or replace
			// them on the next call.
			rmvMounts.AddRange(newMounts);
		}

		CheckHemBlockFlip();
		if (!isPreview)
			SortMounts();
		Owner.CodeDirty = true;
	}

	public void SplitTandem(BendMachine machine, double shift)
	{
		mBMachine = machine;

		var span = new DRange(-machine.TableLength / 2, machine.TableLength / 2);

		foreach (var m in mMounts)
			m.MountPt = m.MountPt.Move(shift, 0, 0); // r->xspan changes;

		mMounts.RemoveIf(a => !a.XSpan.Overlaps(span));
	}

	public BendSetup WithoutPunchAdapters()
	{
		var adapters = Mounts.Where(a => a.Tool is BAdapter && a.Tool.IsUpper).Select(a => (BAdapter)a.Tool).ToList();
		// Punch adapters can only be dropped when every one passes the same valency through.
		if (adapters.Count == 0 || adapters.Any(a => a.TopValency != a.BottomValency))
			return null;

		var punches = Mounts.Where(a => a.Tool is BPunch).ToList();
		if (punches.Count == 0)
			return null;

		double z = punches[0].MountPt.Z;
		bool done = punches.All(a => a.MountPt.Z.EQ(z));
		if (OpsUsing.Any(a => a.IsZBend && !a.IAxisPosition.IsZero()))
			done = true;
		if (!done)
			return null;

		var clone = new BendSetup(Owner);
		foreach (var m in Mounts)
		{
			if (m.Tool is BAdapter { IsUpper: true })
			{
				// skip
			}
			else
			{
				var pos = m.MountPt;
				var tool = m.Tool;
				if (tool is BPunch)
				{
					pos.Z = 0;
					// A hem punch under 180 high is swapped for a taller one when hems are bent
					// and it is the only punch tool in use. If the inventory has none, the
					// original is kept.
					if (tool.SplFlavor == BTool.ESplFlavor.HemPunch && tool.Height < 180) // switch to heavy duty version 
						if (OpsUsing.Any(a => a.IsHem))
							if (Mounts.Where(a => a.Tool is BPunch).All(a => a.Tool == tool))
								tool = Owner.Inventory.Tools.FirstOrDefault(a => a.SplFlavor == BTool.ESplFlavor.HemPunch && a.Height > 180)
									?? m.Tool;
				}

				clone.Mounts.Add(new BendMount(clone, tool, m.Pieces, pos, m.IsFlipped));
			}
		}

		return clone;
	}

	public IEnumerable<double> GetXOverlappingMountingHoles()
	{
		var result = new List<double>();
		var found = new HashSet<Point2>();
		foreach (var bm in Mounts)
		{
			var holes = bm.MountingHoles;
			if (holes.Length == 0)
				continue;

			foreach (var hole in holes)
			{
				var sol = hole + bm.MountPt;
				// A hole at an X/Z point already seen from another mount is reported, once for
				// each repeat.
				if (!found.Add(new Point2(sol.X, sol.Z)))
					result.Add(sol.X);
			}
		}


		return result;
	}

	#region properties

	public void PWatch(PropChangedHandler handler,
		[CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
		BA.PWatch(ref mPCHandler, handler, file, line);
	public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
	public void PFire(EProp prop) => mPCHandler.Fire(this, prop);
	#endregion properties

	/// <summary>
	/// Clearing the numbering also drops the cached collider list, since both depend on the same
	/// mounts.
	/// </summary>
	public bool ACBNumbered { set { _acbNumbered = value; if (!value) _acbColliders = null; } }
	public bool AdapterGapChecked { set => _adapterGapChecked = value; }

	public bool ACBColliding
	{
		get => _acbColliding;
		set
		{
			if (BA.Set(ref _acbColliding, value))
				foreach (var bm in mMounts)
					if (bm.SensorPair != null)
						bm.PFire(EProp.ACBColliding);
		}
	}

	public (Collider, BendMount, double, BSensorDisk)[] ACBColliders
	{
		get
		{
			if (_acbColliders != null)
				return _acbColliders;

			var list = new List<(Collider, BendMount, double, BSensorDisk)>();

			foreach (var m in mMounts)
			{
				if (m.Tool.Kind != BTool.EKind.Punch)
					continue;

				var pair = m.SensorPair;
				if (pair == null)
					continue;
				var chlist = m.SensorXPos;
				if (chlist.Length == 0)
					continue;

				var disks = pair.Disks;
				// ok.. now cook up some colliders for the channels
				var mount = Overlapping(m).FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Die);
				if (mount == null)
					continue;
				foreach (var ch in chlist)
				{
					// Each sensor channel yields two colliders, one from each disk, 1 apart in X
					// and placed at the punch tip's Z.
					var xf = Geo.V3(m.MountPt.X + ch - 0.5, 0, m.MountPt.Z - m.Tool.Height);
					var mat = Matrix3.Identity;
					if (m.IsFlipped)
						mat = Matrix3.Rotation(EAxis.Z, Math.PI);
					mat *= Matrix3.Translation(xf);

					for (int i = 0; i < 2; i++)
					{
						var coll = new Collider(disks[i].Collider, mat);
						// The third item is the tip height flipped in sign, i.e. the distance
						// below the ram datum.
						list.Add((coll, mount, -xf.Z, disks[i]));
						xf.X += 1;
					}
				}
			}

			return _acbColliders = list.ToArray();
		}
	}

	public Bound3 Bound
	{
		get
		{
			var bnd = Bound3.Empty;
			bnd.ZMin = 0;
			// The bound always spans from the table up to OpenHeight minus 200, even when there
			// are no mounts.
			bnd.ZMax = (float)mBMachine.OpenHeight - 200;
			bnd.YMin = bnd.YMax = 0; // should be constant - no Y shifting in Cadviewer.
			foreach (var m in Mounts)
				bnd.Union(m.Bound);

			return bnd;
		}
	}

	public double DieYMin =>
		Mounts.Where(m => !m.IsUpper).MinOrDefault(m => m.YSpan.Min);

	// The Y span directly depends on where the members are located, even in the case when they are far apart in the table.
	public double DieYMax =>
		Mounts.Where(m => !m.IsUpper).MaxOrDefault(m => m.YSpan.Max);

	public double PunchYMin =>
		Mounts.Where(m => m.IsUpper).MinOrDefault(m => m.YSpan.Min);


	public bool HasExcess
	{
		get
		{
			if (Owner == null)
				return false;

			if (_anyExcess != -1)
				return _anyExcess == 1;

			_anyExcess = 0;
			_excessMounts.Clear();

			bool useInventory = !Owner.Settings.InfiniteBInventory;

			var allInventory = new Dictionary<BTool, List<BTool.Piece>>();
			// Mounts with gauging or flipped pieces take inventory first, so plain pieces are the
			// ones marked excess when stock runs short.
			var mountsList = mMounts.Prioritized(a => a.HasGauging || a.Pieces.Any(b => b.IsFlipped)).ToList();

			List<BTool.Piece> inv = null;
			foreach (var mount in mountsList)
			{
				bool flagMount = false;
				if (useInventory)
				{
					if (!allInventory.TryGetValue(mount.Tool, out inv))
					{
						inv = new List<BTool.Piece>();
						var list = Owner.Inventory[mount.Tool];
						if (list != null)
							inv.AddRange(list);
						allInventory[mount.Tool] = inv;
					}
				}

				for (int i = 0; i < mount.Pieces.Count; i++)
				{
					var bfp = mount.Pieces[i];
					bfp.IsExcess = false;

					if (useInventory)
					{
						// Each matched inventory piece is removed, so two equal pieces in the
						// setup need two in stock.
						var ibfp = inv.IndexOf(a => a.EQ(bfp));
						if (ibfp != -1)
							inv.RemoveAt(ibfp);
						else
						{
							bfp.IsExcess = true;
							_anyExcess = 1;
							flagMount = true;
						}
					}

					// Pieces are written back after the flag is changed; the assignment is what
					// makes the IsExcess change stick.
					mount.Pieces[i] = bfp;
				}


				_excessMounts[mount] = flagMount;
			}


			return _anyExcess == 1;
		}
		// Any assignment, whatever its value, only marks the result stale for recomputing.
		set => _anyExcess = -1;
	}

	public bool HasUnevenDies
	{
		get
		{
			// Station heights count as even when they all match within 5.
			return _unevenDies ?? (bool)(_unevenDies = !Stations.Select(a => a.GetStnHeight()).AllSame((a, b) => a.EQ(b, 5)));
		}
	}

	public double MinAirGap
	{
		get
		{
			var ops = OpsUsing.ToList();
			// With no ops, the mute position defaults to 6.
			double mutePosition = ops.Count == 0 ? 6 : ops.Max(a => a.MutePosition);

			return (mutePosition + 1) + mOwner.Thickness;
		}
	}

	public float MaxStationHeight
	{
		get
		{
			// Zero is the "not computed" marker, so a setup whose real maximum is zero is
			// recomputed on every read.
			if (_maxStationHeight == 0)
				_maxStationHeight = Stations.MaxOrDefault(a => a.GetStnHeight());
			return _maxStationHeight;
		}
	}

	public IEnumerable<BendOp> OpsUsing => Owner?.Ops.Where(a => a.Setup == this) ?? [];

	public List<List<BendMount>> Stations
	{
		get
		{
			if (_stations != null)
				return _stations;

			_stations = new List<List<BendMount>>();
			// One station per punch, in X order: the punch plus every mount overlapping it in X.
			foreach (var punch in Mounts.Where(a => a.Tool.Kind == BTool.EKind.Punch).OrderBy(a => a.MountPt.X))
				_stations.Add(Overlapping(punch).ToList());

			return _stations;
		}
	}

	public List<List<BendMount>> StationGroups
	{
		get
		{
			if (_stationGroups != null)
				return _stationGroups;

			_stationGroups = new List<List<BendMount>>();
			var allMounts = Mounts.OrderBy(a => a.MountPt.X).ToList();
			var done = new HashSet<BendMount>();
			foreach (var mount in allMounts)
			{
				if (!done.Add(mount))
					continue;

				var start = new List<BendMount> { mount };
				int prevCount;
				// Grows the group until a whole pass adds nothing, so mounts linked through a
				// chain of overlaps or shared ops end up in one group.
				do
				{
					// count the number of items in the collection through each iteration
					prevCount = start.Count;

					// iterate over the resource list
					foreach (var b in allMounts)
					{
						// bend mount already grouped
						if (done.Contains(b))
							continue;

						// if there are any bend mounts in this group with mounts overlapping
						bool linked = start.Any(a => a.XSpan.Overlaps(b.XSpan));

						// or check ops as well. this handles edge cases like butterfly dies
						if (!linked)
						{
							foreach (var a in start)
								// find the op, both of these mounts
								if (mOwner.Ops.Any(op => !op.IsSkipped && op.UsesMount(a) && op.UsesMount(b)))
								{
									linked = true;
									break;
								}
						}

						if (linked)
						{
							start.Add(b);
							done.Add(b);
						}
					}
				} while (start.Count != prevCount);


				var dvh = start.FirstOrDefault(a => a.Tool.IsDVHolder);
				if (dvh != null)
				{
					var dies = start.Where(a => a.Tool is BDie && a.Tool.BottomValency == dvh.Tool.TopValency)
						.Where(a => a.MountPt.Z.EQ(dvh.MountPt.Z + dvh.Tool.Height)).ToList();

					// Under a double-V holder, dies resting on it are split by Y rounded to 0.1.
					// Each Y row becomes its own group that shares the non-die members.
					var ydies = dies.GroupBy(a => a.MountPt.Y.Round(1)).ToList();
					foreach (var ypos in ydies)
					{
						var items = start.Except(dies).ToList();
						items.AddRange(dies.Where(a => a.MountPt.Y.Round(1).EQ(ypos.Key)));
						_stationGroups.Add(items);
					}
				}
				else
					_stationGroups.Add(start);
			}

			return _stationGroups;
		}
		set => _stationGroups = null;
	}

	public int ClampCount => ClampPos.Length;

	public float[] ClampPos
	{
		get { return mClampPos ??= Owner.BMachine.DefaultClampPos.ToArray(); }
		set
		{
			// A changed clamp count invalidates the proxies; spans are invalidated on every
			// assignment.
			if (value.Length != mClampPos?.Length)
				_clampProxies = null;

			mClampPos = value;
			_clampSpans = null;
			Owner.CodeDirty = true;
			PFire(EProp.ClampPos);
		}
	}

	public int[] ClampNumbers
	{
		get
		{
			var clamps = ClampPos;
			var names = Owner.BMachine.DefaultClampPos.Select(a => (double)a).ToList();
			var ids = names.Count.Generate().ToList();
			var result = new int[clamps.Length];

			// Each clamp takes the nearest default slot still free, so numbers stay unique even
			// when clamps have moved. Greedy in list order, it need not give the overall best
			// match.
			for (int i = 0; i < clamps.Length; i++)
			{
				var n = names.ClosestIndex(clamps[i]);
				result[i] = ids[n];
				names.RemoveAt(n);
				ids.RemoveAt(n);
			}

			return result;
		}
	}

	public ClampProxy[] ClampProxies
	{
		get { return _clampProxies ??= ClampPos.Length.Generate(i => new ClampProxy(this, i)).ToArray(); }
	}

	public DRange[] ClampSpans
	{
		get
		{
			// Each clamp covers from its position up to its position plus the clamp's minimum
			// pitch.
			return _clampSpans ??= ClampPos.Select(x => new DRange(x, x + Owner.BMachine.Clamp.MinPitch)).ToArray();
		}
	}

	public double DieTop
	{
		get
		{
			if (!double.IsNaN(_dieTop))
				return _dieTop;
			var die = mMounts.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Die);
			// With no die, the top defaults to 80; with no punch, the bottom defaults to
			// OpenHeight minus 180. Both read only the first die or punch found.
			_dieTop = die != null ? die.MountPt.Z + die.Tool.Height : 80;
			return _dieTop;
		}
	}

	public double PunchBottom
	{
		get
		{
			if (!double.IsNaN(_punchBottom))
				return _punchBottom;
			var punch = mMounts.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Punch);
			_punchBottom = punch != null
				? BMachine.OpenHeight + punch.MountPt.Z - punch.Tool.Height
				: BMachine.OpenHeight - 180;
			return _punchBottom;
		}
	}

	public double PunchHeight => BMachine.OpenHeight - PunchBottom;

	public double PunchDieGap => PunchBottom - DieTop;

	public DRange MountSpan
	{
		get
		{
			if (_mountSpan.IsEmpty)
				_mountSpan = mMounts.Count == 0
					? DRange.Zero : new DRange(mMounts.Select(a => a.XSpan));
			return _mountSpan;
		}
	}

	public BendTech Owner
	{
		get => mOwner;
		set
		{
			mOwner = value;
			mBMachine = mOwner.BMachine;
		}
	}

	public int OptimizeID
	{
		get => mOptimizeID;
		set => mOptimizeID = value;
	}

	public BendMachine BMachine => mBMachine;

	private int BMachineId
	{
		// These write-only setters let the loader restore the machine from any of the id, id
		// string or name fields.
		set => mBMachine = BendMachine.Get(value.ToString());
	}

	private string BMachineIdStr
	{
		set => mBMachine = BendMachine.Get(value);
	}

	private string BMachineName
	{
		set => mBMachine = (BendMachine)Machine.GetByName(value);
	}

	public AList<BendMount> Mounts => mMounts;
	/// <summary>Takes a mount out of the setup (when still in it) and re-centres and snaps the stations.</summary>
	public void RemoveBendMount(BendMount bm)
	{
		Mounts.Remove(bm);
		DoCenterAndSnap();
	}
	/// <summary>The ops of the steps before this setup is used (reset by an incremental tooling run).</summary>
	public List<BendOp> StepsBefore { get; set; } = new();

	#region Implementation

	private bool IsInsideMachine(BendMount m, double xShift)
	{
		// Mounts may reach 50 past each table end, so the name halfY here means half the table
		// length plus 50.
		double halfY = Owner.BMachine.TableLength / 2 + 50;
		var mach = new DRange(-halfY, halfY);
		double mpx = m.MountPt.X + xShift;
		double lh = m.Length / 2;
		var mountSpan = new DRange(mpx - lh, mpx + lh);

		return mach.Contains(mountSpan);
	}

	private void MountsChanged(object sender, AListEventArgs e)
	{
		// e.Index must still be valid when this runs, since the handler reads the mount at that
		// index.
		if (mMounts[e.Index].Tool.IsUpper)
			_punchBottom = double.NaN;
		else
			_dieTop = double.NaN;

		if (e.Action == AListAction.Insert)
			mMounts[e.Index].Setup = this;
		_mountSpan = DRange.Empty;
		_stationGroups = null;
		_stations = null;
		_anyExcess = -1;
		_unevenDies = null;
		_maxStationHeight = 0;
		ACBNumbered = false;

		// Any change to the mounts makes the kind of every Z bend unknown and marks all mounts
		// dirty.
		OpsUsing.Where(o => o.IsZBend).ForEach(p => p.Kind = EBendKind.Unknown);
		mMounts.ForEach(a => a.Dirty());
	}


	public override string ToString()
	{
		int i = 0;
		if (Owner != null)
			i = Owner.Setups.IndexOf(this);
		return $"{nameof(BendSetup)} #{i}, {mMounts.Count} mounts, UID:{UID}";
	}

	public int Index => Owner?.Setups.IndexOf(this) ?? 0;

	#endregion Implementation

	#region Adapters

	public enum EAdapt
	{
		Replace,
		AddAdapter,
		ChangeAdapter,
		RemoveAdapter,
		Fail
	}

	#endregion Adapters

	[PostLoad]
	private void PostLoad()
	{
		// Mounts whose tool could not be resolved on load are dropped before the handler is
		// attached, so removing them does not fire it.
		mMounts.RemoveIf(a => a.Tool == null);
		mMounts.Changed += MountsChanged;
		// Clamp positions saved before object version 4 did not include Clamp0XPos; it is added
		// here.
		if (mClampPos != null && AuType.ObjVersion < 4 && BMachine != null)
		{
			float clamp0 = BMachine.Clamp0XPos;
			for (int i = 0; i < mClampPos.Length; i++)
				mClampPos[i] += clamp0;
		}

		if (AuType.ObjVersion < 5)
		{
			// fixup acbs
			foreach (var bm in mMounts)
				if (bm.Tool.TopValency.IsBlade() && bm.SensorPair != null)
					AdjustLockedMount(bm);
		}
	}

	public BendMount AddMount(BTool.EKind kind, BendOp op, out int nErr)
	{
		// get a suitable tool for this kind for this mount op
		BTool mountTool;
		BTool holder = null;
		nErr = 0;

		// if the op is a hem op and we are going to bend over a
		// blank die using a hem punch, choose a "standard" tool
		// from the prebend op. this allows you to bend hems without actually putting
		// the work in!
		if (op.IsHem && op.Prebend.DieMounts.IsBlank())
			op = op.Prebend;

		// create list of eligible mounts for this request
		var eligible = mMounts.Where(a => a.Tool.Kind == kind).ToList();

		// remove ineligble dies for this op
		if (kind == BTool.EKind.Die)
			eligible.RemoveIf(a => op.IsDieAcceptable((BDie)a.Tool) != 0);
		// remove ineligble punches for this op
		if (kind == BTool.EKind.Punch)
			eligible.RemoveIf(a => op.IsPunchAcceptable((BPunch)a.Tool) != 0);

		var adapters = new List<BTool>();

		BendMount eligibleHolder = null;
		int eligibleHeight = -1;

		//
		// try to composte a new mount, using existing ones as inspiration
		//
		var mountThatRules = eligible.FirstOrDefault();
		if (mountThatRules == null)
		{
			// we had no mounts to compose from
			// find the first most suitable tool (dies first)
			var suit = op.GetSuitableTool(kind);
			if (suit == null)
			{
				nErr = 1; // tooling collision
				return null;
			}

			// maybe need adapter?
			if (suit.Adapters != null)
				holder = suit.Adapters.FirstOrDefault();
			mountTool = suit.Tool;
		}
		else
		{
			mountTool = mountThatRules.Tool;
			var mnts = GetAdapterMounts(mountThatRules).Where(a => a.Tool.Kind != BTool.EKind.Die);
			adapters = mnts.Where(a => a.Tool.IsExtender).Select(a => a.Tool).ToList();
			eligibleHolder = mnts.Where(a => !a.Tool.IsExtender).LastOrDefault();
			if (eligibleHolder != null)
			{
				holder = eligibleHolder.Tool;
				if (holder.IsDVHolder)
				{
					// Find a strategy to avoid putting a mount where a mount such as a single v dies goes,
					// which will fail when enough space is not available.
					// Two cases are handled:
					// if there are no mounts under the holder, then it is a single v die, which will be placed adjacent to the holder.
					//
					// if there is a mount under the holder, and by chance it is offset equal to the holder mounting location spec,
					// choose to use the other mounting location, that is where a single v die would go if placed under that, eg this die
					// will not be placed at somewhere where a single v die might go. (very common usage of DVH.)
					// don't worry about Y positions so close together.
					// it should be fine to look for any mount here that is under the DVH, since only single V dies
					// require DVHs.
					//
					var downstreams = GetDownstreamMounts(eligibleHolder).ToList();
					// eligibleHeight selects which SplParams Y slot of the double-V holder to use.
					// An empty holder uses slot 0; if its one die sits at slot 0's Y, slot 1 is
					// used.
					if (downstreams.Count == 0)
						eligibleHeight = 0;
					if (downstreams.Count == 1)
					{
						double downstreamYpos = downstreams[0].MountPt.Y;
						if (downstreamYpos.EQ(holder.SplParams[0], 1))
							eligibleHeight = 1;
						else
							eligibleHeight = 0;
					}
				}
			}
		}

		if (holder != null)
			adapters.Add(holder);

		// the min mount span
		var span = new DRange(mMounts.Where(a => a.IsUpper == mountTool.IsUpper).Select(a => a.XSpan));
		if (span.IsEmpty) // better way to deal with the case where there used to be a NaNexcetra list extension for ctx menu
		{
			span = DRange.Zero;
		}

		var mountpt = new Point3(span.Mid, 0, 0);

		// ok, we're going to mount it in the next free space available, or based on some other criteria
		bool restrict = false;
		double mylen = op.SpanLength - 5;
		double xshift = op.Setup.IsCentered ? -op.Setup.Bound.Midpoint.X : 0;
		// dies are composed longer or shorter than the op span depending on mounted punch setting, account for it only on first time creation
		BendMount reqMount = null;
		if (kind == BTool.EKind.Die && op.DieMounts.Length == 0)
		{
			reqMount = op.PunchMounts.FirstOrDefault();
		}

		if (kind == BTool.EKind.Punch && op.PunchMounts.Length == 0)
		{
			reqMount = op.DieMounts.FirstOrDefault();
		}

		//hack to make new dies composed of same length as the op when there is already at least one punch present in op.
		if (reqMount != null)
		{
			mylen = reqMount.XSpan.Length;
			mountpt.X = reqMount.XSpan.Mid;
			restrict = true;
		}

		// heightcheck adapter use instead of combining them into one longer tool...
		// #hack10zbend this is mainly to accommodate z-bend holders, but maybe also heavy-duty adapters
		// should we just let all tools compose longer? no reason not to?
		BendMount holderCompose = null;
		foreach (var adapt in adapters)
		{
			// extenders are always composed full, so skip this
			if (eligibleHeight == -1)
			{
				var holder2 = BendMount.Compose(adapt, this, null, mylen, EMountFlags.Longer);
				if (holder2 != null)
				{
					holder2.MountPt = mountpt;

					if (span.Length > 0)
					{
						// Places the new holder past the end of the existing span, on the side
						// with more room, with a 25 gap. For example, span -1000..400 and holder
						// 300: move (1400+300+50)/2 = 875 from mid -300 gives 575, so the left
						// edge is at 425.
						double shift = ((span.Length + holder2.Length + 50) / 2);
						if (-span.Min > span.Max - 1)
							holder2.MountPt = mountpt.Move(shift, 0, 0);
						else
							holder2.MountPt = mountpt.Move(-shift, 0, 0);
					}

					var max = Mounts.FirstOrDefault(a => a.Tool == adapt && a.MountPt.Z.EQ(mountpt.Z));

					// Z steps up by the adapter's height for dies and down for punches, so the
					// tool composed next sits on it.
					mountpt.Z += adapt.Height * (kind == BTool.EKind.Punch ? -1 : 1);

					if (max != null)
					{
						holder2.MountPt = Geo.P3(holder2.MountPt.X, max.MountPt.Y, max.MountPt.Z);
						if (adapt.IsDVHolder)
							holder2.IsFlipped = max.IsFlipped;
					}

					if (restrict)
						holder2.MountPt = Geo.P3(mountpt.X, holder2.MountPt.Y, holder2.MountPt.Z);


					if (!IsInsideMachine(holder2, xshift))
					{
						nErr = 2; // tooling crash
						return null;
					}

					Mounts.Add(holderCompose = holder2);
				}
			}
		}

		var bm = BendMount.Compose(mountTool, this, null, mylen, EMountFlags.Longer);

		if (bm == null)
		{
			nErr = 1; // no suitable tool found
			return null;
		}

		// for snaps
		if (!restrict)
		{
			if (span.Length > 0)
			{
				// Uses the same placement rule as the holder, so the tool ends up next to the span
				// on the roomier side.
				double mov = (span.Length + bm.Length + 50) / 2;
				if (-span.Min > span.Max - 1)
					bm.MountPt = mountpt.Move(mov, 0, 0);
				else
					bm.MountPt = mountpt.Move(-mov, 0, 0);
			}
			else
				bm.MountPt = Geo.P3(op.XFullSpan.Mid + op.MappingPt.X, 0, mountpt.Z);
		}
		else
			bm.MountPt = mountpt;

		// hembloc: position in accord w/hemblock bin y pos
		if (mountTool.IsHemBlock)
		{
			var diem = op.Prebend.DieMounts.Where(a => !a.Tool.IsHemBlock).FirstOrDefault(); // find first non-hemblock die
			if (diem != null)
			{
				var npos = diem.MountPt;
				npos.X = diem.MountPt.X;
				var bin = op.DieMounts.Where(a => a.Tool.IsHemBlock && diem.XSpan.Overlaps(a.XSpan));
				if (bin.Any())
				{
					nErr = 1; // Blocs
					return null;
				}

				npos.Y = ((BDie)diem.Tool).HemBlockMountPos;

				diem.CopyPiecesTo(bm);
				if (mountTool.SplParams[0] == 0)
					npos.Y = -npos.Y;
				bm.MountPt = npos;
			}
		}

		// A tool already mounted elsewhere sets the Y of the new mount.
		var double_the_punch = Mounts.FirstOrDefault(a => a.Tool == mountTool);
		if (double_the_punch != null)
			bm.MountPt = Geo.P3(bm.MountPt.X, double_the_punch.MountPt.Y, bm.MountPt.Z);

		// snap the holder y w / the die y
		if (holder != null)
			bm.MountPt = Geo.P3(bm.MountPt.X, ((BAdapter)holder).YShift, bm.MountPt.Z);

		if (holderCompose != null)
		{
			holderCompose.MountPt = Geo.P3(bm.MountPt.X, holderCompose.MountPt.Y, holderCompose.MountPt.Z);
		}

		// flip in zbend mode is synced w/op
		// also maya holder gets negative to match y pos since we
		// must mount the same punch upside-down
		if (op.IsZBend && op.IsFlipped)
		{
			bm.IsFlipped = true;
			if (holderCompose != null)
			{
				holderCompose.IsFlipped = true;
				bm.MountPt = Geo.P3(bm.MountPt.X, -((BAdapter)holderCompose.Tool).YShift, bm.MountPt.Z);
			}
		}

		// On a double-V holder, the die goes on the holder's top face at the chosen slot's Y,
		// overriding the placement above.
		if (eligibleHeight != -1)
			bm.MountPt = Geo.P3(eligibleHolder.MountPt.X, holder.SplParams[eligibleHeight], eligibleHolder.ZSpan.Max);

		if (!IsInsideMachine(bm, xshift))
		{
			nErr = 2; // tooling crash
			return null;
		}

		Mounts.Add(bm);
		return bm;
	}

	public void AdjustForTandem()
	{
		if (!BMachine.IsTandem)
			return;

		for (int i = mMounts.Count - 1; i >= 0; i--)
		{
			var mount = mMounts[i];
			var span = mount.XSpan;
			// Only mounts that straddle X zero are split.
			if (span.Min > 0 || span.Max < 0)
				continue;

			var flags = EMountFlags.Longer;
			if (mount.HasLeftEar)
				flags |= EMountFlags.ForceLeftEar;
			var left = BendMount.Compose(mount.Tool, this, mount, -span.Min, flags);

			flags = EMountFlags.Longer;
			if (mount.HasRightEar)
				flags |= EMountFlags.ForceRightEar;
			var right = BendMount.Compose(mount.Tool, this, mount, span.Max, flags);

			if (left == null || right == null)
				continue;

			// Each half sits 2 from the centre, leaving a 4 gap across the tandem join.
			left.MountPt = Geo.P3(-2 - (left.Length / 2), mount.MountPt.Y, mount.MountPt.Z);
			right.MountPt = Geo.P3(2 + (right.Length / 2), mount.MountPt.Y, mount.MountPt.Z);
			if (mount.IsFlipped)
				left.IsFlipped = right.IsFlipped = true;

			mMounts.RemoveAt(i);
			mMounts.Add(left);
			mMounts.Add(right);
		}
	}

	public void AdjustLockedMount(BendMount mount)
	{
		if (mount == null || mount.Tool.IsHemBlock)
			return;
		if (mount.IsBladeWindowTool)
		{
			var group = mount.LockedMounts;
			if (group == null)
				return;

			var all = group.Concat(mount);
			var bl = all.First(o => o.Tool.IsBlade); // only blade to lock toggles sweety
			var windows = all.Except(bl).OrderBy(m => m.MountPt.X);
			var wndL = windows.First();
			var wndR = windows.Last();

			var blPt = bl.MountingHoles;
			var wldLP = wndL.MountingHoles;
			var wndRP = wndR.MountingHoles;

			if (blPt.None() || wldLP.None() || wndRP.None())
				return;

			// The left window is aligned to the blade's first mounting hole and the right window
			// to its last.
			double xbl = blPt.First().X + bl.MountPt.X;
			double xwlL = wldLP.First().X + wndL.MountPt.X;
			double dx = xbl - xwlL;

			wndL.MountPt = wndL.MountPt.Move(dx, 0, 0);
			double xblR = blPt.Last().X + bl.MountPt.X;
			double xwlR = wndRP.Last().X + wndR.MountPt.X;

			xbl = xblR;
			dx = xbl - xwlR;

			wndR.MountPt = wndR.MountPt.Move(dx, 0, 0);
			return;
		}

		var lm = mount.LockedMount;
		if (lm == null)
			return;
		lm.CopySegmentsFrom(mount);
	}

	// Assign values 1..n to all mounted honeywell gauging channels in this setup
	public void AssignACBChannels()
	{
		if (_acbNumbered)
			return;
		_acbNumbered = true;

		int nextChannel = 1;
		foreach (var bm in mMounts.Where(a => a.Tool.Kind == BTool.EKind.Punch).OrderBy(a => a.MountPt.X))
		{
			if (bm.SensorPair == null)
				continue;

			// Channels are numbered from 1 in punch X order; each punch reserves one number per
			// gauging piece.
			int ng = (bm.Pieces.Count(a => a.Kind == BTool.EPiece.Gauging));
			if (ng <= 0)
				continue;

			bm.ACBChannel0 = nextChannel;
			nextChannel += ng;
		}
	}

	/// <summary>
	/// Fixup setup so that there are no overlapping mounts.
	///
	/// dies have to stay the same, only punches will be replaced if needed.
	/// </summary>
	public void FixOverlappingMounts()
	{
		var dholders = Mounts.Where(a => a.Tool.Kind == BTool.EKind.DieHolder).ToList();
		if (dholders.Count >= 2)
		{
			// check for overlapping die holders
			if (dholders.SelectPair((a, b) => a.XSpan.Overlaps(b.XSpan) && a.MountPt.Z.EQ(b.MountPt.Z)).AnyTrue())
			{
				// these is the fatal thing
				var tool = dholders[0].Tool;
				// only merge them if they're all the same tool
				if (dholders.All(a => a.Tool == tool))
				{
					var span = new DRange(dholders.SelectMany(GetDownstreamMounts).Select(a => a.XSpan));
					dholders.ForEach(a => Mounts.Remove(a));
					// Overlapping holders of the same tool are merged into one that covers their
					// downstream mounts, composed 25 shorter than that span. If that cannot be
					// composed, the originals are put back.
					var newbm = BendMount.Compose(tool, this, null, span.Length - 25, EMountFlags.Longer);
					if (newbm == null)
						Mounts.AddRange(dholders); // cannot compose a DHolder this long, put them back
					else
					{
						newbm.MountPt = Geo.P3(span.Mid, 0, 0);
						Mounts.Add(newbm);
					}
				}
			}
		}

		var hblocs = Mounts.Where(a => a.Tool.Kind == BTool.EKind.Die && a.Tool.SplFlavor == BTool.ESplFlavor.HemBlock).ToList();
		for (int i = hblocs.Count - 1; i >= 0; i--)
			for (int j = i - 1; j >= 0; j--)
			{
				var a = hblocs[j];
				var b = hblocs[i];
				if (a != null && b != null)
				{
					if (a.XSpan.Overlaps(b.XSpan) && a.Tool == b.Tool)
					{
						var span = a.XSpan + b.XSpan;
						Mounts.Remove(a);
						Mounts.Remove(b);
						// Two overlapping blocks of the same tool become one across both spans, 1
						// shorter. Both are then nulled so neither is merged again.
						var bm = BendMount.Compose(a.Tool, this, null, span.Length - 1, EMountFlags.Longer);
						if (bm == null)
							Mounts.AddM(a, b);
						else
						{
							bm.MountPt = Geo.P3(span.Mid, a.MountPt.Y, a.MountPt.Z);
							Mounts.Add(bm);
							hblocs[j] = hblocs[i] = null;
						}
					}
				}
			}
	}

	public bool CanUseWith(BendMachine mcNew)
	{
		// punch and die valencies need to be the same as mounted tools
		if (!BMachine.PunchValency.EQ(mcNew.PunchValency))
			return false;
		if (!BMachine.DieValency.EQ(mcNew.DieValency))
			return false;

		// note the mounted piece must be contained within the mount sensor locations of the new
		// machine.  This allows for retrofits that extend the open height of the parent
		// machine.
		double halfY = mcNew.TableLength / 2;
		var mach = new DRange(-halfY, halfY);
		if (!mach.Contains(MountSpan))
			return false;

		// the new open height must allow for the overhang amount
		if (PunchHeight + DieTop > mcNew.OpenHeight + MCOverhang)
			return false;

		return true;
	}

	public void CheckAdapterGap()
	{
		if (_adapterGapChecked)
			return;

		var queue = Mounts.Where(a => a.IsUpper && a.MountPt.Z != 0 || a.HasAdapterGap);
		foreach (var mount in queue)
		{
			var adapters = GetAdapterMounts(mount);
			if (!adapters.Any())
			{
				mount.HasAdapterGap = false;
				continue;
			}

			double pos = mount.MountPt.X - (mount.Length / 2);
			var spans = adapters.Select(x => x.XSpan);
			foreach (var piece in mount.Pieces)
			{
				var range = new DRange(pos, pos + piece.Length);
				var zop = spans.Select(a => a.OverlapDist(range));
				// A piece has an adapter gap when no adapter covers more than half of it and at
				// most one covers 10 or more of it. The first such piece marks the whole mount.
				mount.HasAdapterGap = !zop.Any(a => a / piece.Length > 0.5) &&
										   zop.Count(a => a >= 10) <= 1;
				if (mount.HasAdapterGap)
					break;

				pos += piece.Length;
			}
		}

		AdapterGapChecked = true;
	}

	public void CheckHemBlockFlip()
	{
		foreach (var bm in Mounts.Where(a => a.Tool.SplFlavor == BTool.ESplFlavor.HemBlock))
		{
			var trackDie = bm.LockedMount;
			if (trackDie != null)
				if (BToolExtensions.CanFlip(trackDie.Tool, mBMachine))
					if (trackDie.IsFlipped != bm.MountPt.Y < trackDie.MountPt.Y)
						trackDie.IsFlipped = !trackDie.IsFlipped;
		}
	}

	/// <summary>
	/// Clone with new holder + height (adapter).
	/// </summary>
	/// <param name="height"></param>
	/// <returns></returns>
	public BendSetup CloneWithDieAdapter(double height)
	{
		var setup = new BendSetup(Owner);
		// Only lower adapters within 0.5 of the requested height qualify, and each die needs one
		// that passes its bottom valency through.
		var adapters = Owner.Inventory.Tools.OfType<BAdapter>().Where(a => !a.IsUpperAdapter && height.EQ(a.Height, 0.5)).ToList();
		if (adapters.Count == 0)
			return null;

		foreach (var m in Mounts)
		{
			var tool = m.Tool;
			if (tool is not BDie die)
				setup.Mounts.Add(m.Clone(setup));
			else
			{
				// find the best match
				var holder = adapters.FirstOrDefault(a => a.TopValency == die.BottomValency && a.BottomValency == die.BottomValency);
				var bm = BendMount.Compose(holder, setup, null, m.Length, 0);
				if (bm == null)
					return null;
				bm.MountPt = m.MountPt;
				setup.Mounts.Add(bm);
				var bm2 = BendMount.Compose(die, setup, null, m.Length, 0);
				if (bm2 == null)
					return null;
				bm2.MountPt = m.MountPt.Move(0, 0, height);
				setup.Mounts.Add(bm2);
			}
		}

		foreach (var op in Owner.Ops.Where(a => a.Setup == this))
		{
			// Ops are moved to the clone and raised by the adapter height, so this setup no longer
			// has any ops.
			op.Setup = setup;
			op.MappingPt = op.MappingPt.Move(0, 0, height);
		}

		return setup;
	}

	/// <summary>
	/// Same as above, but for upper tools, moving the punches up and shifting the lower holder to the table.
	/// </summary>
	/// <param name="height"></param>
	/// <param name="tolerance"></param>
	/// <returns></returns>
	public BendSetup CloneWithPunchAdapter(double height, double tolerance = 1)
	{
		var holder0 = Owner.Inventory.Tools.OfType<BAdapter>().Where(a => a.IsUpperAdapter && height.EQ(a.Height, tolerance)).Where(a => a.BottomValency == a.TopValency && a.TopValency == BMachine.PunchValency[0]).FirstOrDefault();
		if (holder0 == null)
			return null;

		var setup = new BendSetup(Owner);
		foreach (var m in Mounts)
		{
			var bm = m.Clone(setup);
			// shift upper tools to be the holder top and add an adapter
			if (bm.Tool.IsUpper)
			{
				if (bm.MountPt.Z.IsZero())
				{
					double len = m.Length;
					double xpos = m.MountPt.X;

					if (bm.Tool is BPunch punch)
					{
						// don't count gaps on punches as part of holder length
						if (bm.HasLeftEar)
						{
							// Ear notches are taken off the holder length, and its centre moves
							// away from the notched end by half a notch.
							len -= punch.EarNotchWidth;
							xpos += punch.EarNotchWidth / 2;
						}
						if (bm.HasRightEar)
						{
							len -= punch.EarNotchWidth;
							xpos -= punch.EarNotchWidth / 2;
						}
					}

					// add holder first
					var holder = BendMount.Compose(holder0, setup, null, len);
					if (holder == null)
						return null;
					holder.MountPt = Geo.P3(xpos, 0, 0);
					setup.Mounts.Add(holder);
				}

				// All upper mounts move down by the holder height, including those already above Z
				// zero, which get no new holder.
				bm.MountPt = bm.MountPt.Move(0, 0, -holder0.Height);
			}

			setup.Mounts.Add(bm);
		}

		foreach (var op in Owner.Ops.Where(a => a.Setup == this))
			op.Setup = setup;

		return setup;
	}

	/// <summary>
	/// Make a copy of this setup where all dies have the given height.
	/// </summary>
	/// <param name="height"></param>
	/// <returns></returns>
	public BendSetup CloneWithNewDieHeight(double height)
	{
		var setup = new BendSetup(Owner);
		var dies = Owner.Inventory.Tools.OfType<BDie>().ToList();
		double shift = 0;
		foreach (var mount in Mounts)
		{
			var tool = mount.Tool;
			if (tool is not BDie die)
				setup.Mounts.Add(mount.Clone(setup));
			else
			{
				// find the best match
				var ndie = dies.FirstOrDefault(a => a.Equivalent(die, false) && (mount.MountPt.Z + a.Height).EQ(height, 1));
				if (ndie == null)
					ndie = dies.FirstOrDefault(a => a.Equivalent(die) && (mount.MountPt.Z + a.Height).EQ(height, 1)); // allow asymmetric dies
				var bm = BendMount.Compose(ndie, setup, null, mount.Length);
				if (bm == null)
					return null;
				bm.MountPt = mount.MountPt;
				setup.Mounts.Add(bm);
				// One shift is applied to every op, taken from the last die replaced, which
				// assumes all dies change height alike.
				shift = ndie.Height - die.Height;
			}
		}

		foreach (var op in Owner.Ops.Where(a => a.Setup == this))
		{
			op.Setup = setup;
			op.MappingPt = op.MappingPt.Move(0, 0, shift);
		}

		return setup;
	}

	/// <summary>
	/// Counts as centred when the bound's midpoint is within 10 of zero.
	/// </summary>
	public bool IsCentered => ((double)Bound.Midpoint.X).IsZero(10);

	public void DoCenter(bool redoGauging)
	{
		// range centering is performed already in the optimizing phase
		// before we position, this just centers tandems for br 400
		double shift = -Bound.Midpoint.X;
		if (BMachine.IsTandem)
		{
			// yes, tandem nees a class - i mean a method
			double tableHalf = BMachine.TableLength / 4;
			// On a tandem, a setup shorter than a quarter of the table is moved onto the left
			// half, centred there beyond half the tandem gap.
			if (MountSpan.Length < tableHalf)
				shift = -(tableHalf + (BMachine.TandemGap / 2));
		}

		if (BMachine.IsCell7000)
			shift = Cell7KFact.ToolSpans[0].Mid - MountSpan.Mid;

		// Shifts under 50 are skipped, so small offsets are left alone.
		if (shift.IsZero(50))
			return;

		foreach (var m in Mounts)
			m.MountPt = m.MountPt.Move(shift, 0, 0);

		// shift the op x position as well
		foreach (var o in Owner.Ops.Where(a => a.Setup == this))
		{
			o.SetMappingX(o.MappingPt.X + shift);
			// only one gauge is engaged - need to reposition (inverted stops - allow to move fully into one table side when there's space)
			if (!(redoGauging && o.Gauges.Count(a => a.IsEngaged) == 1) && !o.ErrBGStroke)
				continue;
			o.DoPositionGauges();
		}
	}

	// Flip a station and any tools stacked atop of it.
	public void FlipZBendStation(BendMount mount)
	{
		var group = Overlapping(mount).ToList();

		var ops = Owner.Ops.Where(a => a.IsZBend && a.PunchMounts.Intersects(group)).ToList();
		if (ops.Count == 0)
			return;

		// Ops are flipped first; the mounts are then made to follow the first op's new flip state.
		ops.ForEach(a => { a.IsFlipped = !a.IsFlipped; a.DoPositionGauges(); });

		// set our mount's flip state as well
		// this will take effect at the ISDBG
		foreach (var bm in group)
		{
			if (BToolExtensions.CanFlip(bm.Tool, mBMachine) && bm.IsFlipped != ops[0].IsFlipped)
			{
				bm.IsFlipped = !bm.IsFlipped;
				// also flip y position of punch
				var pos = bm.MountPt;
				bm.MountPt = Geo.P3(pos.X, -pos.Y, pos.Z);
			}
		}

		Owner.CodeDirty = true;
	}


	public bool IsInventoryAdequate()
	{
		if (mOwner.Settings.InfiniteBInventory)
			return true;

		var inv = mOwner.Inventory;
		var lists = new Dictionary<BTool, List<BTool.Piece>>();
		foreach (var mount in mMounts)
		{
			List<BTool.Piece> invlist;
			if (!lists.TryGetValue(mount.Tool, out invlist))
			{
				invlist = inv[mount.Tool]?.ToList() ?? new List<BTool.Piece>();
				lists[mount.Tool] = invlist;
			}

			foreach (var piece in mount.Pieces)
			{
				var i = invlist.IndexOf(a => a.Kind == piece.Kind && a.Length.EQ(piece.Length));
				if (i == -1)
					return false;
				invlist.RemoveAt(i);
			}
		}

		return true;
	}

	// replaces the punch station mounts with longer pieces so that they span as much of their op as possible while
	// still actually being bendable (punch under 20ga).
	public void RecomposeSinglePieceMount()
	{
		if (!BMachine.HasPunchClamps)
			return;
		var groups = StationGroups;
		var spans = groups.Select(a => new DRange(a.Select(b => b.XSpan))).ToList();

		for (int i = 0; i < groups.Count; i++)
		{
			var punch = groups[i].FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Punch);
			// skip single-piece punches
			if (punch == null || punch.Pieces.Count == 1)
				continue;

			// Only unfinished inventory pieces longer than the whole punch count. The first one
			// found sets the new length, which need not be the shortest.
			var longer = Owner.Inventory[punch.Tool].Where(a => a.Finish == BTool.EFinish.None && a.Length > punch.Length);
			if (!longer.Any())
				continue;

			float newlen = longer.First().Length;

			// even up the tools a bit
			var ops = mOwner.Ops.Where(a => a.NStation == i && a.Setup == this).ToList();
			var mounts = groups[i].Select(a => a.Clone(this)).ToList();
			int crashBefore = ops.Sum(a => a.PenaltyPunchDieCrash);
			var oppl = ops.Select(a => a.MappingPt.X).ToList();

			const EMountFlags flags = EMountFlags.Longer | EMountFlags.CopyEars;
			double moveHalf = (newlen - punch.Length) / 2;
			var newmounts = new List<BendMount>();

			foreach (var mount in groups[i])
			{
				var bm = BendMount.Compose(mount.Tool, this, mount, newlen, flags);
				bm ??= mount.Clone(this); // didn't compose, just copy it anyway
				bm.IsFlipped = mount.IsFlipped; // #hack, fixup z bend die tools on new tool load
				mMounts.Remove(mount);
				mMounts.Add(bm);
				newmounts.Add(bm);
			}

			foreach (var op in ops)
			{
				op.Dirty(EBStatus.PunchDieCrash);
				if (op.PenaltyPunchDieCrash <= 0)
					continue;
				// A crashing op is first moved left by half the added length, then to the right
				// side if it still crashes.
				op.SetMappingX(op.MappingPt.X - moveHalf);
				if (op.PenaltyPunchDieCrash > 0)
					op.SetMappingX(op.MappingPt.X + 2 * moveHalf);
			}

			var range = new DRange(newmounts.Select(a => a.XSpan));

			bool fxCrash = ops.Sum(a => a.PenaltyPunchDieCrash) > crashBefore;

			bool xcross = spans.Except(spans[i]).Any(a => a.Overlaps(range));

			// The change is undone if the crash total went up or the group now overlaps another
			// group's span.
			if (fxCrash || xcross)
			{
				// tooling got worse, roll it back
				mMounts.RemoveRange(newmounts);
				mMounts.AddRange(mounts);
				for (int j = 0; j < oppl.Count; j++)
					ops[j].SetMappingX(oppl[j]);
			}
			else
				spans[i] = range;
		}

		SortMounts();
	}

	public void DoCenterAndSnap()
	{
		// Setups holding a double-V holder are neither centred nor snapped.
		if (mMounts.None(a => a.Tool.IsDVHolder))
		{
			DoCenter(true);
			DoSnapStations();
		}
	}

	private bool DoSnapStations()
	{
		var groups = StationGroups;
		var mpos = mMounts.Select(a => a.MountPt).ToList();
		var ppos = mOwner.Ops.Select(a => a.MappingPt.X).ToList();
		for (int i = 0; i < groups.Count; i++)
		{
			var group = groups[i];
			double mspan0 = group.Min(a => a.MountPt.X - a.Length / 2);
			// Each group's left edge is rounded to a multiple of 5, and its ops move with it.
			double rounded = mspan0.Round(5);
			double dx = rounded - mspan0;
			if (!dx.IsZero(0.05))
			{
				int tco = mOwner.Ops.Sum(a => a.PenaltyPunchDieBGStatus);
				var ops = mOwner.Ops.Where(a => a.NStation == i && a.Setup == this).ToList();
				group.ForEach(a => { a.MountPt = a.MountPt.Move(dx, 0, 0); });
				ops.ForEach(a => { a.SetMappingX(a.MappingPt.X + dx); });
				// if it worsens the gauging, roll it back
				if (mOwner.Ops.Sum(a => a.PenaltyPunchDieBGStatus) > tco)
				{
					for (int j = 0; j < mpos.Count; j++)
						mMounts[j].MountPt = mpos[j];
					for (int j = 0; j < ppos.Count; j++)
						mOwner.Ops[j].SetMappingX(ppos[j]);
					return false;
				}
			}
		}

		return true;
	}

	// reposition narrow stations to the clamp edges
	public void DoSnapStationsToClamps()
	{
		if (!BMachine.HasPunchClamps)
			return;

		var groups = StationGroups;
		var ranges = groups.Select(a => new DRange(a.Select(b => b.XSpan))).ToList();

		for (int i = 0; i < groups.Count; i++)
		{
			var group = groups[i];
			int tco = mOwner.Ops.Sum(a => a.PenaltyPunchDieBGStatus);
			var ops = mOwner.Ops.Where(a => a.NStation == i && a.Setup == this).ToList();
			int ct = ops.Count(a => a.ErrToolNotClamped);
			if (ct == 0) continue; // all mounts good, don't mess.
			var mpos = mMounts.Select(a => a.MountPt).ToList();
			var opos = mOwner.Ops.Select(a => a.MappingPt.X).ToList();
			var cpos = ClampPos.Select(a => (double)a).ToList();
			var punch = group.First(a => a.Tool is BPunch);
			// Tries centring the punch on the clamp's mid-pitch first, then its left edge. If the
			// punch is already centred, the left edge goes to the clamp start.
			for (int j = 0; j < 2; j++) // center, then left edge
			{
				double anchor = j == 0 ? punch.MountPt.X : punch.XSpan.Min;
				int ci = cpos.ClosestIndex(anchor);
				double dx = cpos[ci] + (BMachine.Clamp.MinPitch / 2) - anchor;
				if (dx.IsZero())
					dx = cpos[ci] - anchor;
				group.ForEach(a => { a.MountPt = a.MountPt.Move(dx, 0, 0); });
				ops.ForEach(a => { a.SetMappingX(a.MappingPt.X + dx); });
				var range = new DRange(group.Select(a => a.XSpan));
				// if the new mount location makes tooling misclamp, this is probably wrong
				if (ops.Count(a => a.ErrToolNotClamped) >= ct || ((mOwner.Ops.Sum(a => a.PenaltyPunchDieBGStatus) > tco)) || ranges.Except(ranges[i]).Any(a => a.Overlaps(range)))
				{
					// roll it back
					for (int k = 0; k < mpos.Count; k++)
						mMounts[k].MountPt = mpos[k];
					for (int k = 0; k < opos.Count; k++)
						mOwner.Ops[k].SetMappingX(opos[k]);
				}
				else
				{
					ranges[i] = range;
					break;
				}
			}
		}
	}

	public BendSetup Mirrored(BendTech owner)
	{
		// The copy ctor copies the fields; clamp positions and mounts then get their own copies,
		// and the Changed handler is wired to the copy.
		var bs = new BendSetup(this) { mOwner = owner };
		bs.mClampPos = mClampPos?.ToArray();
		bs.mMounts = new AList<BendMount>();
		bs.mMounts.AddRange(Mounts.Select(a => a.Mirrored(bs)));
		bs.Mounts.Changed += bs.MountsChanged;
		return bs;
	}

	/// <summary>
	/// Tools have excesses because we're using some of the only extender/pneumatic hem/whatever in inventory,
	/// but don't wanna miss out on automatic calculations and justifications...
	/// </summary>
	/// <returns>If recomposed.</returns>
	public bool RecomposeForInventory()
	{
		bool changed = false;

		// stations constituted by mounts with excess, in order:
		foreach (var mount in mMounts.Where(a => a.HasExcess).OrderBy(a => a.Length).ToList()) // length asc
		{
			// Recomposing 1 under the current length with Longer lets the new mount come out
			// longer from other inventory pieces.
			var recomposed = BendMount.Compose(mount.Tool, this, mount, mount.Length - 1, EMountFlags.Longer | EMountFlags.CopyEars);
			if (recomposed != null)
			{
				recomposed.MountPt = mount.MountPt;
				recomposed.IsFlipped = mount.IsFlipped;

				// if we're going to toggle the exc mount, do place at least as many pieces on
				// the regular mounts as there were before, feed em the excess mounting addresses

				var prevOps = OpsUsing.ToList();
				var prevT = Score(prevOps);

				mMounts.Remove(mount);
				mMounts.Add(recomposed);
				changed = true;

				if (recomposed.Length > mount.Length + 1) // if we could shift the recomposed forward a bit < 20% overexposure and exploit this
				{
					var placement = recomposed.MountPt;
					var newScore = Score(prevOps);

					// A longer mount is nudged back, then forward, by the added length. Placements
					// that raise crashes, span errors or overlaps are rejected, ending back at the
					// original point.
					if (newScore.ct1 > prevT.ct1 || newScore.ct3 > prevT.ct3)
					{   // advanced position caused crashes or overlaps on adjacent mounts
						recomposed.MountPt = placement.Move((-(recomposed.Length - mount.Length)) / 2, 0, 0); // move it back
						newScore = Score(prevOps);
						if (newScore.ct1 > prevT.ct1 || newScore.ct2 > prevT.ct2 || newScore.ct3 > prevT.ct3)
						{
							recomposed.MountPt = placement.Move((recomposed.Length - mount.Length) / 2, 0, 0); // move it forward
							newScore = Score(prevOps);
							if (newScore.ct1 > prevT.ct1 || newScore.ct2 > prevT.ct2 || newScore.ct3 > prevT.ct3)   // that didn't represent a real solution to get advanced without adjacent excess
								recomposed.MountPt = placement; // guess nothing can be done then, accept to bend on the same mount addr
						}
					}
				}
			}
		}

		if (changed)
			SortMounts();
		return changed;
	}

	// Counts tooling crashes, die/punch span errors and overlapping mounts at the same height.
	private (int ct1, int ct2, int ct3) Score(List<BendOp> ops)
	{
		int crashes = ops.Count(a => a.ErrToolingCrash);
		int overlaps = 0;
		int spanErrors = ops.Count(a => a.ErrDieSpan || a.ErrPunchSpan);
		for (int i = 0; i < mMounts.Count; i++)
		{
			var a = mMounts[i];
			for (int j = 0; j < i; j++)
			{
				var b = mMounts[j];
				if (a.IsUpper == b.IsUpper)
				{
					var span = a.XSpan;
					// The other span is shrunk by 1 so mounts that merely touch are not counted;
					// only same side, Z and Y count.
					if (span.Overlaps(b.XSpan.InflatedL(-1)) && a.MountPt.Z.EQ(b.MountPt.Z) && a.MountPt.Y.EQ(b.MountPt.Y))
						overlaps++;
				}
			}
		}

		return (crashes, spanErrors, overlaps);
	}

	public bool IsTouchStrokeSame(BendSetup other, bool recursing = false)
	{
		var done = new HashSet<int>();
		foreach (var op in mOwner.Ops.Where(a => a.Setup == this).Concat(mOwner.Ops.Where(a => a.Setup == other)))
		{
			double pos = op.GetBendTarget(1, op.OnePoseSheet, out double _);
			double rampos = op[EBPhase.Bending].RamPos(1);
			double axispos = op.IAxisPosition;
			// Axis position offset by 100.5 fills the high 16 bits and the rounded ram position
			// the low bits, so ops with the same stroke are checked once.
			int key = ((int)(axispos + 100.5) << 16) + (int)(rampos + 0.5); // ram position causes the same key shift sometime insufficient to kill dupes
			if (!done.Add(key))
				continue;

			if (!Equals(op.Setup, other))
				continue;

			var upper = new List<Collider>();
			var lower = new List<Collider>();

			foreach (var bm in mMounts)
			{
				if (bm.IsUpper)
				{
					var offs = (Vector3)bm.MountPt;
					offs.Z += rampos;
					upper.Add(bm.Collider.Xformed(offs));
				}
				else
				{
					var offs = (Vector3)bm.MountPt;
					offs.Y += axispos;
					lower.Add(bm.Collider.Xformed(offs));
				}
			}

			// check for overlap
			foreach (var u in upper)
				foreach (var l in lower)
					if (Collider.Crash(u, l, false))
						return false; // unable to hold all tools
		}

		// The check runs in both directions, and recursing stops the second pass from calling back
		// again.
		return recursing || other.IsTouchStrokeSame(this, true);
	}

	/// <summary>
	/// Get all the mounts "on top" of the given mount.
	/// </summary>
	/// <param name="mount"></param>
	/// <returns></returns>
	public IEnumerable<BendMount> GetAdapterMounts(BendMount mount)
	{
		var query = from a in mMounts
					where GetDownstreamMounts(a).Contains(mount)
					select a;

		// Ordered from the mount outward: punch holders by descending Z, die holders by ascending
		// Z.
		if (mount.IsUpper)
			return query.OrderByDescending(a => a.MountPt.Z);

		return query.OrderBy(a => a.MountPt.Z);
	}

	/// <summary>
	/// Get all the forbidden zones for this group of mounts.
	/// </summary>
	/// <param name="mounts"></param>
	/// <returns></returns>
	public List<DRange> GetBlockZones(IEnumerable<BendMount> mounts)
	{
		var result = new List<DRange>();
		var others = Mounts.Where(a => !mounts.Contains(a)).ToList();
		foreach (var mount in mounts)
		{
			foreach (var other in others)
			{
				bool add = false;
				if (other.IsUpper == mount.IsUpper)
				{
					var zsp = other.ZSpan.InflatedL(-1);
					var msp = mount.ZSpan.InflatedL(-1);
					if (zsp.Overlaps(msp))
					{
						add = true;
					}
				}

				if (mount.Tool.Kind == BTool.EKind.Die)
					if (!other.MountPt.Y.EQ(mount.MountPt.Y, 1))
						add = false;

				if (add)
				{
					var xsp = other.XSpan;
					// Zones are shrunk by 0.001 at each end, so mounts may touch their edges.
					result.Add(new DRange(xsp.Min + 0.001, xsp.Max - 0.001));
				}
			}
		}

		//add zones outside of table
		double halfTable = BMachine.TableLength / 2;
		// Everything more than 500 beyond either table end is blocked.
		result.Add(new DRange(-10000, -halfTable - 500));
		result.Add(new DRange(halfTable + 500, 10000));

		return result;
	}

	public IEnumerable<BendMount> GetDownstreamMounts(BendMount mount)
	{
		// dies are not 'downstreams', this is used to get adapters (downstreams)
		if (mount.Tool.Kind == BTool.EKind.Die)
		{
			var query0 = from a in Mounts
						 where a != mount && a.Tool.Kind == BTool.EKind.Die && a.Tool.IsHemBlock && a.XSpan.Overlaps(mount.XSpan)
						 select a;
			return query0;
		}

		// nothing is stacked beyond a punch
		if (mount.Tool.Kind == BTool.EKind.Punch)
			return [];

		bool isup = mount.Tool.IsUpper;
		double z = mount.MountPt.Z;
		var query = from a in Mounts
					where a != mount && a.Tool.IsUpper == isup
					where a.XSpan.Overlaps(mount.XSpan)
					where isup ? a.MountPt.Z < z : a.MountPt.Z > z
					select a;
		return query;
	}

	public void PaintRed(BCrashState c)
	{
		// Crash flags are matched to mounts by index, so both lists must be in the same order.
		for (int i = 0, n = Math.Min(mMounts.Count, c.Mounts.Length); i < n; i++)
			mMounts[i].IsColliding = c.Mounts[i];

		if (BMachine.HasPunchClamps)
			ClampProxies.ForEach(a => a.IsColliding = c.Clamp);

		ACBColliding = c.ACBDisk;
	}

	// Ensure that punches atop other punches actually rest on them.
	public IEnumerable<BendMount> ReseatPunches()
	{
		var changed = new HashSet<BendMount>();
		// Repeats until a pass changes nothing, bounded by the mount count, since seating one
		// punch can let a punch stacked on it drop further.
		for (int i = 0; i < mMounts.Count; i++)
		{
			bool hadChanged = false;
			foreach (var bm in mMounts)
			{
				if (!bm.IsUpper)
					continue;
				if (bm.MountPt.Z.IsZero())
					continue;
				double ztop = bm.MountPt.Z;
				double zmin = 0;

				foreach (var o in Overlapping(bm))
				{
					if (!o.IsUpper || o == bm || o.Tool.BottomValency != bm.Tool.TopValency)
						continue;
					double hd = o.MountPt.Z - o.Tool.Height;
					// Only holders whose lower face is at or below the punch's current top count;
					// the lowest such face becomes its new top.
					if (hd < ztop - 0.01) continue;
					zmin = Math.Min(zmin, hd);
				}

				if (!bm.MountPt.Z.EQ(zmin, 0.01) && !zmin.IsZero())
				{
					bm.MountPt = Geo.P3(bm.MountPt.X, bm.MountPt.Y, zmin);
					changed.Add(bm);
					hadChanged = true;
				}
			}

			if (!hadChanged)
				break;
		}

		return changed;
	}

	public Figure MakeThumbnail(NPoint2 size, Color32 bgrd)
	{
		if (mBMachine == null)
			mBMachine = BendMachine.Default;

		var vm = new BendSetupThumbnailVM(this);
		var scene = new Scene(vm, Bound)
		{
			BgrdColor = bgrd,
		};
		return Lux.RenderToFigure(scene, size, true);
	}

	/// <summary>
	/// Retrieve all mounts overlapping the given list.
	/// </summary>
	/// <param name="mounts"></param>
	/// <returns></returns>
	public IEnumerable<BendMount> Overlapping(IList<BendMount> mounts)
	{
		foreach (var m in Mounts)
		{
			if (mounts.Any(a => a.XSpan.Overlaps(m.XSpan)))
				yield return m;
		}
	}

	public IEnumerable<BendMount> Overlapping(BendMount mount) => Overlapping(new[] { mount });
}
