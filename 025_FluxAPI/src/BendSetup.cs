using System;
using System.Linq;
using System.Collections.Generic;
using Flux;
using Reportable;

namespace Flux.API
{
    /// <summary>
    /// Defines all the paramters for the tool arrangement in the machine.  The BM objects are instanced based on what is needed from the toolinventory.  That means it should be possible to define with just a toolinventory.  This would allow for offline storage of a machine setup based the tools and a list of which BM objects it terms of the toolinventory.
    /// </summary>
    public class BendSetup
    {
        BendMount[] mMounts;

        Dictionary<Flux.BendMount, BendMount[]> mMountMap;

        internal readonly Flux.BendSetup Q;

        public static BendSetup Load(string filename)
        {
            // A missing file gives FileNotFound; a null load result or any exception while loading
            // gives InvalidFile, with that exception as the inner one.
            if(!filename.IsFile())
                throw new APIException(EResult.FileNotFound){File=filename};

            Exception ex = null;
            try
            {
                var Q = Flux.BendSetup.Load(filename);
                if(Q!=null)
                    return new BendSetup(Q);
            }
            catch(Exception x){ex=x;}
            throw new APIException(EResult.InvalidFile,ex){File=filename};

        }


        public BendSetup(BendTech tech)
            : this(new Flux.BendSetup(tech.Q))
        {
        }

        /// <summary>
        /// zero based index within the tech.
        /// </summary>
        public int Index
        {
            get { return Q.Owner.Setups.IndexOf(Q); }
        }

        /// <summary>
        /// Complete set of BM objects representing the arrangement of tools.  Mounts are supposed to simulate swivels by having different segments mounted.  Essentially each segment becomes located like a punch would be.
        /// </summary>
        [RepAttribute(682)]
        public BendMount[] Mounts
        {
            get {
                // The list is built lazily and cached, and any mount change sets it back to null.
                // Flipped-piece mounts are split into segments, and double V dies become two
                // entries, narrower V first, with the second marked IsSecondV. Every source mount
                // maps to its exploded entries in mMountMap.
                if(mMounts==null)
                {

                    mMountMap=new Dictionary<Flux.BendMount, BendMount[]>();
                    List<BendMount> LMounts=new List<BendMount>();
                    for(int i=0; i<Q.Mounts.Count;i++)
                    {
                        var B=Q.Mounts[i];           //we have to explode segments

						var split=(from a in B.Pieces where a.IsFlipped select a).Any();
						if(split)
						{
							var SegMounts=B.GetSegmentMounts();
							var NewM=(from a in SegMounts select new BendMount(a,i)).ToArray();
							mMountMap[B]=NewM;
							LMounts.AddRange(NewM);
						} else {
                        if(B.Tool is Flux.BDie && B.Tool.IsDoubleVDie)            //we have to explode double v dies
                        {
                            var Twin=(B.Tool as Flux.BDie).Twin;
							// A double V die that has no twin is kept as a single entry.
							if(Twin!=null)
							{
                            var BM1=B;
                            var BM2=new Flux.BendMount(B.Setup,Twin,B.Pieces,B.MountPt,B.IsFlipped);
                            if((B.Tool as Flux.BDie).VWidth>Twin.VWidth)           //need in width order
                                (BM1, BM2) = (BM2, BM1);
                            var NewM=new BendMount[] {new BendMount(BM1,i),new BendMount(BM2,i){IsSecondV=true}};
                            mMountMap[B]=NewM;
                            LMounts.AddRange(NewM);
							}
							else
							{
								var NewM = new[] { new BendMount(B, i) };
								mMountMap[B] = NewM;
								LMounts.AddRange(NewM);
							}
                        }else {
                            var NewM=new[] {new BendMount(B,i)};
                            mMountMap[B]=NewM;
                            LMounts.AddRange(NewM);
                        }};            
                    }

                    mMounts=LMounts.ToArray();
                    // Only double V die entries are given their position in the exploded array as
                    // Index.
                    for(int i=0;i<mMounts.Length;i++)
                    {
                        var A=mMounts[i].Tool as BDie;
                        if(A!=null && A.Q.IsDoubleVDie)
                            mMounts[i].Index=i;
                    }
                }

                return mMounts;
            }
        }

        internal Dictionary<Flux.BendMount, BendMount[]> MountMap
        {
            get
            {
                // Reading Mounts builds mMountMap as a side effect, so it is never handed out
                // before it exists.
                var _=Mounts;           //to get it made
                return mMountMap;
            }
        }


        BendSetupPicture mSetupPicture;

        [RepAttribute(666)]
        IPictureSource Picture
        {
            get { return mSetupPicture ?? (mSetupPicture = new BendSetupPicture(Q,true)); }            //when read from .all its drawn with no Setup pointer.  so we have to do it ourselves.
        }

        /// <summary>
        /// all X positions of the back gauge stop sensors.  Values are that actually used, independent of any machine position offsets.  May be empty if no sensors are defined.
        /// </summary>
        [RepAttribute(KEY.SensorXPos)]
        public double[] SensorXPos
        {
            // The NC X centre is added to every sensor position, and the results come out sorted
            // ascending.
            get { return (from a in Q.Mounts from d in a.SensorXPos orderby d+Q.BMachine.NCXCenter select d+Q.BMachine.NCXCenter).ToArray(); }
        }

        /// <summary>
        /// all of the stations and which mounts exist at those stations.  Station numbers are zero based.  May be empty.
        /// </summary>
        BMStation[] _stations;
        public BMStation[] Stations
        {
            get
            {
                // Cached once built. Mount changes clear mMounts but not this cache, so the
                // station list can refer to exploded indices from an earlier build.
                if(_stations==null)
                {
                    List<BMStation> LSta=new List<BMStation>();            //we re-make because we need to make sure that punches that have punch holders (die sets for example) are not given mount numbers
                    var LSta2=Q.Stations;

                    foreach(var M0 in Q.Mounts)
                    {
                        if(M0.Tool.Kind==Flux.BTool.EKind.Punch || M0.Tool.Kind==Flux.BTool.EKind.Die)
                        {
                            // Hem blocks never start a station; only punches and dies that are not
                            // hem blocks do.
                            if(!M0.Tool.IsHemBlock)
                            {

                                List<int> LMounts=new List<int>();
                                for(int i=0;i<Q.Mounts.Count;i++)
                                {
                                    var M=Q.Mounts[i];
                                    if(M0.IsUpper==M.IsUpper)
                                    {
                                        Flux.DRange R=M0.XSpan;
                                        // Both spans are shrunk by 1 before testing overlap, so
                                        // tools that only touch at an edge do not share a station.
                                        R=R.InflatedL(-1);
                                        if(R.Overlaps(M.XSpan.InflatedL(-1)))
                                        {
                                            // A die on the same beam is only counted as its own
                                            // mount or as a hem block; other dies are left out.
                                            if(M0==M || (!(M.Tool is Flux.BDie) || M.Tool.IsHemBlock))            //just to not include some dies
                                            foreach(var S in MountMap[M])
                                                LMounts.Add(mMounts.IndexOf(S));            //have to go back to the top to get the exploded index
                                        }
                                    }
                                } 

                                bool U=M0.Tool.Kind==Flux.BTool.EKind.Punch;
                                // Punch mount Z is negated, so H measures the tool height from the
                                // beam the same way for both beams.
                                double H=(U ? -M0.MountPt.Z : M0.MountPt.Z)+M0.Tool.Height;

                                if(M0.Tool.IsSpringHemDie)
                                    H-=M0.Tool.SplParams[2];

                                // A mount found in no station gives -1, which the clamp turns into
                                // station 0.
                                var SID=LSta2.IndexOf(a=>a.Contains(M0)).Clamp(0,99999);
                                LSta.Add(new BMStation(U,H.Round(2),M0.Length,M0.MountPt.X+Q.BMachine.NCXCenter,LMounts,SID));
                            }
                        }
                    }
                    _stations=LSta.ToArray();
                }
                return _stations;
            }
        }

        /// <summary>
        /// the station allocation arrangement. Some machines operate with two tools sets from the upper and lower beams.  How tools are assigned to stations configured as one stack or two with this number.  0 is the normal setting. 1 assumes that the groups identified are grouped independent of open height.  Use when sharing in a BD
        /// </summary>
        public int StationGroupCount
        {
            get { return Q.StationGroups.Count; }
        }

        /// <summary>
        /// reproduces the original dialog where the positioning was shown like a silohette of the machine.
        /// </summary>
        public List<List<BendMount>> Clusters
        {
            get
            {
                var LClu=new List<List<BendMount>>();


                foreach(var LMounts in Q.Stations)
                {
                    var LBM=new List<BendMount>();            //they are used in order such that each contributes a functional portion of its bound keeping the order...

                    foreach(var M0 in LMounts)
                    {
                        LBM.AddRange(MountMap[M0]);            //segments of die need to be the mount objects in the right order
                    }

                    LClu.Add(LBM);            //converts to BendMount objects
                }
                return LClu;
            }
        }

        /// <summary>
        /// tech belongs to.  Setting does not enable use, just ensures that it does not fail trying to save to views.  Set only once after initial deserialized.
        /// </summary>
        public BendTech Owner
        {
            get { return Q==null? null : new BendTech(Q.Owner); }
            // A null value throws here, since value.Q is dereferenced.
            set { Q.Owner=value.Q;  }            //avoids circular references... we no longer serialize this...
        }

        public void AddMount(BendMount bm)
        {
            // Adding a mount that is already there does nothing; a real add clears the exploded
            // mount cache.
            if(!Q.Mounts.Contains(bm.Q))
            {
                Q.Mounts.Add(bm.Q);
                mMounts=null;
            }
        }

        public BendMount AddMount(BTool.EKind kind, BendOp op)
        {
            int Dummy;
            var BM=Q.AddMount((Flux.BTool.EKind)kind,op.Q,out Dummy);
            // Index -1 means the mount has no place in the exploded list yet.
            return BM==null ? null : new BendMount(BM,-1);
        }


        public void ReplaceTools(BendMount[] prototype,List<BAdapter> holders,List<BendMount> rmvMounts,BendMount[] adapterMounts,Dictionary<BendMount,Point3> shifted,BTool tool,bool isPreview)
        {
            var Rmv=rmvMounts.Select(a=>a.Q).ToList();
            var Shifted=shifted.ToDictionary(a=>a.Key.Q,a=>a.Value.Q);

            Q.ReplaceTools(prototype.Select(a=>a.Q).ToArray(),holders.Select(a=>a.Q).OfType<Flux.BAdapter>().ToList(),Rmv,adapterMounts.Select(a=>a.Q).ToArray(),Shifted,tool.Q,isPreview);
            // The caller's lists are filled again with the results, so rmvMounts and shifted also
            // act as outputs; the new wrappers carry index -1.
            rmvMounts.Clear();
            rmvMounts.AddRange(Rmv.Select(a=>new BendMount(a,-1)));
            shifted.Clear();
            Shifted.ForEach(a=>shifted[new BendMount(a.Key,-1)]=new Point3(a.Value));
            mMounts=null;
        }

        public BendSetup Clone()
        {
            return new BendSetup(Q.Clone(Q.Owner));
        }

        /// <summary>
        /// -1 if mount was not part of any station
        /// </summary>
        /// <param name="nMount"></param>
        public int GetStationNumber(int nMount)
        {
            // Matches against exploded mount indices and returns -1 when no station holds the
            // mount.
            return Stations.IndexOf(a=>a.Mounts.Contains(nMount));
        }

        public void RemoveMount(int n)
        {
            // An out-of-range index is ignored without error.
            if(n>=0 && n<Q.Mounts.Count)
            {
                Q.Mounts.RemoveAt(n);
                mMounts=null;
            }
        }

        /// <summary>
        /// all of the tools that are needed from the list to best achieve the setup defined.  The order will be consistent, but gaps will be present as empty spots
        /// </summary>
        public List<BTool> GetReplacementTools(BToolList inventory,BendMount[] mounts,BendOp op)
        {
            var LTools=new List<BTool>();                //we need to preserve order because it should match the mounts
            var LAdds=Q.GetReplacementTools(inventory.Q,mounts.Select(a=>a.Q).ToArray(),op.Q);
            foreach(var M in LAdds)
            {
                // Only tools with an Ok status are kept, so entries that are not Ok leave no slot
                // in the list.
                if(M.Item2==EBATIssue.OK)
                    LTools.Add(BTool.Wrap(M.Item1));
            }
            return LTools;
        }

        protected internal BendSetup(Flux.BendSetup q)
        {
            this.Q = q;
        }

        internal static BendSetup Wrap(Flux.BendSetup q)
        {
            return q==null ? null : new BendSetup(q);
        }

        public override string ToString()
        {
            return Q.ToString();
        }

        public override int GetHashCode()
        {
            return Q.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            BendSetup P=obj as BendSetup;
            return P!=null && P.Q.Equals(Q);
        }

        public IEnumerable<BendOp> OpsUsing
        {
            get { return Q.OpsUsing.Select(BendOp.Wrap); }
        }

        public int OptimizeID
        {
            get { return Q.OptimizeID; }
            set { Q.OptimizeID=value; }
        }

        public void Save(string file)
        {
            Q.Save(file);
        }
    }

}
