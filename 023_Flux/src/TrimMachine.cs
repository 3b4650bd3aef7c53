using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   /// <summary>
   /// Trimming machine
   /// </summary>
   public class TrimMachine : Machine
   {
      /// <summary> Axis limits: X (mm), Z (mm), Y (mm), C (deg), A (deg), ASwing (deg). Used by Qm </summary>
      public double[] AxisLimits;
      /// <summary> Protek IK params: a, b, c </summary>
      public double[] IKParams;
      /// <summary> Standoff distance </summary>
      public double Standoff;
      public bool SupportsArc;
      /// <summary> Is Z-axis rotation into ccw or cw by M-code </summary>
      public bool IsARotCCW;
      public bool IsBRotCCW;
      public static TrimMachine Get(int id) => (TrimMachine) Machine.Get(id.ToString(), false, false, false, false);
      public static TrimMachine GetDefault() => Get(TrimUtil.GetOptN("mc", 6515));

      public TrimMachine() { }

      /// <summary>
      /// ComputeHomePosture of the machine
      /// </summary>
      public WristPosture HomePosture => ComputeHomePosture();

      /// <summary>
      /// Built once on first access from IKParams and Standoff; changing those fields or AZeroDir
      /// afterwards does not rebuild the transform. The standoff is folded into the third
      /// parameter, so wrist-to-tip distance includes it.
      /// </summary>
      internal OffsetWristXform OffsetWristXform
         => _offsetWristXform ??= new OffsetWristXform(this.IKParams[0], this.IKParams[1], this.IKParams[2] + Standoff, this.IsARotCCW, this.IsBRotCCW, AZeroDir == Vector3.XAxis);
      private OffsetWristXform _offsetWristXform;
      public Vector3 AZeroDir = Vector3.XAxis;

      /// <summary>
      /// Meshes representing swivel proximity. Used for collision detection. Common to all machine IDs.
      /// </summary>
      public IEnumerable<Mesh3> SwivelProximityMeshes => _swivelMesh ??= CreateSwivelProximityMeshes().ToList();
      private List<Mesh3> _swivelMesh;

      /// <summary>
      /// Load the kinematic mechanism for associated machine
      /// </summary>
      /// <remarks>Clones and fixes the mechanism, but reuses the mesh resources</remarks>
      internal Mechanism LoadMechanism() {
         // The first load for an IdN is returned directly and a clone of it is cached as the
         // master; later calls get clones of that master, so no caller holds the cached instance.
         if (!sMechanisms.TryGetValue(IdN, out var mechanism)) {
            var mechDir = "mc:" + IdN + '/';
            using (var rss = BA.OpenRead($"{mechDir}mechanism.curl")) {
               mechanism = Mechanism.LoadFrom(rss, mechDir);
               // Each node gets its own fresh proxy object so selection can tell nodes apart by
               // reference.
               mechanism.EnumTree.ForEach(a => a.SelectionProxy = new object());
            }
            sMechanisms.Add(IdN, mechanism.Clone());   // Add to cache
         }
         else
            mechanism = mechanism.Clone();     // Return a clone
         return mechanism;
      }

      // Clone cache
      private static readonly Dictionary<int,Mechanism> sMechanisms = new();

      /// <summary>
      /// The SOR profile for (semi-swept) swing proximity. 
      /// SOR profile relative to attitude center of rotation (nominal laser center) C_lc
      /// </summary>
      /// <param name="tilt">used by baggy SOR profile</param>
      public IEnumerable<Point2> GetSwingSorProfile(double tilt = 0) {
         // The profile is shifted by Standoff before rotating, so the rotation pivots about the
         // attitude center rather than the raw profile origin.
         var rot = Matrix2.Rotation(-tilt);
         return GetSwingSorProfile()
            .Select(a => Geo.P2(a.X, a.Y + Standoff) * rot);
      }

      /// <summary>
      /// Mechanism-to-wrist transform
      /// </summary>
      public Matrix3 GetSwingMechMeshXfm() => _swingMechMeshXfm ??= Matrix3.Translation(-IKParams[1], 0, -IKParams[2] - Standoff);
      private Matrix3 _swingMechMeshXfm;

      WristPosture ComputeHomePosture() {
         // Uses limits index 0 (X), 2 (Y) and 5 (ASwing) as a point; when the A zero direction is
         // -X, X takes index 1 (Z) instead.
         var pt = Geo.P3(AxisLimits[0], AxisLimits[2], AxisLimits[5]);
         if (AZeroDir == -Vector3.XAxis)
            pt.X = AxisLimits[1];
         return new(pt, new WristPose(0, 0));
      }

      /// <summary>
      /// Only IDs 6504, 6510 and 6515 are supported; any other ID throws when the profile is
      /// enumerated.
      /// </summary>
      IEnumerable<Point2> GetSwingSorProfile()
         => IdN switch {
            6504 => GetSwingSorProfile_6504(),
            6510 => GetSwingSorProfile_6510(),
            6515 => GetSwingSorProfile_6515(),
            _ => throw new NotImplementedException($"5X m/c (ID: {IdN}); Missing swing SOR profile"),
         };

      /// <summary>
      /// Evaluated once through SwivelProximityMeshes, so an unsupported ID throws on first access
      /// of that property.
      /// </summary>
      IEnumerable<Mesh3> CreateSwivelProximityMeshes()
         => IdN switch {
            6504 => CreateSwivelProximityMeshes_6504(),
            6510 => CreateSwivelProximityMeshes_6510(),
            6515 => CreateSwivelProximityMeshes_6515(),
            _ => throw new NotImplementedException($"5X m/c (ID: {IdN}); Missing swivel proximity meshes"),
         };

      IEnumerable<Point2> GetSwingSorProfile_6504() {
         // The warning is emitted on every enumeration of the profile, not once.
         FX.Out(EOut.Warning, "No swing proximity SOR profile for m/c id 6504. Reusing 6510's SOR profile");
         return GetSwingSorProfile_6510();
      }

      IEnumerable<Point2> GetSwingSorProfile_6510() {
         yield return Geo.P2(1.5000, 0.0000);
         yield return Geo.P2(3.3000, 9.5000);
         yield return Geo.P2(7.5000, 9.5000);
         yield return Geo.P2(7.5000, 10.5000);
         yield return Geo.P2(6.5000, 10.5000);
         yield return Geo.P2(20.0000, 92.0000);
         yield return Geo.P2(24.5000, 92.0000);
         yield return Geo.P2(24.5000, 110.0000);
         yield return Geo.P2(38.0000, 110.0000);
         yield return Geo.P2(50.0000, 224.0000);
      }

      IEnumerable<Point2> GetSwingSorProfile_6515() {
         yield return Geo.P2(1.828, 0);
         yield return Geo.P2(4.942, 5.371);
         yield return Geo.P2(7.959, 14.963);
         yield return Geo.P2(7.959, 19.504);
         yield return Geo.P2(13.077, 19.504);
         yield return Geo.P2(15.976, 25.848);
         yield return Geo.P2(15.976, 72.155);
         yield return Geo.P2(28.827, 103.044);
         yield return Geo.P2(28.827, 125.781);
         yield return Geo.P2(37.305, 134.316);
         yield return Geo.P2(37.305, 144.041);
      }

      IEnumerable<Mesh3> CreateSwivelProximityMeshes_6504()
         => CreateGenericSwivelProximityMeshes();

      IEnumerable<Mesh3> CreateSwivelProximityMeshes_6510()
         => CreateGenericSwivelProximityMeshes();

      IEnumerable<Mesh3> CreateSwivelProximityMeshes_6515()
         => CreateGenericSwivelProximityMeshes();

      /// <summary>
      /// Both meshes are padded by proximityPadding (10) on their radius; lengthExtension is 0, so
      /// extrusion lengths equal IKParams[1] and IKParams[0].
      /// </summary>
      IEnumerable<Mesh3> CreateGenericSwivelProximityMeshes() {
         int proximityPadding = 10;
         int lengthExtension = 0;

         // x-y section capsule 8-side polygon at 22.5 deg. cross-sectional area to cover for rot mech
         var poly = Pline.MakePolygon(Point2.Zero, 75+proximityPadding, 8).Xform(Matrix2.Rotation(Math.PI / 8)); 
         // Extruded along local Z, then rotated 90 deg about Y so the capsule lies along X for
         // IKParams[1].
         yield return Mesh3.MakeExtrusion(new[] { poly }, IKParams[1]+lengthExtension, false, false, 0).Xform(Matrix3.Rotation(EAxis.Y, Math.PI / 2));

         // x-z section diamond x 4 at 45 deg
         poly = Pline.MakePolygon(Point2.Zero, 100+proximityPadding, 4).Xform(Matrix2.Rotation(Math.PI / 4));
         // Shifted along X by IKParams[1] so the diamond starts where the capsule ends.
         yield return Mesh3.MakeExtrusion(new[] { poly }, IKParams[0]+lengthExtension, false, false, 0).Xform(Matrix3.Translation(IKParams[1], 0, -lengthExtension));
      }

   }
}
