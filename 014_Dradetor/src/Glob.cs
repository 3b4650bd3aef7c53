/*
 * Connects selected objects to their UI providers. Glob subclasses are found by reflection as
 * those with a public constructor or Make method accepting the object's type, and Select builds
 * one for the selection, combining several into a ConcatGlob for one object or a GangedGlob, which
 * shows only shared elements, for many objects. Setting Current detaches the previous glob, runs
 * PreAttach, attach and PostAttach on the new one, then raises CurrentGlobChanged. While
 * UpdatingGang is true, DataToScreen requests are queued per tag and sent when it is cleared.
 * GlobExtensions supplies the chainable helpers that globs use to fill element lists.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.IO.Pipes;
using System.Collections;
using System.Windows.Controls;

namespace Dradetor;

/// <summary>
/// Class-level options for a glob type: drawing, redrawing on zoom and a mouse mode.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobAttribute : Attribute
{
	public bool Draw;
	public bool RedrawOnZoom;
	public EMouse Mouse;
}//GlobAttribute




/// <summary>
/// Base for UI providers built around one object, Obj; the static side keeps the current glob,
/// current gang, tooltip source and type caches, shared process-wide.
/// </summary>
public abstract class Glob
{
	//
	// Async DataToScreen 
	//
	static List<Glob> sCurrentGang = [];
	/// <summary>
	/// Tags whose refresh was deferred while UpdatingGang was set; being a set, repeated requests
	/// for one tag are sent once.
	/// </summary>
	static HashSet<EGTag> sDataToScreenPending = [];

	public object Obj;
	protected Glob(object obj)
	{ Obj = obj; }

	#region // Static
	/// <summary>
	/// Creates every glob found for obj's runtime type, preferring a public constructor over a Make
	/// method invoked as static, and returns them sorted by ascending Rank. A null obj gives an
	/// empty list. Types with neither member are silently skipped.
	/// </summary>
	public static List<Glob> GetFor(object obj)
	{
		var globs = new List<Glob>();
		if (obj == null)
			return globs;

		var gtypes = GetGlobTypes(obj);
		object[] pmtrs = { obj };
		var consig = new Type[] { obj.GetType() };

		foreach (var gt in gtypes)
		{
			Glob glob = null;
			ConstructorInfo ci = gt.GetConstructor(consig);
			if (ci != null)
			{
				glob = (Glob)ci.Invoke(pmtrs);
			}
			else
			{
				MethodInfo mi = gt.GetMethod("Make", consig);
				if (mi != null)
					glob = (Glob)mi.Invoke(null, pmtrs);
			}
			if (glob != null)
				globs.Add(glob);
		}//for each glob type

		// List.Sort is unstable, so globs of equal rank have no guaranteed order.
		globs.Sort((Glob a, Glob b) => { return a.Rank - b.Rank; });
		return globs;
	}//GetFor

	/// <summary>
	/// Fills the list for objType by the same reflection scan as GetGlobTypes if it is not cached
	/// yet, then adds globType unless already present. GetFor still builds the type only if it has
	/// a matching constructor or Make method.
	/// </summary>
	public static void Register(Type objType, Type globType)
	{
		if (!sGlobTypes.TryGetValue(objType, out List<Type> types))
			sGlobTypes[objType] = types = AllGlobTypes.Where(g => g.GetConstructor([objType]) != null
				|| g.GetMethod("Make", [objType]) != null).ToList();
		if (!types.Contains(globType))
			types.Add(globType);
	}//Register

	/// <summary>
	/// Sort key for GetFor; subclasses set it, and only Glob itself can read it.
	/// </summary>
	protected int Rank
	{ private get; set; }

	#endregion



	#region // Current
	/// <summary>
	/// Cache from object type to its glob types, filled lazily by GetGlobTypes and Register and
	/// never cleared.
	/// </summary>
	static Dictionary<Type, List<Type>> sGlobTypes = [];
	/// <summary>
	/// Objects flagged IsSelected by the last Select, kept so the next Select can unflag them.
	/// </summary>
	static List<object> sSelected = [];

	//............................................
	public static Glob Current
	{
		get { return sCurrentGlob; }
		set {
			// Setting null while nothing is current is a no-op. Any other set, even reassigning
			// the same glob, detaches and re-attaches, which Refresh relies on.
			if (sCurrentGlob == null && value == null)
				return;
			// The old glob stops watching its object before the new one is attached.
			sCurrentGlob?.DoDetach();

			if (value == sCurrentGlob)
				GlobHost.ShowPinned = true;

			sCurrentGlob = value;

			// PostAttach runs even when PreAttach or attaching throws; the exception still
			// propagates, so the event and tooltip reset below are skipped.
			try {
				sCurrentGlob?.PreAttach();
				sCurrentGlob?.DoAttach();
			} finally {
				sCurrentGlob?.PostAttach();
			}
			CurrentGlobChanged?.Invoke(null, null);
			// Each change of the current glob clears the tooltip source, raising
			// ToolTipGlobChanged if one was set.
			ToolTipSrc = null;
		}
	}//Current

	protected static List<Glob> CurrentGang
		=> sCurrentGang;
	#endregion


	#region // Public
	public static Glob ToolTipSrc
	{
		get => sToolTipGlob;
		set {
			// ToolTipGlobChanged fires only when the reference actually changes.
			if (sToolTipGlob != value)
			{
				sToolTipGlob = value;
				ToolTipGlobChanged?.Invoke(null, null);
			}
		}
	}//ToolTipSrc

	public static bool UpdatingGang
	{
		get {
			return sUpdatingGang;
		}
		set {
			sUpdatingGang = value;
			// Clearing the flag sends every queued tag to GlobHost in set order and empties the
			// queue; setting it true only starts queueing.
			if (!value)
			{
				foreach (var tag in sDataToScreenPending.ToArray())
				{
					GlobHost.DataToScreen(tag);
				}//for each pending tag
				sDataToScreenPending.Clear();
			}
			sUpdatingGang = value;
		}
	}//UpdatingGang

	/// <summary>
	/// ConcatGlob assumes entries are only appended, since it assigns owners only to entries past
	/// the count it saw before the call.
	/// </summary>
	public virtual void GetUI(List<GElement> set)
	{ }


	public virtual void GetTips(List<GElement> set)
	{ }

	/// <summary>
	/// PreAttach and PostAttach are called by Current around attaching, and PostAttach also runs
	/// when attaching fails.
	/// </summary>
	public virtual void PreAttach()
	{ }

	protected virtual void OnAttach()
	{ }

	public virtual void PostAttach()
	{ }

	/// <summary>
	/// Clears the tooltip source and, unless onlytip is set, also clears Hub.Selection.
	/// </summary>
	public static void Kill(bool onlytip = false)
	{
		ToolTipSrc = null;
		if (onlytip)
			return;
		Hub.Selection = null;
	}//Kill

	protected virtual void OnDetach()
	{ }

	public virtual void OnFocused(GElement elem)
	{ }

	public static event EventHandler CurrentGlobChanged;
	public static event EventHandler ToolTipGlobChanged;


	/// <summary>
	/// GangedGlob asks only its first child, once per candidate tag, passing all children; the
	/// default allows every tag.
	/// </summary>
	public virtual bool OkToGang(IList<Glob> elems, EGTag tag)
	{ return true; }
	#endregion


	#region // Map Events
	/// <summary>
	/// This is called when drawing is necessary.
	/// </summary>
	public virtual void OnDraw()
	{
		// The default only warns once through Debug.WarnOnce.
		Debug.WarnOnce("Implement {0}.OnDraw", GetType().Name);
	}

	public virtual void OnMouseOverGElem(GElement elem)
	{ }

	public virtual void OnMouseOverVM(EMouse em)
	{
		Debug.WarnOnce("Implement {0}.OnMouse", GetType().Name);
	}
	#endregion

	#region // Object Property Changes
	/// <summary>
	/// Called for property changes of Obj between DoAttach and DoDetach, and only when Obj
	/// implements INotifyPropChanged.
	/// </summary>
	protected virtual void OnObjPropChanged(object obj, EProp prop)
	{ }
	#endregion
	#region // GlobHost Commands
	//
	// DataToScreen
	//
	protected static void DataToScreen(EGTag tag)
	{
		// During a gang update the refresh is deferred by tag and sent when UpdatingGang is
		// cleared; otherwise it goes straight to GlobHost.
		if (sUpdatingGang)
		{
			sDataToScreenPending.Add(tag);
			return;
		}
		GlobHost.DataToScreen(tag);

	}//DataToScreen

	protected static void Enable(EGTag tag, bool enable)
	{
		GlobHost.Enable(tag, enable);
	}

	protected static void ChoicesChanged(EGTag tag)
	{
		GlobHost.ChoicesChanged(tag);
	}

	protected static void SetTooltip(EGTag tag, object value)
	{
		GlobHost.SetTooltip(tag, value);
	}//SetTooltip

	protected void Redraw()
	{
	}//Redraw
	#endregion

	//............................................
	public static void Refresh()
	{
		// Remembers the tag of the keyboard-focused WPF element, reassigns Current to itself so
		// the glob is detached and attached again, then refocuses the element with that tag. With
		// no current glob the reassignment does nothing.
		var tag  = EGTag.None;
		var elem = Keyboard.FocusedElement as FrameworkElement;
		if (elem != null && elem.Tag is EGTag)
			tag = (EGTag)elem.Tag;

		Current = Current;
		if (tag != EGTag.None)
			GlobHost.SetFocus(tag);

	}//Refresh
	/// <summary>
	/// Every non-abstract Glob subclass in Glob's own assembly, scanned once and cached; globs from
	/// other assemblies are reached only through Register.
	/// </summary>
	static List<Type> AllGlobTypes
	{ get {
		if (sAllGlobTypes == null)
		{
			sAllGlobTypes = new();
			foreach (var t in typeof(Glob).Assembly.GetTypes())
			{
				if (!typeof(Glob).IsAssignableFrom(t))
					continue;
				if (t.IsAbstract)
					continue;
				sAllGlobTypes.Add(t);
			}
		}
		return sAllGlobTypes;
	} }//AllGlobTypes

	#region // Private
	//............................................
	internal void DoAttach()
	{
		// Obj is watched before the subclass hook runs; DoDetach removes the same handler, so the
		// two calls must be paired.
		var npc = Obj as INotifyPropChanged;
		if (npc != null)
			npc.PWatch(OnObjPropChanged, "", 0);
		OnAttach();
	}//DoAttach

	//............................................
	public void DoDetach()
	{
		var npc = Obj as INotifyPropChanged;
		if (npc != null)
			npc.PUnwatch(OnObjPropChanged);
		OnDetach();
	}//DoDetach

	//............................................
	static List<Type> GetGlobTypes(object target)
	{
		// Cached per runtime type; the cached list is the same instance that Register later
		// extends.
		if (target == null)
			return new List<Type>();

		List<Type> list;

		var ttype = target.GetType();
		if (!sGlobTypes.TryGetValue(ttype, out list))
		{
			list = new();
			foreach (var gtype in AllGlobTypes)
			{
				// by ctor
				if (gtype.GetConstructor([ttype]) != null)
				{
					list.Add(gtype);
					continue;
				}
				// by Make method
				if (gtype.GetMethod("Make", [ttype]) != null)
				{
					list.Add(gtype);
					continue;
				}
			}
			sGlobTypes[ttype] = list;
		}
		return list;
	}//GetGlobTypes
	#endregion

	static List<Type> sAllGlobTypes;
	static bool sUpdatingGang;




	//............................................
	public static void Select(object obj)
	{
		// Unflags every previously selected object before marking the new selection.
		sSelected.ToArray().ForEach(a => {
			SetSelected(a, false);
		});
		sSelected.Clear();
		SetSelected(obj, true);

		Glob g = null;

		// A null selection clears Current but leaves CurrentGang as it was.
		if (obj == null)
		{
			Current = null;
			return;
		}
		else if (obj is not List<object> objs)
		{
			// A single object uses its one glob directly, or a ConcatGlob when it has several;
			// with none, Current becomes null.
			sSelected.Add(obj);

			var globs = GetFor(obj);
			switch (globs.Count)
			{
			case 0: break;
			case 1:
				g = globs[0];
				break;
			default:
				g = new ConcatGlob(globs);
				break;
			}
		}
		else
		{
			// Only an actual List<object> is a multi-selection; each item gets its own glob or
			// ConcatGlob, and items without globs are dropped.
			sSelected.AddRange(objs);
			var list = new List<Glob>();

			foreach (var innerObj in objs)
			{
				SetSelected(innerObj, true);

				var globs = GetFor(innerObj);
				Glob g2 = null;
				switch (globs.Count)
				{
				case 0: break;
				case 1:
					g2 = globs[0];
					break;
				default:
					g2 = new ConcatGlob(globs);
					break;
				}

				if (g2 != null)
					list.Add(g2);
			}//for objs

			switch (list.Count)
			{
			case 0: break;
			// If only one item produced a glob, that glob is used alone rather than ganged.
			case 1:
				g = list[0];
				break;

			default:
				// CommonBase is folded over the types of all listed objects, including those
				// without globs, to type an array of them. The first glob registered for that
				// array type, if any, is shown after the ganged one.
				var type = objs[0].GetType();
				for (int i = 1; i < objs.Count; i++)
					type = type.CommonBase(objs[i].GetType());
				var array = Array.CreateInstance(type, objs.Count);
				for (int i = 0; i < objs.Count; i++)
					array.SetValue(objs[i], i);
				var moreGlobs = GetFor(array);
				if (moreGlobs.Count > 0)
					g = new ConcatGlob(new Glob[] { new GangedGlob(list), moreGlobs[0] });
				else
					g = new GangedGlob(list);
				break;
			}//switch
		}

		// The gang is rebuilt before Current is set, so attach hooks reading CurrentGang see the
		// new selection; a non-ganged result, even null, is stored as one entry.
		sCurrentGang.Clear();
		if (g is GangedGlob)
			sCurrentGang.AddRange(((GangedGlob)g).Globs);
		else
			sCurrentGang.Add(g);

		Current = g;


	}//Select

	/// <summary>
	/// Marks obj through a member named IsSelected via PX.SetField; null is ignored.
	/// </summary>
	static void SetSelected(object obj, bool value)
	{
		if (obj != null)
			PX.SetField(obj, "IsSelected", value);
	}//SetSelected

	//............................................


	// ###########################################
	// Private
	// .........................................
	static Glob sCurrentGlob;
	static Glob sToolTipGlob;
}//Glob

/// <summary>
/// Glob over several children with no object of its own, so it watches nothing itself. Attach and
/// detach phases are forwarded to every child in array order.
/// </summary>
public abstract class CompositeGlob : Glob
{
	protected readonly Glob[] mGlobs;

	protected CompositeGlob(IEnumerable<Glob> globs) : base(null)
	{
		mGlobs = globs.ToArray();
	}

	public Glob[] Globs
	{ get { return mGlobs; } }

	public override void PreAttach()
	{
		mGlobs.ForEach(x => x.PreAttach());
	}

	protected override void OnAttach()
	{
		mGlobs.ForEach(a => a.DoAttach());
	}

	public override void PostAttach()
	{
		mGlobs.ForEach(x => x.PostAttach());
	}

	protected override void OnDetach()
	{
		mGlobs.ForEach(a => a.DoDetach());
	}
}//CompositeGlob

/// <summary>
/// Shows all globs of one object one after another; Obj comes from the first child, so at least one
/// glob is required.
/// </summary>
public class ConcatGlob : CompositeGlob
{
	public ConcatGlob(IEnumerable<Glob> globs) : base(globs)
	{
		Obj = mGlobs[0].Obj;
	}

	/// <summary>
	/// Each element a child adds without an owner is given that child; if the set holds 3 items and
	/// a child adds 2, indices 3 and 4 get it. Owners already set are kept.
	/// </summary>
	public override void GetUI(List<GElement> set)
	{
		foreach (var g in mGlobs)
		{
			var cnt = set.Count;
			g.GetUI(set);
			for (int i = cnt; i < set.Count; i++)
			{
				if (set[i].Owner == null)
					set[i].Owner = g;
			}
		}
	}

	public override void GetTips(List<GElement> set)
	{
		foreach (var g in mGlobs)
		{
			var cnt = set.Count;
			g.GetTips(set);
			for (int i = cnt; i < set.Count; i++)
			{
				if (set[i].Owner == null)
					set[i].Owner = g;
			}
		}
	}

}//ConcatGlob

/// <summary>
/// Multi-selection glob that shows only elements every child offers, merging each into one element
/// through that type's constructor taking an array of itself.
/// </summary>
public class GangedGlob : CompositeGlob
{
	public GangedGlob(IEnumerable<Glob> globs)
		: base(globs)
	{ }

	/// <summary>
	/// Children are attached before their UI is collected; the merged pieces are rebuilt on each
	/// attach.
	/// </summary>
	protected override void OnAttach()
	{
		base.OnAttach();
		mPieces.Clear();

		List<List<GElement>> uiss = new();
		foreach (var g in mGlobs)
		{
			var elems = new List<GElement>();
			g.GetUI(elems);
			uiss.Add(elems);
		}

		// The first child's elements are the template. One is merged only if it is not NoGang, its
		// type has an array constructor, every child has an element of the same tag and exact
		// type, and the first child's OkToGang agrees. With three children each offering a
		// GTextBox tagged X, a GTextBox[3] goes to new GTextBox(GTextBox[]).
		foreach (var elem in uiss[0])
		{
			if (elem.NoGang)
				continue;

			Type ltype = elem.GetType().MakeArrayType();
			var ctor = elem.GetType().GetConstructor(new Type[] { ltype });
			if (ctor == null)
				continue;

			bool fail = false;
			Array list = Array.CreateInstance(elem.GetType(), uiss.Count);
			for (int i = 0; i < uiss.Count; i++)
			{
				// When a child has several matching elements, only its first is used.
				var match = uiss[i].FirstOrDefault(a => a.Tag == elem.Tag && a.GetType() == elem.GetType());
				if (match == null)
				{
					fail = true;
					break;
				}
				list.SetValue(match, i);
			}
			if (!fail && mGlobs[0].OkToGang(mGlobs, elem.Tag))
				mPieces.Add((GElement)ctor.Invoke(new object[] { list }));
		}//for each foundation piece
	}//OnAttach

	/// <summary>
	/// Returns the pieces built in OnAttach, so before the first attach it adds nothing.
	/// </summary>
	public override void GetUI(List<GElement> set)
	{
		set.AddRange(mPieces);
	}


	/// <summary>
	/// Every child is told of the focus with the same merged element.
	/// </summary>
	public override void OnFocused(GElement elem)
	{
		mGlobs.ForEach(a => a.OnFocused(elem));
	}

	List<GElement> mPieces = new List<GElement>();

}//GangedGlob

/// <summary>
/// Helpers that append elements to a UI list and return the list so calls can be chained.
/// </summary>
public static class GlobExtensions
{
	/// <summary>
	/// Meant for a using block: construction appends a GExpander, and Dispose either removes it
	/// when nothing was added inside, or gives each element added since the expander's rank and
	/// closes the block with a GEndExpander of the same tag and rank.
	/// </summary>
	class GExpanderBlock : IDisposable
	{
		GExpander mExpander;
		EGTag mTag;
		IList<GElement> mSet;
		/// <summary>
		/// List count just after the expander was added, where the block's content starts.
		/// </summary>
		int mn = -1;

		public GExpanderBlock(IList<GElement> set, EGTag tag, int rank = 0)
		{
			mSet = set;
			mTag = tag;
			mSet.Add(mExpander = new GExpander(mTag) { Rank = rank });
			mn = mSet.Count;
		}

		public void Dispose()
		{
			// Assumes the list was only appended to during the block. With 4 items the expander
			// makes 5; adding two makes 7, so indices 5 and 6 get the expander's rank.
			if (mn == mSet.Count)
			{
				mSet.RemoveLast();
				return;
			}
			for (int i = mn; i < mSet.Count; i++)
				mSet[i].Rank = mExpander.Rank;
			mSet.Add(new GEndExpander(mTag) { Rank = mExpander.Rank });
		}
	}//GExpanderBlock

	public static IList<GElement> AddHeader(this IList<GElement> set, EGTag tag)
	{
		set.Add(new GHeader(tag));
		return set;
	}

	/// <summary>
	/// Enum overloads pass the id through XLator.XL and use the resulting text.
	/// </summary>
	public static IList<GElement> AddHeader(this IList<GElement> set, Enum strid)
	{
		set.Add(new GHeader(XLator.XL(strid)));
		return set;
	}

	public static IList<GElement> AddHeader(this IList<GElement> set, string str)
	{
		set.Add(new GHeader(str));
		return set;
	}


	//............................................
	public static IList<GElement> AddInfo(this IList<GElement> set, EGTag tag, Enum value)
	{
		// An enum argument binds here rather than to the object overload, since Enum is the more
		// specific type, and it is stored as XLator.XL text.
		set.Add(new GInfo(tag, XLator.XL(value)));
		return set;
	}

	public static IList<GElement> AddInfo(this IList<GElement> set, EGTag tag, object value)
	{
		set.Add(new GInfo(tag, value));
		return set;
	}

	public static IList<GElement> AddInfo(this IList<GElement> set, string name, object value)
	{
		set.Add(new GInfo(name, value));
		return set;
	}

	public static IList<GElement> AddToolingInfo(this IList<GElement> set, System.Windows.Controls.Image img, 
												 string name, object value, System.Windows.Media.Brush brush = null)
	{
		set.Add(new GImageInfo(img, name, value, brush));
		return set;
	}

	/// <summary>
	/// Both texts go to GInfo(string, object), so the stored value is the text, not the enum.
	/// </summary>
	public static IList<GElement> AddInfo(this IList<GElement> set, Enum strid, Enum value)
	{
		set.Add(new GInfo(XLator.XL(strid), XLator.XL(value)));
		return set;
	}

	public static IList<GElement> AddInfo(this IList<GElement> set, Enum strid, object value)
	{
		set.Add(new GInfo(XLator.XL(strid), value));
		return set;
	}

	/// <summary>
	/// Elements added to set before the returned block is disposed become the expander's content.
	/// </summary>
	public static IDisposable Expander(this IList<GElement> set, EGTag tag, int rank = 0)
	{
		return new GExpanderBlock(set, tag, rank);
	}

	//............................................
	public static IList<GElement> AddButton(this IList<GElement> set, EGTag tag,
											Action act)
	{
		set.Add(new GButton(tag, act));
		return set;
	}

	public static IList<GElement> AddButton(this IList<GElement> set, TArgs args,
											Action<TArgs> act)
	{
		set.Add(new GTransitionButton(args, act));
		return set;
	}//AddButton

	public static IList<GElement> AddButton(this IList<GElement> set, ToolingVM tvm, Action<ToolingVM> act, St st)
	{
        set.Add(new GToolingButton(tvm, act, st));
        return set;

	}//AddButton

	//............................................
	public static IList<GElement> AddCheckBox(this IList<GElement> set, EGTag tag,
												object target, string field)
	{
		// Both check box helpers set the tooltip to the tag's tip text rendered as Markdown in the
		// Proportional8 font.
		set.Add(new GCheckBox(tag, target, field)
        {
			ToolTip = Markdown.Render(XLator.XLTip(tag), Theme.EFont.Proportional8)
		});
		return set;
	}

	public static IList<GElement> AddCheckBox(this IList<GElement> set, string name,
											  EGTag tag, object target,  string field)
	{
		set.Add(new GCheckBox(name, tag, target, field)
		{
			ToolTip = Markdown.Render(XLator.XLTip(tag), Theme.EFont.Proportional8)
		});
		return set;
	}

	//............................................
	public static IList<GElement> AddNavigate(this IList<GElement> set, GNavigate.EDir dir,
											  EGTag tag, Action act)
	{
		set.Add(new GNavigate(dir, tag, act));
		return set;
	}

	public static IList<GElement> AddSelection(this IList<GElement> set, EGTag tag,
											   Action act)
	{
		set.Add(new GSelection(tag, act));
		return set;
	}

	public static IList<GElement> AddDeselection(this IList<GElement> set,
												 string value, Action act)
	{
		set.Add(new GDeselection(value, act));
		return set;
	}

	#region // TextBox
	/// <summary>
	/// Wrappers over the GTextBox constructors; the range overloads take no validator.
	/// </summary>
	public static IList<GElement> AddTextBox(this IList<GElement> set, EGTag tag,
											 object target, string field,
											 Func<string, Str?> callback = null)
	{
		set.Add(new GTextBox(tag, target, field, callback));
		return set;
	}

	public static IList<GElement> AddTextBox(this IList<GElement> set, string name,
											 EGTag tag, object target, string field,
											 Func<string, Str?> cbValidate = null)
	{
		set.Add(new GTextBox(name, tag, target, field, cbValidate));
		return set;
	}

	public static IList<GElement> AddTextBox(this IList<GElement> set, EGTag tag,
											 object target, string field,
											 double min, double max, double step)
	{
		set.Add(new GTextBox(tag, target, field, min, max, step));
		return set;
	}

	public static IList<GElement> AddTextBox(this IList<GElement> set,
											 string name, EGTag tag,
											 object target, string field,
											 double min, double max, double step)
	{
		set.Add(new GTextBox(name, tag, target, field, min, max, step));
		return set;
	}
	#endregion

}//GlobExtensions
