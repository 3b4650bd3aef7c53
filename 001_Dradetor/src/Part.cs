/*
 * Models a part document with material, sheet, bend and size attributes and its per-machine
 * Tooling records, and decides which transitions the part allows. SetState wraps the base state
 * change. It clears tooling results when a saved part goes to S.Part or S.Unbendable without any
 * ToolingArguments, or, when ToolingArguments name machines, deletes outputs and resets only those
 * machines' toolings, and then saves. MergeTooling folds a legacy part's tooling into this one and
 * fires an update event, and ToolingArg carries the machine selection into SetState.
 */
using EGrain = Flux.EGrain;
namespace Dradetor
{

    #region has attributes

    [Internal.Table(EProfile.Part)]
    public partial class Part : Document
    {
        #region NamedProperty

        [Nom(Str.RawMaterial)]
        public string RM
        {
            get => mRM;
            set { mRM = value; }
        }

        [Nom(Str.Material)]
        [Internal.Column(MaxLen = 64)]
        public string Material
        {
            get => mMaterial;
            set { mMaterial = value; }
        }

        [Nom(Str.Thickness), Length]
        public float Thickness
        {
            get => mThickness;
            set { mThickness = value; }
        }

        [Nom(Str.DwgMaterial)]
        [Internal.Column(MaxLen = 128)]
        public string DwgMaterial
        {
            get => mDwgMaterial;
            set { mDwgMaterial = value; }
        }

        [Nom(Str.Rolling), AuDefault(EGrain.None)]
        public EGrain Grain
        {
            get => mGrain;
            set { mGrain = value; }
        }

        [Nom(Str.ToolingStatus), AuDefault(0), ToolingStatus]
        public long ToolingStatus
        {
            get => mToolingStatus;
            set { mToolingStatus = value; }
        }

        [Nom(Str.Weight), Weight]
        public float Weight
        {
            get => mWeight;
            set { mWeight = value; }
        }

        [Nom(Str.BendCount)]
        public int BendCount
        {
            get => mBendCount;
            set { mBendCount = value; }
        }

        [Nom(Str.BendLength), Length]
        public float BendLength
        {
            get => mBendLength;
            set { mBendLength = value; }
        }

        [Nom(Str.LongestBend), Length]
        public float LongestBend
        {
            get => mLongestBend;
            set { mLongestBend = value; }
        }

        [Nom(Str.FlatSize), FlatSize]
        [Internal.Column(ECol.Composite)]
        public Size2 Size2D
        {
            get => mSize2D;
            set { mSize2D = value; }
        }

        [Nom(Str.ModelSize), ModelSize]
        [Internal.Column(ECol.Composite)]
        public Size3 Size3D
        {
            get => mSize3D;
            set { mSize3D = value; }
        }

        [Nom(Str.Feasible), YesNo]
        public bool Feasible
        {
            get => mFeasible;
            set { mFeasible = value; }
        }

        [Nom(Str.FormCount), AuDefault((int)0)]
        public int FormCount
        {
            get => mFormCount;
            set { mFormCount = value; }
        }

        [DStamp]
        public short LastUsed
        {
            get => mLastUsed;
            set { mLastUsed = value; }
        }

        [Internal.Column(ECol.Skip)]
        public string CADPath
        {
            get => mCADPath;
            set { mCADPath = value; }
        }

        [Internal.Column(ECol.Skip)]
        public string CADHash
        {
            get => mCADHash;
            set { mCADHash = value; }
        }

        [Nom(Str.Customer), Customer]
        public string Customer
        {
            get => mCustomer;
            set { mCustomer = value; }
        }

        [Nom(Str.CanTwinline), AuDefault(false)]
        public bool CanTwinline
        {
            get => mCanTwinline;
            set { mCanTwinline = value; }
        }

        [Nom(Str.LegacyPart), AuDefault(false)]
        public bool LegacyPart;

        #endregion
        #region List<> props
        /// <summary>
        /// The three lists start empty and can only be replaced from inside the class; callers
        /// change their contents instead.
        /// </summary>
        public List<Tooling> Toolings { get => mToolings; private set { mToolings = value; } }
        public List<Garnish> Garnishes { get => mGarnishes; private set { mGarnishes = value; } }
        public List<ToolingArg> ToolingArguments { get => mToolingArgs; private set { mToolingArgs = value; } }
        #endregion
        #region backing props
        private string mMaterial = "", mRM;
        private float mThickness;
        private string mCADPath = "";
        private string mDwgMaterial;
        private EGrain mGrain;
        private List<Tooling> mToolings = [];
        private List<Garnish> mGarnishes = [];
        private List<ToolingArg> mToolingArgs = [];
        private long mToolingStatus;
        private float mWeight;
        private int mBendCount;
        private float mBendLength;
        private float mLongestBend;
        private Size2 mSize2D;
        private Size3 mSize3D;
        private bool mFeasible;
        private int mFormCount;
        private short mLastUsed;
        private string mCADHash;
        private string mCustomer = "";
        private bool mCanTwinline;
        #endregion
        #endregion
        /// <summary>
        /// forced can only hold when ToolingArguments is empty, so the forced branch and the
        /// per-machine branch never both run in one call.
        /// </summary>
        public override bool SetState(S to, E error = E.Undef, S from = (S)(-1))
        {
            var oldstatus = ToolingStatus;
            var oldeng = Feasible;

            //late-onset inconsistency guard
            var forced = ((int)ID > 0 && ((int)to == (int)S.Part || (int)to == (int)S.Unbendable))
                           && ToolingArguments.Count == 0;
            // ToolingStatus and Feasible are cleared before the base call, so the state change is
            // made with them already reset.
            if (forced)
            {
                ToolingStatus = 0;
                Feasible = false;
            }

            // On failure both fields are restored from the copies taken above, whether or not they
            // were cleared, and nothing is saved.
            if (!base.SetState(to, error, from))
            {
                ToolingStatus = oldstatus;
                Feasible = oldeng;
                return false;
            }

            // After a forced change all outputs are deleted and every tooling is reset.
            // User-suppressed toolings keep their state and error, and the rest go to state 0 with
            // EOps.Suppressed as the error.
            if (forced)
            {
                PEngine.DeleteOutputs(this);
                Toolings.ForEach(x =>
                {
                    var sup = PartUtils.IsUserSuppressed(x);
                    var (s, e) = (sup ? x.StateID : (S)0, sup ? x.ErrorCode : EOps.Suppressed);
                    x.Reset(s, e);
                });
            }

            // With machine arguments only the matching toolings are touched. For example,
            // arguments for machine 7 and toolings for machines 3 and 7 delete outputs and reset
            // only the machine 7 tooling.
            var toupdate = Toolings;
            if (ToolingArguments.Count > 0)
            {
                toupdate = [.. Toolings.Where(t => ToolingArguments.Any(a => a.MachineID == t.MachineID))];
                toupdate.ForEach(t =>
                {
                    // The temporary flag NoDeleteToolingOutputs keeps the outputs but still resets
                    // the tooling. Cut machines use the cut settings, and any other machine uses
                    // the bend settings.
                    if (!GetTmp(ETmpFlag.NoDeleteToolingOutputs))
                    {
                        if (Machine.Get(t.MachineID) is CutMachine)
                            PEngine.DeleteOutput(this, t, PX.Settings.Cut);
                        else
                            PEngine.DeleteOutput(this, t, PX.Settings.Bend);
                    }
                    var sup = PartUtils.IsUserSuppressed(t);
                    var (s, e) = (sup ? t.StateID : (S)0, sup ? t.ErrorCode : EOps.Suppressed);
                    t.Reset(s, e);
                });
            }

            // The part is saved only on success, after any tooling resets.
            DB.Save(this);
            return true;
        }
        /// <summary>
        /// Each check below returns false early; a case that passes still needs the base class to
        /// allow the transition.
        /// </summary>
        public override bool CanApplyTransition(TArgs args)
        {
            switch (args.TId)
            {
                // Rename needs the part not to be checked out and needs DB_Admin permission.
                case T.Rename:
                    if (CheckedOut)
                        return false;
                    if (!Vault.CheckPermissions(EPermit.DB_Admin))
                        return false;
                    break; 

                // Both need DB_Write. Checkout also needs a nonzero 3D or 2D size, while delete
                // does not.
                case T.Delete:
                case T.Checkout:
                    if (!Vault.CheckPermissions(EPermit.DB_Write))
                        return false;
                    if (args.TId != T.Delete && Size3D.IsZero && Size2D.IsZero)
                        return false;
                    break;

                case T.View:
                    if (Size3D.IsZero && Size2D.IsZero)
                        return false;
                    break;

                // These two transition codes need DB.CanReadWrite(this, false) to pass.
                case (T)30:
                case (T)31:
                    if (!DB.CanReadWrite(this, false))
                        return false;
                    break;
            }
            return base.CanApplyTransition(args);
        }
        public override string ToString() => base.ToString();

        /// <summary>
        /// Returns false without changes when CanMergeTooling rejects the legacy part. The legacy
        /// part's first tooling decides the machine, and status bits are combined with OR, so a bit
        /// set on either part stays set.
        /// </summary>
        internal bool MergeTooling(Part legacy, bool replaceExisting)
        {
            if (!CanMergeTooling(legacy, replaceExisting))
                return false;

            ToolingStatus |= legacy.ToolingStatus;
            var macid = legacy.Toolings[0].MachineID;
            var ixa = Toolings.IndexOf(x => x.MachineID == macid);
            // With no tooling yet for that machine, all legacy toolings are appended; otherwise
            // only the first legacy tooling replaces the existing one at the same index.
            if (ixa < 0)
            {
                //case a
                Toolings.AddRange(legacy.Toolings);
            }
            else
            {
                //case b - the legacy one has updated user edits. those should be propagated over
                var ta = Toolings[ixa];

                //these extra tables may end up with duplicates (and btw they are the only tables in the database that the pk is not ID)
                if (ta is CutTooling cta && !cta.UsedTools.IsBlank())
                {
                    DB.Exec("DELETE FROM UsedTools WHERE DocID={0} AND MachineID={1}", ID, macid);
                }
                else if (ta is BendTooling bta && !bta.Mounts.IsBlank())
                {
                    DB.Exec("DELETE FROM BendMounts WHERE DocID={0} AND MachineID={1}", ID, macid);
                }

                // The incoming tooling takes the replaced tooling's ID, so it carries the existing
                // identity into the save below.
                legacy.Toolings[0].ID = ta.ID;
                Toolings[ixa] = legacy.Toolings[0];
            }


            // Attachments not yet saved are copied from the legacy part, except any whose Url
            // equals this part's FX url.
            var fxurl = PartUtils.FXUrl(this);
            CopyUnsavedAttachments(legacy, a => a.Url != fxurl);
                        
            // The update event is fired only after the save.
            DB.Save(this);
            DB.FireEvent(ProfileID, ID, Dradetor.Net.EventOp.Update);
            return true;
        }
    }

    #region attributetypes
    /// <summary>
    /// Created with a machine ID, which can't be changed from outside the class afterwards.
    /// </summary>
    public class ToolingArg : Bag//(hack) used for SetState
    {
        public ToolingArg() { }
        public ToolingArg(int id) => MachineID = id;
        public int MachineID { get => mMachineID; private set => mMachineID = value; }
        private int mMachineID;
        /// <summary>The bend diagram (bend sequence) given for the machine; empty when none is.</summary>
        public string Diagram;
    }
    #endregion
}
