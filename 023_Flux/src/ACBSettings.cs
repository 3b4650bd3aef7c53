/*
 * Holds the angle-control settings of one BendOp: the system, the mode, the prepare and removal
 * strategies, and a list of laser positions keyed by phase and laser side. GetPosition fills that
 * list lazily. It returns a stored entry, or derives one from the bend span, the previous op's
 * release position or the strategies, and then stores it. Setters that change mode or strategy
 * drop the affected entries through ResetPrepareAndExtract, notify the op through ACBChanged and
 * often call Propagate, because later ops derive their insert position from this op's release.
 * Laser traces are computed from the sweep triangle and the sheet's flat faces, and are cached
 * until ResetLengths or SetPosition clears them.
 */
using System.Collections.Immutable;

namespace Flux
{
	public class ACBSettings
	{
		BendOp mOp;
		float mSpringbackD;
		/// <summary>
		/// Holds at most one entry per phase and laser-side pair, because GetPosition and
		/// SetPosition look up that pair before adding.
		/// </summary>
		readonly List<LCBPos> mPoses = [];

		public ACBSettings(BendOp owner)
		{
			mOp = owner;
			// Cached once at construction, so later changes to the op's Springback are not picked
			// up here.
			mSpringbackD = (float)mOp.Springback.R2D().Round(2);
		}

		[Used] private ACBSettings() { } //For COPY via reflection!
		private ACBSettings(ACBSettings src)
		{
			FX.CopyFields(src, this, FCFlags.Shallow, false);
			// Replaces the list reference taken over by the shallow field copy, so the copy and
			// the source can change their poses independently.
			mPoses = [.. src.mPoses];
		}

		public override string ToString()
		{
			return $"ACB System={mSystem} Mode={mMode}";
		}

		public int[] Channels
		{
			// Reads mOp.WarnACBFlange and discards the value, so every read of Channels evaluates
			// that property first.
			get { _ = mOp.WarnACBFlange; return mChannels; }
			set { mChannels = value; }
		} int[] mChannels;

		public bool Dirty 
		{
			get => _dirty; 
			set 
			{
				// Setting the same value twice returns here, so the op is dirtied only once per
				// change to true; setting false only clears the flag.
				if (_dirty == value) return; 
				_dirty = value; 
				if (value)
				{
					mMode = EACBMode.Unknown;
					mOp.Dirty(EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole);
				}
			}
		} bool _dirty;

		/// <summary>
		/// On a non-tandem machine the left laser always counts as used; on a tandem machine a side
		/// counts unless its Measure1 Front entry is Park, and FindEntry may create that entry.
		/// </summary>
		public bool IsLeftLaserUsed => !IsTandem || FindEntry(ELCBPhase.Measure1, ELCBWhich.Front).Coord != LCBPos.ECoord.Park;
		public bool IsRightLaserUsed => IsTandem && FindEntry(ELCBPhase.Measure1, ELCBWhich.Front2).Coord != LCBPos.ECoord.Park;
		private bool IsTandem => mOp.Tech.BMachine.IsTandem;

		public string DefaultIcon
		{
			get
			{
				// Disk selects the "acb" icons and every other system, Unknown included, selects
				// the "lcb" ones; modes without a case fall through to "blank".
				if (System == EACBSystem.Disk)
					switch (Mode)
					{
						case EACBMode.Identify: return "acb-ok";
						case EACBMode.Learned: return "acb-learned";
						case EACBMode.Corrected: return "acb-corrected";
					}
				else 
					switch (Mode)
					{
						case EACBMode.Identify: return "lcb-ok";
						case EACBMode.Learned: return "lcb-learned";
						case EACBMode.Corrected: return "lcb-corrected";
					}
				return "blank";
			}
		}

		public bool IsLaserActive => System == EACBSystem.Laser && Mode.IsLaserOn();

		/// <summary>
		/// Skew counts as both front and rear here, but IsOneLaserUser accepts only Front or Rear.
		/// </summary>
		public bool IsFrontOn => IsLaserActive && mLasers is ELasers.Front or ELasers.Both or ELasers.Skew;
		public bool IsRearOn => IsLaserActive && mLasers is ELasers.Rear or ELasers.Both or ELasers.Skew;
		public bool IsOneLaserUser => IsLaserActive && mLasers is ELasers.Front or ELasers.Rear;
		public bool IsOnlyPrepPossible => mOp.Owner.BMachine.HasLCBVariants && Mode is EACBMode.None or EACBMode.Learned;
		/// <summary>
		/// True only for the last op in the owner's list whose laser is active.
		/// </summary>
		public bool IsLastACBLaserBend => mOp.Owner.Ops.LastOrDefault(a => a.ACB.IsLaserActive) == mOp;

		public ELasers Lasers { get => mLasers; set { if (BA.Set(ref mLasers, value)) mOp.ACBChanged(); } } ELasers mLasers = ELasers.Both;

		public int Measurements
		{
			get 
			{
				// Zero marks the count as not yet derived, so setting it to 0 makes the next read
				// derive it again from the current span.
				if (!IsLaserActive) return 0;
				if (mMeasurements == 0)
				{
					int m = 1;
					var sets = mOp.Owner.Settings;
					var sl = mOp.XFullSpan.Length;
					// Example: with ACB2SensorLength 500 and ACB3SensorLength 1000, a span of 800
					// gives 2 and a span of 1200 gives 3, before clamping to the laser's
					// MaxMeasures.
					if (sl > sets.ACB2SensorLength + 1) m = 2;
					if (sl > sets.ACB3SensorLength + 1) m = 3;
					m = m.Clamp(1, mOp.Owner.BMachine.ACBLaser.MaxMeasures);
					mMeasurements = m;
				}
				return mMeasurements;
			}
			set
			{
				if (BA.Set(ref mMeasurements, value))
				{
					// Measure entries depend on the count, so they are dropped and re-derived on
					// demand, and the phases derived from them are reset as well.
					mPoses.RemoveIf(a => a.IsMeasure);
					ResetPrepareAndExtract();
					mOp.ACBChanged();
				}
			}
		} int mMeasurements;

		public EACBMode Mode
		{
			get 
			{
				// A Learned mode whose reference bend is wrong falls back to None when read, and
				// that result is stored in mMode.
				if (mMode == EACBMode.Learned && mOp.IsWrongRefBend())
					mMode = EACBMode.None;
				return mMode; 
			}
			set 
			{
				if (mMode == value)
					return;
				if (value == EACBMode.Identify && mOp.Tech.Robotic)
					mRmvStrategy = ERmvStrategy.Park;
				// Searches backward from the preceding op for a reference bend that passes the
				// check; if none passes, RefBend stays at the last index tried.
				if (value == EACBMode.Learned && mOp.IsWrongRefBend())
				{
					for (int i = mOp.SeqNo-1; i >= 0; i--)
					{
						RefBend = i;
						if (!mOp.IsWrongRefBend())
							break;
					}
				}
				if (!mMode.IsLaserOn() && value.IsLaserOn())
				{
					// Clear ACB in the bend op where the LS is switched from off to on
					mPoses.Clear();
				}
				var mc = mOp.Owner.BMachine;
				if (mc.HasLCBVariants)
				{
					// Learned or None turns a Measure or None strategy into Park and keeps Custom
					// or Park; Identify or Corrected force Measure; tandem machines then force
					// Measure and Park whatever the mode.
					mPrepStrategy = value switch 
					{
						EACBMode.Learned or EACBMode.None => (mPrepStrategy is EPrepStrategy.Measure or EPrepStrategy.None) ? EPrepStrategy.Park : mPrepStrategy, 
						EACBMode.Identify or EACBMode.Corrected => EPrepStrategy.Measure, 
						_ => EPrepStrategy.None 
					};
					if (mc.IsTandem) 
					{
						mPrepStrategy = EPrepStrategy.Measure;
						mRmvStrategy = ERmvStrategy.Park;
					}
				}
				if (value == EACBMode.Identify)
					ACBSpeed = mc.Settings.UseACBSpeedAsDefault;
				// The mode is stored before ResetPrepareAndExtract so that its IsOnlyPrepPossible
				// check sees the new mode; Propagate then resets later ops that derive from this
				// op.
				mMode = value;
				ResetPrepareAndExtract();
				mOp.ACBChanged();
				Propagate();
			}
		} EACBMode mMode = EACBMode.Unknown;

		public BendOp Op => mOp;

		public EPrepSchedule PrepSchedule { get => mPrepSchedule; set { if (BA.Set(ref mPrepSchedule, value)) mOp.ACBChanged(); } } EPrepSchedule mPrepSchedule;

		public EPrepStrategy PrepStrategy
		{
			get => mPrepStrategy;
			set
			{
				if (BA.Set(ref mPrepStrategy, value))
				{
					// Removed explicitly because ResetPrepareAndExtract keeps PreMeasure entries
					// when the strategy is Custom.
					mPoses.RemoveIf(a => a.Phase == ELCBPhase.PreMeasure);
					mOp.ACB.ResetPrepareAndExtract();
					mOp.ACBChanged();
				}
			}
		} EPrepStrategy mPrepStrategy = EPrepStrategy.None;

		/// <summary>
		/// -1 means no reference bend has been chosen.
		/// </summary>
		public int RefBend { get => mRefBend; set { if (BA.Set(ref mRefBend, value)) mOp.ACBChanged(); } } int mRefBend = -1;

		public ERmvStrategy RmvStrategy
		{
			get => mRmvStrategy;
			set
			{
				if (mRmvStrategy == value)
					return;
				mRmvStrategy = value;
				mOp.ACB.ResetPrepareAndExtract();
				mOp.ACBChanged();
                // Any strategy other than Keep on an LCB-variant machine sets the BG transition to
                // DownButton; going back to Keep does not restore the previous transition.
                if (mRmvStrategy != ERmvStrategy.Keep && mOp.Owner.BMachine.HasLCBVariants)
					mOp.BGTransition = Sheaf.EBGTransition.DownButton;
				Propagate();
			}
		} ERmvStrategy mRmvStrategy;

		/// <summary>
		/// Returns 0 whenever the op's springback is zero, whatever value was stored.
		/// </summary>
		public float SpringbackD { get => mOp.Springback == 0? 0: mSpringbackD; set => mSpringbackD = value; }

		public EACBSystem System
		{
			get
			{
				// Reading System downgrades it to Unknown when the machine lacks the matching
				// hardware; setting Dirty resets the mode and dirties the op, but ACBChanged is
				// not called.
				if (mSystem == EACBSystem.Laser && !mOp.Tech.BMachine.HasACBLaser)
				{
					mSystem = EACBSystem.Unknown;
					Dirty = true;
				}
                if (mSystem == EACBSystem.Disk && !mOp.Tech.BMachine.HasACBDisk)
                {
                    mSystem = EACBSystem.Unknown;
                    Dirty = true;
                }
				return mSystem;
			}
			set { if (BA.Set(ref mSystem, value)) mOp.ACBChanged(); }
		} EACBSystem mSystem = EACBSystem.Unknown;

		public double TriggerAngle
		{
			get 
			{
				// Zero marks the angle as not yet derived; the default is the internal angle plus
				// 20 degrees, capped at π, e.g. 1.571 becomes 1.920.
				if (mTriggerAngle.IsZero())
					mTriggerAngle = Math.Min(Op.IntAngle + 20d.D2R(), Math.PI);
				return mTriggerAngle; 
			}
			set { mTriggerAngle = value; mOp.ACBChanged(); }
		} double mTriggerAngle;

        public bool ACBSpeed { get => mACBSpeed; set => mACBSpeed = value; } bool mACBSpeed;

		public int GetTracePenalty(int measure = -1)
		{
			double tracelen = GetTraceLength(measure);
			var mc = mOp.Owner.BMachine;
			var config = mc.ACBLaser;
			// Example: with MinLength 20 and IdealLength 40, a trace of 15 gives 2, 30 gives 1 and
			// 50 gives 0; the 0.1 margin keeps 20.05 in the worst band.
			if (tracelen < config.MinLength + 0.1) return 2;
			if (tracelen < config.IdealLength + 0.1) return 1;
			return 0;
		}

		public double GetTraceLength(int measure = -1)
		{
            // Measure -1 means the shortest trace over measurements 1 to Measurements.
            if (measure == -1)
                return Enumerable.Range(0, Measurements).Select(n => GetTraceLength(n + 1)).Min();

			// 999 stands for a side that is off, so the result is 999 when neither side is on.
			double len1 = 999;
            double len2 = 999;
            if (IsFrontOn)
			{
				if (IsLeftLaserUsed)
					len1 = Len(ELCBWhich.Front);
				if (IsRightLaserUsed)
					len1 = Math.Min(len1, Len(ELCBWhich.Front2));
			}
			if (IsRearOn)
			{
				if (IsLeftLaserUsed)
					len2 = Len(ELCBWhich.Rear);
				if (IsRightLaserUsed)
					len2 = Math.Min(len2, Len(ELCBWhich.Rear2));
			}
			return Math.Min(len1, len2).Round(1);

			//------------------------------------

			double Len(ELCBWhich which)
			{
				// Pairs consecutive trace points and keeps the longest segment; GetLaserTrace
				// returns at most two points, so there is at most one segment.
				double max = 0d;
				var trace = GetLaserTrace(measure, which);
				for (int i = 0; i < trace.Length; i += 2)
					max = Math.Max(max, trace[i].DistTo(trace[i + 1]));
				return max;
			}
		}

		public float GetPosition(ELCBPhase phase, ELCBWhich which)
		{
			var acb = mOp.ACB;
			var mc = mOp.Owner.BMachine;
			bool tandem = mOp.Tech.BMachine.IsTandem;
			// A non-tandem machine has no second rear laser, so Rear2 shares the Rear entry.
			if (which == ELCBWhich.Rear2 && !tandem)
				which = ELCBWhich.Rear;

			float ResolveX(LCBPos pos)
			{
				// Park entries ignore their stored X and use the machine park position for the
				// side.
				return pos.Coord switch 
				{
					LCBPos.ECoord.Absolute => pos.X,
					LCBPos.ECoord.Relative => (float)(pos.X + mOp.MappingPt.X),
					_ => GetParkPosition(which),
				};
			}
			
			// A stored entry, custom or previously derived, always wins over derivation.
			int idx = mPoses.FindIndex(a => a.Phase == phase && a.Which == which);
			if (idx != -1)
				return ResolveX(mPoses[idx]);
				
			// The phase value equals the measurement count, which relies on the measure phases
			// being numbered from 1, as in GetSweepTriangle.
			var lastMeasure = (ELCBPhase)(1 + Measurements - 1);

			LCBPos expected()
			{
				LCBPos Insert() //------------------------
				{
					// A later op inserts where the previous op released, in absolute coordinates;
					// reading that position may derive and store entries back along the sequence.
					if (mOp.IsFirstOp) return Park();
					var pvacb = mOp.PrevOp.ACBMode;
					double x = mOp.PrevOp.ACB.GetPosition(ELCBPhase.Release, which);
					return new LCBPos(x, ELCBPhase.Insert, which, LCBPos.ECoord.Absolute);
				}
				LCBPos Measure()
				{
					if (!tandem)
					{
						// The span is shrunk with InflatedL(-100), and an end inside a shadow
						// range is moved 1 unit past that range.
						var span = mOp.XFullSpan;
						var span2 = span.InflatedL(-100);
						var mcc = mOp.Owner.BMachine;
						foreach (var p in mcc.ACBShadow)
						{
							if (p.Contains(span2.Min))
								span2.Min = (float)p.Max + 1;
							if (p.Contains(span2.Max))
								span2.Max = (float)p.Min - 1;
						}

						float[] xs = Measurements switch
						{
							2 => [span2.Min, span2.Max],
							3 => [span2.Min, span2.Mid, span2.Max],
							_ => [span2.Mid],
						};
						
						// Example: with 2 measurements, Measure2 picks xs[1], the shrunk span's
						// Max; with 1 measurement every phase gets the midpoint.
						float x = xs[(byte)phase - 1];

						return new LCBPos(x, phase, which, LCBPos.ECoord.Relative);
					}
					else //Tandem
					{
						// Tandem: the span is moved into machine X and shrunk by 25, and each
						// laser side covers its own half of the table beyond ±100; every measure
						// phase gets the same point.
						var span = mOp.XFullSpan;
						var tsp = span.Translated(Op.MappingPt.X);
						var span2 = tsp.InflatedL(-25);

						var m = which is ELCBWhich.Rear2 or ELCBWhich.Front2 ? new DRange(+100, mc.TableLength/2) : new DRange(-mc.TableLength/2, -100);
						if (m.Overlaps(span2))
						{
							// Example: with TableLength 4000 and span2 from -600 to 300, the left
							// range from -2000 to -100 gives an overlap from -600 to -100 with
							// midpoint -350, which is then made relative to the mapping point.
							var p = (span2 * m).Mid - Op.MappingPt.X;
							return new LCBPos(p, phase, which, LCBPos.ECoord.Relative);
						}
						return Park();
					}
				}
				LCBPos PreMeasure() //--------------------------
				{
					// Custom reaches this only when no custom entry is stored; it then copies
					// Insert like None, Measure copies Measure1, and Park parks.
					return acb.PrepStrategy switch
					{
						EPrepStrategy.Custom or EPrepStrategy.None => GetExpectedPos(acb, ELCBPhase.Insert),
						EPrepStrategy.Measure => GetExpectedPos(acb, ELCBPhase.Measure1),
						_ => Park(),
					};
				}
				LCBPos Release() //-----------------------------
				{
					// With an active laser, Keep stays at the last measure position and any other
					// strategy parks; without one, release stays at the prepare position if only
					// preparing is possible, otherwise at the insert position.
					if (acb.IsLaserActive)
					{
						return acb.RmvStrategy is ERmvStrategy.Keep ? GetExpectedPos(acb, lastMeasure) : Park();
					}
					if (acb.IsOnlyPrepPossible)
						return GetExpectedPos(acb, ELCBPhase.PreMeasure);
					return Insert();
				}

				return phase switch
				{
					ELCBPhase.Insert => Insert(),
					ELCBPhase.PreMeasure => PreMeasure(),
					ELCBPhase.Release => Release(),
					_ => Measure(),
				};

				LCBPos Park() => new LCBPos(0d, phase, which, LCBPos.ECoord.Park);
			}
			var pos = expected();
			//Adjust phase and which
			pos = pos.With(phase, which);
			
			// Stored so that repeated calls return the same position without deriving it again;
			// more than 24 entries is reported as suspicious.
			mPoses.Add(pos);
			if (mPoses.Count > 24) Debug.Suspicious(51);
			return ResolveX(pos);

			//----------------------------------------
			LCBPos GetExpectedPos(ACBSettings settings, ELCBPhase phase1)
			{
				return settings.FindEntry(phase1, which).With(phase);
			}
		}

		public bool IsParked(ELCBWhich which)
		{
			// A missing Measure1 entry counts as parked, and unlike FindEntry this never creates
			// one.
			var idx = mPoses.FindIndex(a => a.Phase == ELCBPhase.Measure1 && a.Which == which);
			if (idx == -1) return true;
			return mPoses[idx].Coord == LCBPos.ECoord.Park;
		}

		public ACBSettings Mirrored(BendOp op)
		{
			var acb = new ACBSettings(this)
			{
				mOp		 = op,
				mChannels= mChannels?.ToArray(),
			};
			// The copied entries and caches are dropped, because the trace and plane caches
			// describe the source op's geometry.
			acb.mPoses.Clear();
			acb.ResetLengths();
			// Mirroring negates X for every coordinate kind. Park entries ignore X because ResolveX
			// uses the park position.
			acb.mPoses.AddRange(mPoses.Select(a => new LCBPos(-a.X, a.Phase, a.Which, a.Coord)));
			return acb;
		}

		public void ResetPrepareAndExtract()
		{
			// On half-tandem setups nothing is removed and the crash status is not dirtied.
			if (mOp.Tech.IsHalfTandem) return;
			// Insert entries are always cleared because they come from the previous op; Custom
			// prepare entries survive, and Custom release entries survive unless only preparing is
			// possible.
			mPoses.RemoveIf(a => a.Phase == ELCBPhase.Insert);
			if (mPrepStrategy != EPrepStrategy.Custom)
				mPoses.RemoveIf(a => a.Phase == ELCBPhase.PreMeasure);
			if (mRmvStrategy != ERmvStrategy.Custom || IsOnlyPrepPossible)
				mPoses.RemoveIf(a => a.Phase == ELCBPhase.Release);
			mOp.Dirty(EBStatus.ACBLaserCrash);
		}

		public void ResetLengths()
		{
			// Clears the trace cache and forces ComputePlaneDefs to run again on the next trace.
			_trace = null;
			_pdValid = false;
		}

		/// <summary>
		/// Keeps one laser side, renames its second-laser entries to the first-laser names and
		/// shifts absolute X; relative entries stay as they are. If no measure entry remains, the
		/// mode is set to None directly, without ACBChanged.
		/// </summary>
		public void SplitTandem(bool left, double xshift)
		{
			if (left)
			{
				//remove right entries
				mPoses.RemoveIf(a => a.Which == ELCBWhich.Front2 || a.Which == ELCBWhich.Rear2);
			}
			else
			{
				//remove left entries
				mPoses.RemoveIf(a => a.Which == ELCBWhich.Front || a.Which == ELCBWhich.Rear);
			}
			for (int n = 0; n < mPoses.Count; n++)
			{
				var pos = mPoses[n];
				var which = pos.Which;
				double x = pos.X;
				//rename entries
				if (which == ELCBWhich.Front2) which = ELCBWhich.Front;
				if (which == ELCBWhich.Rear2) which = ELCBWhich.Rear;
				//absolute measuring positions need to shift by the difference between full span and sub span
				if (pos.Coord == LCBPos.ECoord.Absolute)
					x += xshift;

				mPoses[n] = new LCBPos(x, pos.Phase, which, pos.Coord);
			}
			if (mPoses.None(a => a.IsMeasure))
				mMode = EACBMode.None;
		}

		/// <summary>
		/// Narrows the laser's angular window at x: tool nodes raise the lower limit, and rear-side
		/// gauges whose surface range contains x lower the upper limit. Front points are mirrored,
		/// so both sides are measured in the same half-plane.
		/// </summary>
		private DRange GetAltitudeSpan(double x, bool front)
		{
			DRange GetBGBound(int nBG)
			{
				var r = DRange.Zero;
				foreach (var bg in mOp.Owner.BGSurfaces[nBG].OfType<FlatBGSurfDef>())
					r += new DRange(bg.Cen.X - bg.DX / 2, bg.Cen.X + bg.DX / 2);
				return r;
			}

			var mc = mOp.Owner.BMachine;
			var lcfg = mc.ACBLaser;
			var ldef = new Point2(lcfg.CameraPos.Y, lcfg.CameraPos.Z);
			var alt = lcfg.AltitudeSpan;

			//1. Consider obstacles from "staff"
			foreach (var mount in mOp.DieMounts)
			{
				// With a fixed laser, mounts whose Z is zero are skipped.
				if (!mc.HasFixedLaser || !mount.MountPt.Z.IsZero())
				{
					var mvec = Geo.V2(mount.MountPt.Y, mount.MountPt.Z);
					foreach (var pt in mount.Tool.Shape.SelectMany(a => a.Nodes).Select(pt => pt + mvec))
					{
						//Set y and z
						var ptm = front ? pt.HMirror() : pt;
						alt = new(Math.Max(alt.Min, (float)ldef.AngleTo(ptm)), alt.Max);
					}
				}
			}

			//2. Consider obstacles from "BGs"
			if (!front)
				foreach (var gauge in mOp.Gauges)
				{
					var pt = mOp.MappingPt + gauge.Vec + gauge.Pullback;
					var bgBound = GetBGBound(gauge.NBG);
					bgBound = bgBound.Translated(pt.X);
					if (bgBound.Contains(x))
					{
						var pr = new Point2(-pt.Y, pt.Z);
						alt = new(alt.Min, Math.Min(alt.Max, (float)ldef.AngleTo(pr)));
					}
				}
			return alt;
		}

		public void GotoLaserMeasure(int index)
		{
			var lim = mOp.ACB.Measurements;
			// Example: index 2 of 3 measurements gives (2 - 0.4) / 3 ≈ 0.533; a count of zero
			// simulates to progress 0.
			double progress = lim == 0? 0: (index - 0.4) / lim;
			mOp.Owner.SimulateTo(EBPhase.PressHold, progress);
		}

		//--------------------------------------------------------------------
		#region Laser Trace Computation

		struct TwoPoint
		{
			public Point3 A, B;
		}

		public IEnumerable<Point3> GetSweepTriangle(int measure, ELCBWhich which)
		{
			var mc = mOp.Owner.BMachine;
			var llcfg = mc.ACBLaser;
			bool front = which is ELCBWhich.Front or ELCBWhich.Front2;
			// A fixed laser sits at X 0; otherwise the measure position is used, which may create
			// and store that entry.
			var laserX = mc.HasFixedLaser? 0d: GetPosition((ELCBPhase)(1 + measure - 1), which);
			var alt = GetAltitudeSpan(laserX, front);
			var ldef = new Point2(llcfg.CameraPos.Y, llcfg.CameraPos.Z);
			// Two 400-long rays at the altitude limits, together with the camera point, form a
			// triangle at laserX, mirrored for the rear.
			var pt1 = ldef.RadialMove(400d, alt.Min);
			var pt2 = ldef.RadialMove(400d, alt.Max);
			if (!front)
			{
				ldef = ldef.HMirror();
				pt1 = pt1.HMirror();
				pt2 = pt2.HMirror();
			}
			return Geo.P3(laserX, pt1.X, pt1.Y, laserX, ldef.X, ldef.Y, laserX, pt2.X, pt2.Y);
		}

		public Point3[] GetLaserTrace(int measure, ELCBWhich which)
		{
			if (_trace == null)
				_trace = new Point3[12][];
			// Twelve slots are three measurements times four sides when the side converts to 0–3;
			// e.g. measure 2 with side value 3 uses slot 7.
			int idx = (measure - 1) * 4 + (int)which;
			if (_trace[idx] != null) return _trace[idx];

			ComputePlaneDefs();

			var bt = mOp.Owner;
			PoseSheet ps = mOp.OnePoseSheet;
			mOp.GetBendTarget(1d, mOp.OnePoseSheet, out var vexy, false);
			bool front = which is ELCBWhich.Front or ELCBWhich.Front2;
			var pline = new List<Point3f>();
			var lst = new List<TwoPoint>();
			var pdef = front ? _pdFront : _pdBack;
			var nrm = Geo.V3(pdef.A, pdef.B, pdef.C);
			var swtri = new Collider(new Polygon3(GetSweepTriangle(measure, which), Vector3.XAxis).Mesh3);
			for (int i = 0; i < ps.Entries.Count; i++)
			{
				var pse = ps.Entries[i];
				var e3f = pse.Ent as E3Flex;
				// Flex entries with a nonzero FlexLie are skipped; plane entries are kept only
				// when their thickness vector is parallel to the plane normal, within |cos|
				// 0.999999.
				if (e3f != null && !pse.FlexLie.IsZero()) continue;
				var e3p = pse.Ent as E3Plane;
				if (e3p != null)
				{
					Vector3 humph = e3p.ThickVector * pse.XfmToMC;
					double vr = Math.Abs(humph.CosineTo(nrm));
					if (vr < 0.999999) continue; //keep only flat sheet
				}
				Matrix3 xf;
				// A flex entry uses the transform of its Leeward neighbour; both transforms are
				// lifted by the same vexy as the planes.
				if (e3f != null) xf = ps[e3f.Leeward].XfmToMC; else xf = pse.XfmToMC;
				xf *= Matrix3.Translation(0d, 0d, vexy);
				var oc = bt.GetFullEntCollider(i);
				var col = new Collider(oc, xf);
				pline.Clear(); col.GetChalk(swtri, pline);
				for (int j = 0; j < pline.Count; j += 2)
				{
					Point3
						pt1 = pline[j],
						pt2 = pline[j+1];

					// Keeps only segments with both ends within 0.01 of the surface plane, each
					// ordered by Y.
					if (!pt1.IsNil && !pt2.IsNil &&
						pdef.Dist(pt1) <= 0.01 &&
						pdef.Dist(pt2) <= 0.01)
					{
						//sort by y
						if (pt1.Y > pt2.Y)
							(pt1, pt2) = (pt2, pt1);
						lst.Add(new TwoPoint { A = pt1, B = pt2 });
                    }
				}
			}
			lst = [.. lst.OrderBy(a => a.A.Y)]; //order each pair from left to right
			// Walks backward and merges neighbours that overlap or whose gap is under 2 (squared
			// 4); e.g. 0–10 and 11–20 become 0–20.
			for (int i = lst.Count - 1; i >= 1; i--)
			{
				var a = lst[i - 1];
				var b = lst[i];
				if (a.B.DistToSq(b.A) < 4 || a.B.Y > b.A.Y)
				{
					var c = a;
					if (b.B.Y > a.B.Y) c.B = b.B;
					lst[i - 1] = c;
					lst.RemoveAt(i);
				}
			}
			var trace = new Point3[lst.Count * 2];
			for (int i = 0; i < lst.Count; i++)
			{
				trace[i * 2] = lst[i].A;
				trace[i * 2 + 1] = lst[i].B;
			}
			//consider only 2 closest points Y wise
			trace = [.. trace.OrderBy(a => Math.Abs(a.Y)).Take(2)];
			_trace[idx] = trace;
			return trace;
		}

		public void SetPosition(ELCBPhase phase, ELCBWhich which, double x, LCBPos.ECoord coord)
		{
			// Composite sides expand recursively; All includes the second laser pair only on
			// tandem machines.
			switch (which)
			{
			case ELCBWhich.All:
				SetPosition(phase, ELCBWhich.Both, x, coord);
				if (mOp.Tech.BMachine.IsTandem)
					SetPosition(phase, ELCBWhich.Both2, x, coord);
				return;
			case ELCBWhich.Both:
				SetPosition(phase, ELCBWhich.Front, x, coord);
				SetPosition(phase, ELCBWhich.Rear, x, coord);
				return;
			case ELCBWhich.Both2:
				SetPosition(phase, ELCBWhich.Front2, x, coord);
				SetPosition(phase, ELCBWhich.Rear2, x, coord);
				return;
			}

			if (which == ELCBWhich.Rear2 && !IsTandem)
				which = ELCBWhich.Rear;

			var pos = new LCBPos(x, phase, which, coord);
			var idx = mPoses.FindIndex(a => a.Phase == phase && a.Which == which);
			if (idx == -1)
				mPoses.Add(pos);
			else
				mPoses[idx] = pos;
			// Clears every cached trace, because a moved laser changes the sweep; the plane
			// definitions stay valid.
			_trace = null;

			mOp.ACBChanged();
			// Later ops read this op's release position, which under Keep follows the measure
			// positions.
			if (mRmvStrategy is ERmvStrategy.Keep || mRmvStrategy is ERmvStrategy.Custom && phase is ELCBPhase.Release)
				Propagate();

			// Changed prepare or release entries reset this op and every later op, clearing their
			// derived entries.
			if (phase is ELCBPhase.PreMeasure or ELCBPhase.Release)
				mOp.Owner.Ops.After(mOp).Prepend(mOp).ForEach(a => a.ACB.ResetPrepareAndExtract());
		}

		Point3[][] _trace;
		PlaneDef _pdFront, _pdBack;
		bool _pdValid;

		private void ComputePlaneDefs()
		{
			// Computed once per op geometry, until ResetLengths clears the flag.
			if (_pdValid) return;
			_pdValid = true;
			var bt = mOp.Owner;
			PoseSheet ps = mOp.OnePoseSheet;
			E3Flex e3f = mOp.Flexes[0];
			mOp.GetBendTarget(1d, mOp.OnePoseSheet, out var vexy, false);
			for (int n = 1; n <= 2; n++)
			{
				CoordSystem csys;
				if (n == 1)
				{
					// Pass 1 takes the socket side of the first flex with X and Y flipped; pass 2
					// takes its tail. Both are moved half a thickness toward -Z, then by vexy.
					csys = e3f.Socket * ps[e3f.Leeward].XfmToMC;
					csys = new CoordSystem(csys.Org, -csys.VecX, -csys.VecY);
				}
				else
					csys = e3f.GetTailCS(1d) * ps[(E3Thick)e3f].XfmToMC;
				Vector3 union = csys.VecZ * (bt.Thickness / 2);
				if (union.Z > 0) union = -union;
				union.Z += vexy;
				csys *= Matrix3.Translation(union);
				PlaneDef pdef = new PlaneDef(csys.Org, csys.Org + csys.VecX, csys.Org + csys.VecY);
				// Each plane goes to back or front by its Y direction, so if both passes land on
				// one side, the later pass overwrites the earlier.
				if (csys.VecY.Y > 0)
					_pdBack = pdef;
				else
					_pdFront = pdef;
			}
		}

		private LCBPos FindEntry(ELCBPhase phase, ELCBWhich which)
		{
			int idx = 0;
			for (int n = 0; n < 2; n++)
			{
				// When the entry is missing, GetPosition derives and stores it, and the second
				// pass finds it.
				idx = mPoses.FindIndex(a => a.Phase == phase && a.Which == which);
				if (idx != -1) break;
				GetPosition(phase, which);
			}
			return mPoses[idx];
		}

		/// <summary>
		/// Positive for front lasers and negative for rear ones.
		/// </summary>
		private float GetParkPosition(ELCBWhich which) => mOp.Owner.BMachine.ACBLaser.ParkPosition * (which is ELCBWhich.Front or ELCBWhich.Front2? 1: -1);

		private void Propagate()
		{
			foreach (var op in mOp.Owner.Ops.After(mOp))
			{
				// Propagation stops at the first op without settings; reading IsLaserActive runs
				// the System hardware check before the reset.
				if (op.ACB == null) break;
				_ = op.ACB.IsLaserActive;
				op.ACB.ResetPrepareAndExtract();
			}
		}

		[PostLoad]
		private void PostLoad(Dictionary<string, object> data)
		{
			// Pose lists over 24 entries are discarded for objects with ObjVersion below 3.
			if (mPoses.Count > 24 && AuType.ObjVersion < 3)
				mPoses.Clear();
			//Add poses from deprecated members
			if (data.SafeGet("FPosition") is float[] fpos)
				Set(ELCBWhich.Front, fpos);
			if (data.SafeGet("BPosition") is float[] bpos)
				Set(ELCBWhich.Rear, bpos);
			//---------------------------------
			void Set(ELCBWhich which, float[] arr)
			{
				// Array slots 1 to 3 hold measure positions up to the loaded count, slot 4 the
				// custom release and slot 5 the custom prepare when present and not NaN; slot 0 is
				// not read.
				for (int i = 1; i <= 3; i++)
				{
					if (i > mMeasurements) break;
					mPoses.Add(new LCBPos(arr[i], (ELCBPhase)(1 + (i - 1)), which, LCBPos.ECoord.Relative));
				}
                if (mRmvStrategy == ERmvStrategy.Custom)
                    mPoses.Add(new LCBPos(arr[4], ELCBPhase.Release, which, LCBPos.ECoord.Absolute));
                if (mPrepStrategy == EPrepStrategy.Custom && arr.Length > 5 && !float.IsNaN(arr[5]))
                    mPoses.Add(new LCBPos(arr[5], ELCBPhase.PreMeasure, which, LCBPos.ECoord.Absolute));
            }
		}
		#endregion

		public enum ELasers : short
		{
			None = 0,
			Front = 1,
			Rear = 2,
			Both = 3,
			Skew = 4,
		}

		public enum EPrepSchedule
		{
			StepChange = 0,
			MutePoint = 1,
			FootSwitch = 2,
			_BDC = 3,
			Bending = 4,
		}

		public enum EPrepStrategy
		{
			Measure = 0,
			Custom = 1,
			Park = 2,
			None = 3,
		}

		public enum ERmvStrategy
		{
			Keep = 0,
			Custom = 1,
			Park = 2,
		}
	}
}
