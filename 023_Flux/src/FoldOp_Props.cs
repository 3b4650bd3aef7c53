/*
 * Holds the property surface of the fold operation: flag-backed switches stored as bits in mFlags
 * through Get and Set, lazily computed values that use NaN, Empty or null as their unset marker,
 * and geometry derived from the op's zero and one pose sheets and its section's grip plane.
 * Setters that change behaviour push the change outward by dirtying status and cache bits, firing
 * property notifications, marking the tech's code dirty or dropping the cached sim and crash JMs.
 * Neighbouring ops are reached by using SeqNo as an index into the tech's op list, so SeqNo must
 * track the op's position. Several values read earlier sections or the previous op, so those must
 * be set up first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;



using Size2     = System.Drawing.Size;
using DashStyle = System.Drawing.Drawing2D.DashStyle;
using DashCap   = System.Drawing.Drawing2D.DashCap;

namespace Flux
{
    partial class FoldOp
    {
        /// <summary>
        /// Bound in the side view for the moving entities on the MC
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Bound3 MCSideBound1
        {
            get
            {
                // The cache is filled only while it is empty, so when no entity qualifies, the
                // empty result is recomputed on every read. An entity counts if its bound in the
                // one pose sheet reaches above Y 0.1 or IsMoving reports it. Indexes into EntFlags
                // and OnePoseSheet.Entries are assumed to refer to the same entity.
                if (_mcSideBound1.IsEmpty)
                {
                    for (int i=0; i<EntFlags.Length; ++i)
                    {
                        Bound3 b = OnePoseSheet.Entries[i].Bound;
                        if (b.YMax > 0.1 || IsMoving(i))
                        {
                            _mcSideBound1.Union(b);
                        }
                    }
                }
                return _mcSideBound1;
            }
        }

        /// <summary>
        /// Bound including the whole die block but not front or back fingers
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Bound3 MCSideBound0
        {
            get
            {
                // Uses the same selection as MCSideBound1, but measures the bounds in the zero
                // pose sheet and caches them in a separate field.
                if (_mcSideBound0.IsEmpty)
                {
                    for (int i=0; i<EntFlags.Length; ++i)
                    {
                        Bound3 b = ZeroPoseSheet.Entries[i].Bound;
                        if (b.YMax > 0.1 || IsMoving(i))
                        {
                            _mcSideBound0.Union(b);
                        }
                    }
                }
                return _mcSideBound0;
            }
        }

        public Bound3 MovingBound0
        {
            get
            {
                // Nothing is cached here: each read unions the zero-pose bounds of the entities
                // IsMoving reports, starting from Empty, so the result is Empty when nothing
                // moves.
                Bound3 result = Bound3.Empty;
                for (int i=0; i<EntFlags.Length; ++i)
                {
                    if (IsMoving(i))
                    {
                        result.Union(ZeroPoseSheet.Entries[i].Bound);
                    }
                }
                return result;
            }
        }

        public double FlangeHeight
        {
            get
            {
                // NaN marks a value not yet computed. The first read stores the
                // ComputeFlangeHeight result, and later reads return it unchanged.
                if (mFlangeHeight.IsNaN())
                {
                    mFlangeHeight = ComputeFlangeHeight();
                }
                return mFlangeHeight;
            }
        }

        /// <summary>
        /// The flange height left after a 90 (or 45) deg drill bend step.
        /// </summary>
        public double AltFlangeHeight =>
            Flexes[0].FlangeHeights[IsBaseMoving ? 0 : 1];

        public double DistToPrevBend
        {
            get
            {
                // Computed lazily, with NaN as the unset marker. Zero is stored first, so an op
                // that is not a side branch, or that finds no earlier non-side-branch op, caches
                // 0.
                if (_distToPrevBend.IsNaN())
                {
                    _distToPrevBend = 0.0;
                    if (IsSideBranch)
                    {
                        PoseSheet zeroSheet = ZeroPoseSheet;
                        // Walks back from this op's position in its section to the nearest earlier
                        // op that is not a side branch. Only that op is measured against.
                        int index = mSection.Ops.IndexOf(this);
                        for (int i = index - 1; i >= 0; --i)
                        {
                            FoldOp otherOp = mSection.Ops[i];
                            if (!otherOp.IsSideBranch)
                            {
                                PoseSheet otherSheet = otherOp.ZeroPoseSheet;
                                E3Plane plane = mSection.GripPlane;
                                // The grip plane centre is mapped into MC coordinates through each
                                // op's zero pose of the grip plane, and the distance is the
                                // absolute Y difference. E.g. Y values of 120 and 95 give 25.
                                Point3 p1 = plane.CenterPoint * otherSheet[plane].XfmToMC;
                                Point3 p2 = plane.CenterPoint * zeroSheet[plane].XfmToMC;
                                _distToPrevBend = Math.Abs(p1.Y - p2.Y);
                                break;
                            }
                        }
                    }
                }
                return _distToPrevBend;
            }
        }

        public int FZIndex { get { return _fzIndex; } set { _fzIndex = value; }  }

        public IReadOnlyList<int> FZIndexPre { get { return _fzIndexPre; } }

        public IReadOnlyList<double> AnglePre { get { return _anglePre; } }

        /// <summary>
        /// CCW winding - HemGap units, e.g. th/2 of original bend angle.
        /// </summary>
        public Point2[] HeelHemPath
        {
            get => mHeelHemPath;
            set
            {
                // Assigning a path marks the tech's code dirty. Editing elements of the returned
                // array in place does not go through this setter, so code that mutates the array
                // sets CodeDirty itself, as HemWithENW300 does.
                mHeelHemPath = value;
                mTech.CodeDirty = true;
            }
        }

        public Point2 HemPointENW
        {
            get => mHemPointENW;
            set => mHemPointENW = value;    // don't set CodeDirty
        }

        /// <summary>
        /// Hemming Z coordinate
        /// </summary>
        public float ZHeelHem { get { return mZHeelHem; } set { mZHeelHem = value; } }

        /// <summary>
        /// Hemming Z coordinate
        /// </summary>
        public float ZHeelHemENW { get { return mZHeelHemENW; } set {  mZHeelHemENW = value; } }

        public bool IsSideBranch
        {
            get
            {
                // Once SideBranchChecked is set, later reads return the stored SideBranch bit
                // without recomputing. A section start is never a side branch. Otherwise the
                // result is true when the previous op's first flex is not moving according to
                // IsMoving2. When that flex is moving and this op uses the ZBW tool, the result is
                // taken from the previous op's own memoized value.
                if (!Get(EFlags.SideBranchChecked))
                {
                    mFlags |= EFlags.SideBranchChecked; // once is enough

                    // On FT1, all sections are true to MC so SideBranch isn't meaningful.
                    // On FT2, a side branch actually moves the Tech coords.

                    bool isSB = false;
                    if (!IsSectionStart)
                    {
                        var prevFlex = PrevOp.Flexes[0];

                        // When a section starts with a non-moving flex
                        // we need to look at another flex to tell whether
                        // the bends in this op are truly true.
                        // (Typical example is the 2nd 90 in a Z bend where we fold the arm
                        // with a previous op, so no TrueOn operation and P3 is not true.)

                        if (!IsMoving2(prevFlex))
                        {
                            isSB = true;
                        }
                        else
                        if (UsesZBWTool)
                        {
                            // Use previous op instead (or preceding).
                            isSB = PrevOp.IsSideBranch;
                        }
                    }

                    // Both branches write the SideBranch bit, so a stale bit left from an earlier
                    // flag state is overwritten.
                    if (isSB)
                    {
                        mFlags |= EFlags.SideBranch;
                    }
                    else
                    {
                        mFlags &= ~EFlags.SideBranch;
                    }
                }
                return Get(EFlags.SideBranch);
            }
        }

        /// <summary>
        /// The getter projects _flexes to their UIDs. The setter resolves each UID through the
        /// model and keeps only results that are E3Flex. Unknown or differently typed UIDs are
        /// therefore dropped, and the array can come out shorter than the input.
        /// </summary>
        [AuInclude]
        private int[] FlexUIDs
        {
            get
            {
                return _flexes.Select(a => a.UID).ToArray();
            }
            set
            {
                _flexes = value.Select(a => mTech.Model.GetByUID(a)).OfType<E3Flex>().ToArray();
            }
        }

        /// <summary>
        /// Gives the section's grip position in MC coordinates, transformed through this op's zero
        /// pose of the grip plane.
        /// </summary>
        public Point3 GripperPos => mSection.GripPosition * ZeroPoseSheet[mSection.GripPlane].XfmToMC;

        /// <summary>
        /// Returns twice the radius of the first flex's spine. The cast throws InvalidCastException
        /// if that spine is not an AirBendSpine.
        /// </summary>
        public double HemGap => 2 * ((AirBendSpine)_flexes[0].Spine).Radius;

        public bool HasCustomAirGap => Get(EFlags.CustomAirGap);

        /// <summary>
        /// If only a single flange is meant to be hemmed, this option lets the jaw be installed with
        /// the width needed to do the other.
        /// </summary>
        public bool HemWithWiderJaw
        {
            get => Get(EFlags.HemWithWiderJaw);
            set
            {
                // Everything below runs only when Set returns true. The sim and crash JMs are
                // marked dirty rather than dropped, and either may be null. Gaps are reset and the
                // view is redrawn after the status bits are dirtied.
                if (Set(EFlags.HemWithWiderJaw, value))
                {
                    _simJM?.Dirty();
                    _crashJM?.Dirty();
                    Dirty(EFStatus.UJawCrash | EFStatus.HornCrash | EFStatus.StepList);
                    PFire(EProp.HemWithWiderJaw);
                    ResetAllGaps();
                    mTech.Redraw(false);
                }
            }
        }

        public bool HemAtToe
        {
            get => Get(EFlags.HemAtToe);
            set
            {
                // When the flag changes, the upper jaw and ENW crash checks, the step list and the
                // generated code are all marked stale.
                if (Set(EFlags.HemAtToe, value))
                {
                    Dirty(EFStatus.UJawCrash | EFStatus.ENWCrash | EFStatus.StepList);
                    mTech.CodeDirty = true;
                }
            }
        }

        /// <summary>
        /// ENW300 is meant to be installed on the tech of the upper jaw (no add-on records)
        /// </summary>
        public bool HemWithENW300
        {
            get => Get(EFlags.HemWithENW300);
            set
            {
                if (Set(EFlags.HemWithENW300, value))
                {
                    mTech.ENWToolName = "ENW300";   // Comes first!
                    Dirty(EFStatus.UJawCrash | EFStatus.ENWCrash | EFStatus.AirHemming | EFStatus.StepList);
                    mTech.ToggleRotorHandling();
                    // HeelHemPath returns the field array itself, so the edits below change the
                    // stored path in place. The path needs at least six points, because indexes 1,
                    // 3, 4 and 5 are used.
                    Point2[] path = HeelHemPath;
                    // Swaps the corner formed by path[4].X and path[3].Y with the stored
                    // mHemPointENW, so toggling twice restores both. E.g. with path[3].Y = 10,
                    // path[4].X = 20 and a stored point of (5, 7), the result is path[3].Y = 7,
                    // path[4].X = 5 and a stored point of (20, 10).
                    Point2 newHemPointENW = Geo.P2(path[4].X, path[3].Y);    // remember for ENW300
                    // Points 1 and 5 are shifted by +dy when ENW300 is turned on and by -dy when
                    // it is turned off, so the two edits cancel over a round trip.
                    double dy = 109 + mTech.FMachine.ENWPlateHeight;
                    if (!value)
                    {
                        dy = -dy;
                    }
                    path[1] = path[1].MoveY(dy);
                    path[3] = path[3].WithY(mHemPointENW.Y);
                    path[4] = path[4].WithX(mHemPointENW.X);
                    path[5] = path[5].MoveY(dy);
                    mHemPointENW = newHemPointENW;
                    PFire(EProp.Hemming);
                    PFire(EProp.EnwTool);
                    mTech.CodeDirty = true;
                }
            }
        }

        public bool IsSmallZBend2
        {
            get => Get(EFlags.SmallZBend2);
            set => Set(EFlags.SmallZBend2, value);
        }

        public bool IsBaseMoving => Get(EFlags.BaseMoving);

        public bool IsDownFold
        {
            get => Get(EFlags.DownFold);
            set
            {
                // The cached ZBW height, the colliders and the ACB are cleared on every
                // assignment, even when the flag does not change.
                Set(EFlags.DownFold, value);
                _zbwHeight = float.NaN;
                _bladeCollider = null;
                _cframeCollider = null;
                mACB = null;
            }
        }

        /// <summary>
        /// Airbending the toe of the hem, flattening (ZBW Blade heel of flange), or heel hem (ANtools)
        /// </summary>
        public bool IsHem => Get(EFlags.Hem);

        /// <summary>
        /// Flattening or Heel Hem operation
        /// </summary>
        public bool NeedsFlattening => !IsRadiusBend && (IsHem || Angle > 2.3581944902) && !IsPreBend;

        /// <summary>
        /// A heel hem also requires a stored path of at least two points. With a null or one-point
        /// path, NeedsFlattening alone holds.
        /// </summary>
        public bool IsHeelHem => NeedsFlattening && mHeelHemPath != null && mHeelHemPath.Length > 1;

        /// <summary>
        /// If so, sequence is starting on the second side.
        /// UI can dirty this and let the auto-recalc finish the initialization.
        /// </summary>
        public bool IsProcessCSFlipped
        {
            get { return Get(EFlags.FlipCS); }
            set
            {
                Set(EFlags.FlipCS, value);
                // Marks ProcessCS dirty on every assignment, without checking for a change.
                Dirty(EFDirty.ProcessCS);
            }
        }

        public bool IsSectionStart
        {
            get { return Get(EFlags.SectionStart); }
            set
            {
                Set(EFlags.SectionStart, value);
            }
        }

        public bool NeedsGauging
        {
            // Gauging happens at a section start on non-rotary techs. On rotary techs it happens
            // only if the section recenters.
            get => IsSectionStart && (!mTech.Rotary || Section.DoRecenter);
        }

        public bool IsRadiusBend
        {
            get { return Get(EFlags.RadiusBend); }
            set
            {
                Set(EFlags.RadiusBend, value);
            }
        }

        public bool IsSectionEnd
        {
            get { return Get(EFlags.SectionEnd); }
            set
            {
                Set(EFlags.SectionEnd, value);
            }
        }

        public bool IsSkipped
        {
            get => Get(EFlags.Skip);
            set
            {
                // Every assignment, changed or not, dirties ProcessCS and the pose sheets and
                // resets the tech's PartSize to Empty.
                Set(EFlags.Skip, value);
                Dirty(EFDirty.ProcessCS | EFDirty.PoseSheet);
                mTech.PartSize = Size2.Empty;
            }
        }
        /// <summary>
        /// This is a property mostly within SimRun -- it indicates the current operation is, indeed, a split-part operation.
        /// But the JM decides, to use two phases in the operation... and this leads to a rendering crash.
        /// So, we need to use that information.
        /// </summary>
        public bool IsTwoPhaseFold
        {
            get { return Get(EFlags.TwoPhaseFold); }
            set
            {
                Set(EFlags.TwoPhaseFold, value);
            }
        }

        /// <summary>
        /// TwoStep using blade instead of xfeed.  If xfeeder moves before/after folding,
        /// TwoStepUsingXFeed is used.  Blade-only moves are 2-phase but xfeed is the same
        /// in phase 1 and 2.
        /// </summary>
        public bool IsTwoBladeFold
        {
            get => IsTwoPhaseFold && !TwoStepUsingXFeed;
        }

        /// <summary>
        /// JawSpan values are the body thickness and space in mm, from the right with cut tools and from the left with TRIPLEX ENWs,
        /// in which case the Machine which determines values based on part thickness and length based on the routed composition.
        /// </summary>
        public DRange JawSpan
        {
            get
            {
                // Composition entries are summed by sign: negative entries go into space0, so
                // space0 is never positive, and zero or positive entries go into body. E.g. {-20,
                // 50, 30} gives space0 = -20 and body = 80.
                double space0 = 0;
                double body = 0;
                double tableShift = mTech.TableShift - 82.5; // From the right jaw edge to the centerline of the machine
                int[] comps = UsesENWTool ? Tech.ENWComposition : JawComposition;
                foreach (int comp in comps)
                {
                    if (comp < 0)
                    {
                        space0 += comp;
                    }
                    else
                    {
                        body += comp;
                    }
                }

                if (UsesENWTool)
                {
                    // With both ENW gaps at zero, an unpinned ENW uses a span centred on ENWOffset
                    // with half width (80 - (-20)) / 2 = 50, giving -50..50 before the shift. A
                    // pinned ENW uses -20..80 shifted by tableShift.
                    if (mTech.ENWLeftGap.IsZero() && mTech.ENWRightGap.IsZero())
                    {
                        double eight = (body - space0) / 2;
                        return mTech.FMachine.ENWUnpinned
                            ? new DRange(-eight, +eight).Translated(mTech.ENWOffset)
                            : new DRange(space0, body).Translated(tableShift);
                    }
                    else
                    {
                        // With gaps, the left part space0..0 is shifted further left by ENWLeftGap
                        // and the right part 0..body further right by ENWRightGap. An unpinned ENW
                        // drops the table shift. A side with no composition stays Empty before the
                        // two parts are added.
                        if (mTech.FMachine.ENWUnpinned)
                        {
                            tableShift = 0;
                        }
                        DRange joinedSpan = DRange.Empty;
                        DRange joinedSpan2 = DRange.Empty;
                        if (space0 < 0)
                        {
                            DRange compSpan = new DRange(space0, 0);
                            joinedSpan = compSpan.Translated(tableShift - mTech.ENWLeftGap);
                        }
                        if (body > 0)
                        {
                            DRange compSpan2 = new DRange(0, body);
                            joinedSpan2 = compSpan2.Translated(tableShift + mTech.ENWRightGap);
                        }
                        return (joinedSpan + joinedSpan2);
                    }
                }
                // For centred jaws without ENW, the span is symmetric about -FZ23Offset, with the
                // same half width, if this op or any earlier op uses NewCore. Otherwise
                // space0..body is shifted by UpperJawShift minus the edge offset.
                if (Tech.FMachine.CenteredJaw)
                {
                    double sixteenth;
                    if (NewCore || mTech.Ops.Before(this).Any(a => a.NewCore))   // jaw is narrow for both sides
                    {
                        sixteenth = (body - space0) / 2;
                        return new DRange(-sixteenth, +sixteenth).Translated(-FZ23Offset);
                    }
                    else // XJR-4 rotary, centered on the machine's centerline at X=500
                    {
                        DRange jawSpan = new DRange(space0, body);
                        return jawSpan.Translated(Tech.UpperJawShift - 82.5);
                    }
                }

                // A fixed jaw uses space0..body shifted by the table shift minus the same edge
                // offset.
                DRange fixedJawSpan = new DRange(space0, body);
                return fixedJawSpan.Translated(Tech.TableShift - 82.5);
            }
        }

        public Point3 MappingPt
        {
            get => mMappingPt;
            set
            {
                // Assigning an equal point returns at once, so no caches move and Mapping is not
                // fired.
                if (mMappingPt.EQ(value)) return;
                // The cached bounds and ZBW edges are moved by the same delta instead of being
                // recomputed. Edges that are NaN stay NaN, so unset values remain unset.
                Vector3 delta = value - mMappingPt;

                // all of our bound caches need to shift!
                if (!_flatBoundNearMC.IsEmpty)
                {
                    _flatBoundNearMC += delta;
                }
                if (!_foldedBound.IsEmpty)
                {
                    _foldedBound += delta;
                }
                if (!mZBWLeft.IsNaN())
                {
                    mZBWLeft += (float)delta.X;
                }
                if (!mZBWRight.IsNaN())
                {
                    mZBWRight += (float)delta.X;
                }

                // -1 resets the cached off-centre value. Dirty and PFire are skipped while mTech
                // is null.
                _offCenter = -1;
                mMappingPt = value;
                if (mTech != null)
                {
                    Dirty(EFDirty.ProcessCS);
                    PFire(EProp.Mapping);
                }
            }
        }

        /// <summary>
        /// For XJ46 collision control: In A-Yaw folds, how far the tooling should shift down
        /// be effective flange end at 1-phase start
        /// </summary>
        public double YShiftForCrash
        {
            get
            {
                // Only spine radii below 0.9 produce a shift; larger radii cache 0. Below 90
                // degrees the shift is 0.9 - r. From 90 degrees up it is divided by tan((π -
                // a)/2), with a capped at 135 degrees. E.g. for r = 0.5, tan 45° = 1 gives 0.4 at
                // 90 degrees, matching the lower branch, and tan 22.5° ≈ 0.414 gives about 0.97 at
                // 135 degrees.
                if (_yShiftForCrash.IsNaN())
                {
                    _yShiftForCrash = 0;
                    E3Flex f1 = Flexes[0];
                    double p1 = f1.Spine.Radius;
                    if (p1 < 0.9)
                    {
                        double a = f1.Spine.Angle;
                        if (a < Math.PI / 2)
                        {
                            _yShiftForCrash = 0.9 - p1;
                        }
                        else
                        {
                            a = Math.Min(f1.Spine.Angle, 135.D2R());   // limit the distance beyond what's reasonable (because overbends go to 360)
                            _yShiftForCrash = (0.9 - p1) / Math.Tan((Math.PI - a) / 2);
                        }
                    }
                }
                return _yShiftForCrash;
            }
        }

        public bool NeedsGripInForFolding
        {
            get
            {
                // Grip-in is needed unless all of these hold: the op starts a section, there is no
                // gripper-out after gauging, the gauging jaw-open length is zero, and the tech is
                // not rotary. Each failed condition returns true early.
                if (!IsSectionStart)
                {
                    return true;
                }
                if (!Section.GripperOutAfterGauging.IsZero())
                {
                    return true;
                }
                double jawOpenLength, bladeTravel, maybeKB40Travel;
                Section.GetGaugingData(out jawOpenLength, out bladeTravel, out maybeKB40Travel);
                if (!jawOpenLength.IsZero())
                {
                    return true;
                }
                if (mTech.Rotary)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Turn on the new jaw package design, including jaw package, or ZBW installed..
        /// </summary>
        public bool NewCore
        {
            get => Get(EFlags.NewCore);
            set
            {
                // Both cached JMs are dropped only when Set returns true, so assigning the same
                // value again keeps them.
                if (Set(EFlags.NewCore, value))
                {
                    _crashJM = _simJM = null;
                }
            }
        }

        public bool NeedsJoinedBlades
        {
            get
            {
                // Carriers 0 and 1 serve up folds, and carriers 2 and 3 serve down folds. Both
                // carriers of the pair must be installed and forward before any span length is
                // compared.
                ZBWCarrier[] carriers = mTech.ZBWCarriers;
                int left = 0, right = 1;
                if (IsDownFold)
                {
                    left = 2;
                    right = 3;
                }
                if (!carriers[left].Installed || !carriers[right].Installed)
                {
                    return false;
                }
                if (!carriers[left].Forward || !carriers[right].Forward)
                {
                    return false;
                }
                double maxLen = Math.Max(carriers[left].Length, carriers[right].Length) + 19;   // adding R2 hsg length
                // Joined blades are needed when any X span exceeds the longer carrier plus 19.
                // E.g. with carriers of 400 and 300, any span over 419 needs joining.
                return XSpans.Any(sp => sp.Length > maxLen);
            }
        }

        PoseSheet _onePoseSheet;
        /// <summary>
        /// Created on first read from the tech, using this op's SeqNo and 1, then reused on later
        /// reads.
        /// </summary>
        public PoseSheet OnePoseSheet => _onePoseSheet ?? (_onePoseSheet = Tech.CreatePoseSheet(SeqNo, 1));

        /// <summary>
        /// When the hemmed flange isn't the same length as the longest flange.
        /// Op 0 (1st bend) and previous section both need to cooperate.
        /// </summary>
        public bool NeedsSplitJaw
        {
            get => Get(EFlags.SplitJaw);
            set
            {
                // An equal value returns early, so the dirty propagation below runs only on a real
                // change.
                if (value == NeedsSplitJaw)
                {
                    return;
                }
                Set(EFlags.SplitJaw, value);
                Dirty(EFStatus.StepList, EFDirty.JawComposition);
                // When this op ends its section, the following op's step list is also dirtied. If
                // this is the tech's last op, the call wraps around to op 0.
                if (IsSectionEnd)
                {
                    FoldOp next = NextOp ?? mTech.Ops[0];
                    next.Dirty(EFStatus.StepList);
                }
            }
        }

        /// <summary>
        /// Neighbours are found by using SeqNo as an index into Tech.Ops, so SeqNo must match the
        /// op's position. The result is null at either end of the list or when there is no tech.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FoldOp NextOp => Tech?.Ops == null || SeqNo == Tech.Ops.Count - 1 ? null : Tech.Ops[SeqNo + 1];

        /// <summary>
        /// Explicit Pressure 86 Multiplier indication.
        /// If unset, this value is calculated based on heuristics.
        /// </summary>
        public bool? PressureMultiplier
        {
            get
            {
                // Two flags encode three states, and P86No is checked first. The setter clears
                // both flags before setting at most one, so it never leaves both set.
                if (Get(EFlags.P86No))
                {
                    return false;
                }
                if (Get(EFlags.P86Yes))
                {
                    return true;
                }
                return null;
            }
            set
            {
                mFlags &= ~(EFlags.P86No | EFlags.P86Yes);
                if (value.HasValue)
                {
                    if (value.Value)
                    {
                        mFlags |= EFlags.P86Yes;
                    }
                    else
                    {
                        mFlags |= EFlags.P86No;
                    }
                }
                // Each assignment marks the code dirty, even when the value is unchanged.
                mTech.CodeDirty = true;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FoldOp PrevOp => Tech?.Ops == null || SeqNo == 0 ? null : Tech.Ops[SeqNo - 1];

        public float DYBeforeENWInsert
        {
            get
            {
                // NaN marks an unset value. Zero is stored before the early return, so an op that
                // is first in the tech or first in its section caches 0.
                if (float.IsNaN(mDYBeforeENW))
                {
                    mDYBeforeENW = 0;

                    if (PrevOp == null || PrevOp.Section != Section)
                    {
                        return 0;
                    }

                    // Both flange extents are measured in the previous op's one pose sheet. Only
                    // deforming or moving non-shim entities whose bound reaches Z 10 are counted.
                    PoseSheet ptPoses = PrevOp.OnePoseSheet;

                    // uFlange is the highest YMax among those entities in the final op of each
                    // earlier section that Opposing reports. It stays at -9999 when none qualify.
                    double uFlange = -9999;
                    foreach (var section in mTech.Sections)
                    {
                        if (section == mSection) break;

                        if (section.Opposing(mSection))
                        {
                            var flags = section.Ops.Final().EntFlags;
                            for (int i = 0; i < flags.Length; ++i)
                            {
                                EntFlag flag = flags[i];
                                if ((flag & (EntFlag.Deforming | EntFlag.Moving)) != 0 && (flag & EntFlag.Shim) == 0)
                                {
                                    Bound3 b = ptPoses.Entries[i].Bound;
                                    if (b.ZMax >= 10)
                                    {
                                        uFlange = Math.Max(uFlange, b.YMax);
                                    }
                                }
                            }
                        }
                    }

                    // lFlange is the lowest YMin among this op's qualifying entities. It stays at
                    // 9999 when none qualify.
                    double lFlange = 9999;
                    var entFlags = EntFlags;
                    for (int i = 0; i < entFlags.Length; ++i)
                    {
                        EntFlag ef = entFlags[i];
                        if ((ef & (EntFlag.Deforming | EntFlag.Moving)) != 0 && (ef & EntFlag.Shim) == 0)
                        {
                            Bound3 b = ptPoses.Entries[i].Bound;
                            if (b.ZMax >= 10)
                            {
                                lFlange = Math.Min(lFlange, b.YMin);
                            }
                        }
                    }

                    // E.g. lFlange = -40, uFlange = -60 and JawYDepth = 10 give depth 10, which is
                    // above 5. With both flanges found, min(10 / 2, 10) = 5 and the value is
                    // round(40 + 5) = 45. Without an opposing flange the value is round(-lFlange +
                    // 5). If lFlange is not below -1, the value stays 0.
                    double depth = lFlange - uFlange - mTech.FMachine.JawYDepth;
                    if (depth > 5)
                    {
                        if ((lFlange < -1) && (uFlange > -9998))
                        {
                            depth = Math.Min(depth / 2, 10);
                            mDYBeforeENW = (float)(-lFlange + depth).Round();
                        }
                        else if (lFlange < -1)
                        {
                            mDYBeforeENW = (float)(-lFlange + 5).Round();
                        }
                    }
                }

                return mDYBeforeENW;
            }
            set
            {
                // An explicit value replaces the lazy result until the field is set to NaN again.
                // Blade crash and step list status are dirtied.
                mDYBeforeENW = value;
                Dirty(EFStatus.BladeCrash | EFStatus.StepList);
            }
        }

        /// <summary>
        /// Tries the minimum push-in before the ENW insert and keeps it only if it clears the blade crash.
        /// </summary>
        public void SetPushInBeforeENWInsert()
        {
            if (!ErrBladeCrash || !UsesENWTool)
            {
                return;
            }

            // Only a blade crash in the jaw-open-for-ENW-in or ENW-engage phase is handled.
            // Because && binds tighter than ||, a null pair or any other phase returns here.
            var pair = GetCrashPhase(ECrashTest.BladePart, true);
            if (pair == null || pair.Item1 != EFPhase.JawOpenForENWIn && pair.Item1 != EFPhase.EngageENW)
            {
                return;
            }
            // The field is read directly, so it can be NaN. NaN fails the > 30 test and is put
            // back if the attempt fails, which lets the getter recompute later.
            float oldValue = mDYBeforeENW;
            if (oldValue > 30)
            {
                return; // not appliable
            }

            // 30 is tried through the property so that the blade crash status is dirtied. If
            // ErrBladeCrash still reports a crash, the previous value is restored the same way.
            DYBeforeENWInsert = 30;  // minimum
            if (ErrBladeCrash)
            {
                DYBeforeENWInsert = oldValue;
            }
        }

        public E3Thick[] SideWallEnts
        {
            get
            {
                // The HashSet keeps each entity only once, even when several sections flag it.
                var created = new HashSet<E3Thick>();

                // Anything folded is bad
                foreach (var section in mTech.Sections)
                {
                    // Only sections before this one count. Each non-opposing section contributes
                    // every entity its last op marks as deforming, moving or moved.
                    if (section == mSection) break;
                    if (!section.Opposing(mSection))
                    {
                        var flags = section.Ops.Last().EntFlags;
                        for (int i = 0; i < flags.Length; ++i)
                        {
                            if ((flags[i] & (EntFlag.Deforming | EntFlag.Moving | EntFlag.Moved)) != 0)
                            {
                                created.Add(mTech.Ents[i]);
                            }
                        }
                    }
                }

                // Anything on the MC side is bad.  (Handling pulled up nearly to sidewalls.)
                var entFlags = EntFlags;
                var zPoses = ZeroPoseSheet;
                // Non-flex entities that this op has moved also count when their zero-pose bound
                // reaches Y 0 or above. entFlags is indexed by the tech's entity index.
                for (int i = 0; i < mTech.Ents.Length; ++i)
                {
                    var ent = mTech.Ents[i];
                    if (!(ent is E3Flex))
                    {
                        if ((entFlags[i] & EntFlag.Moved) != 0)
                        {
                            if (zPoses[i].Bound.YMax >= 0)
                            {
                                created.Add(ent);
                            }
                        }
                    }
                }

                return created.ToArray();
            }
        }

        public bool RecenterAfter
        {
            get => Get(EFlags.RecenterAfter);
            set
            {
                // On a change, the listed crash statuses and the step list are all marked dirty.
                if (Set(EFlags.RecenterAfter, value))
                {
                    Dirty(EFStatus.PartPartCrash
                        | EFStatus.UJawCrash
                        | EFStatus.LJawCrash
                        | EFStatus.BladeCrash
                        | EFStatus.BGCrash
                        | EFStatus.FGCrash
                        | EFStatus.ENWCrash
                        | EFStatus.ENWPlateCrash
                        | EFStatus.ZBWBladeCrash
                        | EFStatus.TableCrash
                        | EFStatus.CFrameCrash
                        | EFStatus.ZBWFrameCrash
                        | EFStatus.ZBWGaugingCrash
                        | EFStatus.HornCrash
                        | EFStatus.ENWCrashOverbend
                        | EFStatus.ENWPlateCrashOverbend
                        | EFStatus.UJawCrashOverbend
                        | EFStatus.LJawCrashOverbend
                        | EFStatus.GripperCrash
                        | EFStatus.GripLJCrash
                        | EFStatus.GripUJCrash
                        | EFStatus.GripENWCrash
                        | EFStatus.RotorCrash
                        | EFStatus.RFrameCrash
                        | EFStatus.StepList);
                }
            }
        }

        #region SidewallBoundAfterPushIn

        Bound3 SidewallBoundAfterPushIn
        {
            get
            {
                // Computed on first read from the bounds of non-flex side-wall entities that reach
                // above Y 2.5. The bounds come from the next op's zero pose sheet, or, for the
                // section's last op, from this op's one pose sheet shifted in Y by PushInAtEnd +
                // 5. When nothing qualifies the fixed fallback bound is stored, so the cache is
                // never left empty and is not recomputed.
                if (_sidewallBoundAfterPushIn.IsEmpty)
                {
                    var ents = SideWallEnts;
                    if (ents.Length == 0)
                    {
                        _sidewallBoundAfterPushIn = new Bound3(0, -1, 0, 1, 0, 1);
                    }
                    else
                    {
                        IList<FoldOp> ops = mSection.Ops;
                        FoldOp op1 = this;
                        int index = ops.IndexOf(this);
                        if (index < ops.Count - 1)
                        {
                            op1 = ops[index + 1];
                        }
                        PoseSheet poses = ReferenceEquals(op1, this) ? OnePoseSheet : op1.ZeroPoseSheet;
                        Vector3 delta = ReferenceEquals(op1, this)
                            ? Geo.V3(0, mSection.PushInAtEnd + 5, 0)
                            : Vector3.Zero;
                        foreach (var ent in ents)
                        {
                            if (!(ent is E3Flex))
                            {
                                Bound3 b1 = poses[ent].Bound + delta;   // since we measure in the "zero" sheeet unless this is the last op in the section.
                                if (b1.YMax > 2.5)
                                {
                                    _sidewallBoundAfterPushIn.Union(b1);
                                }
                            }
                        }
                    }
                    if (_sidewallBoundAfterPushIn.IsEmpty)
                    {
                        _sidewallBoundAfterPushIn = new Bound3(0, -1, 0, 1, 0, 1);
                    }
                }
                return _sidewallBoundAfterPushIn;
            }
        }

        #endregion

        public double Radius => _flexes[0].Spine.Radius;

        public bool ReduceJawLiftAfterBend
        {
            set
            {
                // Writes the same TwoPhaseXFeed flag that TwoStepUsingXFeed reads, and dirties the
                // jaw, ENW and step-list statuses on every assignment.
                Set(EFlags.TwoPhaseXFeed, value);
                Dirty(EFStatus.UJawCrash
                    | EFStatus.ENWCrash
                    | EFStatus.StepList);
            }
        }

        /// <summary>
        /// A new FoldOpSettings is built on each read.
        /// </summary>
        public FoldOpSettings Settings => new FoldOpSettings(this);

        public FoldSection Section
        {
            get => mSection;
            set
            {
                // An op may be attached to a section or detached from one, but moving it directly
                // between two sections throws.
                if (mSection != null && value != null)
                {
                    throw new InvalidOperationException("An op cannot be moved to another section.");
                }
                mSection = value;
                // BaseMoving follows whether this op is windward of the grip plane, and it is
                // cleared when the op is detached.
                if (mSection != null && IsWindward(mSection.GripPlane))
                {
                    mFlags |= EFlags.BaseMoving;
                }
                else
                {
                    mFlags &= ~EFlags.BaseMoving;
                }
                // Only detaching dirties the section status and caches. Every assignment clears
                // the entity flags so they are rebuilt for the new section.
                if (value == null)
                {
                    Dirty(EFStatus.Section, EFDirty.MiscCache | EFDirty.XSpan | EFDirty.PhaseList | EFDirty.ProcessCS | EFDirty.PoseSheet);
                }
                mEntFlags = null;
            }
        }

        public ESkipReason SkipReason
        {
            get => mSkipReason;
            set => mSkipReason = value;
        }

        public bool CantUnskip
        {
            get
            {
                // These three skip reasons lock the skip. Any other reason allows unskipping.
                switch (mSkipReason)
                {
                    case ESkipReason.Inapplicable:
                    case ESkipReason.Unnecessary:
                    case ESkipReason.Unavailable:
                        return true;
                    default:
                        return false;
                }
            }
        }

        // Op sequence number (0-based).
        public int SeqNo
        {
            get => mSeqNo;
            set
            {
                // The new number is stored before the comparison, so it takes effect even when the
                // cached results are kept.
                mSeqNo = value;

                // a bit hacky, but if this signature doesn't change the ops done so far,
                // the canned sim results are still valid.
                string sign = string.Join(",", Tech.Ops.Take(value + 1).Select(a => a.SequenceSign).Sorted());
                // The signature is built from sorted signs, so reordering ops 0 through SeqNo
                // keeps it unchanged. E.g. swapping two earlier ops gives the same set of signs,
                // the signature matches _doneThusFar, and the cached JMs survive. Tech must be
                // non-null here.
                if (sign == _doneThusFar)
                {
                    return;
                }
                _doneThusFar = sign;
                // A changed signature drops both JMs and dirties the sequence-change status, the
                // misc cache, ProcessCS and the pose sheets.
                _crashJM = _simJM = null;
                Dirty(EFStatus.SeqNoChanged, EFDirty.MiscCache | EFDirty.ProcessCS | EFDirty.PoseSheet);
            }
        }

        private string SequenceSign
        {
            get
            {
                // Built once by ordering the flexes by UID and joining them with "+", with ".0"
                // added for flexes of more than one phase. E.g. a single-phase UID 12 and a
                // two-phase UID 7 give "7.0+12".
                if (_sequenceSign == null)
                {
                    _sequenceSign = "";
                    List<E3Flex> flexes = _flexes.OrderBy(a => a.UID).ToList();
                    for (int i = 0; i < flexes.Count; ++i)
                    {
                        E3Flex flex = flexes[i];
                        if (i > 0)
                        {
                            _sequenceSign += "+";
                        }
                        if (flex.PhaseCount <= 1)
                        {
                            _sequenceSign += flex.UID.ToString();
                        }
                        else
                        {
                            _sequenceSign += $"{flex.UID}.0";
                        }
                    }
                }
                return _sequenceSign;
            }
        }

        public double EndTurnAngle => Flexes[0].EndTurnAngle(Phases[0]);

        public bool TooLongForZBW
        {
            get
            {
                // Carriers 0 and 1 serve up folds, and carriers 2 and 3 serve down folds. The
                // limit is the sum of both lengths when both carriers are forward, and otherwise
                // the longer of the two.
                ZBWCarrier[] carriers = mTech.ZBWCarriers;
                int left = 0, right = 1;
                if (IsDownFold)
                {
                    left = 2;
                    right = 3;
                }
                double halfLimit;
                if (carriers[left].Forward && carriers[right].Forward)
                {
                    halfLimit = carriers[left].Length + carriers[right].Length;
                }
                else
                {
                    halfLimit = Math.Max(carriers[left].Length, carriers[right].Length);
                }
                // A span shorter than the limit always fits. Otherwise the op is too long unless
                // there are exactly two spans, both carriers are installed, and each span fits its
                // own carrier. E.g. forward carriers of 400 and 300 give a limit of 700. With
                // XSpanMC at 800 and spans of 350 and 320, the op is too long because 320 > 300.
                if (XSpanMC.Length < halfLimit)
                {
                    return false;
                }
                if (XSpans.Length == 2 && carriers[left].Installed && carriers[right].Installed)
                {
                    if (XSpans[0].Length > carriers[left].Length)    // length in fold plane
                    {
                        return true;
                    }
                    if (XSpans[1].Length > carriers[right].Length)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// If jaws are opened and closed twice for a bend, the second bend of the bend cycle is done
        /// after the XFeed move.  Set explicitly, or implied by a two-phase fold using the ZBW tool.
        /// </summary>
        public bool TwoStepUsingXFeed
        {
            get
            {
                // Either the explicit flag or a two-phase fold using the ZBW tool makes this true.
                // While the ZBW case holds, the getter stays true even after false is assigned.
                if (Get(EFlags.TwoPhaseXFeed))
                {
                    return true;
                }
                if (IsTwoPhaseFold && UsesZBWTool)
                {
                    return true;
                }
                return false;
            }
            set
            {
                // The value is compared against the getter, including the ZBW case. On a change,
                // the phases are invalidated and mBladeLiftAfterBend becomes 0 when on and NaN
                // when off.
                if (value == TwoStepUsingXFeed)
                {
                    return;
                }
                Set(EFlags.TwoPhaseXFeed, value);
                _cPhasesValid = false;
                mBladeLiftAfterBend = value ? 0f : float.NaN;
                Dirty(EFStatus.BladeCrash | EFStatus.ZBWBladeCrash | EFStatus.StepList);
                mTech.CodeDirty = true;
            }
        }

        public double Thickness => mTech.Thickness;

        public int UID => mUID;

        /// <summary>
        /// ACB is used when enabled for this op, installed on the tech, and the op is not skipped.
        /// </summary>
        public bool UsesACB
        {
            // The setter changes only ACB.IsEnabled, so the getter can still return false
            // afterwards if the op is skipped or the tech has no ACB installed.
            get { return !IsSkipped && ACB.IsEnabled && Tech.ACBInstalled; }
            set
            {
                if (value == ACB.IsEnabled)
                {
                    return;
                }
                ACB.IsEnabled = value;
                Dirty(EFStatus.BladeCrash | EFStatus.ZBWBladeCrash | EFStatus.ZBWFrameCrash | EFStatus.StepList, EFDirty.PhaseList);
            }
        }

        public bool UsesENWTool
        {
            // A skipped op reports false, whatever the flag says.
            get => !IsSkipped && Get(EFlags.UsesENW);
            set
            {
                if (UsesENWTool != value)
                {
                    Set(EFlags.UsesENW, value);
                    // The ENW collider and the folded bound near the MC are dropped so that they
                    // are rebuilt for the new tool choice.
                    _enwToolCollider = null;
                    _foldedBoundNearMC = Bound3.Empty;

                    // Turning ENW off also turns off its use for pre-bends and regrips.
                    if (!value)
                    {
                        UsesENWForPreBend = UsesENWForRegrip = false;
                    }

                    // The AND keeps only the status bits listed and clears every other bit in
                    // mStat.
                    mStat &= EFStatus.RotorGrip
                        | EFStatus.PartPartCrash
                        | EFStatus.UJawCrash
                        | EFStatus.LJawCrash
                        | EFStatus.BladeCrash
                        | EFStatus.BGCrash
                        | EFStatus.FGCrash
                        | EFStatus.ZBWBladeCrash
                        | EFStatus.TableCrash
                        | EFStatus.CFrameCrash
                        | EFStatus.ZBWFrameCrash
                        | EFStatus.ZBWGaugingCrash
                        | EFStatus.HornCrash
                        | EFStatus.RotorWeak
                        | EFStatus.RotorSlip
                        | EFStatus.RotateOverflow
                        | EFStatus.ReverseMove
                        | EFStatus.ZBWOverrun
                        | EFStatus.ENWCrashOverbend
                        | EFStatus.ENWPlateCrashOverbend
                        | EFStatus.UJawCrashOverbend
                        | EFStatus.LJawCrashOverbend
                        | EFStatus.GripperCrash
                        | EFStatus.GripLJCrash
                        | EFStatus.GripUJCrash
                        | EFStatus.GripENWCrash
                        | EFStatus.GripENWCrash2
                        | EFStatus.RotorCrash
                        | EFStatus.RFrameCrash
                        | EFStatus.WeakPlier
                        | EFStatus.NoPlier
                        | EFStatus.WeakErgoPlier
                        | EFStatus.NoErgoPlier
                        | EFStatus.NoGripper
                        | EFStatus.WeakGripper
                        | EFStatus.ManualExtract
                        | EFStatus.PartOverturn
                        | EFStatus.BGMissing
                        | EFStatus.GripperOverrun
                        | EFStatus.BGDisengaged
                        | EFStatus.FGDisengaged
                        | EFStatus.AirHemming
                        | EFStatus.MCOverload
                        | EFStatus.BladeOverload
                        | EFStatus.JawOverload
                        | EFStatus.WarnOffCenter
                        | EFStatus.ErrOffCenter
                        | EFStatus.BGStroke
                        | EFStatus.KB40Load
                        | EFStatus.KB40OtherSide
                        | EFStatus.BGUnnecessary
                        | EFStatus.ZBWExcess
                        | EFStatus.CustomAirGap
                        | EFStatus.Use3Rotations
                        | EFStatus.Use2Rotations
                        | EFStatus.FrontGrip
                        | EFStatus.BottomGrip
                        | EFStatus.StepList
                        | EFStatus.SpanShort
                        | EFStatus.SpanTooShort
                        | EFStatus.ZBWShort
                        | EFStatus.ZBWTooShort;

                    Dirty(EFDirty.ENWToolName);

                    // Both neighbouring ops, when present, also get their step lists dirtied.
                    NextOp?.Dirty(EFStatus.StepList);
                    PrevOp?.Dirty(EFStatus.StepList);
                    PFire(EProp.EnwTool);
                    mTech.ToggleRotorHandling();
                }
            }
        }
    }
}
