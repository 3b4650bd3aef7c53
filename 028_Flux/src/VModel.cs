using Flux;
using Flux.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Flux;

/// <summary>
/// View models are lightweight descriptions of visual entities in system.
/// </summary>
public abstract class VModel {
    protected VModel(object obj = null) {
        Obj = obj;
    }

    /// <summary>
    /// Vend tooltip proxy: default is ourself.
    /// </summary>
    public virtual object GetTooltipProxy(PickData pdata) => PickProxy;

    /// <summary>
    /// Called when the VM can, and should, show itself.
    /// </summary>
    protected virtual void OnShow() {
    }
    /// <summary>
    /// Called when the VM is clicked on in the Scene.
    /// </summary>
    public virtual void OnClick(PickData pdata) {
        BHub.SelectionContainer = pdata.XfmSrc;
        BHub.SetSelection(PickProxy, pdata.Modifiers);
    }
    /// <summary>
    /// Called when the VM should hide itself.
    /// </summary>
    protected virtual void OnHide() {
    }
    protected virtual void OnPropChanged(object ent, EProp prop) {
        switch(prop) {
            // Zoom changes need no work here; SimpleVM watches the scene for them instead.
            case EProp.PixelsPerMM:
                break;
            case EProp.IsSelected:
            case EProp.IsColliding:
            case EProp.IsHighlighted:
            case EProp.IsVisible:
            case EProp.IsDisabled:
                MoodChanged();
                break;
            case EProp.Visual:
                Redraw();
                break;
            case EProp.IsTranslucent:
                break;
        }
    }

    #region Impl ----------------------------------------------------------------
    //
    /// <summary>
    /// Redraw a VModel: beware of rebuilding structure, because we'll miss
    /// pointers on EUIEnt instances.
    /// </summary>
    public void Redraw() {
        if (Scene != null)
            Scene.RegatherGeometry(this);
    }

    /// <summary>
    /// Tell the Scene that a child was added.
    /// </summary>
    protected void ChildAdded() {
        Scene?.ChildAdded(this);
    }

    /// <summary>
    /// Update the mood node and tell the Scene to regather.
    /// </summary>
    protected void MoodChanged() {
        // Id 0 means no Scene has taken this VM yet, so there is no node chain to update.
        if (Id == 0) return;
        bool wasInvisible = false;
        var node = FindNode(SGNode.EKind.Mood);
        if (node != null) {
            // A VM leaving the Invisible mood may never have had its geometry gathered, so this is
            // remembered before Data is overwritten.
            wasInvisible = (EMood)node.Data == EMood.Invisible;
            node.Data = Mood;
        } else
            PrependNode(SGNode.EKind.Mood, Mood);
        if (Scene == null) return;
        // If it was invisible and has no geometry node, a full regather is needed; otherwise only
        // the batches are rebuilt.
        if (wasInvisible && FindNode(SGNode.EKind.Geometry) == null)
            Scene.RegatherGeometry(this);
        else
            Scene.RegatherBatches();
    }

    /// <summary>
    /// Sign up for an event on Obj, connected while we are showing.
    /// </summary>
    protected void Signup(string eventName) {
        // Names are added again on every call, so signing up twice connects the handler twice.
        mAutoEvents ??= new List<string>();
        mAutoEvents.Add(eventName);
    }

    /// <summary>
    /// Update the transform node and tell the Scene to regather.
    /// </summary>
    protected void XfmChanged() {
        // Same rule as MoodChanged: nothing is recorded until a Scene has assigned an Id.
        if (Id == 0) return;
        Matrix3 xfm = GetXFM();
        // A VM that gives no transform gets no Xfm node at all.
        if (xfm == null) return;
        var node = FindNode(SGNode.EKind.Xfm);
        if (node != null)
            node.Data = xfm;
        else
            PrependNode(SGNode.EKind.Xfm, xfm);
        Scene?.RegatherBatches();
    }

    /// <summary>
    /// Tell the Scene we were removed from parent
    /// </summary>
    public void Removed(int nParent) {
        Scene?.VMRemoved(this, nParent);
    }
    public void Removed(VModel parent) {
        if (parent != null)
            Removed(parent.Id);
    }

    /// <summary>
    /// Called by Scene, when we are to start showing.
    /// </summary>
    internal void DoShow() {
        // (we can't use OnDispose for this: some controls need to recreate
        //  subviews after they're hidden)
        if (Obj is INotifyPropChanged npc)
            npc.PWatch(OnPropChanged);
        // Auto events are connected before OnShow, so handlers are live while a subclass shows
        // itself.
        ConnectAutoEvents(true);
        OnShow();
    }

    internal void DoHide() {
        if (Obj is INotifyPropChanged npc)
            npc.PUnwatch(OnPropChanged);
        ConnectAutoEvents(false);
        OnHide();
    }

    #region Properties ----------------------------------------------------------
    //
    /// <summary>
    /// Our debug nick: used by the debug console.
    /// </summary>
    public override string ToString() {
        string s = GetType().Name;
        // Nil mood adds nothing, so the nick is just the type name.
        if (Mood != EMood.Nil)
            s += $" ({Mood})";
        return s;
    }
    public bool IsThumbnailing {
        get => (State & EVMState.Thumbnailing) != 0;
        set {
            if (value)
                State |= EVMState.Thumbnailing;
            else
                State &= ~EVMState.Thumbnailing;
        }
    }
    /// <summary>
    /// Draw ourself on behalf of our Scene.  Beware: this will be called
    /// inside Rendering() section.
    /// </summary>
    public virtual void Draw() { }

    /// <summary>
    /// Get the nth child view model.  Used by the debug console.
    /// </summary>
    public virtual VModel GetChildVM(int n) => null;
    /// <summary>
    /// Get the nodes cel color.
    /// </summary>
    public virtual bool GetSplColor32(ref Color32 color) {
        return false;
    }

    /// <summary>
    /// Is this VM specifying its own coordinate frame?  (XVM, XTickLabel)
    /// </summary>
    public virtual bool IsAbsoluteXfm => false;

    /// <summary>
    /// Return my transform, usually for picking purposes.
    /// </summary>
    public virtual Matrix3 GetXFM() => null;

    /// <summary>
    /// The view model that we vend from pick (again) (used for VE + 3D)
    /// </summary>
    protected virtual object PickProxy => this;
    #endregion
    #endregion
    #region Private -------------------------------------------------------------
    //
    /// <summary>
    /// Connect to auto events specified
    /// </summary>
    /// <param name="show">connecting or disconnecting?</param>
    private void ConnectAutoEvents(bool show) {
        if (mAutoEvents == null) return;
        const BindingFlags flgs = BindingFlags.Instance |
                                  BindingFlags.NonPublic |
                                  BindingFlags.Public |
                                  BindingFlags.FlattenHierarchy;
        foreach (string eventName in mAutoEvents) { // e.g. ValueChanged
            // Events are looked up on the runtime type of Obj, so Obj must be non-null whenever
            // auto events were signed up.
            EventInfo inf = Obj.GetType().GetEvent(eventName);

            // First check for "OnEventName"
            MethodInfo mInfo = GetType().GetMethod($"On{eventName}", flgs);
            // Next check for EventName
            mInfo ??= GetType().GetMethod(eventName, flgs);

            // CreateDelegate throws if the event or the handler method was not found, or if their
            // signatures differ.
            Delegate h = Delegate.CreateDelegate(inf.EventHandlerType, this, mInfo);
            // Hiding builds a new delegate from the same target and method; RemoveEventHandler
            // matches it by equality, not by reference.
            if (show) inf.AddEventHandler(Obj, h);
            else inf.RemoveEventHandler(Obj, h);
        }
    }

    /// <summary>
    /// Search for node of specified kind
    /// </summary>
    private SGNode FindNode(SGNode.EKind kind) {
        var n = Nodes;
        while (n != null) {
            if (n.Kind == kind)
                return n;
            n = n.Next;
        }
        return null;
    }

    /// <summary>
    /// New nodes go to the head of the chain, so FindNode returns the most recently prepended node
    /// of a kind.
    /// </summary>
    private void PrependNode(SGNode.EKind kind, object data) {
        var n = new SGNode { Kind = kind, Data = data };
        n.Next = Nodes;
        Nodes = n;
    }
    #region Properties ----------------------------------------------------------
    //
    /// <summary>
    /// Understand my layer type
    /// </summary>
    public virtual ELayer Layer => ELayer.Generic;

    /// <summary>
    /// Return converted mood, usually by inspecting our obj
    /// This is hit for every picking item, so keep it fast!
    /// </summary>
    public virtual EMood Mood {
        get {
            EMood mood = EMood.Nil;
            if (Obj != null) {
                // Reflection runs on every read; a property named IsSelected or IsColliding must
                // be a bool or the cast throws.
                PropertyInfo pi = Obj.GetType().GetProperty("IsSelected");
                if (pi != null && (bool)pi.GetValue(Obj, null))
                    mood = EMood.Selected;
                // This test comes second, so a colliding object reports Error even when it is also
                // selected.
                pi = Obj.GetType().GetProperty("IsColliding");
                if (pi != null && (bool)pi.GetValue(Obj))
                    mood = EMood.Error;
            }
            return mood;
        }
    }
    #endregion
    #region Fields --------------------------------------------------------------
    /// <summary>
    /// Children are reached through GetChildVM by index.
    /// </summary>
    public int CChild;                              // who my dad is
    public int Id;                                  // gotten from our scene
    public SGNode Nodes;                            // extra rendering nodes
    public readonly object Obj;                     // corresponding model object
    public Scene Scene;                             // who's scene?
    public int CParent;                             // where i live
    public EVMState State = EVMState.New;           // Current state of the model.
    /// <summary>
    /// All bits set by default; group masks are ORed onto this.
    /// </summary>
    public byte CelMask = 255;                              // Groups are applied this by ors.
    public bool NoPick;                             // We never pick for this vm or its children
    private List<string> mAutoEvents;               // List of events (watches) to auto-connect/disconnect when we should be showing.
    #endregion
    #endregion
}
