/*
 * GLEditor for a Layout. Its root groups the shared global, drag and misc actors with a LayoutVM
 * of the layout. The three picking methods hit-test that LayoutVM at a point and turn the picked
 * view model into API objects. All of them return null until Scene has been read, because that is
 * when the LayoutVM is built.
 */
using mf;
using Flux;

namespace Flux.API
{
	public sealed class LayoutEditor : GLEditor
	{
		private readonly Layout mLayout;

		private LayoutVM mLayVM;

		protected override string EditorName => "API Layout Editor";

		private GroupVModel mRootVM;

		public Layout Layout => mLayout;

		public LayoutEditor(Layout layout)
		{
			mLayout = layout;
		}

		public LayInsert GetInsertUnderPt(Point2 pt)
		{
			if (mLayVM == null)
			{
				return null;
			}
			FlatArrangerVM.PlacementVM placementVM = mLayVM.Pick(pt.Q) as FlatArrangerVM.PlacementVM;
			if (placementVM != null)
			{
				return new LayInsert(placementVM.Pcmt);
			}
			return null;
		}

		public CutStep GetLayoutToolingAt(Point2 pt)
		{
			if (mLayVM == null)
			{
				return null;
			}
			CutStepVM cutStepVM = mLayVM.Pick(pt.Q) as CutStepVM;
			// Only cut steps with no TechPcmt count as layout tooling; those that have one are
			// left to GetPartTooling.
			if (cutStepVM != null && cutStepVM.TechPcmt == null)
			{
				return CutStep.Wrap(cutStepVM.Cut);
			}
			return null;
		}

		public (CutStep, LayInsert)? GetPartTooling(Point2 pt)
		{
			if (mLayVM == null)
			{
				return null;
			}
			// Part tooling is picked only while EditToolingMode is set. The tuple pairs the cut
			// step with the insert wrapped from its TechPcmt.
			if (mLayout.Lay.EditToolingMode == null)
			{
				return null;
			}
			CutStepVM cutStepVM = mLayVM.Pick(pt.Q) as CutStepVM;
			if (cutStepVM != null)
			{
				return (CutStep.Wrap(cutStepVM.Cut), LayInsert.Wrap(cutStepVM.TechPcmt));
			}
			return null;
		}

		protected override VModel GetRootVM()
		{
			// Built once and cached; mLayVM is assigned inside this initializer, and the picking
			// methods depend on it.
			return mRootVM ?? (mRootVM = new GroupVModel("APILayEditor", new VModel[4]
			{
				GlobActors.It,
				DragActors.It,
				MiscActors.It,
				mLayVM = new LayoutVM(mLayout.Lay, true, false)
				{
					SuppressSlatPinsView = false
				}
			}));
		}

		protected override Scene MakeScene(VModel root)
		{
			// The scene bounds are the sheet rectangle from the origin, inflated by a twentieth of
			// its diagonal. For example, a 3000 x 1500 sheet has a diagonal of about 3354, which
			// gives about 168.
			Flux.Size2 sheetSize = mLayout.Lay.SheetSize;
			Flux.Bound2 bound = new Flux.Bound2(0.0, 0.0, sheetSize.X, sheetSize.Y);
			// The engine 2D picker always returns null here; picking goes through mLayVM.Pick
			// instead.
			return new Scene(new Flux.Scene(root, bound.InflatedL(bound.Diagonal / 20.0))
			{
				Picker2D = (Flux.Point2 _) => null
			});
		}
	}
}
