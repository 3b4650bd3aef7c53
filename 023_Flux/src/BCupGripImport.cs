/*
 * Reads an archive of type suckerplate or magnetplate and turns it into BCupGrip grippers with
 * their cup positions. Load walks the numbered entries and dispatches on each entry's table name.
 * Gripper entries create BCupGrip objects keyed by ID in mGrippers. Cup type entries record radius
 * and height in mRCup, mHCup and Cups. Cup and magnet reference entries attach positions to a
 * gripper already in mGrippers, so a gripper must appear before its references and a cup type
 * before the references that use it. With saveCups set, no grippers are built; cup meshes and
 * attachments are written to disk instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux
{
  public class BCupGripImport
  {
    public List<BSuctionCup> Cups = new();
    /// <summary>
    /// Keyed by the normalized cup name; LoadSucker fills these and LoadSuckerRef reads them.
    /// </summary>
    Dictionary<string, float> mRCup = new();
    Dictionary<string, float> mHCup = new();
    Archiv A;

    /// <summary>
    /// Filled only when saveCups is false, with type names that BSuctionCup.Get does not know.
    /// </summary>
    public HashSet<string> MissingCups = new();
    /// <summary>
    /// Upper-cased names; when null, every gripper passes.
    /// </summary>
    string[]               mFilter;

    /// <summary>
    /// Keyed by archive ID; a reference whose ID is not here is dropped.
    /// </summary>
    Dictionary<int, BCupGrip> mGrippers = new();

    public BCupGrip[] Load(string file, bool saveCups, string[] filter = null)
    {
      A = new Archiv(file);
      if (filter != null)
      {
        mFilter = filter.Select(a => a.ToUpper()).ToArray();
      }

      // Any other archive type yields an empty array, not null.
      if (A.Type != "suckerplate" && A.Type != "magnetplate")
      {
        return Array.Empty<BCupGrip>();
      }

      // Entries are numbered from 1 up to and including CEntries.
      for (int i = 1; i <= A.CEntries; i++)
      {
        string table = A[$"ENTRY_{i}"].GetS("table");
        switch (table)
        {
          case "WZG_SAUGERPLATTE":
          case "WZG_MAGNETPLATTE":
            // In saveCups mode mGrippers stays empty, so every reference is dropped and the result
            // is empty.
            if (!saveCups)
            {
              LoadGripper();
            }

            break;
          case "WZG_SAUGER_TYP": LoadSucker(saveCups);    break;
          case "WZG_SAUGER":     LoadSuckerRef(false);    break;
          case "WZG_MAGNET":     LoadSuckerRef(true);     break;
          default:               continue;
        }
      }
      // Keeps only grippers with a positive payload for the current cell.
      var result = mGrippers.Values.Where(a => a.GetPayload(FX.Settings.Bend.Cell) > 0).ToArray();
      foreach (var b in result)
      {
        // When every cup has the same type, CupType collapses to one element, e.g. {"X","X","X"}
        // becomes {"X"}.
        if (!b.CupType.IsBlank() && b.CupType.AllSame())
          b.CupType = new[] { b.CupType[0] };
      }
      return result;
    }

    void LoadSucker(bool saveCups)
    {
      // Spaces and underscores are removed so that "AB C_D" and "ABC D" both key as "ABCD";
      // LoadSuckerRef normalizes the same way.
      string name = A.GetS("Typ").Replace(" ", "").Replace("_", "");
      var    typ  = A.GetN("Saugertyp");
      // Type 3 records nothing, so references to it fall back to BSuctionCup.SafeGet.
      if (typ == 3)
      {
        return;
      }

      if (saveCups)
      {
        Part cup2D = FX.LoadPart(A, "Skizze3D");
        string fileName = CupFile(name, ".mesh");
        // The directory is created even when no part loads.
        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
        if (cup2D != null)
        {
          MeshWriter.Save(cup2D.SurfaceModel, fileName);

          byte[] data = A.GetAttachment(A.GetS("Skizze3D"));
          fileName = CupFile(name, ".sat");
          File.WriteAllBytes(fileName, data);
        }
      }
      else
      {
        if (BSuctionCup.Get(name) == null)
        {
          MissingCups.Add(name);
        }
      }

      // A repeated name overwrites both dictionaries, but Cups gains another entry.
      mRCup[name] = A.GetF("Durchmesser") / 2;
      mHCup[name] = A.GetF("HoeheAngesaugt");
      Cups.Add(new BSuctionCup(name, A.GetF("Durchmesser") / 2, A.GetF("HoeheAngesaugt"), A.GetF("Hoehe"), 0));
    }

    /// <summary>
    /// Resolves the name under the cups directory. A name such as "../x" resolves outside it and
    /// throws InvalidDataException.
    /// </summary>
    static string CupFile(string name, string extension)
    {
      string dir  = Path.GetFullPath("c:/etc/Cups/");
      string path = Path.GetFullPath(Path.Combine(dir, name + extension));
      if (!path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
      {
        throw new InvalidDataException($"Invalid cup name: {name}");
      }
      return path;
    }

    void LoadSuckerRef(bool magnet)
    {
      string name = A.GetS("Typ").Replace(" ", "").Replace("_", "");
      if (!mGrippers.TryGetValue(A.GetN("ID"), out BCupGrip gripper))
      {
        return;
      }

      var pos = Geo.P2(A.GetF("PositionX"), A.GetF("PositionY"));

      // Such entries are sensor positions: appended to SensorPos, with no cup data.
      if (A.GetN("Aufgaben") == 6 || name.ContainsIC("IndSchalterMagnet"))
      {
        gripper.SensorPos = (gripper.SensorPos ?? Array.Empty<Point2>()).Concat(pos).ToArray();
        return;
      }
      // Each reference overwrites DZCup and Radius, so the last cup read sets the gripper's
      // values.
      if (!mHCup.TryGetValue(name, out var hcup))
      {
        var cup = BSuctionCup.SafeGet(name);
        gripper.DZCup  = cup.Height;
        gripper.Radius = cup.Radius;
      }
      else
      {
        gripper.DZCup  = mHCup[name];
        gripper.Radius = mRCup[name];
      }

      gripper.Magnetic = magnet;
      // CupType, CupPos and CupGroup grow together, one element per reference, so indexes stay
      // parallel.
      gripper.CupType  = gripper.CupType.Concat(name).ToArray();
      gripper.CupPos   = gripper.CupPos.Concat(pos).ToArray();

      int group = A.GetN("Gruppennummer");
      gripper.CupGroup = (gripper.CupGroup ?? Array.Empty<int>()).Concat(group).ToArray();
    }

    void LoadGripper()
    {
      float h0    = A.GetF("HoeheDrehteller");
      float r     = A.GetF("RadiusDrehteller");
      float zCups = A.GetF("Hoehe");
      // ZCup is the "Hoehe" field plus "HoeheDrehteller".
      var  bc = new BCupGrip
      {
        Id                 = A.GetN("ID"),
        Name               = BGripper.CleanupName(A.GetS("Typ")),
        Size               = new Size3(A.GetF("Laenge"), A.GetF("Breite"), A.GetF("Hoehe")),
        Weight             = A.GetF("Gewicht"),
        ZCup               = zCups + h0,
        CupPos             = Array.Empty<Point2>(),
        CupType            = Array.Empty<string>(),
        IsEnabled          = true,
        TSeparation        = A.GetF("Separierungszeit"),
        TPickup            = A.GetF("Ansaugzeit"),
        TReleaseNoVacuum   = A.GetF("AusblaszeitKeinVakuum"),
        TReleaseNoStop     = A.GetF("AusblaszeitKeinHalten"),
      };

      // A filtered-out gripper is never registered, so its references are dropped too.
      if (mFilter != null && !mFilter.Contains(bc.Name.ToUpper()))
      {
        return;
      }

      if (A.GetN("Separierungstyp") != 1)
      {
        bc.TSeparation = 0;
      }
      // A radius of 90 sets BM150 and 60 sets BM60; any other value sets no flag and is only
      // logged.
      if (r.EQ(90))
      {
        bc.Flags |= BCellItem.EFlags.BM150;
      }
      else if (r.EQ(60))
      {
        bc.Flags |= BCellItem.EFlags.BM60;
      }
      else
      {
        Log.OutL("{0} : {1}", r, bc.Name);
      }

      // Without this part the gripper is not registered.
      Part skizzeDetail = FX.LoadPart(A, "SkizzeDetail");
      if (skizzeDetail == null)
      {
        return;
      }

      string file = "bgrip:Models/" + bc.Name + ".mesh";
      // A stored surface model is preferred; otherwise one is built from the 2D drawing.
      if (skizzeDetail.SurfaceModel != null)
      {
        MeshWriter.Save(skizzeDetail.SurfaceModel, file);
      }
      else
      {
        MeshWriter.Save(MakeModel(h0, r, zCups, skizzeDetail.Dwg), file);
      }

      mGrippers[A.GetN("ID")] = bc;
    }

    /// <summary>
    /// Builds a disk of radius rDisk from z 0 to hDisk, then extrudes the closed polylines by
    /// hPlate starting at hDisk. If the drawing has a point, it becomes the origin: a point at
    /// (100,50) shifts every polyline by (-100,-50).
    /// </summary>
    Model3 MakeModel(float hDisk, float rDisk, float hPlate, Drawing2 dwg)
    {
      var model = new Model3();
      var p2    = dwg.Entities.OfType<E2Point>().FirstOrDefault();

      var plines = dwg.ClosedPlines.Select(a => a.Pline.Clone()).ToArray();
      if (p2 != null)
      {
        plines.ForEach(a => a.Move(-p2.Pt.X, -p2.Pt.Y));
      }

      var meshSug = Mesh3.MakeExtrusion(plines, hPlate, true, true, Matrix3.Translation(0, 0, hDisk));
      var meshR   = Mesh3.MakeExtrusion(new[] { Pline.MakeCircle(Point2.Zero, rDisk) }, hDisk, true, true);
      model.Entities.Add(new E3Mesh(meshSug));
      model.Entities.Add(new E3Mesh(meshR));
      return model;
    }
  }
}
