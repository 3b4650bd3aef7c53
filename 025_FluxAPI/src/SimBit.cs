/*
 * SimBit is a lazily built scene tree for a bend simulation. Each node wraps one source object,
 * such as the tech, a machine part, a tool mount, a sheet entity, a cell component or a robot
 * axis, and supplies its mesh, colour, bound and placement matrix. A BendTech root places itself
 * on construction. UpdateXfm then walks Children, which creates each level the first time it is
 * read, so constructing the root builds and places the whole tree. Placement reads the tech's
 * current SimStep and frame lie, and every Xfm assignment raises PropertyChanged.
 */
using Flux.API;
namespace Flux {
    public class SimBit : System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Kinds are grouped by hundreds: tech at 100; machine at 200 with Frame to BendAid at 201
        /// to 206 and Punch and Die at 251 and 252; part at 300; cell at 400; robot at 500 with
        /// rail and axes at 501 to 506; gripper at 600.
        /// </summary>
        public enum E {
            BendTech = 100,
            BendMachine = 200,
            Frame, Table, Beam, DieRail, BG, BendAid, 
            Punch = 251,Die, 
            Part = 300,
            Plane,Flex,
            CellTech = 400,
            Pallet, Component, Regrip, Robot=500, RobotRail,AxisX,AxisA,AxisB,AxisC,AxisD,
            Gripper = 600,
        }
        /// <summary>
        /// The index tells siblings of one kind apart and is used by UpdateXfm to pick from
        /// position arrays, for example 0 or 1 for back gauges, bend aids and regrip stations. Only
        /// a BendTech root places itself here; every other node is placed by its parent's
        /// UpdateXfm.
        /// </summary>
        public SimBit(E kind,object source,SimBit parent,int index = 0) {
            mKind = kind;
            mObj = source;
            mIndex = index;
            mParent = parent;
            if(kind==E.BendTech) UpdateXfm();
        }

        public Flux.API.Bound3 Bound {
            get {
                // Computed from node positions and kept once it is non-empty; reading it builds
                // the mesh if needed.
                if(mBound.IsEmpty) mBound = new Flux.API.Bound3(Mesh.Nodes.Select(a => a.Item1));
                return mBound;
            }
        }
        public E Kind => mKind;
        public int Index => mIndex;
        public object Obj => mObj;
        public Mesh Mesh => mMesh ??= GetMesh();
        public Flux.API.Matrix3 Xfm {
            get => mXfm;
            set {
                mXfm = value;
                PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(nameof(Xfm)));
            }
        }
        /// <summary>
        /// Nil marks a colour that has not yet been computed.
        /// </summary>
        public Flux.API.Color32 Color => mColor.IsNil ? mColor = GetColor() : mColor;
        public IEnumerable<SimBit> Children => mChildren ?? (mChildren = GetChildren());
        public SimBit Parent => mParent;

        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Depth-first, with the parent before its children; enumerating the tree creates any
        /// children not yet built.
        /// </summary>
        public IEnumerable<SimBit> EnumTree() {
            yield return this;
            foreach(var child in Children) {
                foreach(var k in child.EnumTree()) yield return k;
            }
        }

        /// <summary>
        /// Returns one node per child object for this kind. Leaf kinds give an empty list, while
        /// Robot, Component or any unlisted kind throws NotImplementedException.
        /// </summary>
        List<SimBit> GetChildren() {
            var set = new List<SimBit>();
            Mechanism mech;
            void AddChild(E kind,object obj,int idx=0)
                => set.Add(new SimBit(kind,obj,this,idx));
            // AddMechPart may only run after mech is assigned in the same case; the parts are looked up by
            // name, so renaming a part in the mechanism breaks the lookup.
            void AddMechPart(E kind,string name,int index=0) 
                => set.Add(new SimBit(kind,mech.FindChild(name),this,index));
            switch(mKind) {
                case E.BendTech:
                    var tech = (BendTech)Obj;
                    // The machine node wraps the same BendTech object as the root, and only a
                    // robotic tech gets a cell subtree.
                    AddChild(E.BendMachine,tech);
                    AddChild(E.Part,tech.Model);
                    if(tech.Robotic) AddChild(E.CellTech,tech.Cell);
                    break;
                case E.CellTech:
                    var BCell = (BCellTech)Obj;
                    mech = BCell.SimMech;
                    AddMechPart(E.RobotRail,"Rail");
                    AddMechPart(E.AxisX,"AxisX");
                    AddMechPart(E.AxisA,"AxisA");
                    AddMechPart(E.AxisB,"AxisB");
                    AddMechPart(E.AxisC,"AxisC");
                    AddMechPart(E.AxisD,"AxisD");
                    for(int i = 0;i<BCell.Components.Count;i++) {
                        var comp = BCell.Components[i];
                        // Pallets keep the component index i. Regrip stations take 1 for a right
                        // station and 0 otherwise, which UpdateXfm uses to pick that station's
                        // position. Grippers keep index 0.
                        if(comp.Item is BPallet) AddChild(E.Pallet,comp,i); //no children
                        if(comp.Item is BRegripStn stn) AddChild(E.Regrip,comp,stn.Right?1:0);
                        if(comp.Item is BGripper) AddChild(E.Gripper,comp);
                    }
                    break;
                case E.BendMachine:
                    var bt = (BendTech)Obj;
                    mech = ((BendTech)Obj).SimMechanism;
                    AddMechPart(E.Frame,"Frame");
                    AddMechPart(E.Table,"DieBed");
                    AddMechPart(E.Beam,"Beam");
                    AddMechPart(E.DieRail,"DieRail");
                    AddMechPart(E.BG,"BG1");
                    AddMechPart(E.BG,"BG2",1);
                    // Bend aids are numbered in the order found, so a machine with only a right
                    // aid gives it index 0; UpdateXfm reads BendAidPos at that index.
                    int ban = 0;
                    if(bt.BMachine.HasBendAidLeft) AddMechPart(E.BendAid,"BendAid0",ban++);
                    if(bt.BMachine.HasBendAidRight) AddMechPart(E.BendAid,"BendAid1",ban++);
                    break;
                case E.Part:
                    var model = ((Model3)Obj).Entities;
                    for(int i = 0;i<model.Count;i++) {
                        var ent = model[i];
                        // Only planes and flexes become children, and each index is the entity's
                        // position in the model list.
                        if(ent is E3Plane plane) AddChild(E.Plane,plane,i);
                        else if(ent is E3Flex flex) AddChild(E.Flex,flex,i);
                    }
                    break;
                case E.Beam:
                case E.DieRail:
                    // The tool setup comes from the BendTech found up the parent chain. Upper
                    // mounts become punches under the beam and the rest become dies under the die
                    // rail. Each keeps its mount index in the one shared list.
                    var setup = BendTech.SimOp.Setup;
                    for(int i = 0;i<setup.Mounts.Count;i++) {
                        var mount = setup.Mounts[i];
                        if(mount.IsUpper) { if(mKind==E.Beam) AddChild(E.Punch,mount,i); }
                        else if(mKind==E.DieRail) AddChild(E.Die,mount,i);
                    }
                    break;
                case E.Frame:
                case E.Table:
                case E.BG:
                case E.BendAid:
                case E.Punch:
                case E.Die:
                case E.Plane:
                case E.Flex:
                case E.Pallet:
                case E.Regrip:
				case E.RobotRail:
                case E.AxisX:
                case E.AxisA:
                case E.AxisB:
                case E.AxisC:
                case E.AxisD:
				case E.Gripper:
                    break;
                default:
                    throw new NotImplementedException();
            }
            return set;
        }

        /// <summary>
        /// In the default case a mechanism uses its own colour and a node with no faces is white;
        /// any other kind throws. Reading Mesh here may build the mesh first.
        /// </summary>
        Flux.API.Color32 GetColor() {
            switch(mKind) {
                case E.Plane:
                case E.Flex:
                    return Flux.API.Color32.White;
                case E.Punch:
                case E.Die:
                    return new(0xFF,0xA5,0x00);
				case SimBit.E.Pallet:
					return new(BCellTech.ClrPallet);
				case SimBit.E.Component:
					return new(BCellTech.ClrFurniture);
				case SimBit.E.Regrip:
					return new(BCellTech.ClrRegripStn);
                case E.Gripper:
					return new(BCellTech.ClrGripper);
				default:
                    if(Obj is Mechanism mech) return new(mech.Color);
                    if(Mesh.IsEmpty) return Flux.API.Color32.White;
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds geometry in the node's local frame, and UpdateXfm supplies the placement.
        /// Grouping kinds and AxisD return the shared empty mesh.
        /// </summary>
        Mesh GetMesh() {
            Mesh MakeMesh1(IEnumerable<CMesh> meshes) {
                var b = new Mesh.Builder();
                foreach(var mesh in meshes) b.Add(mesh,Flux.Matrix3.Identity);
                return b.Build();
            }
            Mesh MakeMesh2(Mesh3 m) {
                var b = new Mesh.Builder();
                b.Add(m);
                return b.Build();
            }
            Mesh MakeMesh3(CMesh mesh) => MakeMesh1(new[] { mesh });
            // Takes every visible sub-mechanism, and the root even when hidden. Each is
            // transformed by Matrix3.Between of the root's and the sub's coordinate systems, so
            // all pieces share the root's frame.
            Mesh MakeMeshAll(Mechanism mech) {
                var b = new Mesh.Builder();
                var xfmBase = mech.Xfm;
                foreach(var sub in mech.EnumTree) {
                    if(mech==sub || sub.IsVisible) {
                        if(sub.Meshes is not null) {
                            foreach(var mesh in sub.Meshes) {
                                var xfm = sub.Xfm;
                                b.Add(mesh,Flux.Matrix3.Between(xfmBase.ToCS(),xfm.ToCS()));
                            }
                        }
                    }
                }
                return b.Build();
            }
            switch(mKind) {
                case E.BendTech:
                case E.BendMachine:
                case E.Part:
                case E.CellTech:
                case E.AxisD:
                    return Mesh.Empty;
                case E.Plane: {
                    var plane = (E3Plane)Obj;
                    var b = new Mesh.Builder();
                    b.Add(plane.ThickMesh);

                    // Forming surfaces join the plate mesh; a surface with an HMesh uses that in
                    // place of its Mesh3.
                    foreach(var bgs in plane.Formings.SelectMany(a => a.Surfaces)) {
                        if(bgs.HMesh is not null) {
                            b.Add(bgs.HMesh.ToMesh3());
                        }
                        else {
                            b.Add(bgs.Mesh3);
                        }
                    };
                    return b.Build();
                }
                case E.Flex: {
                    return MakeMesh2(((E3Flex)Obj).ThickMesh);
                }
                case E.Punch:
                case E.Die:
                    return MakeMesh3(((BendMount)Obj).Mesh);
				case SimBit.E.Pallet:
				case SimBit.E.Component: {
					var comp = (BCComponent)Obj;
					return MakeMesh1(comp.Mech.Meshes);
				}
				case E.Regrip: {
				    var comp = (BCComponent)Obj;
                    ((BRegripStn)comp.Item).ApplyArgs(comp.Mech,comp.Args);
                    return MakeMeshAll(comp.Mech);
				}
				case E.Gripper: {
				    var comp = (BCComponent)Obj;
				    return MakeMeshAll(comp.Mech);
				}
				case E.BendAid:
                    return MakeMeshAll((Mechanism)Obj);
                default:
                    if(Obj is Mechanism standard) return MakeMesh1(standard.Meshes);
                    throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Walks up the parent chain to the first node whose object is a BendTech; the root and
        /// machine nodes both hold one.
        /// </summary>
        BendTech BendTech => Obj as BendTech ?? mParent.BendTech;

        /// <summary>
        /// Reads the tech's current SimStep and frame lie, sets this node's Xfm, then recurses into
        /// Children, which are built on first use.
        /// </summary>
        public void UpdateXfm() {
            var tc = BendTech;
            var sim = tc.SimStep;
            var lie = tc.Frame.Lie;
            switch(mKind) {
                case E.Plane:
                case E.Flex: {
                    var ent = (E3Thick)Obj;
                    var sheet = sim.Op.GetPoseSheet(sim.BendLie(lie));
                    var rpos = sim.RobotPose(lie);
                    // With a robot pose the part follows that pose's part transform; otherwise the
                    // step's own part transform is used. Either one is combined with the entity's
                    // pose-sheet transform.
                    var xfm = rpos is null ? sim.PartXfm(lie) : rpos.PartXfm;
                    Xfm = new(sheet[ent].Xfm*xfm);
                    break;
                }
                case E.Beam:
                case E.DieRail:
				case E.RobotRail:
				case E.AxisX:
				case E.AxisA:
				case E.AxisB:
				case E.AxisC:
				case E.AxisD: {
					var mech = (Mechanism)Obj;
					// Read for every axis kind; the robot pose is dereferenced only by the Axis
					// arms, which give NaN while there is no robot pose.
					var rpos = sim.RobotPose(lie);
					var u = mKind switch {
						E.Beam => sim.RamPos(lie),
						E.AxisX => rpos?.Axes[0] ?? double.NaN,
                        E.AxisA => rpos?.Axes[1] ?? double.NaN,
                        E.AxisB => rpos?.Axes[2] ?? double.NaN,
                        E.AxisC => rpos?.Axes[3] ?? double.NaN,
                        E.AxisD => rpos?.Axes[4] ?? double.NaN,
                        E.DieRail => sim.IAxisPos(lie),
                        E.RobotRail => 0,
						_ => throw new NotImplementedException(),
					};
                    // NaN leaves the joint value as it was, so an axis keeps its last setting
                    // while there is no robot pose; RobotRail is set to 0 each time. The node
                    // transform is then read back from the mechanism.
                    if(!double.IsNaN(u)) mech.JValue = u;
                    Xfm = new(mech.Xfm);
					break;
				}
				case E.Pallet:
				case E.Component: {
				    var comp = (BCComponent)Obj;
                    Xfm = new(comp.Xfm);
                    break;
                }
				case E.Regrip: {
				    var comp = (BCComponent)Obj;
				    // A default or empty result falls back to the cell's home positions. Index 0
				    // or 1 picks the station's X, while Y and Z come from its install point.
				    var all = sim.RegripStnPos(tc.SimStage,lie);
				    if(all.IsDefaultOrEmpty) all = tc.Cell.RegripStnHome;
				    var v = ((BRegripStn)comp.Item).InstallPt;
				    Xfm = Flux.API.Matrix3.Translation(all[Index],v.Y,v.Z);
				    break;
				}
			    case E.BG: {
                    // Index 0 picks BG1's point and 1 picks BG2's, matching the order set in
                    // GetChildren.
                    var pts = sim.GaugePos(lie);
                    Xfm = Flux.API.Matrix3.Translation(new Flux.API.Vector3((Flux.Vector3)pts[Index]));
                    break;
                }
				case E.Punch: {
                    var it = (BendMount)mObj;
                    Xfm = Flux.API.Matrix3.Translation(it.MountPt.X,it.MountPt.Y,sim.RamPos(lie)+it.MountPt.Z);
                    break;
                }
                case E.Die: {
                    var it = (BendMount)mObj;
                    Xfm = Flux.API.Matrix3.Translation(it.MountPt.X,sim.IAxisPos(lie) + it.MountPt.Y,it.MountPt.Z);
                    break;
                }
                case E.BendAid: {
                    var pts = sim.BendAidPos(lie);
                    Xfm = Flux.API.Matrix3.Translation(new Flux.API.Vector3((Flux.Vector3)pts[Index]));
                    break;
                }
				case E.Gripper: {
					var rpos = sim.RobotPose(lie);
					// Without a robot pose the gripper stays where it was.
					if(rpos is not null) Xfm = new(rpos.WristXfm);
					break;
				}
                // These nodes keep the identity matrix they start with, and only their children
                // move.
                case E.BendTech:
                case E.BendMachine:
                case E.Frame:
                case E.Table:
                case E.Part:
                case E.CellTech:
                    break;
				default:
                    throw new NotImplementedException();
            }
            foreach(var it in Children) it.UpdateXfm();
        }

        E mKind;
        int mIndex;
        object mObj;
        Mesh mMesh;
        List<SimBit> mChildren;
        SimBit mParent;
        /// <summary>
        /// Empty and Nil act as not-yet-computed markers for the cached bound and colour.
        /// </summary>
        Flux.API.Bound3 mBound = Flux.API.Bound3.Empty;
        Flux.API.Matrix3 mXfm = Flux.API.Matrix3.Identity;
        Flux.API.Color32 mColor = Flux.API.Color32.Nil;
    }
}
