/*
 * Paints cut entities and the cut atoms of a sequence, and tracks which of them are done. A
 * CutEntityVM fills meshes built once from its entity's original plines. Their tint depends on
 * freedom state and their Z offset on depth, and the entity stays unselectable until marked done.
 * A CutAtomVM draws an atom's label bubble, machine-stop marker and done markers, and exposes its
 * step VM as its child. When a final atom is marked done it forwards that flag to its entity's VM,
 * so the sequence VM only sets Done on atoms.
 */
using System.Drawing;
namespace Flux
{
    public class CutEntityVM : VModel
    {
        private bool mDone;
        private CutEntity mCE;
        /// <summary>
        /// One mesh per original pline, produced by the function passed to the constructor, which
        /// decides whether meshes are shared between entities.
        /// </summary>
        private Mesh2[] mMeshes;

        public CutEntityVM(CutEntity ce, Func<Pline, Mesh2> fnGetMesh)
            : base(ce)
        {
            mCE = ce;
            mMeshes = ce.OriginalPlines.Select(fnGetMesh).ToArray();
        }

        public bool Done
        {
            get => mDone;
            set
            {
                if (mDone != value)
                {
                    mDone = value;
                    MoodChanged();
                }
            }
        }

        public CutEntity Entity => mCE;

        /// <summary>
        /// An entity only becomes selectable once done: not done gives Unselectable, done gives
        /// Normal. CutSeqVM.Pick uses this to skip entities not yet reached.
        /// </summary>
        public override EMood Mood => !mDone ? EMood.Unselectable : EMood.Normal;

        public override void Draw()
        {
            Lux.Layer = ELayer.RedrawCutEntityFill;
            // Depth is negated into the Z offset, e.g. depth 2 gives -2.
            Lux.ZLevelAdd = (short)-mCE.Depth;
            // Tipping and fall-through entities get fixed tints and the other listed states use
            // the standard color. Any unlisted state keeps whatever color Lux already had.
            switch (mCE.FreedomState)
            {
                case CutEntity.EFreedomStates.Jointed: Lux.Color = getStdColor(); break;
                case CutEntity.EFreedomStates.Tipping: Lux.Color = new Color32(255, 200, 200); break;
                case CutEntity.EFreedomStates.FallThrough: Lux.Color = Color32.Gray(120); break;
                case CutEntity.EFreedomStates.Stable: Lux.Color = getStdColor(); break;
                case CutEntity.EFreedomStates.Lock: Lux.Color = getStdColor(); break;
            }
            foreach (Mesh2 mesh in mMeshes)
            {
                Lux.FillMesh(mesh, false);
            }

            Color32 getStdColor()
            {
                // Outer plines use the theme's drawing fill; inner ones borrow the normal color of
                // the outline layer.
                return mCE.IsOuterPline ? Theme.DrawingFill : UILayers.Get(ELayer.RedrawCutEntityOutline).Normal;
            }
        }

        public override Matrix3 GetXFM()
        {
            return mCE.Xfm.ToMatrix3();
        }
    }

    public class CutAtomVM : VModel
    {
        public readonly CutAtom Atom;

        private bool mDone;
        private bool mShowLabel;
        private CutStepVM mStepVM;

        public CutAtomVM(CutAtom atom, Func<CutStep, CutStepVM> vmMaker)
            : base(atom)
        {
            Atom = atom;
            // The factory lets the caller hand back one shared step VM per step, so atoms with the
            // same step share its VM.
            mStepVM = vmMaker(atom.Step);
        }

        public bool Done
        {
            get
            {
                return mDone;
            }
            set
            {
                if (mDone != value)
                {
                    mDone = value;
                    MoodChanged();
                    // Only a final atom toggles its entity's VM, so an entity counts as done when
                    // its final atom is. Entities without a VM are skipped.
                    if (Atom.IsFinal && Atom.Entity.VModel != null)
                    {
                        Atom.Entity.VModel.Done = value;
                    }
                    // A redraw is requested only in these cases: wire-jointed steps, pierce-only
                    // atoms (their done marker), and shown non-blank labels (their color changes
                    // with done).
                    if (Atom.Step.IsWirejointed || Atom.PierceOnly || (mShowLabel && !Atom.Label.IsBlank()))
                    {
                        Redraw();
                    }
                }
            }
        }

        /// <summary>
        /// Selection wins over done: a selected done atom shows Hover, an unselected done atom
        /// Locked.
        /// </summary>
        public override EMood Mood => Atom.IsSelected ? EMood.Hover : (mDone ? EMood.Locked : EMood.Normal);

        public bool ShowLabel
        {
            get
            {
                return mShowLabel;
            }
            set
            {
                if (mShowLabel != value)
                {
                    mShowLabel = value;
                    // Blank labels are never drawn, so toggling visibility for them needs no
                    // redraw.
                    if (!Atom.Label.IsBlank())
                    {
                        Redraw();
                    }
                }
            }
        }

        public override void Draw()
        {
            if (mShowLabel && !Atom.Label.IsBlank())
            {
                Point2 pt = Atom.Step.LabelPoint;
                Lux.Layer = ELayer.CutPathUILabel;
                Lux.Color = mDone ? Color32.Green : Color32.White;
                // Labels of one or two characters fit a fixed circle of 20. Longer ones widen the
                // ellipse by 8 per extra character, e.g. 3 characters give 24 and 5 give 40.
                if (Atom.Label.Length < 3)
                {
                    Lux.DrawBillboardCircle(pt.ToPoint3(), 20);
                }
                else
                {
                    Lux.DrawBillboardEllipse(pt.ToPoint3(), 16 + (Atom.Label.Length - 2) * 8);
                }
                Lux.Layer = ELayer.CutPathUILabelText;
                Lux.DrawBillboardText(Atom.Label, pt.ToPoint3(), 14f);
            }

            if (Atom.MachineStop)
            {
                Lux.Layer = ELayer.MachineEvents;
                Lux.Color = Color32.Red;
                Lux.DrawPointMarker(Atom.Step.End, 8f, 100f, EPointMarker2D.Stop);
            }
            if (mDone)
            {
                if (Atom.PierceOnly)
                {
                    Lux.Layer = ELayer.DonePiercingPoint;
                    Lux.DrawPointMarker(Atom.Step.Start, 10f, 200f, EPointMarker2D.Done);
                }
                else if (Atom.Step is TraceCut ce && ce.EndJoint)
                {
                    // A done trace cut ending in a joint gets a line from its escape base to the
                    // point at EndLie on the entity pline, plus a small marker at the base.
                    Lux.Layer = ELayer.CutPathUIIndicators;
                    Lux.Color = Color32.White;
                    Point2 ebase = ce.EscapeBase;
                    Point2 epos = ce.EntityPline.Pline.GetPointAt(ce.EndLie);
                    Lux.Draw(EDraw.Lines, [ebase, epos]);
                    Lux.DrawPointMarker(ce.EscapeBase, 4f, 24f);
                }
            }
        }

        public override VModel? GetChildVM(int n)
        {
            // Pierce-only atoms report no child. Otherwise the step VM is child 0 and every other
            // index gives null.
            return (n == 0 && !Atom.PierceOnly) ? mStepVM : null;
        }

        public override Matrix3 GetXFM()
        {
            return Atom.Xfm.ToMatrix3();
        }
    }
}
