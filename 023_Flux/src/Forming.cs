/*
 * Represents a recognised forming feature on a sheet plane: its surfaces, footprint outlines,
 * thickness and an optional descriptor that classifies countersinks by their cone and cylinder. A
 * static cached library of saved .form files is reloaded when its folder timestamp changes and is
 * searched with SimilarTo to identify new formings. Add propagates a saved forming's identity to
 * similar formings in the owner's model. ZSpan, the descriptor and the pattern drawing are
 * computed lazily, and Merge resets the first two so they are rebuilt from the combined geometry.
 * Selection and highlight changes notify watchers through PFire.
 */
using System.Runtime.CompilerServices;
#nullable enable

namespace Flux;

public class Forming:Garnish, INotifyPropChanged
{
[Flags]
private enum EFlags
{
   Selected = 0x01,
   Highlighted = 0x02,
   BuiltDescriptor = 0x04,
}

public enum EType
{
   CounterSink = 1,
   CounterSinkSharp = 2,
}

public class Descriptor
{
public readonly EType Type;
public readonly double[] Args;
public readonly int Version;

private Descriptor(){}

public Descriptor(EType type, params double[] args)
{
   Type = type;
   Version = 1;
   Args = args;
}

/// <summary>
/// Both descriptors must share a type. Countersinks compare radius, included angle and cylinder
/// radius; sharp countersinks compare radius and angle. Each comparison uses a tolerance of 0.02
/// and ignores depth, so radii 5.00 and 5.015 match.
/// </summary>
internal bool EQ(Descriptor b)
{
   if(Type != b.Type)
      return false;

   switch(Type)
   {
      case EType.CounterSinkSharp:
         return Check(2);
      case EType.CounterSink:
         return Check(3);
      default:
         throw new BadCaseException(Type);
   }

   bool Check(int end)
   {
      for(int i = 0;i < end;i++)
         if(!Args[i].EQ(b.Args[i], 0.02))
            return false;
      return true;
   }
}
}
static List<Forming>? sAll;
static DateTime sTimestamp;
/// <summary>
/// When set, this overrides the library folder used by All and PatternDWG; Add still writes under
/// FX.DataDir.
/// </summary>
static string? sSrcDir;
EFlags mFlags;
readonly CoordSystem mCoordSystem;
readonly float mThickness;
Descriptor? mSemantics;
Pline[] mFootprint;
string? mLayer,
        mPatternDWGName;
Drawing2? _patternDWG;
readonly E3Plane mOwner;//null if this is not "add-in-related"

PropChangedHandler? mPCHandler;

public Forming(E3Plane owner, IEnumerable<Surface> surfaces, IEnumerable<Pline> footprint, string srcFile,
               CoordSystem cs, double thickness):base(surfaces, srcFile)
{
   mOwner = owner;
   mFootprint = footprint.ToArray();
   Name = "<NAME>";
   ID = "<ID>";
   mCoordSystem = cs;
   mThickness = (float) thickness;
   mSemantics = BuildDescriptor();
}

[Used]
Forming(){}

public static List<Forming> All
{
   get
   {
      var dir = sSrcDir ?? FX.DataDir + "/Forming";
      if(BA.UpdateDirTS(dir, ref sTimestamp))
         sAll = null;
      if(sAll == null)
      {
         sAll = [];
         if(Directory.Exists(dir))
            foreach(var file in Directory.EnumerateFiles(dir, "*.form", SearchOption.AllDirectories))
               try
               {
                  var f = (Forming) Load(file);
                  sAll.Add(f);
               }
               catch
               {
                  //ignore
               }
      }
      return sAll;
   }
}

public static string SrcDir
{
   set
   {
      sSrcDir = value;
      Flush();
   }
}

public static void Add(Forming f)
{
   string dir = FX.DataDir + "/Forming";
   Directory.CreateDirectory(dir);
   string fname = FX.SanitizeFilename(f.Name);
   string dst = dir + "/" + fname + ".form";

   if(File.Exists(dst))
   {
      // Name clashes get -1, -2 and so on appended until a free file name is found.
      int i = 1;
      while(true)
      {
         dst = $"{dir}/{fname}-{i}.form";
         if(!File.Exists(dst))
            break;
         i++;
      }
   }

   f.Save(dst);
   sAll?.Add(f);

   //check all other initialized planes
   var formings = f.Owner.Model.Entities.OfType<E3Plane>()
                             .SelectMany(a => a.Formings)
                             .Where(a => a.SimilarTo(f, false)).ToList();

   // Every similar forming on the owner's planes takes f's identity and raises an Identity change.
   // The comparison is non-strict and can include f itself. f must have an owner.
   formings.ForEach(a =>
   {
   f.CopyTo(a);
   a.PFire(EProp.Identity);
   });

   BHub.ClearSelection();
   FBoost.SetDeleted("Forming/" + Path.GetFileName(dst),false);
}

public static void Delete(Forming f)
{
   try
   {
      // Failures are swallowed, and the cached entry is removed whether or not the file was
      // deleted.
      if(BA.DeleteFile(f.mFilename))
         FBoost.SetDeleted("Forming/"+Path.GetFileName(f.mFilename),true);
   }
   catch
   {}
   sAll?.Remove(f);
}

public static void Flush()
{
   sAll = null;
}

public void Merge(Forming other)
{
   if(ReferenceEquals(this, other)||(other == null))
      return;
   Surfaces = Surfaces!.Concat(other.Surfaces!).ToArray();
   mFootprint = Footprint.Concat(other.Footprint).ToArray();
   // Clearing the cached span and the descriptor flag makes ZSpan and Semantics recompute over the
   // merged surfaces and footprint.
   mZSpan = DRange.Empty;
   mSemantics = null;
   mFlags &= ~EFlags.BuiltDescriptor;
   _ = Bound;
}

public void CopyTo(Forming other)
{
   // Only identity and naming fields are copied; geometry, thickness and owner stay with the
   // target.
   other.GUID               = GUID;
   other.Name               = Name;
   other.ID                 = ID;
   other.Layer              = Layer;
   other.PatternDWGName     = PatternDWGName;
}

#region Xfm
public void Xform(Matrix3 xfm)
{
   // Only the surfaces are moved; the footprint and coordinate system are left as they are.
   Surfaces?.ForEach(a=>a.Xform(xfm));
}
#endregion

#region Match
public static Forming? Match(Forming f)
{
   return All.FirstOrDefault(a => a.SimilarTo(f, false));
}
#endregion

public bool IsHighlighted
{
   get => mFlags.HasFlag(EFlags.Highlighted);
   set
   {
      if(Set(EFlags.Highlighted, value))
         PFire(EProp.Highlighted);
   }
}

public bool IsSelected
{
   get => (mFlags & EFlags.Selected) != 0;
   set
   {
      if(Set(EFlags.Selected, value))
         PFire(EProp.Selected);
   }
}

public bool IsEngraving
{
   get
   {
      // Footprints on both faces rule out engraving. Otherwise the depth must stay within 90% of
      // the thickness: with thickness 2, a span of 1.8 counts and 1.9 does not. An empty footprint
      // goes straight to the depth test.
      var numBF = mFootprint.Select(a => a.IsOnBackFace).Distinct().Count();
      if(numBF > 1)
         return false;
      return !(ZSpan.Length > (mThickness * 0.9));
   }
}

public bool IsProtruding
{
   get
   {
      // With thickness 2, a span over 2.2 protrudes, and so does one reaching below -2.1 or above
      // 2.1 even when its length is smaller.
      if(ZSpan.Length > (mThickness + 0.2))
         return true;
      var a = ZSpan.Min < -mThickness - 0.1;
      var b = ZSpan.Max > mThickness + 0.1;
      return a || b;
   }
}

public CoordSystem Coord   => mCoordSystem;
public float       Thickness => mThickness;
/// <summary>
/// Gives the depth beyond the owner plane's thickness, or the full span when there is no owner.
/// </summary>
public override double Height => ZSpan.Length - (Owner?.Thickness ?? 0);

public Descriptor? Semantics 
{
   get
   {
	  // Once BuildDescriptor has run, its result is returned as is, even when null, so formings
	  // that are not countersinks are not reclassified on every read.
	  if(mFlags.HasFlag(EFlags.BuiltDescriptor))
	     return mSemantics;
      return mSemantics ?? (mSemantics = BuildDescriptor());
   }
}

public Pline[] Footprint
{
   get => mFootprint;
   set => mFootprint = value;
}

public string? Layer
{
   get => mLayer;
   set => mLayer = value;
}

public string? PatternDWGName
{
   get => mPatternDWGName;
   set => mPatternDWGName = value;
}

public Drawing2? PatternDWG
{
   get
   {
      // A failed or missing load leaves the field null, so the next read tries again.
      if((_patternDWG == null)&&!mPatternDWGName.IsBlank())
      {
         var PatternDWGFile = (sSrcDir??(FX.DataDir + "/Forming")) + "/Patterns/" + mPatternDWGName;
         if(PatternDWGFile.IsFile())
            try
            {
               _patternDWG = FX.LoadDrawing(PatternDWGFile, FX.MakeIOKeys);
            }
            catch
            {}
      }
      return _patternDWG;
   }
}

public E3Plane? Owner => mOwner;

DRange mZSpan = DRange.Empty;
public DRange ZSpan
{
   get
   {
      // Computed once from the outer points of every surface, brought into the owner plane's local
      // frame so Z is depth across the sheet (without an owner the surfaces' own Z is taken);
      // requires surfaces, and is not reset by Xform.
      if(mZSpan.IsEmpty)
      {
         List<Point3f> surfpts = new();
         var xfm = Owner?.Xfm.GetInverse() ?? Matrix3.Identity;
         foreach(var surface in Surfaces!)
         {
            surfpts.Clear();
            surface.GetOuterPoints(surfpts);
            foreach(var wp in surfpts)
               mZSpan += (wp * xfm).Z;
         }
      }
      return mZSpan;
   }
}

Descriptor? BuildDescriptor()
{
   // The flag is set first so that Semantics treats a null result as final.
   mFlags |= EFlags.BuiltDescriptor;
   var surfaces = Surfaces!;

   bool IsCircular()
   {
      // Circular means every footprint is a circle and all their centres agree within 0.01.
      if(!Footprint.All(g => g.IsCircle))
         return false;
      return Footprint.Select(h => h[0].Center)
                      .AllSame((p1, p2) => p1.EQ(p2, 0.01));
   }

   Descriptor MakeCS(Cone cone, Cylinder cyl)
   {
      // Arguments are cone radius, included angle in degrees, cylinder radius and combined height.
      // The angle is twice the half angle, so a 45° half angle gives 90.
      return new(EType.CounterSink,
                 cone.Radius,
                 (cone.HalfAngle * 2.0).R2D(),
                 cyl.Radius,
                 cyl.Height + cone.Height);
   }

   Descriptor MakeCSSharp(Cone cone)
   {
      return new(EType.CounterSinkSharp,
                 cone.Radius,
                 (cone.HalfAngle * 2.0).R2D(),
                 cone.Height);
   }

   if(IsCircular())
   {
      // One cone makes a sharp countersink, and a cylinder with a cone, in either order, makes a
      // full countersink; any other combination has no descriptor.
      if((surfaces.Length==1)
         && surfaces[0] is Cone cone)
         return MakeCSSharp(cone);
      if(surfaces.Length==2)
      {
         if((surfaces[0] is Cylinder cylinder)&&(surfaces[1] is Cone coneExt))
            return MakeCS(coneExt, cylinder);
      }
      if(surfaces.Length==2)
      {
         if(surfaces[1] is Cylinder cylinderInt
            && surfaces[0] is Cone coneInt)
            return MakeCS(coneInt, cylinderInt);
      }
   }
   return null;
}

public bool SimilarTo(Forming? other, bool strict)
{
   // Expects a non-null other. Footprint counts must match, and so must whether each side has a
   // descriptor. When both have descriptors, the descriptors alone decide.
   if(mFootprint?.Length != other!.mFootprint?.Length)
      return false;

   if((Semantics != null) != (other.Semantics != null))
      return false;

   if(Semantics != null)
      return Semantics.EQ(other.Semantics!);
   // Strict mode also needs Z extents within 0.01, and each footprint pair, taken by index, on the
   // same face with a similar shape.
   if(strict)
   {
      if(!ZSpan.Min.EQ(other.ZSpan.Min, 0.01))
         return false;

      if(!ZSpan.Max.EQ(other.ZSpan.Max, 0.01))
         return false;

      for(int i = 0;i < mFootprint!.Length;i++)
      {
         var pl = mFootprint[i];
         var ot = other.mFootprint![i];
         if(pl.IsOnBackFace != ot.IsOnBackFace)
            return false;
         var stda = pl.ShapeDesc;
         var stdb = ot.ShapeDesc;
         if(!stda.IsSimilar(stdb, 0.01))
            return false;
      }
   }

   return Summary.Same(other.Summary);
}

bool Set(EFlags flags, bool value)
{
   // Returns true only when the flag actually changed, so the setters fire events only on a real
   // change.
   var a = mFlags;
   if(value)
      mFlags |= flags;
   else
      mFlags &= ~flags;
   return a != mFlags;
}

public void PWatch(PropChangedHandler handler,
                   [CallerFilePath]string file = "", [CallerLineNumber]int line = 0)
{
   // The caller's file and line, filled in through CallerFilePath and CallerLineNumber, are passed
   // with the handler to BA.PWatch.
   BA.PWatch(ref mPCHandler, handler, file, line);
}

public void PUnwatch(PropChangedHandler handler)
{
   BA.PUnwatch(ref mPCHandler, handler);
}

public void PFire(EProp prop) => mPCHandler.Fire(this, prop);
}
