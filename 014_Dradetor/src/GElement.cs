/*
 * Describes one UI element that either reads and writes a field on a target object through a path,
 * or stands for a gang of same-kind elements from several objects acting as one. A gang element
 * takes its name, tag, rank and read value from its first member. It writes a new value to every
 * member under a progress monitor, and a click fires the members' actions. Subclasses add an
 * Action for buttons and selections, a TArgs callback for transition buttons and a local setter
 * for check boxes. Varying tells callers whether the gang members disagree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor;

/// <summary>
/// Works in two modes: a single element with Target and Path, or a ganged element whose Gang is
/// non-null; most members branch on Gang being null.
/// </summary>
public class GElement
{
    /// <summary> blank element, to serve as default. </summary> 
    public static readonly GElement Nil = new GElement("", EGTag.None);

    public Glob Owner;                 ///< the Glob that maintains me, mostly to tell if it's finished.
    public bool Developer;             ///< available only to developers
    public bool Demo;
    public bool Disabled;
    public int Rank;
    public int Cardinal;
    /// <summary>
    /// Set for EGTag.None elements, by GSelection for every tag except ToggleSelection, and by
    /// GToolingButton, to mark elements that are not to be ganged.
    /// </summary>
    public bool NoGang;
    public bool GangIfSame;
    public string Name;
    public readonly EGTag Tag;
    public readonly object Target;       ///< the object I own
    public readonly string Path;           ///< how clients path to access the data field
    public object ToolTip;
    public object Args;
    /// <summary>
    /// Checked before a write; returning false vetoes the new value, and a null predicate lets
    /// every value through.
    /// </summary>
    public Func<object, bool> SetValuePredicate;      ///< for validation..

    /// <summary>
    /// Every single-element constructor chains through here: it sets Name from the tag, marks
    /// EGTag.None as ungangable, and looks up a tooltip under the key EGTag.&lt;tag&gt;.Tooltip,
    /// leaving ToolTip null when the lookup comes back blank.
    /// </summary>
    protected GElement(EGTag tag)
    {
        Name = XLator.XL(tag);
        Tag = tag; 
        if (tag == EGTag.None) NoGang = true; // no one should ever gang the empty glob
        string tip = "EGTag." + tag + ".Tooltip";
        tip = XLator.EnglishName(tip);
        if (!tip.IsBlank())
            ToolTip = tip;
    }
    /// <summary>
    /// Replaces the name derived from the tag with the given one; the tooltip still comes from the
    /// tag.
    /// </summary>
    protected GElement(string name, EGTag tag = EGTag.None) : this(tag)
    {
        Name = name;
    }
    // for normal "by name" command definitions. (no gang)
    protected GElement(EGTag tag, object target, string path) : this(XLator.XL(tag), tag, target, path) { }

    /// <summary> For a View bound to an object path. </summary>
    /// <param name="name">either localized or English name, for the View.</param>
    /// <param name="tag">EGTag.None will create a title panel instead.</param>
    /// <param name="target">object to bind to.</param>
    /// <param name="path">binding path.</param>
    protected GElement(string name, EGTag tag, object target, string path) : this(tag)
    {
        Name = name;
        Target = target;
        Path = path;
        // Target must be non-null here, since its type is inspected; when that type carries
        // HubModifyAttribute, every write is followed by Hub.Modified.
        if (Target.GetType().HasAttribute<HubModifyAttribute>(true))
            UseHubModify = true;
    }

    readonly bool UseHubModify;         ///< for convenience.

    /// <summary>
    /// Null for a single element; otherwise the members this element stands for, with index 0
    /// supplying the name, tag, rank and read value.
    /// </summary>
    protected readonly GElement[] Gang;

    /// <summary>
    /// The gang must hold at least one element, since the first member is read directly. TArgs
    /// arguments are merged into one new TArgs; any other kind becomes a list of each member's Args
    /// in gang order.
    /// </summary>
    protected GElement(IEnumerable<GElement> gang)
    {
        Gang = gang.ToArray();          // "derived" from all of these members
        Name = Gang[0].Name;            // for standard commands we're all the same thing.
        Tag = Gang[0].Tag;
        Rank = Gang[0].Rank;
        if (Gang[0].Args is TArgs)      // often this comes along as even argument.
        {
            var targslurry = gang.Select(x => (TArgs)x.Args).ToList();
            Args = new TArgs(targslurry); // might be useful for other things.
        }
        else
            Args = gang.Select(x => x.Args).ToList();

        // The first member is handed the merged Args as well, so it sees the same arguments as the
        // gang element.
        Gang[0].Args = Args;
    }

    #region Disable ~ Varying
    /// <summary>
    /// Stores the reason enum as the tooltip and returns this element so the call can be chained.
    /// </summary>
    public GElement Disable(Enum reason)
    {
        Disabled = true;
        ToolTip = reason;
        return this;
    }

    public virtual object Value
    {
        get 
        {
            // A gang reads only its first member; Varying tells whether the other members hold
            // different values.
            if (Gang != null) return Gang[0].Value;
            return PX.GetField(Target, Path); 
        }
        set
        {
            if (Gang != null)
            {
                try
                {
                    // The flag stays set for the whole loop and is cleared in finally, also when
                    // the predicate vetoes, the user cancels or a write throws.
                    Glob.UpdatingGang = true;
                    using (var pm = Hub.SetProgress())
                    {
                        // The maximum is the member count plus one, and each member write reports
                        // one step.
                        pm.SetMaximum(Gang.Length + 1);
                        // The gang's own predicate is tested once for the whole gang; each
                        // member's predicate still runs inside that member's setter.
                        if (SetValuePredicate?.Invoke(value) == false)
                            return;
                        foreach (var ggItem in Gang)
                        {
                            // Cancelling stops the loop, leaving the earlier members changed and
                            // the later ones untouched.
                            if (pm.IsCancelled()) 
                                break;
                            pm.ReportOne();
                            ggItem.Value = value;
                        }
                    }
                }
                finally
                {
                    Glob.UpdatingGang = false;
                }
            }
            else 
            {
                // An equal value returns early, so the predicate, the field write and the
                // Hub.Modified call are all skipped.
                if (Equals(Value, value)) return;
                if (SetValuePredicate?.Invoke(value) == false) 
                    return;
                PX.SetField(Target, Path, value);
                if (UseHubModify)
                    Hub.Modified(Target);
            }
        }
    }

    public override string ToString()
        => "{0} ~ {1}".Fmt(GetType().Name, Tag);

    /// <summary> True if this is a variable Element, differing values in the group. </summary>
    public bool Varying
    {
        // Example: three members holding 1.0, 1.0 and 2.0 give true. Doubles and floats are
        // compared to the first value with EQ, and every other type with Equals. A single element
        // is never varying.
        get
        {
            if (Gang == null) return false;
            var obj = Gang[0].Value;
            if (obj is double)
            {
                var ds = Gang.Select(a => (double)a.Value).ToArray();
                return ds.Any(a => !a.EQ(ds[0]));
            }
            if (obj is float)
            {
                var fs = Gang.Select(a => (float)a.Value).ToArray();
                return fs.Any(a => !a.EQ(fs[0]));
            }
            return Gang.Any(g => !Equals(obj, g.Value));
        }
    }
    #endregion
}

/// <summary> For commands or buttons that deselect things. </summary>
public class GDeselection : GElement
{
    /// <summary>
    /// The term serves as name, tooltip and Term; the rank of 201 matches GSelection.
    /// </summary>
    public GDeselection(string term, Action act) : base(term, EGTag.None)
    {
        Rank = 201;
        Action = act;
        Term = term;
        ToolTip = term;
    }

    public Action Action { get; private set; }
    public string Term { get; private set; }
}

/// <summary> For commands or buttons that select things. </summary>
public class GSelection : GElement
{
    public GSelection(EGTag tag, Action act) : base(tag)
    {
        Action = act;
        Rank = 201;
        // Only ToggleSelection may be ganged; every other selection tag is marked NoGang.
        NoGang = tag != EGTag.ToggleSelection; // this must be a multiple choice thing.
    }
    
    public GSelection(IEnumerable<GSelection> gang) : base(gang)
    {
        Action = GangClick;
        Rank = 201;
    }
    
    /// <summary>
    /// For ToggleSelection only the first member's action runs, so the gang toggles once; for other
    /// tags every member's action runs in order.
    /// </summary>
    void GangClick()
    {
        foreach (var t in Gang.OfType<GSelection>())
        {
            t.Action();
            if (Tag == EGTag.ToggleSelection) break; // can't have it both ways
        }
    }

    public Action Action { get; private set; }
}

public class GButton : GElement
{
    public bool RightHalf;

    public GButton(EGTag tag, Action act) : base(tag) { Action = act; }
    public GButton(string name, Action act) : base(name) { Action = act; }

    /// <summary>
    /// The tag is the negated TId cast to EGTag, and the TArgs are kept as Args.
    /// </summary>
    protected GButton(TArgs targs, Action act) : base(targs.FName, (EGTag)(-(int)targs.TId)) { Action = act; Args = targs;  }

    public GButton(IEnumerable<GButton> gang) : base(gang) { Action = GangClick; }

    /// <summary>
    /// Only a Delete-tagged button reacts, and only to the Delete key; the return value tells the
    /// caller whether the key was handled.
    /// </summary>
    public bool KeyWatch(System.Windows.Input.Key key)
    {
        if (Tag == EGTag.Delete && key == System.Windows.Input.Key.Delete)
        {
            Action();
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Runs each member's action in gang order.
    /// </summary>
    void GangClick()
    {
        foreach (var ggItem in Gang.OfType<GButton>())
            ggItem.Action();
    }

    public Action Action { get; protected set; }
}

class GTransitionButton : GButton
{ 
    public Action<TArgs> mTAction;

    /// <summary>
    /// The base receives a null action; Action is then set to Fire, which passes Args to the stored
    /// callback.
    /// </summary>
    public GTransitionButton(TArgs targs, Action<TArgs> act) : base(targs, null)
    { mTAction = act; Args = targs; Action = Fire; }

    /// <summary>
    /// Takes the first member's callback, and Args is the merged TArgs built by the gang
    /// constructor, so a single call receives the arguments of every member.
    /// </summary>
    public GTransitionButton(IEnumerable<GTransitionButton> gang) : base(gang)
    { Action = Fire; mTAction = ((GTransitionButton)Gang[0]).mTAction; }

    void Fire() => mTAction?.Invoke((TArgs)Args);
}

class GToolingButton : GButton
{ 
    public Action<ToolingVM> mIAction;

    ToolingVM mVM;
    St mStatus;

    public GToolingButton(ToolingVM item, Action<ToolingVM> act, St status)
        : base(XLator.XL(item.Machine), null)
    { 
        mIAction = act;
        mVM = item;
        mStatus = status;
        Action = Fire;
        // The item's error code is rendered as the tooltip, and NoGang keeps each tooling button
        // on its own.
        ToolTip = Markdown.Render(mVM.ErrorCode);
        NoGang = true;
    }

    /// <summary>
    /// Builds a new 16 by 16 image on every read, with the bitmap taken from the machine's tech for
    /// the stored status.
    /// </summary>
    public Image StateImage => new Image()
    {
        Margin = new Thickness(1, 0, 0, 0),
        Width = 16,
        Height = 16,
        Source = mVM.Machine.Tech.GetBitmap(mStatus),
    };
    public bool UserEdited => mVM.UserEdited;

    void Fire() => mIAction?.Invoke(mVM);
}


class GPanel : GElement
{
    Action Action;
    Bag Obj;

    public GPanel(EGTag tag, Action act, Bag obj) : base(tag) { Action = act; Obj = obj; }
    public GPanel(string name, Action act, Bag obj) : base(name) { Action = act; Obj = obj; }
}

public class GCheckBox : GElement
{
    public GCheckBox(EGTag tag, object target, string field) : base(tag, target, field) { }
    public GCheckBox(string name, EGTag tag, object target, string field) : base(name, tag, target, field) { }

    bool mValue;
    Action<bool> mSetter;
    
    /// <summary>
    /// With a setter, the check box keeps its own value instead of reading through Target and Path.
    /// </summary>
    public GCheckBox(string name, bool value, Action<bool> setter) : base(name) { mValue = value; mSetter = setter; }

    public override object Value
    {
        get
        {
            if (mSetter != null) return mValue;
            return base.Value;
        }
        set
        {
            // Stores the new value before passing it to the setter; the value must be a bool, or
            // the cast throws.
            if (mSetter != null) mSetter(mValue = (bool)value);
            else base.Value = value;
        }
    }
    /// <summary>
    /// Ganged check boxes have no setter, so Value falls through to the base gang behaviour.
    /// </summary>
    public GCheckBox(GCheckBox[] gang) : base(gang) { }
}

/// <summary> For the data item in a combo box choice. </summary>
public class GChoiceItem
{
    public string Text;
    public object Value;
    public bool Enabled;
    public string Tooltip;

    /// <summary>
    /// Text and tooltip are passed through XLator.XL, while the value is kept exactly as given.
    /// </summary>
    public GChoiceItem(object text, object value, bool enabled, object tooltip)
    {
        Text = XLator.XL(text);
        Value = value;
        Enabled = enabled;
        Tooltip = XLator.XL(tooltip);
    }
}
