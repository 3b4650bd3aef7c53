/*
 * Builds one BCupGrip from a 2D drawing whose text entities hold KEY=value or KEY:value pairs.
 * Load parses these pairs into mData, and the Get helpers read them with defaults. With VERSION 2,
 * plates come from keys starting with LAYER_ and cups from CUPn entries with comma-separated
 * fields. Otherwise, plates come from keys ending in EXTENT, and cups from a CUPS count plus
 * CUPnPOS keys. A mesh model is written only when the name is not blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;

namespace Flux
{
  public class BCupGripImportDwg
  {
    private Dictionary<string, string> mData = new Dictionary<string, string>();

    public BCupGrip Load(string fileName, System.Text.Encoding encoding = null)
    {
      var drawing = FX.LoadDrawing(fileName, null, false, encoding);

      // The split stops at the first '=' or ':', so "A:B=C" gives key "A" and value "B=C". Texts
      // without a separator are dropped. A duplicate key makes ToDictionary throw
      // ArgumentException.
      mData = drawing.Entities.OfType<E2Text>().
                      Select(a => a.Text.Split(new[]{ '=', ':' }, 2)).
                      Where(a => a.Length == 2).ToDictionary(a => a[0].Trim().ToUpper(), a => a[1].Trim());

      var v2         = GetS("VERSION", "").EqualsIC("2");
      var bottomPlateThickness = GetF("WRISTTHICKNESS", 0);
      var bottomPlateRadius    = GetF("WRISTDIA", 0) / 2;
      float weight        = GetF("WEIGHT",  20);

      var   plates = GetPlates(v2 ? "LAYER_" : "EXTENT", v2);
      // zCups starts as the top of the highest plate range. Max throws InvalidOperationException
      // when no plate keys exist.
      float zCups  = plates.Max(a => a.Item2.Max);

      var    cupsV2 = v2 ? GetCups(zCups) : new Dictionary<int, (string, string, float, int)>();
      string defaultName = GetS("CUPNAME", null) ?? cupsV2.FirstOrDefault().Value.Item2;
      // Lookup order: the named cup, then the first non-magnetic cup whose radius matches
      // CUPDIA/2, then SAXM50.
      var    sucker      = BSuctionCup.Get(defaultName) ??
                           BSuctionCup.All.FirstOrDefault(a => !a.Magnet && a.Radius.EQ(GetF("CUPDIA", 0) / 2)) ??
                           BSuctionCup.SafeGet("SAXM50");
      if (v2)
        zCups = cupsV2.FirstOrDefault().Value.Item3;

      string[] cupTypes = v2
        ? cupsV2.Select(a => a.Value.Item2 ?? defaultName).ToArray()
        : new[] { sucker.Name };

      var bc = new BCupGrip
      {
        Id       = Math.Max(10000, BCupGrip.All.Max(a => a.Id)) + 1,
        Name     = BGripper.CleanupName(GetS("NAME", "")),
        Weight   = weight, ZCup = zCups,
        CupType  = cupTypes,
        IsEnabled = true,
        DZCup    = sucker.Height
      };

      int cups = v2 ? cupsV2.Count : GetN("CUPS");
      bc.CupPos   = new Point2[cups];
      bc.CupGroup = new int[cups];

      for (int i = 0; i < cups; i++)
      {
        string pos;
        if (v2)
        {
          // GetCups numbers its entries from 1.
          pos             = cupsV2[i + 1].Item1;
          bc.CupGroup[i] = cupsV2[i + 1].Item4;
        }
        else
        {
          pos         = GetS($"CUP{i + 1}POS");
          // A '#' suffix sets the group: "10,20#3" becomes position "10,20" with group 3.
          int hashPos = pos.IndexOf('#');
          if (hashPos != -1)
          {
            bc.CupGroup[i] = pos.Substring(hashPos + 1, pos.Length - (hashPos + 1)).ToInt();
            pos            = pos.Substring(0, hashPos);
          }
        }
        bc.CupPos[i] = new Point2(pos);
      }
      // Uniform groups are stored as null.
      if (bc.CupGroup.AllSame())
      {
        bc.CupGroup = null;
      }
      // A radius of 90 sets BM150; any other value sets BM60.
      if (bottomPlateRadius.EQ(90))
      {
        bc.Flags |= BCellItem.EFlags.BM150;
      }
      else
      {
        bc.Flags |= BCellItem.EFlags.BM60;
      }

      if (!bc.Name.IsBlank())
      {
        var file = "bgrip:Models/" + bc.Name + ".mesh";
        MeshWriter.Save(MakeModel(bottomPlateThickness, bottomPlateRadius, plates, drawing, v2), file);
      }
      return bc;
    }

    /// <summary>
    /// A missing key falls back to def; a value that does not parse gives 0.
    /// </summary>
    private float GetF(string key, float def = 0) => GetS(key, def.ToString()).ToFloat(0);
    private int   GetN(string key) => GetS(key).ToInt();

    private string GetS(string key, string def = "") => mData.SafeGet(key, def);

    private Point2 GetP(string key) => new Point2(GetS(key, "0,0"));

    private DRange GetDRange(string key) => new DRange(GetS(key, "0"));

    /// <summary>
    /// Matches keys that are CUP followed by a digit. Entries are numbered in key enumeration
    /// order, not by that digit. Two tokens give a null type and the given height, a third token
    /// sets the type, a fourth the height and a fifth the group. For example, "10,20,SAXM50,12"
    /// gives ("10,20","SAXM50",12,1). Entries with fewer than two tokens are skipped.
    /// </summary>
    private Dictionary<int, (string, string, float, int)> GetCups(float height)
    {
      var result = new Dictionary<int, (string, string, float, int)>();
      var cups   = mData.Keys.Where(a => a.StartsWith("CUP") && char.IsNumber(a[3])).ToList();
      for (int i = 0; i < cups.Count; i++)
      {
        var tokens = mData.SafeGet(cups[i], "").SplitCSV();
        if (tokens.Length < 2)
          continue;
        var tuple = tokens.Length switch
        {
          3 => ($"{tokens[0]},{tokens[1]}", tokens[2].Trim(), height, 1),
          4 => ($"{tokens[0]},{tokens[1]}", tokens[2].Trim(), tokens[3].ToFloat(0), 1),
          5 => ($"{tokens[0]},{tokens[1]}", tokens[2].Trim(), tokens[3].ToFloat(0), tokens[4].ToInt()),
          _ => ($"{tokens[0]},{tokens[1]}", null, height, 1),
        };
        result.Add(result.Count + 1, tuple);
      }
      return result;
    }

    private List<(string, DRange)> GetPlates(string pattern, bool v2 = false)
    {
      var extents = new List<(string, DRange)>();
      // The plate name is the key with the pattern removed, so "LAYER_BASEPLATE" becomes
      // "BASEPLATE".
      mData.Keys.Where(a => v2 ? a.StartsWith(pattern) : a.EndsWith(pattern)).
             ForEach(a => extents.Add((a.Replace(pattern, ""), GetDRange(a))));

      return extents;
    }

    /// <summary>
    /// Stacks a disk from 0 to hDisk, then base plate polylines over the BasePlate range, then each
    /// other plate. In version 2, a plate takes the polylines on the layer of the same name;
    /// otherwise it takes every non-base polyline. Circles and open polylines are ignored.
    /// </summary>
    private Model3 MakeModel(double hDisk, double rDisk, List<(string, DRange)> plates, Drawing2 dwg, bool v2)
    {
      var model = new Model3();
      var plines = dwg.Entities.OfType<E2Pline>().
                       Where(a => !a.Pline.IsCircle && a.Pline.IsClosed).ToList();

      void addExtrusion(in DRange zSpan, Pline[] shape)
      {
        if (shape.Length == 0)
        {
          return;
        }
        // A zero-length range still gives a slab 1 unit thick; an empty shape adds nothing.
        double height = Math.Max(zSpan.Length, 1);

        model.Entities.Add(new E3Mesh(Mesh3.MakeExtrusion(shape, height, true, true, Matrix3.Translation(0, 0, zSpan.Min))));
      }

      addExtrusion(new DRange(0, hDisk), new[] { Pline.MakeCircle(Point2.Zero, rDisk) });
      
      static bool isBasePlate(E2Pline e) => e.Color == Color32.Green || e.Color == Color32.DarkGreen || e.Layer.Name.EqualsIC("BasePlate");

      var p = plates.FirstOrDefault(a => a.Item1.EqualsIC("BasePlate"));
      addExtrusion(p.Item2, plines.Where(isBasePlate).Select(a => a.Pline).ToArray());

      // Except removes the BasePlate entry, so it is not extruded twice.
      foreach (var p2 in plates.Except(p))
      {
        bool plate(E2Pline a) => v2 ? a.Layer.Name.EqualsIC(p2.Item1) : !isBasePlate(a);

        addExtrusion(p2.Item2, plines.Where(plate).Select(a => a.Pline).ToArray());
      }

      return model;
    }
  }

}
