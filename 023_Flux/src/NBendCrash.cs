/*
 * Detects collisions for one frame of a press-brake bend simulation. It covers the bent part, the
 * punches and dies, the machine frame, ram, table, backgauge and other machine parts, and for
 * robotic cells the robot, gripper, regrip stations, dispenser and floor components. Assigning
 * Frame reads every pose input from the stage's step. The private setters and the Copy overloads
 * pass an input on to Dirty only when it really changes, and Dirty then drops the collider caches
 * and the ETest bits that depend on it. Each collider property rebuilds itself on first read, so a
 * frame only builds the geometry its tests touch. TestStageImp and TestFrame walk the Planner's
 * per-phase test lists, pair the colliders through the Test overloads, and translate crash bits to
 * EBStatus and EBCStatus through the static maps filled by PopulateDicts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using static Flux.LinqExtensions;
using static Flux.DoubleExtensions;
using static Flux.BA;

namespace Flux
{
    public class NBendCrash
    {
        /// <summary>
        /// Bit flags with one bit per collision pair that can be checked, plus underscore-prefixed
        /// group masks. Bits 0 through 52 are single tests. _Last is the first unused bit, and _All
        /// (_Last - 1) sets all 53 test bits. The Planner constructor walks bits upward and stops
        /// at _Last, so a test placed at or above _Last is never read from a crash plan.
        /// </summary>
        [Flags]
        public enum ETest : ulong
        {
            /// <summary>
            /// The three columns group tests whose first collider is the gripper, the robot or the
            /// part. Every member still owns a distinct bit, so the column layout has no effect on
            /// the values.
            /// </summary>
            GripperDie = 1,             RobotDie = 1ul << 9,            ModelDie = 1ul << 18,
            GripperPunch = 1ul << 1,    RobotPunch = 1ul << 10,         ModelPunch = 1ul << 19,
            GripperFloor = 1ul << 2,    RobotFrame = 1ul << 11,         ModelFrame = 1ul << 20,
            GripperFrame = 1ul << 3,    RobotTable = 1ul << 12,         ModelTable = 1ul << 21,
            GripperTable = 1ul << 4,    RobotDierail = 1ul << 13,       ModelDierail = 1ul << 22,
            GripperDierail = 1ul << 5,  RobotRam = 1ul << 14,           ModelRam = 1ul << 23,
            GripperRam = 1ul << 6,      RobotGripper = 1ul << 15,       ModelRobot = 1ul << 24,
            GripperRegrips = 1ul << 7,  RobotRegrips = 1ul << 16,       ModelBG = 1ul << 25,
            GripperModel = 1ul << 8,    RobotStroke = 1ul << 17,        ModelRegrips = 1ul << 26,
                                                                        ModelFloor = 1ul << 27,
                                                                        ModelBendguard = 1ul << 28,
                                                                        ModelClamp = 1ul << 29,
                                                                        ModelBendAid = 1ul << 30,
                                                                        ModelACBDisk = 1ul << 31,
                                                                        ModelACBLaser = 1ul << 32,
            RegripRegrip = 1ul << 33,
            BGDieWing = 1ul << 34,
            BGACBDisk = 1ul << 35,
            GripperDispenser = 1ul << 36,
            RobotDispenser = 1ul << 37,
            BGPunch = 1ul << 38,
            BGDie = 1ul << 39,
            GripperACBLaser = 1ul << 40,
            RobotACBLaser = 1ul << 41,
            ModelSS = 1ul << 42,
            BGSS = 1ul << 43,
            GripperCell = 1ul << 44,
            RobotCell = 1ul << 45,
            BGSwivelUnit = 1ul << 46,
            PunchDie = 1ul << 47,
            ModelCell = 1ul << 48,
            BGDierail = 1ul << 49,
            BGTable = 1ul << 50,
            RobotNearTable = 1ul << 51,
            GripperDeposit = 1ul << 52,

            _Last = 1ul << 53,

            /// <summary>
            /// Group masks are what Dirty(EInput) clears from mTValid when one input changes. For
            /// example, a new ram position clears every bit in _RamPos, and a new gauge position
            /// clears every bit in _BG.
            /// </summary>
            _ACBDisk = ModelACBDisk | BGACBDisk,
            _ACBLaser = ModelACBLaser | GripperACBLaser | RobotACBLaser,
            _BG = ModelBG | BGDieWing | BGACBDisk | BGPunch | BGDie | BGSwivelUnit | BGDierail | BGTable,
            _SS = ModelSS | BGSS,
            _Die = GripperDie | RobotDie | ModelDie | BGDieWing | BGDie | PunchDie,
            _Gripper = GripperDie | GripperPunch | GripperFloor | GripperFrame | GripperTable | GripperDierail |
                            GripperRam | GripperRegrips | GripperModel | GripperDispenser | GripperACBLaser,
            /// <summary>
            /// Tests whose colliders move with the die rail's Y offset, which DieRail and the
            /// lower-tool branch of FetchMounts apply. Changing IAxis dirties this group.
            /// </summary>
            _IAxis = GripperDie | GripperDierail | RobotDie | RobotDierail | ModelDie | ModelDierail | BGDierail,
            /// <summary>
            /// Tests that depend on the part pose, including GripperModel. _Model aliases this set
            /// and is what a PartXfm change dirties. _Op adds RegripRegrip and is dirtied by an Op
            /// or BendLie change.
            /// </summary>
            _PartXfm = ModelDie | ModelPunch | ModelFrame | ModelTable | ModelDierail | ModelRam | ModelRobot |
                            ModelBG | ModelRegrips | ModelFloor | ModelBendguard | ModelClamp | ModelACBDisk |
                            ModelCell | GripperModel,
            _Model = _PartXfm,
            _Op = _Model | RegripRegrip,
            _Punch = GripperPunch | RobotPunch | ModelPunch | ModelBendguard | ModelACBDisk | BGPunch | PunchDie,
            _RamPos = GripperPunch | GripperRam | RobotPunch | RobotRam | ModelPunch | ModelRam |
                            ModelBendguard | ModelACBDisk | BGACBDisk | BGPunch | PunchDie,
            _Robot = RobotDie | RobotPunch | RobotFrame | RobotTable | RobotDierail | RobotRam | RobotGripper |
                            RobotRegrips | RobotStroke | RobotDispenser | RobotACBLaser | RobotNearTable,
            /// <summary>
            /// All robot and gripper tests, dirtied together when the robot axis values change. A
            /// moving axis moves both the arm colliders and the wrist-mounted gripper.
            /// </summary>
            _RAxes = _Robot | _Gripper,
            _RegripX = GripperRegrips | RobotRegrips | ModelRegrips | RegripRegrip,
            _Regrips = _RegripX,
            /// <summary>
            /// The manual Planner skips every bit in this group, so these tests never appear in its
            /// phase lists, even if the crash plan lists them.
            /// </summary>
            _Robotic = _RAxes | _Regrips,
            _Furniture = GripperCell | RobotCell | ModelCell,
            _Dispenser = GripperDispenser | RobotDispenser,
            _Setup = _Punch | _Die,

            /// <summary>
            /// Sets every bit below _Last. For example, 1 &lt;&lt; 53 minus 1 gives bits 0 through
            /// 52, which is the default mask for TestFrame.
            /// </summary>
            _All = _Last - 1
        }

        /// <summary>
        /// Names each input a frame can change. A setter that sees a real change passes the
        /// matching value to Dirty(EInput), which decides which cached colliders to drop and which
        /// tests to invalidate.
        /// </summary>
        private enum EInput
        {
            IAxis,
            Setup,
            BGPos,
            Punch,
            Die,
            RamPos,
            RegripX,
            RAxes,
            Op,
            BendLie,
            PartXfm,
            RegripCfg,
            GripperCfg,
            DispenserCfg,
            DispenserZ,
            ClampPos,
            BendAid,
            SensorPair,
            ACBLaserPos,
            SSPos,
            Furniture,
        }

        /// <summary>
        /// Returns true at the first member of B that touches A. Null members count as misses in
        /// the pairwise Test, so lists can hold null placeholders to keep their indexes aligned
        /// with mounts or entities.
        /// </summary>
        private bool Test(Collider A, List<Collider> B)
        {
            foreach (Collider C in B)
            {
                if (Test(A, C))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Tries every pair across the two lists and stops at the first collision. The worst case
        /// is A.Count * B.Count calls to Collider.Crash.
        /// </summary>
        private bool Test(List<Collider> A, List<Collider> B)
        {
            foreach (Collider C in A)
            {
                foreach (Collider D in B)
                {
                    if (Test(C, D))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Pairs one collider with a list and sets both flags on the first hit. After both flags
        /// are set, each remaining member is skipped without calling Test, since another hit would
        /// change nothing.
        /// </summary>
        private void Test(Collider A, List<Collider> B, ref bool a, ref bool b)
        {
            for (int i = 0; i < B.Count; i++)
            {
                if (!(a && b) && Test(A, B[i]))
                {
                    a = b = true;
                }
            }
        }
        /// <summary>
        /// Per-member form. b[i] records which member of B touched A, so b must be indexed in step
        /// with B and be at least as long. A pair is skipped only when a and b[i] are both already
        /// set, so once A has crashed every member of B is still tested once.
        /// </summary>
        private void Test(Collider A, List<Collider> B, ref bool a, bool[] b)
        {
            for (int i = 0; i < B.Count; i++)
            {
                if (a && b[i])
                {
                    continue;
                }
                if (Test(A, B[i]))
                {
                    a = b[i] = true;
                }
            }
        }
        /// <summary>
        /// Two lists with one flag each. The method returns as soon as both flags are true, because
        /// no further pair can add information.
        /// </summary>
        private void Test(List<Collider> A, List<Collider> B, ref bool a, ref bool b)
        {
            for (int i = 0; i < A.Count; i++)
            {
                for (int j = 0; j < B.Count; j++)
                {
                    if (a && b)
                    {
                        return;
                    }
                    if (Test(A[i], B[j]))
                    {
                        a = b = true;
                    }
                }
            }
        }

        /// <summary>
        /// A single flag for the whole of A and per-member flags for B. A pair is skipped only when
        /// a and b[j] are already true, so every member of B gets its own verdict.
        /// </summary>
        private void Test(List<Collider> A, List<Collider> B, ref bool a, bool[] b)
        {
            for (int i = 0; i < A.Count; i++)
            {
                for (int j = 0; j < B.Count; j++)
                {
                    if (a && b[j])
                    {
                        continue;
                    }
                    if (Test(A[i], B[j]))
                    {
                        a = b[j] = true;
                    }
                }
            }
        }


        /// <summary>
        /// Per-member flags on both sides. a[i] and b[j] mark which members of A and B collided,
        /// and each array must be indexed in step with its list. A pair is skipped only when both
        /// of its flags are already set.
        /// </summary>
        private void Test(List<Collider> A, List<Collider> B, bool[] a, bool[] b)
        {
            for (int i = 0; i < A.Count; i++)
            {
                for (int j = 0; j < B.Count; j++)
                {
                    if (a[i] && b[j])
                    {
                        continue;
                    }
                    if (Test(A[i], B[j]))
                    {
                        a[i] = b[j] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Self-collision inside one list. Only pairs with j &lt; i are visited, so each unordered
        /// pair is tested once and no collider is tested against itself. With two regrip stations,
        /// only the pair (1, 0) runs.
        /// </summary>
        private void Test(List<Collider> A, bool[] a)
        {
            for (int i = 1; i < A.Count; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    if (a[i] && a[j])
                    {
                        continue;
                    }
                    if (Test(A[i], A[j]))
                    {
                        a[i] = a[j] = true;
                    }
                }
            }
        }

        /// <summary>
        /// A null on either side counts as no crash. The placeholder nulls in the collider lists
        /// depend on this.
        /// </summary>
        private bool Test(Collider A, Collider B)
        {
            if (A == null || B == null)
            {
                return false;
            }

            return Collider.Crash(A, B, false);
        }
        /// <summary>
        /// Returns true at the first colliding pair within one list, visiting the same
        /// lower-triangle pairs as the per-member self test.
        /// </summary>
        private bool Test(List<Collider> A)
        {
            for (int i = 1; i < A.Count; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    if (Test(A[i], A[j]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Finds a named child of the check mechanism and zeroes its joint. A nonzero variant then
        /// picks Variants[variant - 1], so variant 1 is the first entry. The joint is zeroed on the
        /// found mechanism before the variant is picked. Returns null when no child has that name,
        /// and callers treat null as geometry the machine lacks.
        /// </summary>
        private Collider GetMechCollider(String name, int variant = 0)
        {
            Mechanism m = mTech.CheckMechanism.FindChild(name);
            if (m != null)
            {
                m.JValue = 0;
                if (variant != 0)
                {
                    m = m.Variants[variant - 1];
                }
                return m.Collider;
            }
            return null;
        }
        /// <summary>
        /// Copies base laser collider number collider to X offset dx, with a fixed shift of -3 in Y
        /// and 3 in Z, and appends it to mACBLaser. The ACBLaser property calls this in collider
        /// order, so list indexes follow mACBLaser0.
        /// </summary>
        private void AddACBLaser(int collider, double dx)
        {
            mACBLaser.Add(mACBLaser0[collider].Xformed(Geo.V3(dx, -3, 3)));
        }

        /// <summary>
        /// Source of the machine, cell, stages, entity list and settings that every lazily built
        /// collider reads.
        /// </summary>
        private BendTech mTech;
        private BCellTech mCell;
        /// <summary>
        /// True when the constructor was asked for robotic checks or the tech itself is robotic. It
        /// selects the Planner and enables the robot, regrip and gripper inputs in the Frame
        /// setter.
        /// </summary>
        private bool mRobotic;
        /// <summary>
        /// One of the two shared Planner instances, chosen once in the constructor. It decides
        /// which tests each phase runs.
        /// </summary>
        private Planner mPlanner;

        private BendMachine mMC;
        private CableChainMechanism[] mChain;
        /// <summary>
        /// Number of part entities. It is the length of mDeforming and the bound used by the entity
        /// collider lists. The Stage setter refreshes it from mTech.Ents.
        /// </summary>
        private int mcEnts;
        private Model3 mRenderModel;
        /// <summary>
        /// Cell status bits found by the most recent TestStatic call.
        /// </summary>
        private EBCStatus mCStateStatic;

        /// <summary>
        /// Unions of every status value registered by PopulateDicts. They start empty and are
        /// filled on the first read of Gamut or CGamut.
        /// </summary>
        private static EBStatus sGamut;
        private static EBCStatus sCGamut;

        /// <summary>
        /// False forces ACBDisks to rebuild on its next read. It is cleared by punch, ram or
        /// sensor-pair changes.
        /// </summary>
        private bool mACBDisksValid;
        /// <summary>
        /// X shifts applied to the first and second laser pair. They are equal unless the machine
        /// is a tandem.
        /// </summary>
        private double mDXACBLaser1;
        private double mDXACBLaser2;
        /// <summary>
        /// Bend-aid mechanisms indexed [aid, axis]. BendAids drives axis 0 from X, axis 1 from Z
        /// and axis 2 from Y of the aid position.
        /// </summary>
        private Mechanism[,] mBendAidMechs;
        private bool mAnyDiewings;
        /// <summary>
        /// Fields ending in 0 hold untransformed geometry. The matching field without the suffix
        /// caches the transformed copy, and null or an empty list there means it is rebuilt on next
        /// read.
        /// </summary>
        private Collider mDieRail0;
        private Collider mDieRail;
        private Collider mFloor;
        private Mechanism[] mBGMechs;
        private BGMinder mBGMinder;
        /// <summary>
        /// The gripper object whose colliders fill mGripper0. When the cell reports a different
        /// gripper, that cache is rebuilt.
        /// </summary>
        private BGripper mOldGripper;
        private Collider mBody;
        private Collider mDepositShelf;
        private Collider mClamp0;
        private Collider mClamp;
        private CMesh mClampMesh;
        private Collider mGuard0;
        private Collider mGuard;
        private Collider mRam0;
        private Collider mRam;
        private BCComponent[] mRegripComponents;
        /// <summary>
        /// Install point of the last regrip station read while building mRegrips0. Its Y and Z
        /// place both regrip colliders.
        /// </summary>
        private Point3 mRegripInstallPt;
        private Collider mRail;
        private Mechanism[] mRobotMech;
        private Collider mSSTable0;
        private Collider mSSTable;
        /// <summary>
        /// Copied from the current op by the Op setter. SwivelHem returns null while it is false.
        /// </summary>
        private bool mUsingSwivelHem;
        private Collider mSwivelHem;
        private Collider mTable;
        /// <summary>
        /// The table moved -5 in Y. It is built on first read and kept, and only the RobotNearTable
        /// check uses it.
        /// </summary>
        private Collider mTranslatedTable;
        private Point3 mSSPos;
        private double mDispLift;
        private SFrame mFrame;
        /// <summary>
        /// The step picked by the Frame setter. It is null when the stage or step index did not
        /// resolve, and RunOneTest is skipped in that case.
        /// </summary>
        private IBSimStep mStep;
        /// <summary>
        /// Robot pose at the current lie. Gripper builds nothing while it is null, and RobotStroke
        /// reads its overtravel flags.
        /// </summary>
        private BRobotPose mRPose;
        private bool mWidePunch;
        private bool mWideDie;
        /// <summary>
        /// True for phases 2 to 5 by numeric value, plus OverBending and Decompress. While true,
        /// several part tests use lists without the deforming and ground entities.
        /// </summary>
        private bool mBending;
        private bool mCell7000;
        private bool mFanuc;
        /// <summary>
        /// Lie of the current frame, passed to every step query in the Frame setter.
        /// </summary>
        private double mLie;
        /// <summary>
        /// Extra Z offsets for the biased punches (raised) and the biased dies (lowered), set by
        /// SetPunchAndDieBias.
        /// </summary>
        private double mPunchBias;
        private double mDieBias;
        private double mIAxis;
        private BendOp mOp;
        private PoseSheet mPose;
        private double mRamPos;
        private ImmutableArray<float> mRegripX;
        private IBSimStage mStage;
        /// <summary>
        /// Per-entity flag set from op.IsDeforming. A deforming entity gets a null slot in Ents and
        /// NFEnts.
        /// </summary>
        private bool[] mDeforming;
        private BendSetup mSetup;
        /// <summary>
        /// Per-call bookkeeping for TestStageImp. mTOrdered holds tests still to run, mTCrash holds
        /// tests that hit, and mTValid bits are cleared by Dirty.
        /// </summary>
        private ETest mTCrash;
        private ETest mTValid;
        private ETest mTOrdered;

        private List<Collider> mACBDisks = new List<Collider>();
        private List<Collider> mACBLaser0 = new List<Collider>();
        private List<Collider> mACBLaser = new List<Collider>();
        private List<Collider> mBendAids = new List<Collider>();
        private List<Collider> mDies = new List<Collider>();
        private List<Collider> mDiesBiased = new List<Collider>();
        private List<Collider> mDiesForBG = new List<Collider>();
        private List<Collider> mDieWings = new List<Collider>();
        private List<Collider> mGaugesBiased = new List<Collider>();
        private List<Collider> mGauges = new List<Collider>();
        private Mechanism[] mBGSysMechs = Array.Empty<Mechanism>();
        private List<Collider> mGripper0 = new List<Collider>();
        private List<Collider> mGripper = new List<Collider>();
        private List<Collider> mFurniture = new List<Collider>();
        private List<Collider> mDisp0 = new List<Collider>();
        private List<Collider> mDisp = new List<Collider>();
        private List<Collider> mEnts = new List<Collider>();
        /// <summary>
        /// The NF lists use explicit dirty flags rather than an empty-list check. Dirty(Op),
        /// Dirty(BendLie) and Dirty(PartXfm) set these flags, and a change in entity count also
        /// sets the NFEnts flag.
        /// </summary>
        private List<Collider> mNFEnts = new List<Collider>();
        private bool mNFEntsDirty = true;
        private List<Collider> mPlanes = new List<Collider>();
        private List<Collider> mQPlanes = new List<Collider>();
        private List<Collider> mNFPlanes = new List<Collider>();
        private bool mNFPlanesDirty = true;
        private List<Collider> mNFPlanesAndFlexes = new List<Collider>();
        private bool mNFPlanesAndFlexesDirty = true;
        private List<Collider> mPunches = new List<Collider>();
        private List<Collider> mPunchesBiased = new List<Collider>();
        private List<Collider> mPunchHulls = new List<Collider>();
        private List<Collider> mRegrips = new List<Collider>();
        private List<Collider> mRegrips0 = new List<Collider>();
        private List<Collider> mRobot = new List<Collider>();
        private List<Collider> mRobotTip = new List<Collider>();
        private List<Collider> mRobotBase = new List<Collider>();
        /// <summary>
        /// Four laser X positions. They start at -10000 each until a step supplies its own through
        /// the ACBLaserPos setter.
        /// </summary>
        private double[] mACBLaserPos = MakeArray(-10000d, 4);
        /// <summary>
        /// Starts at -1 so that the first real bend lie differs and triggers Dirty(BendLie).
        /// </summary>
        private double mBendLie = -1;
        /// <summary>
        /// Backgauge and bend-aid positions, four slots each. Copy writes only as many slots as the
        /// step supplies.
        /// </summary>
        private Point3[] mBGPos = new Point3[4];
        private Point3[] mBAPos = new Point3[4];
        private List<double> mGripperArgs = new List<double>();
        private List<BendMount> mBMounts = new List<BendMount>();
        /// <summary>
        /// Nine dispenser arguments. The DispenserArgs setter ignores lists of any other length.
        /// </summary>
        private double[] mDispArgs = new double[9];
        private Matrix3 mPartXfm = Matrix3.Identity;
        /// <summary>
        /// Holds up to seven robot axis values. Robot sets each axis joint from this array.
        /// </summary>
        private double[] mRAxes = new double[7];

        /// <summary>
        /// Captures the fixed machine geometry once: frame, die bed, rail, beam, guard, SS table
        /// and swivel-hem variant 1. The per-frame properties later transform these copies.
        /// mDeforming is sized to the current entity count before any stage is known.
        /// </summary>
        public NBendCrash(BendTech tech, bool robotic = false)
        {
            mMC = tech.BMachine;
            mDeforming = new bool[mcEnts = tech.Ents.Length];
            mCell = (mTech = tech).Cell;
            mRobotic = robotic || mTech.Robotic;
            mCell7000 = mMC.IsCell7000;
            mFanuc = mMC.IsFanuc;
            mBGMechs = (mBGMinder = mTech.CheckBGMinder).FingerMechanisms;
            mBody = mMC.FrameCollider;
            mTable = GetMechCollider("DieBed");
            mDieRail0 = GetMechCollider("DieRail");
            mRam0 = GetMechCollider("Beam");
            mGuard0 = GetMechCollider("BendGuard");
            mClampMesh = mMC.ClampColliderMesh;
            mSSTable0 = GetMechCollider("SSTable");
            mSwivelHem = GetMechCollider("SwivelHem", 1);
            mBendAidMechs = mTech.GetBendAidMechs(mTech.CheckMechanism);
            mBGSysMechs = mTech.CheckBGMinder.BGSystemMechs;

            if (mTech.CanUseLaserACB(true))
            {
                // Front and rear laser colliders are added as a pair. If the front one is missing,
                // the whole list is cleared so that ACBLaser builds nothing and the laser tests
                // see an empty list.
                LinqExtensions.AddM(mACBLaser0, GetMechCollider("ACBLaserF"), GetMechCollider("ACBLaserR"));
                if (mACBLaser0[0] == null)
                {
                    mACBLaser0.Clear();
                }
                // Both pairs start with the front shift. A tandem machine then gives the second
                // pair the Front2 shift and two more colliders, for four entries in mACBLaser0.
                mDXACBLaser1 = mDXACBLaser2 = mMC.ACBLaser.GetXSimShift(ELCBWhich.Front);
                if (mMC.IsTandem)
                {
                    mDXACBLaser2 = mMC.ACBLaser.GetXSimShift(ELCBWhich.Front2);
                    if (mACBLaser0.Count > 0)
                    {
                        LinqExtensions.AddM(mACBLaser0, GetMechCollider("ACBLaserF2"), GetMechCollider("ACBLaserR2"));
                    }
                }
                // Cable-chain mechanisms follow the laser X positions in ACBLaser. A missing front
                // chain empties the array, so the chain loop there does nothing.
                mChain = new String[]{"ACBChainF", "ACBChainR"}
                    .Select(a => (CableChainMechanism)(mTech.CheckMechanism.FindChild(a)))
                    .ToArray();
                if (mChain[0] == null)
                {
                    mChain = Array.Empty<CableChainMechanism>();
                }
            }
            // Machines with a laser ACB use a combined table-and-rail collider when one exists,
            // and keep the die-bed collider otherwise.
            if (mMC.HasACBLaser)
            {
                mTable = mMC.TableAndACBRailCollider ?? mTable;
            }

            if (mRobotic)
            {
                Mechanism cmech = mCell.CrashMech;
                // Robot axis mechanisms are looked up by axis name. Cell7000 and Fanuc cells use
                // the bare axis name, others prefix it with "Axis". Missing axes stay null and
                // become Collider.Empty in Robot.
                if (mCell7000 || mFanuc)
                {
                    mRobotMech = mCell.AxisNames.Select(a => cmech.FindChild(a.ToString())).ToArray();
                }
                else
                {
                    mRobotMech = mCell.AxisNames.Select(a => cmech.FindChild("Axis" + a)).ToArray();
                }
                // A missing rail becomes Collider.Empty, so TestStatic always receives a collider
                // in robotic mode.
                mRail = cmech.FindChild("Rail")?.Collider ?? Collider.Empty;
                mRegripX = mCell.RegripStnHome;
                mPlanner = Planner.Robotic;
                // Routes cell component property changes to OnCompPropChanged, which drops the
                // furniture, gripper, regrip and dispenser caches.
                new AListWatcher<BCComponent>(mCell.Components, OnCompPropChanged);
            }
            else
            {
                mPlanner = Planner.Manual;
            }
        }
        /// <summary>
        /// Rebuilds one reused Model3 with the colliders of the given frame, filtered by the view
        /// settings. When the frame does not resolve to a stage, the entities are left untouched
        /// and the previous contents are returned.
        /// </summary>
        public Model3 RenderDebugModel(SFrame frame)
        {
            Model3 model = mRenderModel;
            if (model == null)
            {
                model = mRenderModel = new Model3();
            }

            // Local helpers add a single collider or a whole list to the shared model.
            void AddCollider(Collider coll)
            {
                model.Add(coll);
            }
            void AddColliders(IEnumerable<Collider> colls)
            {
                foreach (Collider coll in colls)
                {
                    model.Add(coll);
                }
            }

            // Assigning Frame poses every collider property used below, so the reads that follow
            // reflect this frame.
            Frame = frame;
            if (mStage != null)
            {
                model.Entities.Clear();
                if (mRobotic)
                {
                    AddColliders(Robot);
                    AddColliders(Regrips);
                    AddColliders(Gripper);
                    AddCollider(Rail);
                    AddColliders(Dispenser);
                }
                BendViewSettings view = mTech.Settings.View;
                if (EnumExtensions.On(view.ShowBDieRail))
                {
                    AddCollider(Table);
                    AddCollider(DieRail);
                }
                if (EnumExtensions.On(view.ShowBMachineFrame))
                {
                    AddCollider(Body);
                }
                if (EnumExtensions.On(view.ShowBRam))
                {
                    AddCollider(Ram);
                }
                if (EnumExtensions.On(view.ShowBendGuard))
                {
                    AddCollider(Guard);
                }
                if (EnumExtensions.On(view.ShowBClamps))
                {
                    AddCollider(Clamp);
                }
                if (EnumExtensions.On(view.ShowBendAid))
                {
                    AddColliders(BendAids);
                    AddCollider(SSTable);
                }
                if (EnumExtensions.On(view.ShowBACBLaser))
                {
                    AddColliders(ACBLaser);
                }
                if (EnumExtensions.On(view.ShowBGMechanism))
                {
                    AddColliders(GaugesBiased);
                }
                // Tool, die-wing, disk and swivel colliders exist only once a setup is known, so
                // they are added only when mSetup is set.
                if (mSetup != null)
                {
                    AddColliders(Punches);
                    AddColliders(Dies);
                    AddColliders(DieWings);
                    AddColliders(ACBDisks);
                    AddCollider(SwivelHem);
                }
                AddColliders(Gauges);
                AddColliders(Ents);
                AddColliders(Furniture);
            }
            return model;
        }

        /// <summary>
        /// Runs the stage in stop-at-first-crash mode and returns the phase and lie of the first
        /// hit, or (EBPhase.Last, 0) when nothing crashed. For a deposit stage whose check includes
        /// robot stroke, it retries with each corner entry of the deposit plan for that deposit as
        /// the SimIndex. The first index that clears the stage stays set on the deposit. If none
        /// clears it, the original SimIndex and the first result are restored.
        /// </summary>
        public (EBPhase Phase, double Percent) GetCrashPhase(IBSimStage stage, EBStatus crash, EBCStatus ccrash = EBCStatus.OK)
        {
            var (_, _, ph, lie) = TestStageImp(stage, crash, ccrash, true);
            if (ph != EBPhase.Last)
            {
                if (ccrash == EBCStatus.RobotStroke && stage is BCDeposit deposit)
                {
                    int dpIx = mCell.Deposits.IndexOf(deposit);
                    int simIndex = deposit.SimIndex;
                    // Keeps the first failing result so it can be reported when no corner variant
                    // clears the stage.
                    var (ph0, lie0) = (ph, lie);
                    bool ok = false;
                    foreach (var i in mCell.DPlan.Enum())
                    {
                        if (i.Corner && i.NDeposit == dpIx)
                        {
                            deposit.SimIndex = i.NSpecific;
                            (_, _, ph, lie) = TestStageImp(stage, crash, ccrash, true);
                            if (ph == EBPhase.Last)
                            {
                                ok = true;
                                break;
                            }
                        }
                    }
                    if (!ok)
                    {
                        deposit.SimIndex = simIndex;
                        (ph, lie) = (ph0, lie0);
                    }
                }
            }
            return (ph, lie);
        }

        /// <summary>
        /// Runs all ordered tests across every step of the stage and returns the combined status
        /// bits. Unlike GetCrashPhase, it does not stop at the first crash.
        /// </summary>
        public (EBStatus, EBCStatus) TestStage(IBSimStage stage, EBStatus mask, EBCStatus cmask)
        {
            var (b, c, _, _) = TestStageImp(stage, mask, cmask, false);
            return (b, c);
        }
        /// <summary>
        /// Turns the requested status bits into ETest bits and walks each step's planned lies,
        /// posing the frame and running the ordered tests. A test that crashes is removed from
        /// mTOrdered, so later steps do not repeat it. The maps used here are filled only on the
        /// first read of Gamut or CGamut, so one of them must have run before this is useful.
        /// </summary>
        private (EBStatus, EBCStatus, EBPhase, double) TestStageImp(
            IBSimStage stage, EBStatus mask, EBCStatus cmask, bool stopAtFirstCrash)
        {
            // The per-call state is reset so that results from an earlier stage cannot leak into
            // this one.
            mTOrdered = 0;
            mTValid = 0;
            mTCrash = 0;

            // Figure out which results we need to compute.
            for (int i = 0; i < 64; i++)
            {
                var bit = 1ul << i;
                EBStatus eb = (EBStatus)bit;
                EBCStatus ecs = (EBCStatus)bit;
                if ((mask & eb) != 0)
                {
                    // Several tests can share one status. For example, asking for
                    // EBStatus.BedCrash orders both ModelDierail and ModelTable, because
                    // PopulateDicts maps both to it.
                    if (sBInvMap.TryGetValue(eb, out var bits))
                    {
                        mTOrdered |= bits;
                    }
                }
                if ((cmask & ecs) != 0)
                {
                    if (sCInvMap.TryGetValue(ecs, out var bits))
                    {
                        mTOrdered |= bits;
                    }
                }
            }
            int nst = stage.Index;
            var steps = stage.Steps;
            for (int ns = 0; ns < steps.Length; ns++)
            {
                var step = steps[ns];
                EBPhase phase = step.Phase;
                // Custom phases borrow the plan of their anchor phase for this stage.
                if (phase.IsCustom())
                {
                    phase = phase.AnchorPhase(stage);
                }

                foreach (var phaseLie in mPlanner.GetTestsAndLies(phase))
                {
                    // hf delays posing until a test at this lie is actually needed, so a lie whose
                    // tests were all satisfied costs no Frame rebuild.
                    bool hf = false;

                    foreach (var t in phaseLie.Tests)
                    {
                        if (((t & mTOrdered) != 0) && ((t & mTValid) == 0))
                        {
                            if (!hf)
                            {
                                // Poses every collider at this step and lie. The following
                                // RunOneTest reads the cached properties that this assignment
                                // invalidated.
                                Frame = new SFrame(nst, ns, phaseLie.Lie);
                                hf = true;
                            }
                            if (mStep != null && RunOneTest(t, mBending))
                            {
                                mTCrash |= t;
                                mTOrdered &= ~t;
                                if (stopAtFirstCrash)
                                {
                                    // In stop-at-first-crash mode the statuses are returned as OK.
                                    // Callers read only the phase and lie of the hit.
                                    return (EBStatus.OK, EBCStatus.OK, mStep.Phase, phaseLie.Lie);
                                }
                            }
                        }
                    }
                }
            }
            EBStatus b = EBStatus.OK;
            EBCStatus c = EBCStatus.OK;
            // Maps each crashed test back to its status bit. For example, a ModelDie crash becomes
            // EBStatus.DieCrash, and a GripperDierail crash becomes EBCStatus.GripperTable.
            for (int i = 0; i < 64; i++)
            {
                var t = (ETest)(1uL << i);
                if ((mTCrash & t) != 0)
                {
                    if (sBMap.TryGetValue(t, out EBStatus eb))
                    {
                        b |= eb;
                    }
                    if (sCMap.TryGetValue(t, out EBCStatus ec))
                    {
                        c |= ec;
                    }
                }
            }
            return (b, c, EBPhase.Last, 0);
        }
        /// <summary>
        /// Tests only the cell statuses not yet marked valid in cvalid. Without a cell, only the
        /// swivel-unit status is tested. The tested bits of cstate are replaced by the fresh result
        /// and marked valid, so a second call with the same refs does no work. For example, if
        /// cvalid already equals CGamut, ctest is 0 and cstate comes back unchanged.
        /// </summary>
        public EBCStatus TestOp(BendOp op, ref EBCStatus cstate, ref EBCStatus cvalid)
        {
            EBCStatus ctest = CGamut & ~cvalid;
            if (mCell == null)
            {
                ctest = EBCStatus.BGSwivelUnit & ~cvalid;
            }
            if (ctest != 0)
            {
                EBCStatus cnew = TestStage(op, 0, ctest).Item2;
                cstate = (cstate & ~ctest) | cnew;
                cvalid |= ctest;
            }
            return cstate;
        }
        /// <summary>
        /// Checks components standing on the floor against the frame, the table, the rail and each
        /// other. It flags every component involved in a crash and returns the cell status bits
        /// found. Reading CollidesWith on each pair with j &lt; ic means each pair of components is
        /// tested once.
        /// </summary>
        public EBCStatus TestStatic()
        {
            mCStateStatic = EBCStatus.OK;
            var comps = mCell.Components.Where(a => a.IsOnFloor).ToList();
            // Flags are cleared first so that a component that no longer crashes does not keep a
            // stale mark.
            comps.ForEach(a => a.IsStaticCrash = false);
            for (int ic = 0; ic < comps.Count; ic++)
            {
                bool crashed = false;
                Collider[] b = comps[ic].GetCollider(null);
                if (b.CollidesWith(Body))
                {
                    mCStateStatic |= EBCStatus.CellFrame;
                    crashed = true;
                }
                if (b.CollidesWith(Table))
                {
                    mCStateStatic |= EBCStatus.CellTable;
                    crashed = true;
                }
                if (b.CollidesWith(Rail))
                {
                    mCStateStatic |= EBCStatus.CellRail;
                    crashed = true;
                }
                for (int j = 0; j < ic; j++)
                {
                    var bj = comps[j].GetCollider(null);
                    if (b.CollidesWith(bj))
                    {
                        // Both members of a crashing pair are flagged: the earlier one here, and
                        // the current one after the loop.
                        comps[j].IsStaticCrash = true;
                        mCStateStatic |= EBCStatus.CellCell;
                        crashed = true;
                    }
                }
                if (crashed)
                {
                    comps[ic].IsStaticCrash = true;
                }
            }
            return mCStateStatic;
        }

        /// <summary>
        /// Runs only the tests in tests, always after resetting c for the frame.
        /// </summary>
        public void TestFrameSpecific(SFrame frame, BCrashState c, ETest tests)
        {
            TestFrame(frame, c, true, tests);
        }
        /// <summary>
        /// Fills the per-member crash flags of c for one frame. The tests come from the planner's
        /// list for the step's phase, filtered by testMask. Each test's bit is removed from
        /// testMask after it runs, so a repeated entry runs once, and the method returns as soon as
        /// the mask is empty. A step of -1 means no frame and leaves c untouched.
        /// </summary>
        public void TestFrame(SFrame frame, BCrashState c, bool reset, ETest testMask = ETest._All)
        {
            if (frame.Step == -1)
            {
                return;
            }

            Frame = frame;
            if (reset)
            {
                // Reset sizes the per-member arrays of c to the entity, mount, component and
                // deposit counts, so the index of each collider list matches its flag array.
                c.Reset(mTech.Model.Entities.Count, BMounts.Count, mTech.Cell?.Components.Count ?? 0, mTech.Cell?.Deposits.Count ?? 0);
            }
            // Without a setup there is no tooling, so after the reset nothing is tested.
            if (mSetup == null)
            {
                return;
            }

            bool bending = mBending;

            // Each local caches one collider list for this call and is filled on first use by the
            // matching case, so tests that share a list read its property once.
            List<Collider> gripper =        null;
            List<Collider> dies =           null;
            List<Collider> punches =        null;
            List<Collider> planes =         null;
            List<Collider> gauges =         null;
            List<Collider> ents =           null;
            List<Collider> acbDisks =       null;
            List<Collider> nfplanes =       null;
            List<Collider> bendAids =       null;
            List<Collider> dieWings =       null;
            List<Collider> regrips =        null;
            List<Collider> robotTip =       null;
            List<Collider> robotBase =      null;
            List<Collider> acbLasers =      null;
            List<Collider> dispenser =      null;
            List<Collider> furniture =      null;
            List<Collider> robot =          null;
            List<Collider> diesForBG =      null;
            List<Collider> qplanes =        null;
            List<Collider> nfents =         null;
            Collider dierail =              null;
            Collider ram =                  null;
            Collider floor1 =               null;
            Collider body =                 null;
            Collider table =                null;
            Collider clamp =                null;
            Collider guard =                null;
            Collider ssTable =              null;
            Collider depositShelf =         null;

            foreach (var t in mPlanner.GetTests(mStep.Phase))
            {
                if (testMask == 0)
                {
                    return;
                }
                if ((t & testMask) == 0)
                {
                    continue;
                }
                switch (t)
                {
                    case ETest.BGPunch:
                    {
                        var punch = punches ?? (punches = Punches);
                        var gauges1 = gauges ?? (gauges = Gauges);
                        // Flags each punch mount and each gauge finger that touch. The mounts list
                        // keeps nulls for dies, so its indexes match c.Mounts.
                        Test(punch, gauges1, c.Mounts, c.Gauges);
                        break;
                    }
                    case ETest.BGSwivelUnit:
                    {
                        var swivel = SwivelHem;
                        var gauges1 = gauges ?? (gauges = Gauges);
                        Test(swivel, gauges1, ref c.SwivelUnit, c.Gauges);
                        break;
                    }
                    case ETest.BGDie:
                    {
                        var die = diesForBG ?? (diesForBG = DiesForBG);
                        var gauges1 = gauges ?? (gauges = Gauges);
                        Test(die, gauges1, c.Mounts, c.Gauges);
                        break;
                    }
                    case ETest.PunchDie:
                    {
                        // Dies and punches both flag into c.Mounts, since both come from the same
                        // mount list with nulls filling the other side.
                        Test(dies ?? Dies, punches ?? Punches, c.Mounts, c.Mounts);
                        break;
                    }
                    case ETest.ModelSS:
                    {
                        var ss = ssTable ?? (ssTable = SSTable);
                        var planes1 = planes ?? (planes = Planes);
                        Test(ss, planes1, ref c.SSTable, c.Model);
                        break;
                    }
                    case ETest.BGSS:
                    {
                        var ss = ssTable ?? (ssTable = SSTable);
                        var gauges1 = gauges ?? (gauges = Gauges);
                        Test(ss, gauges1, ref c.SSTable, c.Gauges);
                        break;
                    }
                    case ETest.BGDieWing:
                    {
                        var dieWings1 = dieWings ?? (dieWings = DieWings);
                        var gauges1 = gauges ?? (gauges = Gauges);
                        Test(dieWings1, gauges1, c.Mounts, c.Gauges);
                        break;
                    }
                    case ETest.BGACBDisk:
                    {
                        var acbDisks0 = acbDisks ?? (acbDisks = ACBDisks);
                        // ACB disks record one shared flag, while gauges keep per-finger flags.
                        var gauges1 = gauges ?? (gauges = Gauges);
                        Test(acbDisks0, gauges1, ref c.ACBDisk, c.Gauges);
                        break;
                    }
                    case ETest.BGDierail:
                    {
                        var dierail1 = dierail ?? (dierail = DieRail);
                        var gauges1 = gauges ?? (gauges = Gauges);
                        // Both the die rail and the table report into c.Table.
                        Test(dierail1, gauges1, ref c.Table, c.Gauges);
                        break;
                    }
                    case ETest.BGTable:
                    {
                        var table1 = table ?? (table = Table);
                        var gauges1 = gauges ?? (gauges = Gauges);
                        Test(table1, gauges1, ref c.Table, c.Gauges);
                        break;
                    }
                    case ETest.GripperDie:
                    {
                        var gripper1 = gripper ?? (gripper = Gripper);
                        var die = dies ?? (dies = Dies);
                        // The whole gripper counts as one flag against per-mount die flags.
                        Test(gripper1, die, ref c.Gripper, c.Mounts);
                        break;
                    }
                    case ETest.GripperDierail:
                    {
                        var dierail1 = dierail ?? (dierail = DieRail);
                        var gripper1 = gripper ?? (gripper = Gripper);
                        Test(dierail1, gripper1, ref c.Table, ref c.Gripper);
                        break;
                    }
                    case ETest.GripperFloor:
                    {
                        var floor = floor1 ?? (floor1 = Floor);
                        var gripper1 = gripper ?? (gripper = Gripper);
                        Test(floor, gripper1, ref c.Floor, ref c.Gripper);
                        break;
                    }
                    case ETest.GripperFrame:
                    {
                        var body1 = body ?? (body = Body);
                        var gripper1 = gripper ?? (gripper = Gripper);
                        Test(body1, gripper1, ref c.Body, ref c.Gripper);
                        break;
                    }
                    case ETest.GripperModel:
                    {
                        var gripper1 = gripper ?? (gripper = Gripper);
                        var ents1 = ents ?? (ents = Ents);
                        Test(gripper1, ents1, ref c.Gripper, c.Model);
                        break;
                    }
                    case ETest.GripperPunch:
                    {
                        var gripper1 = gripper ?? (gripper = Gripper);
                        var punch = punches ?? (punches = Punches);
                        Test(gripper1, punch, ref c.Gripper, c.Mounts);
                        break;
                    }
                    case ETest.GripperRam:
                    {
                        var ram1 = ram ?? (ram = Ram);
                        var gripper1 = gripper ?? (gripper = Gripper);
                        Test(ram1, gripper1, ref c.Ram, ref c.Gripper);
                        break;
                    }
                    case ETest.GripperRegrips:
                    {
                        var gripper1 = gripper ?? (gripper = Gripper);
                        var regrips1 = regrips ?? (regrips = Regrips);
                        Test(gripper1, regrips1, ref c.Gripper, c.Regrips);
                        break;
                    }
                    case ETest.GripperTable:
                    {
                        var table1 = table ?? (table = Table);
                        var gripper1 = gripper ?? (gripper = Gripper);
                        Test(table1, gripper1, ref c.Table, ref c.Gripper);
                        break;
                    }
                    case ETest.GripperCell:
                    {
                        var gripper1 = gripper ?? (gripper = Gripper);
                        var furn1 = furniture ?? (furniture = Furniture);
                        Test(gripper1, furn1, ref c.Gripper, c.Furniture);
                        break;
                    }
                    case ETest.GripperDeposit:
                    {
                        var shelf = depositShelf ?? (depositShelf = DepositShelf);
                        var gripper1 = gripper ?? (gripper = Gripper);
                        // The shelf is the first deposit's collider, and a null shelf counts as no
                        // crash.
                        Test(shelf, gripper1, ref c.Gripper, ref c.Deposit);
                        break;
                    }

                    case ETest.ModelCell:
                    {
                        // Uses shrunken, non-shim plane colliders against floor components. Each
                        // component slot matches c.Furniture.
                        var qplanes1 = qplanes ?? (qplanes = QPlanes);
                        var furn = furniture ?? (furniture = Furniture);
                        Test(qplanes1, furn, c.Model, c.Furniture);
                        break;
                    }

                    case ETest.ModelACBDisk:
                    {
                        // The disk check runs only when the op's first phase value is 0.
                        if (mOp.Phases[0] != 0)
                        {
                            break;
                        }
                        var acbDisks0 = acbDisks ?? (acbDisks = ACBDisks);
                        var nfplanes1 = nfplanes ?? (nfplanes = NFPlanes);
                        Test(acbDisks0, nfplanes1, ref c.ACBDisk, c.Model);
                        break;
                    }
                    case ETest.ModelACBLaser:
                    {
                        var acbLasers1 = acbLasers ?? (acbLasers = ACBLaser);
                        var planes1 = planes ?? (planes = Planes);
                        Test(acbLasers1, planes1, ref c.ACBLaser, c.Model);
                        break;
                    }

                    case ETest.ModelBendguard:
                    {
                        var guard0 = guard ?? (guard = Guard);
                        var planes1 = planes ?? (planes = Planes);
                        Test(guard0, planes1, ref c.Guard, c.Model);
                        break;
                    }
                    case ETest.ModelBendAid:
                    {
                        var bendAids1 = bendAids ?? (bendAids = BendAids);
                        var planes1 = planes ?? (planes = Planes);
                        Test(bendAids1, planes1, c.BendAid, c.Model);
                        break;
                    }
                    case ETest.ModelBG:
                    {
                        var ents1    = ents    ?? (ents    = Ents);
                        var gauges1  = gauges  ?? (gauges  = GaugesBiased);
                        // Checks the part against the biased gauge colliders, which also include
                        // the BG system mechanisms.
                        Test(ents1, gauges1, c.Model, c.Gauges);
                        break;
                    }
                    case ETest.ModelClamp:
                    {
                        var clamp0 = clamp ?? (clamp = Clamp);
                        var planes1 = planes ?? (planes = Planes);
                        Test(clamp0, planes1, ref c.Clamp, c.Model);
                        break;
                    }
                    case ETest.ModelDierail:
                    {
                        // While bending, the rail is checked only against entities that are
                        // neither deforming nor ground, so the flexing region and the part resting
                        // on the die are left out.
                        if (bending)
                        {
                            var di = dierail        ?? (dierail = DieRail);
                            var nfents1 = nfents    ?? (nfents = NFEnts);
                            Test(di, nfents1, ref c.Table, c.Model);
                            break;
                        }
                        var dr    = dierail ?? (dierail = DieRail);
                        var ents1 = ents  ?? (ents  = Ents);
                        Test(dr, ents1, ref c.Table, c.Model);
                        break;
                    }
                    case ETest.ModelFrame:
                    {
                        var body1    = body     ?? (body    = Body);
                        var planes1  = planes   ?? (planes  = Planes);
                        Test(body1, planes1, ref c.Body, c.Model);
                        break;
                    }
                    case ETest.ModelFloor:
                    {
                        var floor = floor1 ?? (floor1 = Floor);
                        var planes1 = planes ?? (planes = Planes);
                        Test(floor, planes1, ref c.Floor, c.Model);
                        break;
                    }
                    case ETest.ModelPunch:
                    {
                        // EntsForPunch picks which part colliders to use from the phase, lie, bend
                        // type and wide-punch flag.
                        Test(EntsForPunch, PunchesBiased, c.Model, c.Mounts);
                        break;
                    }
                    case ETest.ModelDie:
                    {
                        // Dies are checked twice, first the biased die colliders and then the die
                        // wings, and both record into c.Model and c.Mounts.
                        Test(EntsForDie, DiesBiased, c.Model, c.Mounts);

                        var entsForDie = EntsForDie;
                        var dieWings1 = dieWings ?? (dieWings = DieWings);
                        Test(entsForDie, dieWings1, c.Model, c.Mounts);
                        break;
                    }
                    case ETest.ModelRam:
                    {
                        var ram0 = ram ?? (ram = Ram);
                        var planes1 = planes ?? (planes = Planes);
                        Test(ram0, planes1, ref c.Ram, c.Model);
                        break;
                    }
                    case ETest.ModelRegrips:
                    {
                        var ents1 = ents ?? (ents = Ents);
                        var regrips1 = regrips ?? (regrips = Regrips);
                        Test(ents1, regrips1, c.Model, c.Regrips);
                        break;
                    }
                    case ETest.ModelRobot:
                    {
                        var planes1 = planes ?? (planes = Planes);
                        var robotBase1 = robotBase ?? (robotBase = RobotBase);
                        // Only the robot base axes are checked against the part. RobotBase
                        // excludes the last two axes.
                        Test(planes1, robotBase1, c.Model, c.Robot);
                        break;
                    }
                    case ETest.ModelTable:
                    {
                        if (bending)
                        {
                            var tbl = table ?? (table = Table);
                            var nfents1 = nfents ?? (nfents = NFEnts);
                            Test(tbl, nfents1, ref c.Table, c.Model);
                            break;
                        }
                        var tbl2 = table ?? (table = Table);
                        var ents1 = ents ?? (ents = Ents);
                        Test(tbl2, ents1, ref c.Table, c.Model);
                        break;
                    }
                    case ETest.RegripRegrip:
                    {
                        var regrips1 = regrips ?? (regrips = Regrips);
                        // Self-collision among the regrip stations, flagging each station
                        // involved.
                        Test(regrips1, c.Regrips);
                        break;
                    }
                    case ETest.RobotDie:
                    {
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        var dies1 = dies ?? (dies = Dies);
                        // RobotTip has nulls in slots 0 and 1, so the flags land on c.Robot
                        // entries 2 and 3.
                        Test(robotTip1, dies1, c.Robot, c.Mounts);
                        break;
                    }

                    case ETest.RobotDierail:
                    {
                        var dierail1 = dierail ?? DieRail;
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        Test(dierail1, robotTip1, ref c.Table, c.Robot);
                        break;
                    }
                    case ETest.RobotFrame:
                    {
                        var body1 = body ?? (body = Body);
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        Test(body1, robotTip1, ref c.Body, c.Robot);
                        break;
                    }
                    case ETest.RobotGripper:
                    {
                        var gripper1 = gripper ?? (gripper = Gripper);
                        var robotBase1 = robotBase ?? (robotBase = RobotBase);
                        Test(gripper1, robotBase1, ref c.Gripper, c.Robot);
                        break;
                    }
                    case ETest.RobotPunch:
                    {
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        var punch1 = punches ?? (punches = Punches);
                        Test(robotTip1, punch1, c.Robot, c.Mounts);
                        break;
                    }
                    case ETest.RobotRam:
                    {
                        var ram1 = ram ?? (ram = Ram);
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        Test(ram1, robotTip1, ref c.Ram, c.Robot);
                        break;
                    }
                    case ETest.RobotCell:
                    {
                        var robot1 = robot ?? (robot = Robot);
                        var furniture1 = furniture ?? (furniture = Furniture);
                        Test(robot1, furniture1, c.Robot, c.Furniture);
                        break;
                    }
                    case ETest.RobotRegrips:
                    {
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        var regrips1 = regrips ?? (regrips = Regrips);
                        Test(robotTip1, regrips1, c.Robot, c.Regrips);
                        break;
                    }
                    case ETest.RobotStroke:
                    {
                        // Stroke is not a collision. Each axis's overtravel flag from the pose is
                        // ORed into c.Robot, and there is nothing to do without a pose.
                        if (mRPose == null)
                        {
                            break;
                        }
                        var overtravel = mRPose.Overtravel;
                        for (int i = 0; i < mCell.NAxes; i++)
                        {
                            c.Robot[i] |= overtravel[i];
                        }
                        break;
                    }
                    case ETest.RobotTable:
                    {
                        var table1 = table ?? (table = Table);
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        Test(table1, robotTip1, ref c.Table, c.Robot);
                        break;
                    }
                    case ETest.RobotNearTable:
                    {
                        // Nothing is recorded per member for this test in a frame check.
                        // RunOneTest is the only place it is evaluated.
                        break;
                    }

                    case ETest.GripperDispenser:
                    {
                        var disp = dispenser ?? (dispenser = Dispenser);
                        var gripper1 = gripper ?? (gripper = Gripper);
                        Test(disp, gripper1, ref c.Dispenser, ref c.Gripper);
                        break;
                    }

                    case ETest.RobotDispenser:
                    {
                        var disp = dispenser ?? (dispenser = Dispenser);
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        Test(disp, robotTip1, ref c.Dispenser, c.Robot);
                        break;
                    }
                    case ETest.RobotACBLaser:
                    {
                        // Laser colliders are checked only when the current stage uses the laser
                        // ACB system.
                        if (!IsACBValid) break;

                        var acbLasers1 = acbLasers ?? (acbLasers = ACBLaser);
                        var robotTip1 = robotTip ?? (robotTip = RobotTip);
                        Test(acbLasers1, robotTip1, ref c.ACBLaser, c.Robot);
                        break;
                    }
                    case ETest.GripperACBLaser:
                    {
                        if (!IsACBValid) break;
                        var acbLasers1 = acbLasers ?? (acbLasers = ACBLaser);
                        var gripper1 = gripper ?? (gripper = Gripper);
                        Test(acbLasers1, gripper1, ref c.ACBLaser, ref c.Gripper);
                        break;
                    }
                    default:
                        // Any test in the planner's list without a case here throws.
                        throw new NotImplementedException();
                }
                testMask &= ~t;
            }
        }
        /// <summary>
        /// Poses the robot directly from pose, with the die rail at IAxis 0, and tests the axis
        /// collider at index NAxes - 2 against the table, or the die rail when there is no table.
        /// For six axes that is index 4. The axis values stay cached until the next Frame
        /// assignment changes them.
        /// </summary>
        public bool TestWristTable(BRobotPose pose)
        {
            RAxes = pose.Axes;
            IAxis = 0;
            return Test(Robot[mCell.NAxes - 2], Table ?? DieRail);
        }
        /// <summary>
        /// Forgets the current stage, so the next Frame rebuilds the deforming flags and biases
        /// even for the same stage.
        /// </summary>
        public void ClearStage()
        {
            mStage = null;
        }
        /// <summary>
        /// Boolean form of one test that returns at the first hit without per-member flags.
        /// TestStageImp uses it. RobotNearTable is evaluated here against the table shifted -5 in
        /// Y, and only on machines with a laser ACB. Stroke reads AnyOvertravel and is false
        /// without a pose.
        /// </summary>
        private bool RunOneTest(ETest t, bool bending)
        {
            switch (t)
            {
                case ETest.BGACBDisk:
                    return Test(ACBDisks, Gauges);
                case ETest.BGDieWing:
                    return Test(DieWings, Gauges);
                case ETest.ModelSS:
                    return Test(SSTable, Planes);
                case ETest.BGSS:
                    return Test(SSTable, Gauges);
                case ETest.BGPunch:
                    return Test(Punches, Gauges);
                case ETest.BGSwivelUnit:
                    return Test(SwivelHem, Gauges);
                case ETest.BGDie:
                    return Test(Dies, Gauges);
                case ETest.PunchDie:
                    return Test(Punches, Dies);
                case ETest.GripperDie:
                    return Test(Dies, Gripper);
                case ETest.GripperDierail:
                    return Test(DieRail, Gripper);
                case ETest.GripperFloor:
                    return Test(Floor, Gripper);
                case ETest.GripperFrame:
                    return Test(Body, Gripper);
                case ETest.GripperModel:
                    return Test(Gripper, Ents);
                case ETest.GripperPunch:
                    return Test(Punches, Gripper);
                case ETest.GripperRam:
                    return Test(Ram, Gripper);
                case ETest.GripperRegrips:
                    return Test(Regrips, Gripper);
                case ETest.GripperTable:
                    return Test(Table, Gripper);
                case ETest.ModelACBLaser:
                    return Test(ACBLaser, Planes);
                case ETest.ModelACBDisk:
                    return Test(ACBDisks, NFPlanes);
                case ETest.ModelBendAid:
                    return Test(BendAids, Planes);
                case ETest.ModelBendguard:
                    return Test(Guard, Planes);
                case ETest.ModelBG:
                    return Test(GaugesBiased, Ents);
                case ETest.ModelClamp:
                    return Test(Clamp, Planes);
                case ETest.ModelDie: 
                    return Test(DiesBiased, EntsForDie) || Test(DieWings, EntsForDie);
                case ETest.ModelDierail:
                    return Test(DieRail, bending ? NFEnts : Ents);
                case ETest.ModelFloor:
                    return Test(Floor, Planes);
                case ETest.ModelFrame:
                    return Test(Body, Planes);
                case ETest.ModelPunch:
                    return Test(PunchesBiased, EntsForPunch);
                case ETest.ModelRam:
                    return Test(Ram, Planes);
                case ETest.ModelRegrips:
                    return Test(Regrips, Ents);
                case ETest.ModelRobot:
                    return Test(RobotBase, Planes);
                case ETest.ModelTable:
                    return Test(Table, bending ? NFEnts : Ents);
                case ETest.RegripRegrip:
                    return Test(Regrips);
                case ETest.RobotDie:
                    return Test(Dies, RobotTip);
                case ETest.RobotDierail:
                    return Test(DieRail, RobotTip);
                case ETest.RobotFrame:
                    return Test(Body, RobotTip);
                case ETest.RobotGripper:
                    return Test(Gripper, RobotBase);
                case ETest.RobotPunch:
                    return Test(Punches, RobotTip);
                case ETest.RobotRam:
                    return Test(Ram, RobotTip);
                case ETest.RobotRegrips:
                    return Test(Robot, Regrips);
                case ETest.RobotStroke:
                    return mRPose?.AnyOvertravel ?? false;
                case ETest.RobotTable:
                    return Test(Table, RobotTip);
                case ETest.RobotNearTable:
                    return mMC.HasACBLaser && Test(TranslatedTable, RobotTip);
                case ETest.GripperDispenser:
                    return Test(Gripper, Dispenser);
                case ETest.RobotDispenser:
                    return Test(RobotTip, Dispenser);
                case ETest.RobotACBLaser:
                    return IsACBValid && Test(RobotTip, ACBLaser);
                case ETest.GripperACBLaser:
                    return IsACBValid && Test(Gripper, ACBLaser);
                case ETest.GripperCell:
                    return Test(Gripper, Furniture);
                case ETest.RobotCell:
                    return Test(Robot, Furniture);
                case ETest.ModelCell:
                    return Test(QPlanes, Furniture);
                case ETest.GripperDeposit:
                    return Test(DepositShelf, Gripper);
            }
            throw new BadCaseException(t);
        }

        /// <summary>
        /// Builds one disk collider per ACB entry in the setup. The disk rides on the ram and is
        /// lifted by how far the sheet pushes it at the current bend lie. Rebuilt only after
        /// mACBDisksValid is cleared.
        /// </summary>
        private List<Collider> ACBDisks
        {
            get
            {
                if (!mACBDisksValid)
                {
                    mACBDisksValid = true;
                    mACBDisks.Clear();
                    if (mSetup != null)
                    {
                        var colliders = mSetup.ACBColliders;
                        if (colliders.Length != 0)
                        {
                            // Half of the lie-scaled final turn angle. For example, an
                            // EndTurnAngle of π/2 at bend lie 1 gives π/4, and lie 0 gives 0.
                            double angle = mOp.EndTurnAngle * mBendLie / 2;
                            double thick = mTech.Thickness;
                            foreach (var entry in colliders)
                            {
                                BendMount mount = entry.Item2;
                                BDie die = (BDie)mount.Tool;
                                // The die shoulder center, raised by the mount's top Z and
                                // mirrored horizontally, is the pivot the sheet rests on.
                                Point2 shoulder = die.ShoulderCenter.MoveY(mount.ZSpan.Max).HMirror();
                                // drop is how far the ram sits from the entry's reference height.
                                // It moves the contact point down by that amount.
                                double drop = mRamPos - entry.Item3;
                                // p1 sits the die radius plus the sheet thickness away from the
                                // shoulder, perpendicular to the angle. p2 extends 100 along the
                                // angle, giving the segment whose lift Item4 reports.
                                Point2 p1 = shoulder.RadialMove(die.Radius + thick, angle + Math.PI / 2).MoveY(-drop);
                                Point2 p2 = p1.RadialMove(100, angle);
                                double lift = entry.Item4.GetLift(p1, p2);
                                // Raises the disk to the ram position plus the lift plus a fixed
                                // 0.5.
                                mACBDisks.Add(entry.Item1.Xformed(Geo.V3(0, 0, mRamPos + lift + 0.5)));
                            }
                        }
                    }
                }
                return mACBDisks;
            }
        }
        /// <summary>
        /// Built on first read after a position change, and only when base laser colliders exist. A
        /// tandem places both colliders of the first pair at position 0 and both of the second pair
        /// at position 1, while a single machine places front at position 0 and rear at position 1.
        /// Chain colliders follow.
        /// </summary>
        private List<Collider> ACBLaser
        {
            get
            {
                if (mACBLaser.Count == 0 && mACBLaser0.Count > 0)
                {
                    double x1 = mACBLaserPos[0];
                    double x2 = mACBLaserPos[1];
                    double dx = mDXACBLaser1;
                    if (mMC.IsTandem)
                    {
                        AddACBLaser(0, x1 + dx);
                        AddACBLaser(1, x1 + dx);
                        AddACBLaser(2, x2 + mDXACBLaser2);
                        AddACBLaser(3, x2 + mDXACBLaser2);
                    }
                    else
                    {
                        AddACBLaser(0, x1 + dx);
                        AddACBLaser(1, x2 + dx);
                    }
                    for (int i = 0; i < mChain.Length; i++)
                    {
                        // Chain X is the laser position plus half the table length. For example,
                        // position -500 on a 3000 table gives 1000.
                        mChain[i].XPosition = mACBLaserPos[i] + mTech.BMachine.TableLength / 2;
                        mACBLaser.AddRange(mChain[i].EnumTree.Select(a => a.Collider));
                    }
                }
                return mACBLaser;
            }
        }
        /// <summary>
        /// Drives each aid's three axes from its position and collects one entry per axis. A
        /// missing axis adds null, so every aid contributes exactly three entries and entry j of
        /// aid i sits at index 3 * i + j.
        /// </summary>
        private List<Collider> BendAids
        {
            get
            {
                if (mBendAids.Count == 0 && mBendAidMechs != null)
                {
                    for (int i = 0; i < mBendAidMechs.GetLength(0); i++)
                    {
                        Point3 pos = mBAPos[i];
                        for (int j = 0; j < 3; j++)
                        {
                            Mechanism mech = mBendAidMechs[i, j];
                            if (mech != null)
                            {
                                switch (j)
                                {
                                    case 0:
                                        mech.JValue = pos.X;
                                        break;
                                    case 1:
                                        mech.JValue = pos.Z;
                                        break;
                                    default:
                                        mech.JValue = pos.Y;
                                        break;
                                }
                                mBendAids.Add(mech.Collider);
                            }
                            else
                            {
                                mBendAids.Add(null);
                            }
                        }
                    }
                }
                return mBendAids;
            }
        }
        public List<Collider> Dies
        {
            get
            {
                // Dies with no bias, lowered only by the rail's IAxis shift.
                return FetchMounts(mDies, false, 0);
            }
        }
        private List<Collider> DiesBiased
        {
            get
            {
                // Dies lowered by mDieBias, which SetPunchAndDieBias sets per op.
                return FetchMounts(mDiesBiased, false, mDieBias);
            }
        }
        private List<Collider> DiesForBG
        {
            get
            {
                // Dies lowered by a fixed 0.1 for the backgauge checks.
                return FetchMounts(mDiesForBG, false, 0.1);
            }
        }
        /// <summary>
        /// One entry per mount: null for dies without wings, otherwise both wing colliders merged.
        /// When the setup has no wing dies, the empty list is returned as-is.
        /// </summary>
        private List<Collider> DieWings
        {
            get
            {
                if (mDieWings.Count == 0)
                {
                    if (!mAnyDiewings)
                    {
                        return mDieWings;
                    }
                    double angle = 0;
                    if (mStep.Phase == EBPhase.Bending || mStep.Phase == EBPhase.OverBending)
                    {
                        // Wings follow the bend only during Bending and OverBending, interpolated
                        // from the start to the end turn angle by the bend lie, and stay at 0 in
                        // every other phase.
                        angle = mBendLie.Along(mOp.StartTurnAngle, mOp.EndTurnAngle);
                    }
                    foreach (BendMount mount in BMounts)
                    {
                        if (!mount.Tool.IsWingDie)
                        {
                            mDieWings.Add(null);
                        }
                        else
                        {
                            ColliderBuilder builder = default;
                            Collider[] wings = mount.Tool.GetWingCollider((int)mount.Length, angle);
                            // Wings are placed from the mount's left end and 1 lower. For example,
                            // a mount at X 500 with length 200 starts its wings at X 400.
                            Vector3 ofs = (Vector3)mount.MountPt;
                            ofs.X -= mount.Length / 2;
                            ofs.Z--;
                            builder.Add(wings[0], wings[0].World.Append(ofs));
                            builder.Add(wings[1], wings[1].World.Append(ofs));
                            mDieWings.Add(builder.Build());
                        }
                    }
                }
                return mDieWings;
            }
        }
        public Collider DieRail
        {
            get
            {
                // Rail shifted in Y by the IAxis value and cached until IAxis changes.
                return mDieRail ?? (mDieRail = mDieRail0.Xformed(Geo.V3(0, mIAxis, 0)));
            }
        }
        /// <summary>
        /// Built once and kept, since no Dirty case resets mFloor. Cell type 0 uses the machine's
        /// floor. Otherwise a flat floor spans the robot track from TrackMinX - xc - 800 to
        /// TrackMaxX - xc + 1000 in X, and from RobotPosY - 2000 to 500 in Y, at the cell's floor
        /// height. For example, track 0 to 4000 with xc 2000 gives X -2800 to 3000.
        /// </summary>
        public Collider Floor
        {
            get
            {
                if (mFloor == null)
                {
                    BendCellSettings cs = mTech.Settings.Cell;
                    if (cs.EBCell == 0)
                    {
                        mFloor = mMC.FloorCollider;
                    }
                    else
                    {
                        double xc = mMC.NCXCenter;
                        Bound3 bound = new Bound3(cs.TrackMinX - xc - 800, cs.RobotPosY - 2000f, mCell.ZFloor, cs.TrackMaxX - xc + 1000, 500, mCell.ZFloor);
                        mFloor = new Collider(new FloorGeometry((Point3)bound.Midpoint, new Size2(bound.XMax - bound.XMin, bound.YMax - bound.YMin)).GetMeshes(null, true), (Matrix3)null);
                    }
                }
                return mFloor;
            }
        }
        /// <summary>
        /// Finger colliders plus BG system colliders after posing the backgauge at mBGPos. They are
        /// used for the part-to-gauge check.
        /// </summary>
        private List<Collider> GaugesBiased
        {
            get
            {
                if (mGaugesBiased.Count == 0)
                {
                    mBGMinder.Set(mBGPos);
                    for (int i = 0; i < mBGMechs.Length; i++)
                    {
                        mGaugesBiased.Add(mBGMechs[i].Collider);
                    }
                    for (int i = 0; i < mBGSysMechs.Length; i++)
                    {
                        mGaugesBiased.Add(mBGSysMechs[i].Collider);
                    }
                }
                return mGaugesBiased;
            }
        }
        /// <summary>
        /// Unbiased finger colliders only, posed at mBGPos, and used for the tool-to-gauge checks.
        /// </summary>
        private List<Collider> Gauges
        {
            get
            {
                if (mGauges.Count == 0)
                {
                    mBGMinder.Set(mBGPos);
                    for (int i = 0; i < mBGMechs.Length; i++)
                    {
                        mGauges.Add(mBGMechs[i].UnbiasedCollider);
                    }
                }
                return mGauges;
            }
        }
        /// <summary>
        /// Gripper colliders in wrist space are cached in mGripper0 and rebuilt when the cell's
        /// gripper object or its configuration changes. Each frame they are moved by the pose's
        /// wrist transform. Without a pose, the last list is returned unchanged.
        /// </summary>
        private List<Collider> Gripper
        {
            get
            {
                if (mRPose != null)
                {
                    BGripper gripper = mCell.Gripper;
                    if (mOldGripper != gripper)
                    {
                        mOldGripper = gripper;
                        mGripper0.Clear();
                    }
                    if (mGripper0.Count == 0)
                    {
                        mGripper0.AddRange(gripper.GetCollider(mGripperArgs, mCell.Pickup.GripConfig));
                        mGripper.Clear();
                    }
                    if (mGripper.Count == 0)
                    {
                        mGripper.AddRange(mGripper0.Select(a => new Collider(a, a.World * mRPose.WristXfm)));
                    }
                }
                return mGripper;
            }
        }
        private Collider Body
        {
            get
            {
                return mBody;
            }
        }
        /// <summary>
        /// One slot per cell component, holding the first non-null collider of a floor component
        /// and null for the rest, so indexes match the cell's component list.
        /// </summary>
        private List<Collider> Furniture
        {
            get
            {
                if (mFurniture.Count == 0 && mCell != null)
                {
                    foreach (BCComponent comp in mCell.Components)
                    {
                        if (comp.IsOnFloor)
                        {
                            Collider[] colls = comp.GetCollider(null).NonNull().ToArray();
                            mFurniture.Add(colls.FirstOrDefault());
                        }
                        else
                        {
                            mFurniture.Add(null);
                        }
                    }
                }
                return mFurniture;
            }
        }
        /// <summary>
        /// Shelf of the cell's first deposit, or null when there is no cell or no deposit.
        /// </summary>
        private Collider DepositShelf
        {
            get
            {
                Collider shelf = mDepositShelf;
                if (shelf == null)
                {
                    BCDeposit deposit = mCell?.Deposits.FirstOrDefault();
                    if (deposit == null)
                    {
                        return null;
                    }
                    shelf = deposit.Shelf.GetCollider(null).NonNull().FirstOrDefault();
                }
                return shelf;
            }
        }
        /// <summary>
        /// No clamps means null. Otherwise one clamp mesh is placed at each setup clamp X and the
        /// set is lifted by the ram position less the open height. For example, ram 250 with open
        /// height 400 gives -150.
        /// </summary>
        private Collider Clamp
        {
            get
            {
                if (!mMC.HasPunchClamps)
                {
                    return null;
                }
                if (mClamp0 == null && mSetup != null)
                {
                    var meshes = new List<CMesh>();
                    foreach (float x in mSetup.ClampPos)
                    {
                        meshes.Add(mClampMesh * Matrix3.Translation(x, 0, 0));
                    }
                    mClamp0 = new Collider(meshes, (Matrix3)null);
                    mClamp = null;
                }
                if (mClamp == null && mClamp0 != null)
                {
                    mClamp = mClamp0.Xformed(0, 0, mRamPos - mMC.OpenHeight);
                }
                return mClamp;
            }
        }
        /// <summary>
        /// Uses the first in-use dispenser component. Without one, a single Collider.Empty keeps
        /// the cache non-empty so the lookup is not repeated each read. A second collider, if
        /// present, is lifted by mDispLift.
        /// </summary>
        private List<Collider> Dispenser
        {
            get
            {
                if (mDisp0.Count == 0)
                {
                    BCComponent comp = mCell.Components.FirstOrDefault(a => a.IsInUse && a.Item is BDispenser);
                    if (comp == null)
                    {
                        mDisp0.Add(Collider.Empty);
                    }
                    else
                    {
                        mDisp0.AddRange(((BDispenser)comp.Item).GetCollider(comp));
                    }
                    mDisp.Clear();
                }
                if (mDisp.Count == 0)
                {
                    mDisp.Add(mDisp0[0]);
                    if (mDisp0.Count > 1)
                    {
                        mDisp.Add(mDisp0[1].Xformed(0, 0, mDispLift));
                    }
                }
                return mDisp;
            }
        }
        /// <summary>
        /// One collider per entity, with null for deforming ones. Formed features from earlier form
        /// bends are then appended.
        /// </summary>
        private List<Collider> Ents
        {
            get
            {
                if (mEnts.Count == 0)
                {
                    for (int i = 0; i < mcEnts; i++)
                    {
                        if (mDeforming[i])
                        {
                            mEnts.Add(null);
                        }
                        else
                        {
                            mEnts.Add(Pose.Entries[i].GetCollider(mPartXfm, true));
                        }
                    }
                    AppendFormingCollider(mEnts);
                }
                return mEnts;
            }
        }
        /// <summary>
        /// Finds the flexes formed by earlier form-bend ops and, for every plane entity with
        /// formings, merges the forming colliders of those flexes into its slot. Each forming is
        /// placed by its own world transform, then the entry transform, then the part transform.
        /// Null slots stay null, so the list must be aligned with the pose entries.
        /// </summary>
        private void AppendFormingCollider(IList<Collider> entColliders)
        {
            if (mOp == null)
            {
                return;
            }
            HashSet<int> formedFlexes = mOp.Owner.Ops.Before(mOp)
                .Where(a => a.IsFormBend)
                .SelectMany(a => a.Flexes)
                .Select(a => a.UID)
                .ToHashSet();
            if (formedFlexes.None())
            {
                return;
            }
            for (int i = 0; i < mcEnts; i++)
            {
                PoseSheet.Entry entry = Pose.Entries[i];
                if (entry != null && entry.Ent is E3Plane plane && !plane.BendFormings.IsBlank())
                {
                    Collider coll = entColliders[i];
                    if (coll != null)
                    {
                        foreach (BendForming forming in plane.BendFormings)
                        {
                            if (formedFlexes.Contains(forming.FlexUID))
                            {
                                Collider.Concat(ref coll, new Collider(forming.Collider, forming.Collider.World * entry.Xfm * mPartXfm));
                            }
                        }
                        entColliders[i] = coll;
                    }
                }
            }
        }
        /// <summary>
        /// Like Ents but also nulls ground entities, and without forming colliders.
        /// </summary>
        private List<Collider> NFEnts
        {
            get
            {
                if (mNFEntsDirty)
                {
                    mNFEnts.Clear();
                    for (int i = 0; i < mcEnts; i++)
                    {
                        if (mDeforming[i] || mOp.IsGround(i))
                        {
                            mNFEnts.Add(null);
                        }
                        else
                        {
                            mNFEnts.Add(Pose.Entries[i].GetCollider(mPartXfm, true));
                        }
                    }
                    mNFEntsDirty = false;
                }
                return mNFEnts;
            }
        }
        private Collider Guard
        {
            get
            {
                if (mGuard == null)
                {
                    if (mGuard0 == null || mSetup == null)
                    {
                        return null;
                    }
                    // Guard raised by the ram position less the setup's punch height. It is null
                    // without a setup or guard geometry.
                    mGuard = mGuard0.Xformed(Geo.V3(0, 0, mRamPos - mSetup.PunchHeight));
                }
                return mGuard;
            }
        }
        /// <summary>
        /// One slot per pose entry, with plane colliders and null for other entity kinds, plus
        /// forming colliders.
        /// </summary>
        public List<Collider> Planes
        {
            get
            {
                if (mPlanes.Count == 0)
                {
                    foreach (PoseSheet.Entry entry in Pose.Entries)
                    {
                        if (entry.Ent is E3Plane)
                        {
                            mPlanes.Add(entry.GetCollider(mPartXfm, false));
                        }
                        else
                        {
                            mPlanes.Add(null);
                        }
                    }
                    AppendFormingCollider(mPlanes);
                }
                return mPlanes;
            }
        }
        /// <summary>
        /// Shrunken collider for each non-shim plane, placed by entry and part transforms, with no
        /// formings. Used only for the part-to-furniture check.
        /// </summary>
        private List<Collider> QPlanes
        {
            get
            {
                if (mQPlanes.Count == 0)
                {
                    foreach (PoseSheet.Entry entry in Pose.Entries)
                    {
                        E3Thick ent = entry.Ent;
                        if (ent is E3Plane plane && !ent.IsShimPlane)
                        {
                            mQPlanes.Add(plane.GetShrunkenCollider(entry.Xfm * mPartXfm));
                        }
                        else
                        {
                            mQPlanes.Add(null);
                        }
                    }
                }
                return mQPlanes;
            }
        }
        /// <summary>
        /// During Bending at lie 0 or 1, uses only settled, non-deforming, non-ground entities. A
        /// Z-bend at lie 0.7 uses all planes. Otherwise, while bending with a die that is not
        /// flagged wide, ground planes are left out. For example, Bending at lie 0.5 with a narrow
        /// die and a normal bend gives NFPlanes.
        /// </summary>
        private List<Collider> EntsForDie
        {
            get
            {
                if (mStep.Phase == EBPhase.Bending)
                {
                    if (mFrame.Lie.IsZero() || mFrame.Lie.EQ(1f))
                    {
                        return NFPlanesAndFlexes;
                    }
                    if (mOp.IsZBend && mFrame.Lie.EQ(0.7f))
                    {
                        return Planes;
                    }
                }
                if (mBending && !mWideDie)
                {
                    return NFPlanes;
                }
                return Planes;
            }
        }
        /// <summary>
        /// Same choice as EntsForDie, with the wide-punch flag in place of the wide-die flag.
        /// </summary>
        private List<Collider> EntsForPunch
        {
            get
            {
                if (mStep.Phase == EBPhase.Bending)
                {
                    if (mFrame.Lie.IsZero() || mFrame.Lie.EQ(1f))
                    {
                        return NFPlanesAndFlexes;
                    }
                    if (mOp.IsZBend && mFrame.Lie.EQ(0.7f))
                    {
                        return Planes;
                    }
                }
                if (mBending && !mWidePunch)
                {
                    return NFPlanes;
                }
                return Planes;
            }
        }
        /// <summary>
        /// Planes whose entity the op does not treat as ground, with null elsewhere, plus formings.
        /// </summary>
        private List<Collider> NFPlanes
        {
            get
            {
                if (mNFPlanesDirty)
                {
                    mNFPlanes.Clear();
                    for (int i = 0; i < Pose.Entries.Count; i++)
                    {
                        PoseSheet.Entry entry = Pose.Entries[i];
                        if (entry.Ent is E3Plane && !mOp.IsGround(i))
                        {
                            mNFPlanes.Add(entry.GetCollider(mPartXfm, false));
                        }
                        else
                        {
                            mNFPlanes.Add(null);
                        }
                    }
                    AppendFormingCollider(mNFPlanes);
                    mNFPlanesDirty = false;
                }
                return mNFPlanes;
            }
        }
        /// <summary>
        /// Keeps only entries that are not deforming, not ground and whose FlexLie equals 1, with
        /// null elsewhere, plus formings.
        /// </summary>
        private List<Collider> NFPlanesAndFlexes
        {
            get
            {
                if (mNFPlanesAndFlexesDirty)
                {
                    mNFPlanesAndFlexes.Clear();
                    for (int i = 0; i < Pose.Entries.Count; i++)
                    {
                        PoseSheet.Entry entry = Pose.Entries[i];
                        if (mDeforming[i] || mOp.IsGround(i) || !entry.FlexLie.EQ(1d))
                        {
                            mNFPlanesAndFlexes.Add(null);
                        }
                        else
                        {
                            mNFPlanesAndFlexes.Add(entry.GetCollider(mPartXfm, true));
                        }
                    }
                    AppendFormingCollider(mNFPlanesAndFlexes);
                    mNFPlanesAndFlexesDirty = false;
                }
                return mNFPlanesAndFlexes;
            }
        }
        public List<Collider> Punches
        {
            get
            {
                // Punches raised by the ram position with no bias.
                return FetchMounts(mPunches, true, 0);
            }
        }
        private List<Collider> PunchesBiased
        {
            get
            {
                // Punches raised by the ram position plus mPunchBias.
                return FetchMounts(mPunchesBiased, true, mPunchBias);
            }
        }
        /// <summary>
        /// Convex-hull collider of each upper mount's outline, flipped when the mount is flipped,
        /// with no mount transform. Only upper mounts get a slot, so indexes do not match BMounts.
        /// </summary>
        public List<Collider> PunchHulls
        {
            get
            {
                if (mPunchHulls.Count == 0)
                {
                    foreach (BendMount mount in BMounts.Where(a => a.IsUpper))
                    {
                        Pline outline = (mount.IsFlipped ? mount.Tool.FlippedShape : mount.Tool.Shape)[0];
                        outline = outline.GetConvexHull(0.1);
                        CMesh mesh = new CMeshTwoViews(new Pline[] { outline }, 0.25, mount.FrontView, 0.25).Mesh;
                        mPunchHulls.Add(new Collider(mesh, (Matrix3)null));
                    }
                }
                return mPunchHulls;
            }
        }
        public Collider Ram
        {
            get
            {
                // Beam raised by the ram position and cached until the ram moves.
                return mRam ?? (mRam = mRam0.Xformed(Geo.V3(0, 0, mRamPos)));
            }
        }
        /// <summary>
        /// Station components are found once. Their full trees are collected, and two colliders are
        /// placed at the two regrip X values using the install Y and a Z 0.2 below. Without
        /// stations, a single Collider.Empty is used. When stations exist, two station colliders
        /// and two X values are read.
        /// </summary>
        private List<Collider> Regrips
        {
            get
            {
                if (mRegripComponents == null)
                {
                    mRegripComponents = mCell.Components.Where(a => a.Item is BRegripStn).ToArray();
                }
                if (mRegrips0.Count == 0)
                {
                    foreach (BCComponent comp in mRegripComponents)
                    {
                        BRegripStn stn = comp.Item as BRegripStn;
                        mRegripInstallPt = stn.InstallPt;
                        mRegrips0.Add(comp.Mech.GetFullTreeCollider(int.MaxValue));
                    }
                    mRegrips.Clear();
                }
                if (mRegrips.Count == 0)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (mRegrips0.Count == 0)
                        {
                            mRegrips.Add(Collider.Empty);
                            break;
                        }
                        Matrix3 xfm = Matrix3.Translation(mRegripX[i], mRegripInstallPt.Y, mRegripInstallPt.Z - 0.2);
                        mRegrips.Add(new Collider(mRegrips0[i], xfm));
                    }
                }
                return mRegrips;
            }
        }
        private Collider Rail
        {
            get
            {
                return mRail;
            }
        }
        /// <summary>
        /// One collider per robot axis with the joint set to its axis value, or Collider.Empty for
        /// an unresolved axis.
        /// </summary>
        private List<Collider> Robot
        {
            get
            {
                if (mRobot.Count == 0)
                {
                    for (int i = 0; i < mCell.NAxes; i++)
                    {
                        Mechanism mech = mRobotMech[i];
                        if (mech == null)
                        {
                            mRobot.Add(Collider.Empty);
                        }
                        else
                        {
                            mech.JValue = mRAxes[i];
                            mRobot.Add(mech.Collider);
                        }
                    }
                }
                return mRobot;
            }
        }
        /// <summary>
        /// Nulls in slots 0 and 1 keep indexes aligned with Robot and c.Robot, so only axes 2 and 3
        /// are checked as the tip.
        /// </summary>
        private List<Collider> RobotTip
        {
            get
            {
                if (mRobotTip.Count == 0)
                {
                    mRobotTip.Add(null);
                    mRobotTip.Add(null);
                    mRobotTip.AddRange(Robot.Skip(2).Take(2));
                }
                return mRobotTip;
            }
        }
        /// <summary>
        /// All axes except the last two. For a six-axis robot that is axes 0 to 3.
        /// </summary>
        private List<Collider> RobotBase
        {
            get
            {
                if (mRobotBase.Count == 0)
                {
                    mRobotBase.AddRange(Robot.Take(mCell.NAxes - 2));
                }
                return mRobotBase;
            }
        }
        public Collider SSTable
        {
            get
            {
                if (mSSTable == null && mSSTable0 != null)
                {
                    // Table shifted to the stored Y and to Z minus 2.
                    mSSTable = new Collider(mSSTable0, Matrix3.Translation(Geo.V3(0, mSSPos.Y, mSSPos.Z - 2)));
                }
                return mSSTable;
            }
        }
        public Collider SwivelHem
        {
            get
            {
                if (!mUsingSwivelHem)
                {
                    return null;
                }
                // Built fresh on every read, raised by the ram position, and null unless the op
                // uses the swivel hem.
                return mSwivelHem.Xformed(0, 0, mRamPos);
            }
        }
        public Collider Table
        {
            get
            {
                return mTable;
            }
        }
        public Collider TranslatedTable
        {
            get
            {
                return mTranslatedTable ?? (mTranslatedTable = mTable?.Xformed(0, -5, 0));
            }
        }
        private double[] ACBLaserPos
        {
            set
            {
                // A null array is ignored and keeps the previous positions.
                if (value != null)
                {
                    Copy(mACBLaserPos, value, EInput.ACBLaserPos);
                }
            }
        }
        private double BendLie
        {
            set
            {
                Copy(ref mBendLie, value, EInput.BendLie);
            }
        }
        private Point3[] BGPos
        {
            set
            {
                if (value == null)
                {
                    return;
                }
                // In these four press phases the gauges are shifted +0.5 in Y before comparing and
                // storing. A change dirties only BGPos.
                if (mStep.Phase == EBPhase.Bending || mStep.Phase == EBPhase.OverBending || mStep.Phase == EBPhase.PressHold || mStep.Phase == EBPhase.UpRelease)
                {
                    bool changed = false;
                    for (int i = 0; i < value.Length; i++)
                    {
                        Point3 pt = value[i].Move(0, 0.5, 0);
                        if (!mBGPos[i].EQ(pt))
                        {
                            mBGPos[i] = pt;
                            changed = true;
                        }
                    }
                    if (changed)
                    {
                        Dirty(EInput.BGPos);
                    }
                }
                else
                {
                    Copy(mBGPos, value, EInput.BGPos);
                }
            }
        }
        private Point3[] BAPos
        {
            set
            {
                Copy(mBAPos, value, EInput.BendAid);
            }
        }
        private Point3 SSPos
        {
            set
            {
                Copy(ref mSSPos, value, EInput.SSPos);
            }
        }
        private double DispLift
        {
            set
            {
                Copy(ref mDispLift, value, EInput.DispenserZ);
            }
        }
        /// <summary>
        /// Poses the checker at a frame. It resolves the stage and step, then pushes each step
        /// value through a setter that dirties only what changed. Order matters: Stage runs before
        /// the entity lists can rebuild, Op runs before Setup reads mOp.Setup, and BendLie runs
        /// before Pose is read. Any exception in the stage lookup, including one from the Stage
        /// setter, leaves mStage null, and a failed step lookup leaves mStep null. Either case
        /// leaves every other input unchanged.
        /// </summary>
        public SFrame Frame
        {
            set
            {
                mFrame = value;
                try
                {
                    Stage = mTech.Stages[(int)mFrame.Stage];
                }
                catch
                {
                    mStage = null;
                }
                try
                {
                    mStep = mStage.Steps[(int)mFrame.Step];
                }
                catch
                {
                    mStep = null;
                }
                if (mStage == null || mStep == null)
                {
                    return;
                }
                // Phases 2 to 5 by numeric value, together with OverBending and Decompress, count
                // as bending.
                mBending = ((int)mStep.Phase >= 2 && (int)mStep.Phase <= 5) || mStep.Phase == EBPhase.OverBending || mStep.Phase == EBPhase.Decompress;
                mLie = mFrame.Lie;
                Op = mStep.Op;
                BGPos = mStep.GaugePos(mLie);
                BendLie = mStep.BendLie(mLie);
                IAxis = mStep.IAxisPos(mLie);
                RamPos = mStep.RamPos(mLie);
                if (mBendAidMechs != null)
                {
                    BAPos = mStep.BendAidPos(mLie);
                }
                SSPos = mStep.SSTablePos(mLie);
                ACBLaserPos = mStep.ACBLaserPos(mLie);
                Setup = mOp.Setup;
                Matrix3 xfm = mStep.PartXfm(mLie);
                if (mRobotic)
                {
                    ImmutableArray<float> regripPos = mStep.RegripStnPos(mStage, mLie);
                    // A step without regrip positions uses the cell's home positions.
                    if (regripPos.IsDefaultOrEmpty)
                    {
                        regripPos = mCell.RegripStnHome;
                    }
                    RegripX = regripPos;
                    mRPose = mStep.RobotPose(mLie);
                    if (mRPose == null)
                    {
                        // Without a robot pose the part transform is not updated for this frame.
                        return;
                    }
                    RAxes = mRPose.Axes;
                    GripperArgs = mRPose.GripperArgs;
                    if (!mCell7000)
                    {
                        DispLift = mStep.DispenserLift(mLie);
                    }
                    xfm = mRPose.PartXfm;
                }
                // A step with no part transform falls back to the robot pose's transform.
                PartXfm = xfm ?? mStep.RobotPose(mLie).PartXfm;
            }
        }
        /// <summary>
        /// An empty list is ignored. For a jaw gripper, a third argument below the close angle is
        /// raised to it, so a value of 0.1 with a close angle of 0.3 becomes 0.3. Only a change in
        /// any element dirties the gripper.
        /// </summary>
        private IReadOnlyList<double> GripperArgs
        {
            set
            {
                if (value.Count == 0)
                {
                    return;
                }
                if (value.Count == 3 && mCell.Gripper is BJawGrip && value[2] < mCell.JawCloseAngle)
                {
                    value = new double[] { value[0], value[1], mCell.JawCloseAngle };
                }
                bool same = value.Count == mGripperArgs.Count;
                if (same)
                {
                    for (int i = 0; i < value.Count; i++)
                    {
                        if (!value[i].EQ(mGripperArgs[i]))
                        {
                            same = false;
                        }
                    }
                }
                if (!same)
                {
                    mGripperArgs.Clear();
                    mGripperArgs.AddRange(value);
                    Dirty(EInput.GripperCfg);
                }
            }
        }
        private double IAxis
        {
            set
            {
                Copy(ref mIAxis, value, EInput.IAxis);
            }
        }
        /// <summary>
        /// The getter snapshots the setup mounts once and watches each for property changes.
        /// Assigning any value, including null, unwatches them and clears every mount-derived cache
        /// so the next read starts fresh.
        /// </summary>
        private List<BendMount> BMounts
        {
            get
            {
                if (mBMounts.Count == 0 && mSetup != null)
                {
                    mBMounts = mSetup.Mounts.ToList();
                    mBMounts.ForEach(a => a.PWatch(OnMountPropChanged));
                }
                return mBMounts;
            }
            set
            {
                mBMounts.ForEach(a => a.PUnwatch(OnMountPropChanged));
                mDies.Clear();
                mDiesBiased.Clear();
                mDiesForBG.Clear();
                mDieWings.Clear();
                mPunches.Clear();
                mPunchesBiased.Clear();
                mPunchHulls.Clear();
                mGuard = null;
                mBMounts.Clear();
            }
        }
        private IReadOnlyList<double> DispenserArgs
        {
            set
            {
                // Only nine-value argument lists are accepted.
                if (value.Count != 9)
                {
                    return;
                }
                Copy(mDispArgs, value, EInput.DispenserCfg);
                mDispArgs[0] = value[0];
            }
        }
        private BendOp Op
        {
            // A new op updates the swivel-hem flag and dirties everything that depends on the op.
            set
            {
                if (mOp != value)
                {
                    mUsingSwivelHem = (mOp = value).UsingSwivelHem;
                    Dirty(EInput.Op);
                }
            }
        }
        private PoseSheet Pose
        {
            get
            {
                // Built from the op at the current bend lie and dropped by Dirty(Op) or
                // Dirty(BendLie).
                return mPose ?? (mPose = mOp.GetPoseSheet(mBendLie));
            }
        }
        private Matrix3 PartXfm
        {
            set
            {
                Copy(ref mPartXfm, value, EInput.PartXfm);
            }
        }
        private double RamPos
        {
            set
            {
                Copy(ref mRamPos, value, EInput.RamPos);
            }
        }
        private IReadOnlyList<double> RAxes
        {
            set
            {
                Copy(mRAxes, value, EInput.RAxes);
            }
        }
        private ImmutableArray<float> RegripX
        {
            set
            {
                // CCopy reports whether any value differed under FloatEqual, and only then are the
                // regrip colliders rebuilt.
                if (CCopy<float>(ref mRegripX, value, FloatEqual))
                {
                    Dirty(EInput.RegripX);
                }
            }
        }
        /// <summary>
        /// Sets the Z offsets for the biased punch and die colliders. Changing either clears its
        /// biased list. Z-bends use tiers by interior angle: above 2.6 gives 0.8333, above 2.077
        /// gives 1.6667, and otherwise 2.5. Form bends, and for the die also spring or pneumatic
        /// hems, get 1000.
        /// </summary>
        private void SetPunchAndDieBias(BendOp op)
        {
            double GetZBendBias()
            {
                if (op.IntAngle > 2.6)
                {
                    return 0.8333333333333334;
                }
                if (op.IntAngle > 2.077)
                {
                    return 1.6666666666666667;
                }
                return 2.5;
            }

            double bias = 0.5;
            if (op.IsZBend)
            {
                bias = GetZBendBias();
            }
            else
            {
                BPunch punch = op.UsedPunch;
                // A punch radius more than 1.1 times the bend radius adds clearance, but only for
                // end turn angles from π/3 to the upper bound 2.827433388230814.
                if (punch != null && punch.Radius > op.Radius * 1.1)
                {
                    double angle = op.EndTurnAngle;
                    if (angle.Between(Math.PI / 3, 2.827433388230814))
                    {
                        double half = (Math.PI - angle) / 2;
                        // For example, an end angle of π/2 gives half = π/4 and 1/sin(half) - 1 =
                        // 0.4142. With punch radius 3 and bend radius 1, the bias is 0.5 + 2 *
                        // 0.4142 = 1.328.
                        bias = 0.5 + (punch.Radius - op.Radius) * (1 / Math.Sin(half) - 1);
                    }
                }
            }
            if (op.IsFormBend)
            {
                bias = 1000;
            }
            if (BA.Set(ref mPunchBias, bias))
            {
                PunchesBiased.Clear();
            }
            bias = 0.1;
            // Die bias defaults to 0.1. Non-hem bends with an interior angle below π/4 use 2.5.
            if (op.IsZBend)
            {
                bias = GetZBendBias();
            }
            else if (!op.IsHem && op.IntAngle < Math.PI / 4)
            {
                bias = 2.5;
            }
            if ((op.IsHem && (op.SpringHemDZ > 0f || op.PneumaticHemDZ > 0f)) || op.IsFormBend)
            {
                bias = 1000;
            }
            if (BA.Set(ref mDieBias, bias))
            {
                DiesBiased.Clear();
            }
        }
        /// <summary>
        /// A new stage refreshes the deforming flags, the wide-tool flags and the biases. Bend ops
        /// use themselves, and post-bend regrips use their Op0. Any other stage clears the biases
        /// and the biased lists. Assigning the current stage again does nothing.
        /// </summary>
        private IBSimStage Stage
        {
            set
            {
                void SetBiasedTools(BendOp op)
                {
                    // When the entity count changes, the entity caches are reset so their slot
                    // counts match the new count.
                    int oldCount = mcEnts;
                    Array.Resize(ref mDeforming, mcEnts = mTech.Ents.Length);
                    if (oldCount != mcEnts)
                    {
                        mNFEntsDirty = true;
                        mEnts.Clear();
                    }
                    for (int i = 0; i < mTech.Ents.Length; i++)
                    {
                        mDeforming[i] = op.IsDeforming(i);
                    }
                    mWidePunch = op.ErrWidePunch;
                    mWideDie = op.ErrWideDie;
                    SetPunchAndDieBias(op);
                }

                if (mStage == value)
                {
                    return;
                }
                mStage = value;
                mDeforming.Clear();
                if (mStage is BendOp op1)
                {
                    SetBiasedTools(op1);
                    return;
                }
                if (mStage is BCRegrip regrip && regrip.Flavor == BCRegrip.EFlavor.PostBend)
                {
                    SetBiasedTools(regrip.Op0);
                    return;
                }
                mWidePunch = mWideDie = false;
                mPunchBias = mDieBias = 0;
                mPunchesBiased.Clear();
                mDiesBiased.Clear();
            }
        }
        /// <summary>
        /// Moves the change subscriptions from the old setup to the new one, recomputes whether any
        /// wing dies exist, and resets the mounts. Dirty(Setup) then also dirties punches, dies and
        /// clamps.
        /// </summary>
        private BendSetup Setup
        {
            set
            {
                if (mSetup == value)
                {
                    return;
                }
                if (mSetup != null)
                {
                    mSetup.Mounts.Changed -= OnMountsChanged;
                    mSetup.PUnwatch(OnSetupPropChanged);
                }
                if ((mSetup = value) != null)
                {
                    mSetup.Mounts.Changed += OnMountsChanged;
                    mSetup.PWatch(OnSetupPropChanged);
                    mAnyDiewings = mSetup.Mounts.Any(a => a.Tool.IsWingDie);
                }
                BMounts = null;
                Dirty(EInput.Setup);
            }
        }
        /// <summary>
        /// Handles cell component changes. A transform change dirties the dispenser or the
        /// furniture. Argument or item changes dirty the furniture for floor components and then
        /// the regrip, gripper or dispenser state by item type.
        /// </summary>
        private void OnCompPropChanged(BCComponent comp, EProp prop)
        {
            switch (prop)
            {
                case EProp.Xfm:
                    if (comp.Item is BDispenser)
                    {
                        Dirty(EInput.DispenserCfg);
                    }
                    if (comp.IsOnFloor)
                    {
                        Dirty(EInput.Furniture);
                    }
                    break;
                case EProp.ItemAdded:
                case EProp.ItemRemoved:
                    if (comp.IsOnFloor)
                    {
                        Dirty(EInput.Furniture);
                    }
                    break;
                case EProp.Args:
                case EProp.Item:
                case EProp.CupTypes:
                    if (comp.IsOnFloor)
                    {
                        Dirty(EInput.Furniture);
                    }
                    switch (comp.Item)
                    {
                        case BRegripStn _:
                            Dirty(EInput.RegripCfg);
                            break;
                        case BGripper _:
                            Dirty(EInput.GripperCfg);
                            break;
                        case BDispenser _:
                            DispenserArgs = comp.Args;
                            break;
                    }
                    break;
                case EProp.GripperConfig:
                    Dirty(EInput.GripperCfg);
                    break;
            }
        }
        /// <summary>
        /// Any change to the mount list resets the mount caches and recomputes the wing-die flag.
        /// </summary>
        private void OnMountsChanged(object sender, AListEventArgs e)
        {
            BMounts = null;
            mAnyDiewings = mSetup.Mounts.Any(a => a.Tool.IsWingDie);
        }
        /// <summary>
        /// A mount's position, flip or pieces dirty punches for upper mounts and dies for lower
        /// ones. A sensor-pair change dirties the ACB disks.
        /// </summary>
        private void OnMountPropChanged(object sender, EProp prop)
        {
            BendMount mount = (BendMount)sender;
            switch (prop)
            {
                case EProp.MountPt:
                case EProp.IsFlipped:
                case EProp.Pieces:
                    if (mount.IsUpper)
                    {
                        Dirty(EInput.Punch);
                    }
                    else
                    {
                        Dirty(EInput.Die);
                    }
                    break;
                case EProp.SensorPair:
                    Dirty(EInput.SensorPair);
                    break;
            }
        }
        private void OnSetupPropChanged(object sender, EProp prop)
        {
            if (prop == EProp.ClampPos)
            {
                Dirty(EInput.ClampPos);
            }
        }
        private void OnTechPropChanged(object sender, EProp prop)
        {
            if (prop == EProp.BGVariant)
            {
                Dirty(EInput.BGPos);
            }
        }
        /// <summary>
        /// The Copy overloads compare with EQ and call Dirty only when a value actually changed, so
        /// re-posing an identical frame rebuilds nothing.
        /// </summary>
        private void Copy(ref double v, double vNew, EInput input)
        {
            if (!v.EQ(vNew))
            {
                v = vNew;
                Dirty(input);
            }
        }
        private void Copy(ref Point3 p, Point3 pNew, EInput input)
        {
            if (!p.EQ(pNew))
            {
                p = pNew;
                Dirty(input);
            }
        }
        private void Copy(ref Matrix3 v, Matrix3 vNew, EInput input)
        {
            if (!v.EQ(vNew))
            {
                v = vNew;
                Dirty(input);
            }
        }
        /// <summary>
        /// Copies vNew.Count values, so v must be at least that long. Extra slots in v keep their
        /// old values.
        /// </summary>
        private void Copy(double[] v, IReadOnlyList<double> vNew, EInput input)
        {
            bool changed = false;
            for (int i = 0; i < vNew.Count; i++)
            {
                if (!v[i].EQ(vNew[i]))
                {
                    v[i] = vNew[i];
                    changed = true;
                }
            }
            if (changed)
            {
                Dirty(input);
            }
        }
        private void Copy(Point3[] v, Point3[] vNew, EInput input)
        {
            bool changed = false;
            if (vNew == null)
            {
                return;
            }
            for (int i = 0; i < vNew.Length; i++)
            {
                if (!v[i].EQ(vNew[i]))
                {
                    v[i] = vNew[i];
                    changed = true;
                }
            }
            if (changed)
            {
                Dirty(input);
            }
        }
        /// <summary>
        /// Clears the given test bits from mTValid.
        /// </summary>
        private void Dirty(ETest tests)
        {
            mTValid &= ~tests;
        }
        /// <summary>
        /// Maps one input change to the caches it invalidates and the tests it dirties. RegripCfg
        /// cascades into RegripX, and Setup cascades into Punch, Die and ClampPos. Any input
        /// without a case throws.
        /// </summary>
        private void Dirty(EInput input)
        {
            switch (input)
            {
                case EInput.ACBLaserPos:
                    mACBLaser.Clear();
                    Dirty(ETest.ModelACBLaser);
                    break;
                case EInput.BendAid:
                    mBendAids.Clear();
                    break;
                case EInput.BGPos:
                    mGaugesBiased.Clear();
                    mGauges.Clear();
                    Dirty(ETest._BG);
                    break;
                case EInput.ClampPos:
                    mClamp0 = null;
                    Dirty(ETest.ModelClamp);
                    break;
                case EInput.Die:
                    mDies.Clear();
                    mDiesForBG.Clear();
                    mDiesBiased.Clear();
                    Dirty(ETest._Die);
                    break;
                case EInput.DispenserCfg:
                    mDisp0.Clear();
                    mDisp.Clear();
                    Dirty(ETest._Dispenser);
                    break;
                case EInput.DispenserZ:
                    mDisp.Clear();
                    Dirty(ETest._Dispenser);
                    break;
                case EInput.Furniture:
                    mFurniture.Clear();
                    Dirty(ETest._Furniture);
                    break;
                case EInput.GripperCfg:
                    mGripper0.Clear();
                    mGripper.Clear();
                    Dirty(ETest._Gripper);
                    break;
                case EInput.IAxis:
                    mDieRail = null;
                    mDies.Clear();
                    mDiesForBG.Clear();
                    mDiesBiased.Clear();
                    Dirty(ETest._IAxis);
                    break;
                case EInput.Op:
                case EInput.BendLie:
                    mPlanes.Clear();
                    mQPlanes.Clear();
                    mNFPlanesDirty = mNFPlanesAndFlexesDirty = mNFEntsDirty = true;
                    mEnts.Clear();
                    mPose = null;
                    Dirty(ETest._Op);
                    mDieWings.Clear();
                    break;
                case EInput.PartXfm:
                    mPlanes.Clear();
                    mQPlanes.Clear();
                    mNFPlanesDirty = mNFPlanesAndFlexesDirty = mNFEntsDirty = true;
                    mEnts.Clear();
                    Dirty(ETest._Model);
                    break;
                case EInput.Punch:
                    mPunches.Clear();
                    mPunchesBiased.Clear();
                    mPunchHulls.Clear();
                    mGuard = null;
                    mACBDisksValid = false;
                    Dirty(ETest._Punch);
                    break;
                case EInput.RamPos:
                    mRam = null;
                    mGuard = null;
                    mClamp = null;
                    mPunchesBiased.Clear();
                    mPunches.Clear();
                    mACBDisksValid = false;
                    Dirty(ETest._RamPos);
                    break;
                case EInput.RAxes:
                    mRobot.Clear();
                    mRobotBase.Clear();
                    mRobotTip.Clear();
                    mGripper.Clear();
                    Dirty(ETest._RAxes);
                    break;
                case EInput.RegripCfg:
                    mRegrips0.Clear();
                    Dirty(EInput.RegripX);
                    break;
                case EInput.RegripX:
                    mRegrips.Clear();
                    Dirty(ETest._RegripX);
                    break;
                case EInput.SensorPair:
                    mACBDisksValid = false;
                    Dirty(ETest._ACBDisk);
                    break;
                case EInput.Setup:
                    Dirty(EInput.Punch);
                    Dirty(EInput.Die);
                    Dirty(EInput.ClampPos);
                    Dirty(ETest._Setup);
                    break;
                case EInput.SSPos:
                    mSSTable = null;
                    Dirty(ETest._SS);
                    break;
                default:
                    throw new BadCaseException(input);
            }
        }
        /// <summary>
        /// One slot per mount, with null for the other side, so indexes match BMounts and c.Mounts.
        /// Upper tools are raised by the ram position plus bias. Lower tools are shifted by IAxis
        /// in Y and lowered by bias. For example, a punch at Z 0 with ram 120 and bias 0.5 sits at
        /// 120.5.
        /// </summary>
        private List<Collider> FetchMounts(List<Collider> mounts, bool upper, double bias)
        {
            if (mounts.Count == 0)
            {
                foreach (BendMount mount in BMounts)
                {
                    if (mount.IsUpper != upper)
                    {
                        mounts.Add(null);
                    }
                    else
                    {
                        Vector3 ofs = (Vector3)mount.MountPt;
                        if (upper)
                        {
                            ofs.Z += mRamPos + bias;
                        }
                        else
                        {
                            ofs.Y += mIAxis;
                            ofs.Z -= bias;
                        }
                        mounts.Add(mount.Collider.Xformed(ofs));
                    }
                }
            }
            return mounts;
        }
        /// <summary>
        /// True only for a bend op, or a regrip whose Op0 uses the laser ACB system.
        /// </summary>
        private bool IsACBValid
        {
            get
            {
                switch (mStage)
                {
                    case BendOp op:
                        return op.ACBSystem == EACBSystem.Laser;
                    case BCRegrip regrip:
                        return regrip.Op0.ACBSystem == EACBSystem.Laser;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Forward maps turn a crashed test into status bits. Inverse maps turn a requested status
        /// into the ORed tests behind it. sBMap stays null until PopulateDicts runs.
        /// </summary>
        static Dictionary<ETest, EBStatus>  sBMap;
        static Dictionary<ETest, EBCStatus> sCMap = new Dictionary<ETest, EBCStatus>();
        static Dictionary<EBStatus, ETest>  sBInvMap = new Dictionary<EBStatus, ETest>();
        static Dictionary<EBCStatus, ETest> sCInvMap = new Dictionary<EBCStatus, ETest>();

        /// <summary>
        /// Fills the maps and gamuts once, using sBMap as the guard. Shared statuses get both tests
        /// in their inverse entry: BedCrash covers ModelDierail and ModelTable, GripperTable covers
        /// GripperTable and GripperDierail, and RobotTable covers RobotTable and RobotDierail.
        /// </summary>
        static void PopulateDicts()
        {
            if (sBMap != null)
            {
                return;
            }

            // P registers a machine status and Q a cell status. Each adds the forward entry,
            // widens the gamut and ORs the test into the inverse entry. A repeated test throws
            // from Dictionary.Add.
            void P(ETest et, EBStatus eb)
            {
                sBMap.Add(et, eb);
                sGamut |= eb;

                sBInvMap.TryGetValue(eb, out var pre);
                sBInvMap[eb] = pre | et;
            }

            void Q(ETest et, EBCStatus ec)
            {
                sCMap.Add(et, ec);
                sCGamut |= ec;

                sCInvMap.TryGetValue(ec, out var pre);
                sCInvMap[ec] = pre | et;
            }

            sBMap = new Dictionary<ETest, EBStatus>();
            P(ETest.ModelDierail, EBStatus.BedCrash);
            P(ETest.ModelDie, EBStatus.DieCrash);
            P(ETest.ModelFrame, EBStatus.FrameCrash);
            P(ETest.ModelPunch, EBStatus.PunchCrash);
            P(ETest.ModelTable, EBStatus.BedCrash);
            P(ETest.ModelRam, EBStatus.RamCrash);
            P(ETest.ModelBG, EBStatus.BGCrash);
            P(ETest.ModelFloor, EBStatus.FloorCrash);
            P(ETest.ModelBendguard, EBStatus.BendGuardCrash);
            P(ETest.ModelClamp, EBStatus.ClampCrash);
            P(ETest.ModelBendAid, EBStatus.BACrash);
            P(ETest.BGACBDisk, EBStatus.BGACBCrash);
            P(ETest.ModelACBDisk, EBStatus.ACBCrash);
            P(ETest.ModelACBLaser, EBStatus.ACBLaserCrash);
            P(ETest.BGDieWing, EBStatus.BGDieWingCrash);
            P(ETest.BGPunch, EBStatus.BGPunchCrash);
            P(ETest.BGDie, EBStatus.BGDieCrash);
            P(ETest.PunchDie, EBStatus.PunchDieCrash);
            P(ETest.ModelSS, EBStatus.SSCrash);
            P(ETest.BGSS, EBStatus.SSBGCrash);

            Q(ETest.GripperDie, EBCStatus.GripperDie);
            Q(ETest.GripperPunch, EBCStatus.GripperPunch);
            Q(ETest.GripperFloor, EBCStatus.GripperFloor);
            Q(ETest.GripperFrame, EBCStatus.GripperFrame);
            Q(ETest.GripperTable, EBCStatus.GripperTable);
            Q(ETest.GripperDierail, EBCStatus.GripperTable);
            Q(ETest.GripperRam, EBCStatus.GripperRam);
            Q(ETest.GripperRegrips, EBCStatus.GripperRegrip);
            Q(ETest.GripperModel, EBCStatus.GripperPart);
            Q(ETest.GripperDispenser, EBCStatus.GripperDispenser);
            Q(ETest.GripperACBLaser, EBCStatus.GripperACBLaser);
            Q(ETest.GripperCell, EBCStatus.GripperCell);
            Q(ETest.ModelCell, EBCStatus.CellPart);
            Q(ETest.GripperDeposit, EBCStatus.GripperDeposit);
            Q(ETest.RobotDie, EBCStatus.RobotDie);
            Q(ETest.RobotPunch, EBCStatus.RobotPunch);
            Q(ETest.RobotFrame, EBCStatus.RobotFrame);
            Q(ETest.RobotTable, EBCStatus.RobotTable);
            Q(ETest.RobotDierail, EBCStatus.RobotTable);
            Q(ETest.RobotRam, EBCStatus.RobotRam);
            Q(ETest.RobotGripper, EBCStatus.GripperRobot);
            Q(ETest.RobotRegrips, EBCStatus.RobotRegrip);
            Q(ETest.RobotDispenser, EBCStatus.RobotDispenser);
            Q(ETest.RobotACBLaser, EBCStatus.RobotACBLaser);
            Q(ETest.RobotCell, EBCStatus.RobotCell);
            Q(ETest.RobotNearTable, EBCStatus.RobotNearTable);
            Q(ETest.ModelRobot, EBCStatus.RobotPart);
            Q(ETest.ModelRegrips, EBCStatus.PartRegrip);
            Q(ETest.RobotStroke, EBCStatus.RobotStroke);
            Q(ETest.RegripRegrip, EBCStatus.RegripRegrip);
            Q(ETest.BGSwivelUnit, EBCStatus.BGSwivelUnit);
        }
        public static EBStatus Gamut
        {
            get
            {
                PopulateDicts();
                return sGamut;
            }
        }
        /// <summary>
        /// Same value as CGamut.
        /// </summary>
        public static EBCStatus CInvalRobot => CGamut;
        public static EBCStatus CGamut
        {
            get
            {
                PopulateDicts();
                return sCGamut;
            }
        }

        /// <summary>
        /// Holds the crash plan for one mode: for each phase, the tests TestFrame runs, and the
        /// lies with their tests that TestStageImp visits. It is read once per mode from a text
        /// resource and then shared by every checker.
        /// </summary>
        private class Planner
        {
            private static Planner _robotic;
            private static Planner _manual;

            /// <summary>
            /// Phase to distinct tests, used by TestFrame.
            /// </summary>
            Dictionary<EBPhase, List<ETest>> sTestMap = new Dictionary<EBPhase, List<ETest>>();
            /// <summary>
            /// Phase to lie entries, each holding its tests, used by TestStageImp.
            /// </summary>
            Dictionary<EBPhase, List<Data>> sTestLieMap = new Dictionary<EBPhase, List<Data>>();

            internal class Data
            {
                public readonly EBPhase Phase;
                public readonly double  Lie;
                public readonly List<ETest> Tests;

                public Data(EBPhase phase, double lie)
                {
                    Phase = phase;
                    Lie = lie;
                    Tests = new List<ETest>();
                }
                public override string ToString()
                {
                    var tests = (ETest)0;
                    foreach (var t in Tests)
                    {
                        tests |= t;
                    }
                    return $"{Phase}+{Lie} => {tests}";
                }
            }

            /// <summary>
            /// Shared empty results for unplanned phases. Callers must not add to them.
            /// </summary>
            static List<ETest> sTestEmpty = new List<ETest>();
            static List<Data>  sTestLieEmpty = new List<Data>();

            /// <summary>
            /// Reads the plan for every test bit below _Last, except robotic tests in manual mode.
            /// Each test's lines are "Phase lie lie ...", with lies in hundredths, and "*" stands
            /// for every phase. For example, " Bending 0 50 100" adds lies 0, 0.5 and 1. Only the
            /// first line naming a phase counts for a test, so a later line for a phase already
            /// covered by "*" is ignored.
            /// </summary>
            private Planner(bool robotic)
            {
                var typ = robotic ? "robotic" : "manual";
                var plan = OpenRead($"wad:core/bend/crashplan-{typ}.txt").ReadAllLines();
                var phaseSet = new HashSet<EBPhase>();

                for (int i = 0; i < 64; i++)
                {
                    var t = (ETest)(1uL << i);
                    if (t == ETest._Last)
                    {
                        break;
                    }
                    if (!robotic && (t & ETest._Robotic) != 0)
                    {
                        continue;
                    }
                    var tests_ = GetTests(t, plan);
                    phaseSet.Clear();
                    foreach (var test_ in tests_)
                    {
                        string[] ph = test_.Split(' ');
                        foreach (EBPhase phase in EnumPhase(ph[0]))
                        {
                            if (phaseSet.Add(phase))
                            {
                                for (int k = 1; k < ph.Length; k++)
                                {
                                    Add(phase, int.Parse(ph[k]) / 100d, t);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// "*" expands to every EBPhase value. Any name that fails to parse throws.
            /// </summary>
            private EBPhase[] EnumPhase(string phase)
            {
                if (phase == "*")
                {
                    return Enum.GetValues(typeof(EBPhase)).OfType<EBPhase>().ToArray();
                }
                if (Enum.TryParse(phase, out EBPhase ph))
                {
                    return new EBPhase[] { ph };
                }
                throw new UnexpectedException("Unknown phase " + phase);
            }
            /// <summary>
            /// Finds the line equal to the test's name, then collects the indented lines after it
            /// until the first blank line. Unindented lines in between are skipped, and a test with
            /// no heading throws.
            /// </summary>
            private List<string> GetTests(ETest et, List<string> plan)
            {
                var ret = new List<string>();
                int st = plan.IndexOf(et.ToString());
                if (st == -1)
                {
                    throw new UnexpectedException("No crash-plan for ETest.{0}", et);
                }
                for (int i = st + 1; i < plan.Count; i++)
                {
                    string s = plan[i];
                    if (s.IsBlank())
                    {
                        break;
                    }
                    if (s[0] == ' ')
                    {
                        ret.Add(s.Trim());
                    }
                }
                return ret;
            }

            /// <summary>
            /// A negative lie such as -1 (-0.01 after scaling) puts the test only in the phase's
            /// test list, so TestFrame runs it and TestStageImp never does. Lies within EQ of an
            /// existing entry share that entry.
            /// </summary>
            private void Add(EBPhase phase, double lie, ETest et)
            {
                if (lie > -0.0001)
                {
                    if (!sTestLieMap.TryGetValue(phase, out var pl))
                    {
                        sTestLieMap[phase] = pl = new List<Data>();
                    }
                    var tt = pl.FirstOrDefault(a => a.Lie.EQ(lie));
                    if (tt == null)
                    {
                        pl.Add(tt = new Data(phase, lie));
                    }
                    tt.Tests.Add(et);
                }
                if (!sTestMap.TryGetValue(phase, out var tks))
                {
                    sTestMap[phase] = tks = new List<ETest>();
                }
                if (!tks.Contains(et))
                {
                    tks.Add(et);
                }
            }
            internal List<ETest> GetTests(EBPhase phase)
            {
                if (!sTestMap.TryGetValue(phase, out var tks))
                {
                    return sTestEmpty;
                }
                return tks;
            }
            internal List<Data> GetTestsAndLies(EBPhase phase)
            {
                if (!sTestLieMap.TryGetValue(phase, out var tg))
                {
                    tg = sTestLieEmpty;
                }
                return tg;
            }

            /// <summary>
            /// Each mode's planner is built on first use and reused afterwards.
            /// </summary>
            internal static Planner Robotic
            {
                get
                {
                    return _robotic ?? (_robotic = new Planner(true));
                }
            }
            internal static Planner Manual
            {
                get
                {
                    return _manual ?? (_manual = new Planner(false));
                }
            }
        }
    }
}
