using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Flux;
using System.Collections.Immutable;

namespace Flux.API
{
  /// <summary>
  /// Immutable snapshot of a bending station, with dimensions narrowed to float.
  /// </summary>
  public class BMStation
  {
    internal BMStation(bool upper, double height, double length, double position,
      List<int> mounts, int csIndex)
    {
      IsUpper = upper;
      Height = (float)height;
      Length = (float)length;
      XPosition = (float)position;
      Mounts = mounts.ToArray();
      CSIndex = csIndex;
    }

    public readonly bool IsUpper;
    public readonly int CSIndex;
    public readonly float Height, Length;
    public readonly int[] Mounts;
    public readonly float XPosition;
  }

  public class BMPiece
  {
    public BMPiece(Flux.BendMount bm, int n)
    { B = bm; N = n;
      
			//If A search for a pair (or few, in case of Y1191/Y11..)
			//is to be done, the search on the owning mount should be used, since it
			//depends on (1) other mounts (2) within the array. If this is done here,
			//it is assumed that the pair search is to be done independently for each mount,
			//which will give wrongful results unless -very simply- the array is a single mount.

			Flux.BTool.Piece p = B.Pieces[N];
      int nWZGArt = 0;
      // Only machine-lock pieces get sensor data. A blade-bottomed mount without its own sensor
      // pair borrows the pair and base channel of its locked mount.
      if (p.Kind == Flux.BTool.EPiece.MachLck)
      {
        var sensorPair = bm.SensorPair;
        int chInc = B.ACBChannel0;
        if (sensorPair != null)
          nWZGArt = sensorPair.WzgArt;
        if (sensorPair == null && bm.Tool.BottomValency.IsBlade())
        {
          sensorPair = bm.LockedMount?.SensorPair;
          chInc = bm.LockedMount?.ACBChannel0 ?? 0;
        }

        if (sensorPair != null)
        {
          mSensorPair = sensorPair.NiceName;
          mSensorDisk1 = sensorPair.Disk1;
          mSensorDisk2 = sensorPair.Disk2;
          // Sensor disks under "/WL/" get the punch number of the range matching this tool
          // appended.
          if (sensorPair.Disk1.Contains("/WL/"))
          {
            var r = sensorPair.Ranges.FirstOrDefault(a => a.Punch == bm.Tool.Name);
            if (r != null)
            {
              mSensorDisk1 += $" {r.PunchNo}";
              mSensorDisk2 += $" {r.PunchNo}";
            }
          }

          // Blade-topped tools never show sensor names, even though a channel is still assigned.
          if (bm.Tool.TopValency.IsBlade())
            mSensorDisk1 = mSensorPair = mSensorDisk2 = null;

          //Determine the channel offset for multiple pairs.
          //if only one sensor pair in a Punch point: AKG 1 (2 doesn't exist)
          //if two sensor pairs in a Punch point: AKG1 = inner 2 touchpairs, AKG2 = outer 2 touchpairs
          //if three sensor pairs in a Punch point: AKG1 = middle touchpairs, AKG2 = outer 2 touchpairs, AKG3 = inner 2 touchpairs
          List<int> pieceIndex = new();
          for (int npc = 0; npc < bm.Pieces.Count; npc++)
            if (bm.Pieces[npc].Kind == Flux.BTool.EPiece.MachLck)
              pieceIndex.Add(npc);
          mACBChannel = 0;
          // Channel offset by machine-lock count: with two, the first gets 0 and the second 1.
          // With three, the middle gets 2, the last 1 and the first 0. Any other count gets 0.
          switch (pieceIndex.Count)
          {
            case 2:
              mACBChannel = N == pieceIndex[0] ? 0 : 1;
              break;
            case 3:
              if (N == pieceIndex[1]) mACBChannel = 2;
              else if (N == pieceIndex[2]) mACBChannel = 1;
              break;
          }
          mACBChannel += chInc;
        }
      }

			var catalog = bm.Tool.CatalogSet;
			if (catalog != null)
      {
        Flux.BTool.CatalogPiece ok;
        // When the sensor pair supplies no WZGArt, the piece's own WZGArt is preferred but not
        // required.
        if (p.Kind == Flux.BTool.EPiece.MachLck && nWZGArt == 0 && p.WZGArt != 0)
          ok = FindCatalogPiece(p.Length, p.Kind, p.Finish, p.WZGArt, true);
        else
          ok = FindCatalogPiece(p.Length, p.Kind, p.Finish, nWZGArt);

        //Try again, this time mirrored.        
        if (bm.IsFlipped && p.Kind.IsEar())
          ok = FindCatalogPiece(p.Length, p.Kind.Mirror(), p.Finish, 0);

        // An order number and insert length are taken only when the lengths match; a default match
        // of length 0 leaves both unset.
        if (ok.Length.EQ(p.Length))
        {
          mOrderNo = ok.OrderNo;
          mInsertLength = ok.InsertLength;
        }
      }

      return;

      Flux.BTool.CatalogPiece FindCatalogPiece(float length, Flux.BTool.EPiece kind, Flux.BTool.EFinish finish, int nWZGArt, bool onlyPreferWZGArt = false)
      {
        Flux.BTool.CatalogPiece match = default;
        foreach (var act in catalog)
        {
          if (act.Kind == kind && act.Length.EQ(length) && act.Finish == finish)
          {
            // A mismatched WZGArt is skipped. In prefer mode the first such candidate is kept as a
            // fallback.
            if (nWZGArt is not 0 && act.WZGArt != nWZGArt)
            {
              if (onlyPreferWZGArt && match.Length == 0)
                match = act;
              continue;
            }
            return act;
          }
        }

        return match;
      }
    }

    public override string ToString() => B.Pieces[N].ToString();

    public List<Pline> GetFrontView(double x) =>
      B.Pieces[N].GetFrontView(B.Tool, x).Select(fpline => new API.Pline(fpline)).ToList();

    [Rep(638, AutoInclude = true)]
    public int No => N + 1;

    [Rep(EGTag.Length, AutoInclude = true)]
    public double Length => B.Pieces[N].Length;
		public double InsertLength => mInsertLength;

		[Rep(686, AutoInclude = true)]
		public BTool.EPiece Kind
		{
			get
			{
				BTool.EPiece k = (Flux.API.BTool.EPiece)B.Pieces[N].Kind;
				if (B.IsFlipped)
				{
					if (k == BTool.EPiece.MachLckLeft) k = BTool.EPiece.MachLckRight;
					else if (k == BTool.EPiece.MachLckRight) k = BTool.EPiece.MachLckLeft;
				}
				return k;
			}
		}

    [Rep(685)]
    public int ACBChannel => mACBChannel;

    public int WZGArt
    {
      get
      {
        int wzg = B.Pieces[N].WZGArt;
        if (B.IsFlipped)
        {
          // Flipping swaps WZGArt 17 and 18; other values are unchanged.
          if (wzg == 17 || wzg == 18)
            wzg = 35 - wzg;
        }
        return wzg;
      }
    }

    public string SensorDisk1 => mSensorDisk1;
    public string SensorDisk2 => mSensorDisk2;

    [Rep(684, Width=30)]
    public string SensorPair => mSensorPair;

    [Rep(1108)]
    public string OrderNo => mOrderNo;

    [Rep(1129)]
    public string LengthQty => $"{Qty}x{Length}";

    public bool IsFlipped => B.IsFlipped;

    internal int Qty;


    private double mInsertLength;
    private readonly Flux.BendMount B;
    private readonly int N;
    private int mACBChannel = 0;
    private string mSensorDisk1, mSensorDisk2, mSensorPair;
    private string mOrderNo;
  }
}
