/*
 * Draws one trim model and keeps its display in step with selection and reclassification. A valid
 * model draws its outline surfaces in cyan and its body surfaces in a color chosen by component
 * type. An undefined model draws its raw surfaces in red. The view model watches the model while
 * shown. A selection change in any model updates the ShowSolid flag of every sibling view model in
 * the same job.
 */
namespace Flux
{
    internal class TrimModelVM : VModel
    {
        private bool _showSolid = true;

        public TrimModelVM(TrimModel model) : base(model)
        {
        }

        public bool IsSelected
        {
            get => Model.IsSelected;
            set => Model.IsSelected = value;
        }

        private TrimModel Model => (TrimModel)Obj;

        public override void Draw()
        {
            if (Model.IsValid)
            {
                using (new LuxShading(EShading.Solid))
                {
                    Lux.Color = Color32.Cyan;
                    foreach (var s in Model.OutlineSurfaces)
                    {
                        // HMesh is preferred over Mesh3, and a surface with neither mesh is not
                        // drawn.
                        if (s.HMesh != null)
                            Lux.DrawMesh(s.HMesh);
                        else if (s.Mesh3 != null)
                            Lux.DrawMesh(s.Mesh3);
                    }

                    Lux.Color = Model.IsValid ? Color32.Yellow : Model3.ClrSurfaces;
                    {
                        // Part types take the default surface color, blank types yellow, Ignore
                        // green and None black. A value outside the enum throws.
                        Lux.Color = Model.ComponentType switch
                        {
                            TrimModel.EComponent.Part or
                            TrimModel.EComponent.PartLower or
                            TrimModel.EComponent.PartUpper => Model3.ClrSurfaces,

                            TrimModel.EComponent.Blank or
                            TrimModel.EComponent.BlankLower or
                            TrimModel.EComponent.BlankUpper => Color32.Yellow,
                            TrimModel.EComponent.Ignore => Color32.Green,
                            TrimModel.EComponent.None => Color32.Black,
                            _ => throw new ArgumentOutOfRangeException()
                        };

                        foreach (var s in Model.BodySurfaces)
                        {
                            if (s.HMesh != null)
                                Lux.DrawMesh(s.HMesh);
                            else if (s.Mesh3 != null)
                                Lux.DrawMesh(s.Mesh3);
                        }
                    }
                }
            }
            else
            {
                using (new LuxShading(EShading.Solid))
                {
                    Lux.Color = Color32.Red;
                    foreach (var s in Model.SurfaceSoup)
                    {
                        if (s.HMesh != null)
                            Lux.DrawMesh(s.HMesh);
                        else if (s.Mesh3 != null)
                            Lux.DrawMesh(s.Mesh3);
                    }
                }
            }
        }

        /// <summary>
        /// Geometry is drawn through the model's assembly transform.
        /// </summary>
        public override Matrix3 GetXFM() => Model.AssemblyXfm;

        protected override void OnPropChanged(object ent, EProp prop)
        {
            if (prop == EProp.Selected)
            {
                // While nothing is selected, every model shows solid. Once something is selected,
                // only the model that raised the event does. Example: with three models and the
                // second just selected, only that one keeps ShowSolid true.
                var hasAnySelection = Model.TrimJob.TrimModels.Any(a => a.IsSelected);
                foreach (var m in Model.TrimJob.TrimModels)
                {
                    // The cast assumes every trim model of the job has a TrimModelVM in the scene.
                    var vm = (TrimModelVM)Scene.FindVMByObj(m);
                    vm.ShowSolid = !hasAnySelection || ent == m;

                    if (ent == m)
                    {
                        Redraw();
                        MoodChanged();
                    }
                }

                 MoodChanged();
            }
        }

        /// <summary>
        /// Watching only while shown means hidden view models get no AssetChanged redraws. Show and
        /// hide must alternate so that each handler is added and removed once.
        /// </summary>
        protected override void OnHide() => Model.PUnwatch(ModelModified);
        protected override void OnShow() => Model.PWatch(ModelModified);

        private void ModelModified(object o, EProp prop)
        {
            if (prop == EProp.AssetChanged)
            {
                Redraw();
            }
        }

        /// <summary>
        /// Redraw and MoodChanged run only when the value actually changes.
        /// </summary>
        private bool ShowSolid
        {
            get => _showSolid;

            set
            {
                if (_showSolid != value)
                {
                    _showSolid = value;
                    Redraw();
                    MoodChanged();
                }
            }
        }

        /// <summary>
        /// For each curve, draws a size-5 box at one third of its domain, oriented by the curve
        /// tangent and the owning surface's normal there. Example: T0 = 0 and TSpan = 6 give u = 2.
        /// edgeSurfaceMap must hold every curve's EdgeId, or the indexer throws. With spl set,
        /// size-1 boxes also mark both endpoints, using the tangent at the curve's midpoint.
        /// </summary>
        private static void HighlightEdges(IEnumerable<Curve3> curves, Dictionary<uint, Surface> edgeSurfaceMap, Matrix3 xfm, bool spl = false)
        {
            foreach (var curve in curves)
            {
                var u = curve.Domain.T0 + (curve.Domain.TSpan / 3);
                var point = curve.Evaluate(u);

                var surface = edgeSurfaceMap[curve.EdgeId];
                // The 3D point is projected back to surface parameters, so the normal is taken
                // where the curve lies on that surface.
                var uv = surface.GetUV(point);

                var normal = surface.EvalNormal(uv.X, uv.Y);
                var tan = curve.EvalTangent(u);
                var csys = new CoordSystem(point, tan, normal);
                // The frame is built in model space and then moved by xfm, so the box follows the
                // assembly placement.
                csys.Xform(xfm);

                var model = TrimUtil.MakeBox(csys, 5d);
                Lux.DrawMesh(model);
            }

            if (spl)
            {
                foreach (var curve in curves)
                {
                    for (var i = 0; i < 2; i++)
                    {
                        var point = i == 0 ? curve.Start : curve.End;

                        var surface = edgeSurfaceMap[curve.EdgeId];
                        var uv = surface.GetUV(point);

                        var normal = surface.EvalNormal(uv.X, uv.Y);
                        var tan = curve.EvalTangent(curve.Domain.T0 + (curve.Domain.TSpan / 2d));
                        var csys = new CoordSystem(point, tan, normal);
                        csys.Xform(xfm);

                        var model = TrimUtil.MakeBox(csys, 1d);
                        Lux.DrawMesh(model);
                    }
                }
            }
        }
    
	
    }
}
