/*
 * Holds one imported component of a trim job together with its assembly transform, its component
 * classification and its selection state. A model is either built from a recognized
 * body-and-outline structure, typed as Part, or left undefined with its raw surface list, typed
 * None. Changes to selection or classification go out to watchers through the
 * PWatch/PUnwatch/PFire handler chain. Reclassifying also clears the owning job's trim tech before
 * the event fires.
 */
using System.Runtime.CompilerServices;

namespace Flux
{
    public sealed class TrimModel : INotifyPropChanged
    {
        public enum EComponent

        {
            None,
            Part,
            PartLower,      // Lower features of the part (Excluding Rim)
            PartUpper,      // Upper features of the part (Excluding Rim)
            Blank,          // The Shell Blank
            BlankLower,     // Lower part of the Shell Blank
            BlankUpper,     // Upper part of the Shell Blank
            Ignore,         // Ignore completely - No operations required
        }


        public static readonly double MinLowerSharpnessLimit = IntExtensions.D2R(20);
        public static readonly double MaxUpperSharpnessLimit = IntExtensions.D2R(160);

        private bool _isSelected;

        /// <summary>
        /// This is the chain of watchers registered through PWatch. PFire notifies them of Selected
        /// and AssetChanged.
        /// </summary>
        private PropChangedHandler mPCHandler;
        private EComponent mComponentType;

        private readonly Matrix3 mAssemblyXfm;
        private BodyOutlineModel mPartBody;
        private SolidShell mTrimBlank;

        private List<Surface> mSurfaceSoup;


        /// <summary>
        /// Used for recognized geometry. The model starts as Part and, since its type is not None,
        /// counts as valid.
        /// </summary>
        internal TrimModel(TrimJob owner, BodyOutlineModel partBody, Matrix3 assemblyXfm)
        {
            TrimJob = owner;
            mPartBody = partBody;
            mAssemblyXfm = assemblyXfm;
            mComponentType = EComponent.Part;
        }

        public static TrimModel CreateUndefinedModel(TrimJob owner, IEnumerable<Surface> surfaceSoup, Matrix3 assemblyXfm)
        {
            return new TrimModel(owner, surfaceSoup, assemblyXfm);
        }

        /// <summary>
        /// For an undefined model, only mSurfaceSoup is filled and mPartBody stays null. The type
        /// None makes IsValid false, and callers such as the view model then read SurfaceSoup
        /// instead of the body-based properties.
        /// </summary>
        private TrimModel(TrimJob owner, IEnumerable<Surface> surfaceSoup, Matrix3 assemblyXfm)
        {
            TrimJob = owner;
            mSurfaceSoup = surfaceSoup.ToList();
            mAssemblyXfm = assemblyXfm;

            mComponentType = EComponent.None;
        }

        /// <summary>
        /// This is every surface of the recognized body, with the body regions first and the
        /// outline regions after them.
        /// </summary>
        public IEnumerable<Surface> GSurfaces => BodySurfaces.Concat(OutlineSurfaces);

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the current value returns early, so watchers get no redundant Selected
                // event.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                
                PFire(EProp.Selected);
            }
        }

        public bool IsValid => mComponentType != EComponent.None;

        public EComponent ComponentType
        {
            get => mComponentType;

            set
            {
                if (mComponentType == value)
                {
                    return;
                }

                // TrimTech is cleared before the new type is stored and AssetChanged fires, so
                // watchers reacting to the event do not find the old trim tech.
                TrimJob.Owner.TrimTech = null; // Recreate Trim tech
                mComponentType = value;
                PFire(EProp.AssetChanged);
            }
        }

        public Matrix3 AssemblyXfm => mAssemblyXfm;

        public TrimJob TrimJob { get; }

        internal IEnumerable<Surface> BodySurfaces => mPartBody.BodyRegions.SelectMany(a => a.GSurfaces);

        internal IEnumerable<Surface> OutlineSurfaces => mPartBody.OutlineRegions.SelectMany(a => a.GSurfaces);

        internal IEnumerable<Surface> SurfaceSoup => mSurfaceSoup;

        internal IEnumerable<BodyOutline> TrimOutlines => mPartBody.Outlines;

        public IEnumerable<SurfacePath> CreateSurfacePaths(Matrix3 mountXfm)
        {
            var paths = TrimOutlines.Select(a => new SurfacePath(a, mAssemblyXfm, false)).ToList();
            // The choice is all or nothing. Only when every path faces upwards under mountXfm are
            // the originals returned. Otherwise every path is replaced by its paired path,
            // including those that already faced upwards.
            return paths.All(a => a.FacesUpwards(mountXfm)) ? paths : paths.Select(a => a.CreatePairedSurfPath()).ToList();
        }

        public void SetTrimBlank(SolidShell trimBlank)
        {
            mTrimBlank = trimBlank;
        }

        #region INotifyPropChanged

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
            mPCHandler.Fire(this, prop);
        }

        #endregion
    }
}
