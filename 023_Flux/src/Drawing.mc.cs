/*
 * Defines drawing blocks and layers. A block holds a name, a base point and an owned list of
 * entities, and computes its bounding box lazily, discarding it whenever the block is transformed.
 * A layer stores colour, line type, visibility and lock flags and a use category. It derives its
 * folding, in/out, nesting and auxiliary roles by testing the use's bit against fixed masks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   public class Block2
   {
      /// <summary>
      /// Cached bound; Bound2.Zero means "not yet computed", which both the getter and XForm rely
      /// on.
      /// </summary>
      private Bound2 mBound;
      private readonly string mName;
      private readonly List<Entity2> mEntities;
      private Point2 mBase;

      public Block2(string name, Point2 p, IEnumerable<Entity2> ents)
      {
         mName = name;
         mBase = p;
         // A null entity sequence gives an empty list, so Entities is never null.
         mEntities = ents != null ? ents.ToList() : new List<Entity2>();
      }


      [Used]
      private Block2() { }

      public Bound2 Bound
      {
         get
         {
            // Rebuilds from Bound2.Empty by uniting every entity's bound; a block with no entities
            // keeps the empty bound.
            if (mBound.IsZero)
            {
               mBound = Bound2.Empty;
               if (Entities.Count > 0)
                  Entities.ForEach(a => { mBound.Union(a.Bound); });
            }
            return mBound;
         }
      }

      public double DistTo(Point2 pt)
      {
         // With no entities the result stays double.MaxValue, so callers comparing against a pick
         // distance treat an empty block as out of reach.
         double dmin = double.MaxValue;
         for (int n = Entities.Count - 1; n >= 0; n--)
            dmin = Math.Min(dmin, Entities[n].DistTo(pt));
         return dmin;
      }

      public IEnumerable<Point2> GetOuterPoints()
      {
         return mEntities.SelectMany(ent => ent.GetOuterPoints());
      }

      public void XForm(Matrix2 m)
      {
         // Moves the base point together with the entities so the base stays in the same place
         // relative to the geometry.
         mBase *= m;
         mEntities.ForEach(e => e.XForm(m));
         // Invalidates the cached bound so the next Bound read recomputes it from the moved
         // entities.
         mBound = Bound2.Zero;
      }

      public string Name { get { return mName; } }

      public List<Entity2> Entities { get { return mEntities; } }

      public Point2 Base { get { return mBase; } }
   }

   public class Layer2
   {
      [Flags]
      private enum EFlags
      {
         /// <summary>
         /// Both flags clear means visible and unlocked, which is the state of a freshly
         /// constructed layer.
         /// </summary>
         Invisible = 0x1,
         Locked = 0x2
      }

      public enum EUse
      {
         [Skip]
         Unknown,
         Std,
         Aux,
         [Skip]
         MBend,
         [Skip]
         VBend,
         [Skip]
         Inner,
         [Skip]
         Outer,
         Mark,
         ApproachMarker,
         SequenceMarker,
         FormCenter,
         FormFootprint,
         [Skip]
         Tooling,
         [Skip]
         CutTooling,
         Evaporate,
         DotMarking,
         Info,
	// Members the engine uses (added)
	Punch,
	None,
	Ignored,
	Hole,
	Annotation,

      }

      private Color32 mColor;
      private ELType mLType;
      private EFlags mFlags;
      private string mName;
      private EUse mUse;

      /// <summary>
      /// Each mask sets bit (int)EUse for its members, so the masks and the checks below hold only
      /// while every EUse value stays below 32; Annotation is currently 21. Example: Info is 16, so
      /// its bit 65536 is in this mask and an Info layer is not used for folding, while Std is 1,
      /// whose bit 2 is absent.
      /// </summary>
      private const uint sSkipFolding = 1 << (int) EUse.Info
                                        | 1 << (int) EUse.Aux
                                        | 1 << (int) EUse.MBend
                                        | 1 << (int) EUse.VBend
                                        | 1 << (int) EUse.Mark
                                        | 1 << (int) EUse.ApproachMarker
                                        | 1 << (int) EUse.SequenceMarker;

      /// <summary>
      /// Contains every use skipped for folding, plus the form, tooling and cut-tooling uses.
      /// </summary>
      private const uint sSkipInOut = 1 << (int) EUse.Info
                                      | 1 << (int) EUse.Aux
                                      | 1 << (int) EUse.MBend
                                      | 1 << (int) EUse.VBend
                                      | 1 << (int) EUse.Mark
                                      | 1 << (int) EUse.ApproachMarker
                                      | 1 << (int) EUse.SequenceMarker
                                      | 1 << (int) EUse.FormCenter
                                      | 1 << (int) EUse.FormFootprint
                                      | 1 << (int) EUse.Tooling
                                      | 1 << (int) EUse.CutTooling;

      /// <summary>
      /// Auxiliary uses are a separate set from the skip masks; MBend, VBend and Mark are skipped
      /// for folding but are not auxiliary.
      /// </summary>
      private const uint sAuxiliary = 1 << (int)EUse.Info
                                      | 1 << (int)EUse.Aux
                                      | 1 << (int)EUse.ApproachMarker
                                      | 1 << (int) EUse.SequenceMarker
                                      | 1 << (int)EUse.FormCenter;

      public Layer2(string name, Color32 color, ELType ltype = ELType.Solid, EUse use = EUse.Unknown)
      {
         Name = name;
         Color = color;
         LineType = ltype;
         mUse = use;
      }

      [Used]
      private Layer2() { }

      public Color32 Color { get { return mColor; } set { mColor = value; } }

      public ELType LineType { get { return mLType; } set { mLType = value; } }

      public bool Locked
      {
         get
         {
            return (mFlags & EFlags.Locked) != 0;
         }
         set
         {
            if (value)
               mFlags |= EFlags.Locked;
            else
               mFlags &= ~EFlags.Locked;
         }
      }

      public string Name { get { return mName; } set { mName = value; } }

      public EUse Use { get { return mUse; } set { mUse = value; } }

      /// <summary> Shortcut to skip auxiliary and info layers. </summary>
      public bool UseForFolding
      {
         get
         {
            // True when the use's bit is absent from the folding skip mask.
            return ((1 << (int) mUse) & sSkipFolding) == 0;
         }
      }

      /// <summary> Shortcut to use the part boundaries in the inner-outer algorithm. </summary>
      public bool UseForInOut
      {
         get
         {
            return ((1 << (int)mUse) & sSkipInOut) == 0;
         }
      }

      public bool UseForNesting
      {
         get
         {
            // Nesting takes every in/out layer and also CutTooling, which the in/out mask
            // excludes.
            return UseForInOut || mUse == EUse.CutTooling;
         }
      }

      /// <returns> true, if the layer contains auxiliary information </returns>
      public bool Auxiliary { get { return ((1 << (int)mUse) & sAuxiliary) != 0; } }

      public bool Visible
      {
         get
         {
            // The flag stores invisibility, so a zero flag word reads as visible.
            return (mFlags & EFlags.Invisible) == 0;
         }
         set
         {
            if (value)
               mFlags &= ~EFlags.Invisible;
            else
               mFlags |= EFlags.Invisible;
         }
      }

      public override string ToString()
      {
         return "Layer2:" + Name;
      }
   }
}
