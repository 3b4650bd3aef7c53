/*
 * Builds the CAM view of a trim job from the part that owns a TrimTech. Create walks the part's
 * trim models: blank components (Blank, BlankLower, BlankUpper) go back to the tech through
 * AddTrimBlank, and each other model becomes a TrimPartCAM. That part carries its body and outline
 * surfaces, its assembly transform as placement, and its contours. A TrimPartCAM treats its last
 * contour as the outer trim and the earlier ones as inner trims, and each contour's skip flag
 * decides whether its cuts appear in GetPartCuts.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class TrimJobCAM
    {
        public TrimTech Tech { get; }
        private readonly List<TrimPartCAM> mTrimParts = new List<TrimPartCAM>();

        private TrimJobCAM(TrimTech owner)
        {
            Tech = owner;
        }

        public static TrimJobCAM Create(TrimTech tech)
        {
            var trimJob = tech.Owner.TrimJob;
            var rval = new TrimJobCAM(tech);
            foreach (var cadSubpartIntent in trimJob.TrimModels)
            {
                if (cadSubpartIntent.ComponentType == TrimModel.EComponent.Blank ||
                    cadSubpartIntent.ComponentType == TrimModel.EComponent.BlankLower ||
                    cadSubpartIntent.ComponentType == TrimModel.EComponent.BlankUpper)
                {
                    // AddTrimBlank clears and refills the tech's blank surface list, so when
                    // several blank models exist only the last one's surfaces remain.
                    tech.AddTrimBlank(new SolidShell(cadSubpartIntent.GSurfaces));
                }
                else
                    rval.mTrimParts.Add(TrimPartCAM.Create(rval, cadSubpartIntent));
            }

            return rval;
        }

        public IEnumerable<TrimPartCAM> Subparts => mTrimParts;

    }

    public class TrimPartCAM
    {
        public TrimJobCAM Parent { get; }
        public IEnumerable<Surface> GSurfaces { get; }
        private List<TrimContourCAM> mContours = new();
        public IReadOnlyList<TrimContourCAM> Contours => mContours;
        public Matrix3 PlacementXfm { get; }

        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
            }
        }

        public TrimTech Tech => Parent.Tech;

        private TrimPartCAM(TrimJobCAM parent, IEnumerable<Surface> surfaces, Matrix3 placementXfm)
        {
            Parent = parent;
            // ToList copies the concatenated body and outline surfaces once, so later enumeration
            // does not re-run the Concat.
            GSurfaces = surfaces.ToList();
            PlacementXfm = placementXfm;
        }

        public static TrimPartCAM Create(TrimJobCAM trimJob, TrimModel cadSubpartIntent)
        {
            var rval = new TrimPartCAM(
                trimJob,
                cadSubpartIntent.BodySurfaces.Concat(cadSubpartIntent.OutlineSurfaces),
                cadSubpartIntent.AssemblyXfm);

            foreach (var camContour in TrimContourCAM.CreateContours(rval, cadSubpartIntent))
            {
                rval.mContours.Add(camContour);
            }

            return rval;
        }

        /// <summary>
        /// The last contour is the outer trim; Last throws InvalidOperationException when the part
        /// has no contours, and so does SkipOuterTrim.
        /// </summary>
        public bool IsOuterTrimSkipped => mContours.Last().IsSkipped;

        public bool AreInnerTrimsSkipped => mContours.SkipLast().All(a => a.IsSkipped);

        public IEnumerable<TrimCutCAM> GetPartCuts()
        {
            // Skipped contours contribute no cuts; the result is lazy, so skip flags are read when
            // it is enumerated.
            return Contours.Where(a => !a.IsSkipped).SelectMany(a => a.Cuts);
        }

        public void SkipInnerTrims(bool skip = true)
        {
            // Every contour except the last; with no contours Take receives -1 and selects
            // nothing.
            mContours.Take(mContours.Count - 1).ForEach(a => a.IsSkipped = skip);
        }

        public void SkipOuterTrim(bool skip = true)
        {
            mContours.Last().IsSkipped = skip;
        }

        public void InvertCutSurface()
        {
            mContours.ForEach(a => a.InvertCutSurface());
        }
    }
}
