using System;
using System.Linq;
using System.Collections.Generic;
using Flux;
using Flux.OpenGL;
using static Flux.LinqExtensions;

namespace Flux {
    public class GroupVModel : VModel {
        /// <summary>
        /// The name doubles as Obj, so a GroupVModel's own Mood getter never inspects a model
        /// object.
        /// </summary>
        public GroupVModel(string name, IEnumerable<VModel> children) : base (name) {
            mChildren = [.. children];
            mName = name;
        }

        // Create an autonomous vm
        public GroupVModel(string name) : this(name, []) { }

        public void AddChild(VModel child) {
            mChildren.Add(child);
            ChildAdded();
        }
        public void RemoveChild(VModel child) {
            // Search backwards: the likely deletion case is pretty close to the end
            for (int i = mChildren.Count - 1; i >= 0; i--) {
                if (ReferenceEquals(mChildren[i], child)) {
                    // Removed is called before the entry leaves the list, while in RemoveByObj it
                    // is called after.
                    mChildren[i].Removed(Id);
                    mChildren.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Find by Obj, not the view model: useful for removing entities by model
        /// </summary>
        public VModel RemoveByObj(object obj) {
            for (int i = mChildren.Count - 1; i >= 0; i--) {
                VModel v = mChildren[i];
                // Obj is compared by reference, and only the last matching child is removed.
                if (v.Obj == obj) {
                    mChildren.RemoveAt(i);
                    v.Removed(Id);
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Flush internal list, can be used to reconstruct whole vm structure,
        /// for example, when entities are added or removed from underlying
        /// model. We do not update Scene here, because this is a common operation
        /// where consumer knows what to update as well.
        /// </summary>
        public void FlushChildren() {
            // Each child is told of its removal but ChildAdded or regather is not triggered;
            // callers update the Scene themselves.
            for (int i = mChildren.Count - 1; i >= 0; i--)
                mChildren[i].Removed(Id);
            mChildren.Clear();
        }

        public override VModel GetChildVM(int n) {
            // A negative n is not checked and makes the list throw.
            return n >= mChildren.Count ? null : mChildren[n];
        }

        /// <summary>
        /// A group's mood comes only from SetMood, not from its Obj.
        /// </summary>
        public override EMood Mood => mMood;

        /// <summary>
        /// Set a mood.
        /// </summary>
        public void SetMood(EMood mood) {
            mMood = mood;
            MoodChanged();
        }

        public override ELayer Layer => mLayer;

        public override string ToString() {
            string s = "GroupVModel: " + mName;
            if (mMood != EMood.Nil)
                s += " (" + mMood.ToString() + ")";
            return s;
        }

        public IReadOnlyList<VModel> Children => mChildren.AsReadOnly();

        #region Fields --------------------------------------------------------------
        //
        private List<VModel> mChildren;     // the children we hold to be displayed
        private string mName;
        private EMood mMood;                        // state display, may be sel, high, col, etc.
        private ELayer mLayer;                      // layer choice, none to bottom
        #endregion
    }

    public class SimpleVM : VModel {
        private Action mDraw;
        private bool mRedrawOnZoom = false;

        public SimpleVM(Action draw) : base() {
            mDraw = draw;
        }

        public bool RedrawOnZoom {
            set {
                // The scene is watched once at most; setting false never unwatches, only OnHide
                // does.
                if (!mRedrawOnZoom && value) {
                    mRedrawOnZoom = true;
                    Lux.UIScene.PWatch(ScenePropChanged);
                }
            }
        }

        public override void Draw() {
            // Nothing is drawn during picking, so a SimpleVM can never be picked.
            if (!GL.IsPicking)
                mDraw();
        }

        protected override void OnHide() {
            if (mRedrawOnZoom)
                Lux.UIScene.PUnwatch(ScenePropChanged);
        }

        private void ScenePropChanged(object obj, EProp prop) {
            if (prop == EProp.PixelsPerMM)
                Redraw();
        }
    }

    public class XfmVModel : VModel {
        public XfmVModel(string name, Matrix3 mat, VModel child) : base(name) {
            mXfm = mat;
            mXfmChild = child;
            mName = name;
        }

        public VModel Child => mXfmChild;

        /// <summary>
        /// Set as um translation vector
        /// </summary>
        public Vector3 Vec {
            set {
                // A translation equal to the current one leaves the matrix and scene untouched.
                if (mXfm.TranslateComponent.EQ(value))
                    return;
                // Setting Vec replaces the whole matrix, dropping any rotation or scale.
                Xfm = Matrix3.Translation(value);
            }
        }

        public Matrix3 Xfm {
            get => mXfm;
            set {
                // Equal matrices skip XfmChanged, so no batch regather is requested.
                if (value == mXfm) return;
                mXfm = value;
                XfmChanged();
            }
        }

        public override VModel GetChildVM(int n) {
            return (n == 0 ? mXfmChild : null);
        }

        public override Matrix3 GetXFM() => mXfm;

        public override string ToString() {
            string s = "XFM: " + mName;
            if (mXfm.IsPureTranslation)
                s += " (" + mXfm.TranslateComponent.ToS(0) + ")";
            return s;
        }

        #region Properties ----------------------------------------------------------
        //
        private Matrix3 mXfm;
        private string mName;
        private VModel mXfmChild;
        #endregion
    }

    /// <summary>
    /// Holder for miscellaneous actors.
    /// </summary>
    public class MiscActors : VModel {
        private MiscActors() : base() { }    // Singleton

        /// <summary>
        /// Created lazily on first use; the getter has no locking.
        /// </summary>
        public static MiscActors It => sIt ?? (sIt = new MiscActors());

        public static void Add(VModel child) {
            // Children live in a static list shared by the single instance.
            sChildren.Add(child);
            It.ChildAdded();
        }

        public static void Remove(VModel child) {
            // Removed is only signalled when the child was actually in the list.
            if (sChildren.Remove(child))
                child.Removed(It.Id);
        }

        public override VModel GetChildVM(int n) {
            return (n >= sChildren.Count ? null : sChildren[n]);
        }

        private static MiscActors sIt;
        private static List<VModel> sChildren = new List<VModel>();
    }
}
