/*
 * Suggests tools for a bend operation, caches values derived from its geometry, and places the
 * part in the press by setting a process coordinate system and mapping point for ordinary, hem and
 * Z bends. Most properties compute on first read and cache into a field, with NaN, null or zero
 * meaning "not yet computed". Change handlers such as ACBChanged, BGDirty and KFactorChanged clear
 * those caches and mark this and neighbouring operations dirty. ApplyProcessCSAndMapping sends
 * hems and Z bends to their own variants before the generic path. The Z-bend variant also records
 * the peak gap that ZBendPeakGap reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Flux
{
    #region BendOp

#pragma warning disable 1591
    public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
    {


    /// <summary>
    /// Uses the given inventory, or the owner's when null, and keeps only punches with no
    /// acceptability issue. It sorts them by family, rounded angle and descending radius, so
    /// entries with the same family and angle sit together with the largest radius first. Only
    /// non-Z bends are pruned afterwards, by comparing each entry with its predecessor.
    /// </summary>
    public List<BPunch> SuggestPunches(BToolList inventory, bool interactive = false)
    {
      var rv = from @a in (inventory ?? Owner.Inventory).Tools.OfType<BPunch>()
               where IsPunchAcceptable(a, interactive) == EBATIssue.OK
               orderby @a.Family, @a.Angle.Round(0), @a.Radius descending
               select @a;
      var list = rv.ToList();
      if (!IsZBend)
      {
        // If there's no OWR then bump up the minimum radius
        if (SuggestedPunch is null || !SuggestedPunch.StartsWith("OWR"))
        {
          // Pruning by radius runs only when the recommended radius differs from the bend radius.
          // The loop walks backwards so RemoveAt never shifts an unvisited index. Example with
          // rmin 1.5: neighbours of radius 3.0 then 1.0 in one family and angle give 3.0 >= 1.6,
          // so the 3.0 entry is dropped.
          var rmin = Owner.GetRecommendedPunchRadius(Radius);
          if (!rmin.EQ(Radius))
            for (var i = list.Count - 1; i >= 1; i--)
              // Remove ones that will be very tight after the add-on inside bend radius
              if (list[i].Family == list[i - 1].Family && list[i].Angle.EQ(list[i - 1].Angle, 5) && list[i - 1].Radius >= rmin + 0.1)
                list.RemoveAt(i - 1);
        }
        // Remove ones hidden behind others
        for (var i = list.Count - 1; i >= 1; i--)
          if (list[i].Owner.Id != 0 && list[i].Family == list[i - 1].Family && list[i].Angle.EQ(list[i - 1].Angle, 5) && list[i].Radius.EQ(list[i-1].Radius, 0.1) && list[i].Height.EQ(list[i-1].Height, 10))
            list.RemoveAt(i);
      }
      return list;
    }

    public double Radius => _flexes[0].Spine.Radius;
    /// <summary>
    /// Defaults to the sheet thickness. For an air bend whose first spine segment at full lie is
    /// curved, it is that segment's radius minus half the thickness, so radius 3 with thickness 2
    /// gives 2.
    /// </summary>
    private float RadiusAt0
    {
      get
      {
        if (!_radiusAt0.IsNaN()) return _radiusAt0;
        _radiusAt0 = (float)Owner.Thickness;
        if (_flexes[0].Spine is AirBendSpine abs)
        {
          var spine = abs.GetSpine(_flexes[0].GetOverallLie(mPhases[0], 1));
          if (spine[0].IsCurved)
            _radiusAt0 = (float)(spine[0].Radius - Owner.Thickness / 2);
        }
        return _radiusAt0;
      }
    }

    /// <summary>
    /// Distance from the first span's Min to the last span's Max; 0 when there are no spans.
    /// </summary>
    public double SpanLength
    {
      get
      {
        var xspans = XSpans;
        return xspans.Length == 0 ? 0 : xspans.Final().Max - xspans[0].Min;
      }
    }

    /// <summary>
    /// The angle already turned before this operation's phase of the first flex. It is 0 at phase 0
    /// and the prebend angle for flat bends. Otherwise it is the previous phase split times the
    /// spine angle, so a split of 0.4 on a 90 degree air bend gives 36. Other spine types give 0.
    /// </summary>
    public double StartTurnAngle
    {
      get
      {
        var first = _flexes[0];
        var alie = mPhases[0];
        if (alie == 0) return 0;
        if (first.Spine is FlatBendSpine fbs) return fbs.PrebendAngle;
        var angle = first.Spine switch {AirBendSpine s=>s.Angle, BumpBendSpine s=>s.Angle, _=>0};
        return first.PhaseSplits[alie - 1] * angle;
      }
    }

    /// <summary>
    /// NaN marks the cache as empty, and a blank die caches 0. For names starting with "EVG", the
    /// width is parsed from the digits and dots after the prefix, so "EVG12.5..." gives 12.5. Other
    /// names are looked up in the tool library, giving 0 when the tool is not a die.
    /// </summary>
    public float SuggestedVWidth
    {
      get
      {
        if (!_suggestedVWidth.IsNaN()) return _suggestedVWidth;
        var die = SuggestedDie;
        if (die.IsBlank()) return _suggestedVWidth = 0;
        if (die.StartsWith("EVG"))
          _suggestedVWidth = new string(die[3..].TakeWhile(a => "0123456789.".Contains(a)).ToArray()).ToFloat();
        else
          _suggestedVWidth = (BToolLibrary.FindTool(die) as BDie)?.VWidth ?? (float)0;
        return _suggestedVWidth;
      }
    }
    /// <summary>
    /// Null means not searched, and "" caches "nothing found" so the search runs once; the getter
    /// turns "" into null. A forming spine on any flex returns its die name at once. Otherwise the
    /// first flex whose drawing bendline has a die name wins. Setting null forces a new search on
    /// the next read.
    /// </summary>
    public string? SuggestedDie
    {
      get
      {
        if (mSuggestedDie is null)
        {
          foreach (var flex in this._flexes)
          {
            // Note that we handle this here on generation to avoid having to do it each and every time.
            if (flex.Spine is FormSpine s1) return mSuggestedDie = s1.Forming.DieName;
            if (flex.BendlineUID == 0 || Owner.Owner.Dwg is null) continue;
            var b = Owner.Owner.Dwg.Bendlines.FirstOrDefault((@a => @a.UID == flex.BendlineUID));
            if (b is null || string.IsNullOrEmpty(b.DieName)) continue;
            mSuggestedDie = b.DieName;
            break;
          }
          if (mSuggestedDie is null) mSuggestedDie = "";
        }
        return mSuggestedDie == "" ? null : mSuggestedDie;
      }
      set => mSuggestedDie = value;
    }
    /// <summary>
    /// Same search and caching as SuggestedDie, but for punch names. SuggestPunches checks this
    /// value for the "OWR" prefix before it prunes by radius.
    /// </summary>
    public string? SuggestedPunch
    {
      get
      {
        if (mSuggestedPunch is null)
        {
          foreach (var flex in this._flexes)
          {
            // Note that we handle this here on generation to avoid having to do it each and every time.
            if (flex.Spine is FormSpine s1) return mSuggestedPunch = s1.Forming.PunchName;
            if (flex.BendlineUID == 0 || Owner.Owner.Dwg is null) continue;
            var b = Owner.Owner.Dwg.Bendlines.FirstOrDefault((@a => @a.UID == flex.BendlineUID));
            if (b is null || string.IsNullOrEmpty(b.PunchName)) continue;
            mSuggestedPunch = b.PunchName;
            break;
          }
          if (mSuggestedPunch is null) mSuggestedPunch = "";
        }
        return mSuggestedPunch == "" ? null : mSuggestedPunch;
      }
      set => mSuggestedPunch = value;
    }
    public string? PunchHolderHint { get => _punchHolderHint; set => _punchHolderHint = value; }
    public string? DieHolderHint { get => _dieHolderHint; set => _dieHolderHint = value; }
    public int UID => mUID;
    /// <summary>
    /// Builds one step for each EBPhase value 0 to 9, each worth 1. Press-hold with a laser ACB
    /// gets 1 + 0.5 per measurement, so 4 measurements give 3. Part-rotate gets 2 when this
    /// operation has an ACB and the next operation is a hem. ACBChanged clears the cache.
    /// </summary>
    public IList<TimeStep> TimeStudy
    {
      get
      {
        if (_timeStudy is not null) return _timeStudy;
        var l = new List<TimeStep>();
        for (var i = 0; i < 10; i++)
        {
          var ts = new TimeStep {Phase=(EBPhase)i, Time=1};
          if (ts.Phase == EBPhase.PressHold && mACB is not null)
          {
            if (mACB.System == EACBSystem.Laser)
              ts.Time = (float)(1 + .5 * mACB.Measurements);
          }
          else if (ts.Phase == EBPhase.PartRotate)
          {
            var nextb = NextOp;
            if (nextb is not null && nextb.IsHem && mACB is not null)
              ts.Time = 2;
          }
          l.Add(ts);
        }
        return _timeStudy = l;
      }
    }
    /// <summary>
    /// A rectangle in the world Y = 0 plane, taken from the bound inflated by 20, is crossed with
    /// every non-flex entity at five poses to collect chalk points. Each adjacent pair of points
    /// becomes an X/Z box relative to the mapping point, inflated by 1e-3. The box is merged into
    /// the last stored box it overlaps, or appended when it overlaps none.
    /// </summary>
    public Bound2[] Y0Shadow
    {
      get
      {
        if (_Y0Shadow is not null) return _Y0Shadow;

        // Flanges in world Y = 0
        var shapebox = Bound.InflatedL(20);
        var shape = new Polygon3(Geo.P3(shapebox.XMin, 0, shapebox.ZMin,
                                        shapebox.XMax, 0, shapebox.ZMin,
                                        shapebox.XMax, 0, shapebox.ZMax,
                                        shapebox.XMin, 0, shapebox.ZMax), Vector3.YAxis);
        Collider collider = new(shape.Mesh3);
        var shiftx = -MappingPt.X;
        var shiftz = -MappingPt.Z;

        List<Point3f> chalk = [];
        List<Bound2> rv = [];
        foreach (var ps in new[] { ZeroPoseSheet, GetPoseSheet(0.29), GetPoseSheet(0.58), GetPoseSheet(0.1), GetPoseSheet(0.87) })
          foreach (var entry in ps.Entries)
          {
            if (entry.Ent is E3Flex) continue;
            collider.GetChalk(entry.GetCollider(ps.XfmToMC), chalk); // We're in world
            for (var i = chalk.Count - 2; i >= 0; i--)
            {
              Bound2 box = new(chalk[i].X + shiftx, chalk[i].Z + shiftz, chalk[i + 1].X + shiftx, chalk[i + 1].Z + shiftz);
              box = box.InflatedL(1e-3);
              var bad = false;
              for (var j = rv.Count - 1; j >= 0; j--)
              {
                if (!rv[j].Intersects(box)) continue;
                box.Union(rv[j]);
                rv[j] = box;
                bad = true;
                break;
              }
              if (!bad) rv.Add(box);
            }
            chalk.Clear();
          }
        return _Y0Shadow = rv.ToArray();
      }
    }

    /// <summary>
    /// Zero means not yet computed. For Z bends it runs the Z-bend placement at lie 1 without
    /// touching the sheet, which stores the gap as a side effect.
    /// </summary>
    public double ZBendPeakGap
    {
      get
      {
        if (IsZBend && _zbPeakGap.IsZero())
          ApplyProcessCSForZBend(OnePoseSheet, 1, true); // Sets that quite convolutedly.
        return _zbPeakGap;
      }
    }
    /// <summary>
    /// First step whose phase matches, or null when there is none.
    /// </summary>
    public IBSimStep? this[EBPhase phase] => Steps.Cast<IBSimStep>().FirstOrDefault(@a => @a.Phase == phase);

    /// <summary>
    /// Drops the cached time study, marks ACB-related statuses dirty here and on every later
    /// operation, and resets ACB preparation on both neighbours. In robotic cells it also marks
    /// stages dirty for the laser.
    /// </summary>
    public void ACBChanged()
    {
      _timeStudy = null;
      Owner.CodeDirty = true;
      Dirty(EBStatus.ACBFlange | EBStatus.BGACBCrash | EBStatus.ACBCrash| EBStatus.ACBLaserCrash| EBStatus.ACBLengthLow| EBStatus.ACBLengthVeryLow |EBStatus.ACBOneLaserUsed, EBDirty.Steps | EBDirty.ACBLaser);
      Dirty(EBCStatus.ACBLaserShadowed | EBCStatus.ACBLaserUnstable);
      Owner.Ops.After(this).ForEach(a => a.Dirty(EBStatus.ACBReference, EBDirty.ACBLaser));
      if (!IsFirstOp) PrevOp.ACB?.ResetPrepareAndExtract();
      if (!IsLastOp) NextOp.ACB?.ResetPrepareAndExtract();
      if (Owner.Robotic)
      {
        PrevStage?.Dirty(EBDirty.ACBLaser);
        Owner.Stages.After(this).ForEach(a => a.Dirty(EBDirty.ACBLaser));
      }
      PFire(EProp.BcThickness);
    }
    /// <summary>
    /// Hems always take the hem path. Z bends take the Z path and fall through to the generic path
    /// only when it finds no flex pair.
    /// </summary>
    public void ApplyProcessCSAndMapping(PoseSheet sheet, double lie, bool ignoreTools = false)
    {
      if (IsHem)
      {
        ApplyProcessCSForHem(sheet, ignoreTools);
        return;
      }
      if (IsZBend && ApplyProcessCSForZBend(sheet, lie, ignoreTools: ignoreTools)) return;
      var flex = Flexes[0];
      var plie = flex.GetOverallLie(Phases[0], lie);
      // A bumping bend with zero internal angle is held just below full lie.
      if (plie > 0.999 && IsBumping && IntAngle.IsZero()) plie = 0.999;
      var ycs = flex.GetProcessCS(plie);
      if (IsFlatBend) ycs.VecX = -ycs.VecX;
      ycs.Xform(sheet[flex].Xfm);
      // A flipped operation turns the frame by reversing both X and Y.
      if (IsFlipped) { ycs.VecX = -ycs.VecX; ycs.VecY = -ycs.VecY; }
      var pt = MappingPt;
      if (!ignoreTools)
      {
        // The punch's Y shift becomes the mapping Y, negated when the first punch mount is not
        // flipped. When tools are ignored, the mapping point is used unchanged.
        var yshift = (double?)UsedPunch?.YShift ?? 0;
        if (!yshift.IsZero() && !PunchMounts[0].IsFlipped) yshift = -yshift;
        pt = pt.WithY(yshift);
      }
      sheet.ProcessCS = ycs;
      sheet.MappingPt = pt;
    }

    /// <summary>
    /// PickFlexes takes the first pair where one flex's windward side contains the other's leeward
    /// side. The pair is cached, and the method returns false when none exists. A rotated Z bend
    /// swaps the roles so the second flex becomes the base.
    /// </summary>
    private bool ApplyProcessCSForZBend(PoseSheet sheet, double lie, bool iDontUpdateSheet = false, bool ignoreTools = false)
    {
      (E3Flex, E3Flex) PickFlexes()
      {
        foreach (var a in Flexes)
        {
          foreach (var b in Flexes)
            if (a.Windward.Contains(b.Leeward)) return (a, b);
        }
        return (null, null);
      }
      if (_zbFlex0 is null)
      {
        (_zbFlex0, _zbFlex1) = PickFlexes();
        if (_zbFlex0 is null) return false;
      }
      var flex0 = _zbFlex0;
      var flex1 = _zbFlex1;
      // This means that Flex1 is the base flex.
      if (IsZBendRotated)
        BA.Swap(ref flex0, ref flex1);

      var ycs0 = flex0.GetProcessCS(lie); // Model local
      var ycs1 = flex1.GetProcessCS(lie);
      var xfm0 = sheet[flex0].Xfm;
      var xfm1 = sheet[flex1].Xfm;
      ycs0.Xform(xfm0); // Model global
      ycs1.Xform(xfm1);
      Matrix3 toOrg = default, fromOrg = default;
      // Both frames are moved into the frame of the first flex's process origin, so the following
      // Y and Z adjustments are local to it.
      Matrix3.ToAndFrom(ycs0, out toOrg, out fromOrg);
      ycs0 *= fromOrg;  // Model global on origin
      ycs1 *= fromOrg;

      var pout0 = flex0.GetTailCS(lie) * xfm0 * fromOrg;
      var pout1 = flex1.Socket * xfm1 * fromOrg;
      // The peak gap is recorded only at full lie, as the Y distance between the two process
      // origins.
      if (lie.EQ(1)) _zbPeakGap = (float)Math.Abs(ycs0.Org.Y - ycs1.Org.Y);
      // Y is centred between the first flex's tail and the second flex's socket. Z sits one
      // thickness below the second origin.
      ycs0.Org = new Point3(ycs0.Org.X, (pout0.Org.Y + pout1.Org.Y) / 2, ycs1.Org.Z - flex0.Thickness);

      BTool.ZBendData? ys = null;
      if (!ignoreTools)
      {
        // The assumption is that there will be tooling somewhere. But there doesn't have to be.
        ys = DieMounts.SafeGet(0)?.Tool?.GetZBendData();
        if (IsAssymetric && ys is not null)
        {
          // Tilts by half the above/below angle difference, scaled by lie and negated when
          // rotated. Above 10 and below 6 at lie 1 give 2 degrees. The Z shift afterwards restores
          // the second origin's Z.
          var angle = (ys.AngleAbove - ys.AngleBelow).D2R() * lie / 2 * (IsZBendRotated ? -1 : 1);

          var rot = Matrix3.Rotation(ycs0.Org, ycs0.Org + Vector3.XAxis, angle);
          var z = ycs1.Org.Z;
          ycs0 *= rot;
          ycs1 *= rot;
          var shift = Matrix3.Translation(0, 0, z - ycs1.Org.Z);
          ycs0 *= shift;
          ycs1 *= shift;
        }
      }
      ycs0 *= toOrg; // Back to model global
      if (IsFlipped ^ IsZBendRotated) { ycs0.VecX = -ycs0.VecX; ycs0.VecY = -ycs0.VecY; }
      if (ys?.IsSymmetric == true)
      {
        // Z-Bends often have a rotation offset
        var aa = (180 - ys.AngleBelow) / 2 - ys.SlopeAtMid;
        if (ycs0.VecX.Opposing(Vector3.XAxis) ^ IsFlipped) aa = -aa; // 4105
        if (!aa.IsZero(1))
          ycs0 *= Matrix3.Rotation(ycs0.Org, Vector3.XAxis, lie * aa.D2R());
      }

      if (!iDontUpdateSheet)
      {
        sheet.ProcessCS = ycs0;
        sheet.MappingPt = MappingPt;
      }
      // Target and lie are stored even when the sheet is left unchanged.
      _zbTarget = (float)(flex0.Thickness * 2 - ycs1.Org.Z);
      _zbLieForTarget = (float)lie;
      return true;
    }

    /// <summary>
    /// A flipped hem uses the tail frame at the sheet's lie with X and Y reversed; otherwise it
    /// uses the socket. The mapping point is raised by half the thickness and lowered in Y by
    /// RadiusAt0 plus the thickness, so thickness 2 and RadiusAt0 2 give Z +1 and Y -4 before tool
    /// offsets.
    /// </summary>
    private void ApplyProcessCSForHem(PoseSheet sheet, bool ignoreTools = false)
    {
      var flex = this.Flexes[0];
      CoordSystem ycs;
      if (IsFlipped)
      {
        ycs = flex.GetTailCS(sheet.GetLie(flex));
        ycs.VecY = -ycs.VecY;
        ycs.VecX = -ycs.VecX;
      }
      else
        ycs = flex.Socket;
      ycs.Xform(sheet[flex].Xfm);

      var spine = flex.Spine;
      if (spine is AirBendSpine && spine.IsDownBend) ycs.VecX = -ycs.VecX;

      sheet.ProcessCS = ycs;
      var th = Owner.Thickness;
      var pt = MappingPt;
      pt.Z += th / 2;
      pt.Y -= RadiusAt0 + th;
      // Only the first matching tooling case applies: a special hem die, a swivel or flat die, a
      // pneumatic hem holder, or a punch offset.
      if (!IsSkipped && !ignoreTools)
      {
        if (DieMounts.SafeGet(0)?.Tool is BDie d && (d.IsI0HemDie || d.IsSelfHemDie || d.IsSpringHemDie))
        {
          if (d.IsI0HemDie || d.IsSpringHemDie) pt.Y -= d.SplParams[0]; else pt.Y -= 2;
          if (d.IsSpringHemDie) pt.Y -= 2;
          pt.Z -= d.Height - d.SplParams[1];
        }
        else if ((UsingSwivelHem || IsHemAndUsingFlatDie) && UsedDie is not null)
        {
          pt.Y = UsedDie.SafetyHalfWidth;
        }
        else if (mSetup?.Mounts.FirstOrDefault((@a => @a.Tool.IsPneumaticHemHolder)) is { } m)
        {
          var dt = m.Tool;
          pt.Y -= dt.SplParams[0];
          var table = mSetup.GetDownstreamMounts(m).FirstOrDefault()?.Tool.Height ?? 0;
          pt.Z -= table + dt.Height - dt.SplParams[1];
        }
        else
        {
          var p = PunchMounts.SafeGet(0)?.Tool;
          if (p is BPunch { SplFlavor: BTool.ESplFlavor.HemPunch } p1)
            pt.Y += p1.SplParams[0]; else pt.Y -= 2.5;
        }
        // A hem table replaces both Y and Z, discarding the tool offsets above.
        var ht = Owner.BMachine.HemTable;
        if (IsHem && ht is not null)
        {
          pt.Z = ht.HemPoint.Z + th / 2;
          pt.Y = ht.HemPoint.Y - RadiusAt0 - th;
        }
      }
      // The cell offset applies even when tools are ignored.
      if (Owner.BMachine.ECell != Sheaf.EBendCell.None) pt.Y -= 2;
      sheet.MappingPt = pt;
    }

    public void BGVariantChanged()
    {
      _BGColliders = null;
      // Colliders depend on the gauge variant, so they are dropped before the gauges are placed
      // again.
      new BGPlacer(Owner, false).AutoPlace(this,  - 1);
    }

    /// <summary>
    /// Returns true when placing this operation after other would break an ordering rule. The rules
    /// cover pre-bend and post-bend status, skipped fold tooling, double sheets, and phase order.
    /// </summary>
    public bool CannotBeDoneAfter(BendOp other, bool skipCollinearCheck = false)
    {
      if (IsPreBent && !other.IsPreBent) //preBend 後的 bend 「他」不是 preBend
        return true;
      if (other.IsPostBent && !IsPostBent) //他是 postBend 我不是 postBend
        return true;
      if (IsSkipped && IsFoldTooled && !other.IsSkipped)
      {
        return true;
      }
      if (other.IsDoubleSheet) //如果和他配對的另外一折是 IsHem or IsPreHem, 折疊要在他之前
      {
        if (IsHem || IsHemPrebend)
        {
          foreach (var a in Owner.Model.GatherDoubleBends())
          {
            if (other.Flexes.Contains(a.Inner) && Flexes.Contains(a.Hem))
            {
              return true;
            }
          }
        }
      }
      // Double-sheet operations skip the phase and collinear checks.
      if (IsDoubleSheet) return false;

      // Example: other bends flex F at phase 2 and this operation bends F at phase 1, so this
      // operation cannot follow.
      for (var i = other.Phases.Length - 1; i >= 0; --i)
      {
        var phase = other.Phases[i];
        if (phase == 0) continue;
        var flex = other.Flexes[i];
        var j = Flexes.IndexOf(flex);
        if (j != -1 && Phases[j] < phase) return true;
      }
      if (skipCollinearCheck) return false;
      //handle collinear Op, make sure all flexes in Op have the same relationship (fixed / not fixed) with other op's flexes.
      if (_flexes.Length < 2 || (object)this == (object)other) return false; //If 1 flex, skip this check.
      var fixedWithOtherOp = false;
      for (var i = 0; i < _flexes.Length; ++i)
      {
        var currFixed = other.IsFixed(_flexes[i]);
        if (i == 0)
        {
          fixedWithOtherOp = currFixed;
          continue;
        }
        if (fixedWithOtherOp != currFixed) return true;
      }
      return false;
    }

    /// <summary>
    /// Marks the gauges changed and flags crash rechecks on the previous operation, and on
    /// neighbours that are also the adjacent stages.
    /// </summary>
    public void BGDirty()
    {
      Dirty(EBStatus.BGChanged, EBDirty.Steps);
      if (Owner.BMachine.HasSwivelHemUnit) mCValid &= ~EBCStatus.SwivelCrash;
      PrevOp.Dirty(EBStatus.BGCrash, EBDirty.Steps);
      if (!IsFirstOp && PrevOp == PrevStage) PrevOp.Dirty(EBDirty.Steps);
      if (!IsLastOp && NextOp == NextStage) NextOp.Dirty(EBStatus.BGCrash, EBDirty.Steps);
      _oneClampBG = null;
      Owner.CodeDirty = true;
    }
    public void KFactorChanged(bool regenStaples)
    {

      // These caches depend on developed lengths, so they are discarded before the span and
      // punch-length checks are marked dirty.
      _onePoseSheet = null;
      _zeroPoseSheet = null;
      _centPoses.Clear();
      _flexColliders0 = _flexColliders1 = null;
      _flatFlexColliders = null;

      Dirty(EBDirty.XSpan);
      _baPlacer = null;
      Dirty(EBStatus.PunchCrash, EBDirty.Steps); // PunchLength
      if (regenStaples) this.RegenStaples();
    }

    public void Unload() => Setup = null;

    public bool DoFlip(bool redoGauges = false)
    {
      if (!CanFlip) return false;
      IsFlipped = !IsFlipped;
      if (redoGauges)
        DoPositionGauges();
      return true;
    }

    /// <summary>
    /// NoGAPAdjust is held true during the flip and restored in finally, even if a step throws. An
    /// asymmetric Z bend flips its setup station, and a symmetric one toggles its rotation.
    /// </summary>
    public bool DoFlipEx()
    {
      if (!CanFlip) return false;
      var x1 = Owner.NoGAPAdjust;
      try
      {
        Owner.NoGAPAdjust = true;
        if (IsZBend)
        {
          if (IsAssymetric)
          {
            var m = PunchMounts.Concat(DieMounts).FirstOrDefault();
            m?.Setup.FlipZBendStation(m);
          }
          else
          {
            IsZBendRotated = !IsZBendRotated;
            DoPositionGauges();
          }
        }
        else
        {
          IsFlipped = !IsFlipped;
          if (ErrToolingCrash)
          {
            // A flip that crashes the tooling reassigns the current setup at the current station
            // with force fit.
            var index = Owner.Setups.IndexOf(Setup);
            DoAssignSetup(Owner.Setups[index], NStation, true);
          }
          DoPositionGauges();
          if (Owner.BMachine.HasBendAids) this.BAPlacer.DoPlace();
        }
        FlipLocked = true;
        // Reads Steps so they are evaluated after the flip.
        _ = Steps;
      }
      finally
      {
        Owner.NoGAPAdjust = x1;
      }
      return true;
    }

    /// <param name="placer">If passed will just call its AutoPlace. Otherwise creates a new BGPlacer for this stage.</param>
    public bool DoPositionGauges(BGPlacer? placer = null)
    {
      placer ??= new BGPlacer(Owner, false);
      var rv = placer.AutoPlace(this,  -1);
      // When automatic placement fails, the gauges are returned to rest.
      if (!rv) RestGauges();
      Owner.CodeDirty = true;
      return rv;
    }

    /// <summary>
    /// A null setup keeps the current one. A new setup fails when more operations use it than the
    /// machine allows. The station index is clamped, so 5 with 3 groups becomes 2.
    /// </summary>
    public bool DoAssignSetup(BendSetup? setup = null, int nStation = -1, bool iForceFit = false)
    {
      if (setup != null) Setup = setup;
      if (Setup == null) return false;
      if (setup != null && setup.OpsUsing.Count() > Owner.BMachine.MaxBends)
      {
        FX.Out(EOut.Error, 8582, Owner.BMachine.MaxBends);
        return false;
      }

      IList<BendMount> ml;
      if (nStation == -1)
        ml = Setup.Mounts;
      else
      {
        nStation = nStation.Clamp(0, Setup.StationGroups.Count - 1);
        ml = Setup.StationGroups[nStation];
      }

      var punchMounts = ml.Where(a => a.Tool is BPunch).ToList();
      var dieMounts = ml.Where(a => a.Tool is BDie).ToList();
      var vals = GetPossibleMappingXValues(punchMounts, dieMounts);
      // Force fit gets a second, looser search only when the first finds no mapping X.
      if (vals.Count == 0 & iForceFit)
        vals = GetPossibleMappingXValues(punchMounts, dieMounts, true);
      if (vals.Count == 0) return false;

      // onDVSlot decision for single direction bending using Single Direction Down die
      // The only valid configuration is onDvSlot2 = true
      var isOnDVSlot2 = false;
      var dvHolder = Setup.Mounts.FirstOrDefault(a => a.Tool.IsDVHolder);
      // The DV slot 2 flag is set when the first die mount's Y magnitude matches the DV holder's
      // second parameter within 1.
      if (dvHolder != null && dieMounts.Count > 0 && Math.Abs(dieMounts[0].MountPt.Y).EQ(
            dvHolder.Tool.SplParams[1], 1))
        isOnDVSlot2 = true;
      IsOnDVSlot2 = isOnDVSlot2;

      // Adjust the x till no-crash.
      var ok = false;
      foreach (var val in vals)
      {
        SetMappingX(val);
        if (ErrToolingCrash) continue;
        ok = true;
        break;
      }

      // Just surface no matter what error condition that might exist.
      if (!ok) SetMappingX(vals[0]);
      Owner.CodeDirty = true;
      return ok;
    }

    public Drawing2 GetFootprint(E3Plane? gripPlane)
    {
      // The base plane returns the cached footprint. Any other grip plane builds a model pose
      // sheet at this operation's full lies and anchors it to that plane's handle frame.
      if (gripPlane == Owner.Model.Baseplane) return Footprint;
      // This should not happen, but we will handle it anyway so we can return works-even-if-slow for the API.
      var sheet = new PoseSheet(Owner.Model, PoseSheet.ETech.Model, true) { Lies = this.OnePoseSheet.Lies, XfmToMC=Matrix3.Identity};

      var cs = gripPlane.HandleCS*sheet[gripPlane].XfmToMC;
      sheet.XfmToMC = Matrix3.From(cs);
      return sheet.GetFootprint(0);
    }

    //We need the punch, not the tool as there might be a tool loaded and we're simulating later
    internal int GetMountCS(BCellTech cell)
    {
      // Index of the station holding the first punch mount, added to the cell's base tool frame
      // number; 0 without punch mounts.
      var i = 0;
      if (PunchMounts.Length > 0)
        i = mSetup.Stations.IndexOf((@a => @a.Contains(PunchMounts[0])));
      return cell.NCSBendTool + i;
    }

    /// <summary>
    ///   Bypasses the setup and gets a RobotPose at lie.
    /// </summary>
    public BRobotPose GetRobotPoseAtLie(double lie, BCRegrip? regrip = null, bool adjustArgs = false)
    {
      // The part transform is the sheet transform plus the simulated shift for bending at this
      // lie.
      var sheet = GetPoseSheet(lie);
      Matrix3 xfm;
      {
        GetBendTarget(lie, sheet, out var angle);
        var shiftv = GetSimPartShift(EBPhase.Bending, lie, angle);
        xfm = sheet.XfmToMC*Matrix3.Translation(shiftv);
      }
      // With a regrip, lies below 0.5 take the gripper from Op0 and the rest from Op; without a
      // regrip, this operation supplies it.
      var ViaOp = regrip is not null ? lie < .5 ? regrip.Op0 : regrip.Op : this;
      var args = ViaOp.GripperArgs;
      if (regrip is not null && lie.IsZero() && Owner.Cell.Gripper is BProfileGrip)
        args = GripperArgs.SetItem(0, -GripperArgs[0]);
      var xfmg = ViaOp.GripperHoldXfm;
      var plane = ViaOp.GripperPlane;
      if (regrip?.PostPickup == true && lie.IsZero())
      {
        xfmg = regrip.GripperHoldXfmBefore;
        plane = regrip.GripperPlaneBefore;
      }
      // At full lie an embedded regrip supplies the hold transform and plane, overriding the
      // post-pickup values used at lie 0.
      if (lie.EQ(1) && EmbedRegrip is not null)
      {
        xfmg = EmbedRegrip.GripperHoldXfm;
        plane = EmbedRegrip.GripperPlane;
      }
      var rp = new BRobotPose(this, EGripStage.Bending, lie){Holding = true, GripperHoldXfm = xfmg,GripperPlane = plane, PartXfm = xfm, GripperArgs=args};
      // The jaw rotation becomes 180 minus the original when the wrist points down in Y below
      // -0.1. The sled goes to its minimum or maximum by the sign of the tip's Y-vector X, which
      // is reversed for a fixed neck with the wrist down. Within ±0.1 the sled is left unchanged.
      if (adjustArgs && Tech.Cell.Gripper is BJawGrip g)
      {
        var aa = rp.GripperArgs.ToArray();
        if (rp.WristVec.Y < -.1) aa[1] = g.ForceRotation(180 - args[1]);
        var tcs = rp.TipCS;
        var vx = tcs.VecY.X; // Prefer with this sign
        if (g.IsNeckFixed && rp.WristDown) vx = -vx;
        if (vx < -.1) aa[0] = g.SledRange.Min;
        else if (vx > .1) aa[0] = g.SledRange.Max;
        rp.GripperArgs = aa;
      }
      return rp;
    }
    #endregion
  }
#pragma warning restore 1591
}
