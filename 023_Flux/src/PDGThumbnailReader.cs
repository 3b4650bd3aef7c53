/*
 * Rebuilds a rough Part outline from the vector thumbnail in a PDG file's Vectors stream,
 * returning null if anything fails while reading. Polylines are decoded layer by layer, and those
 * from the second layer are held back and added after all the others.
 */
namespace Flux;

public static class PDGThumbnailReader
{
	public static Part LoadFrom(string file)
	{
		try
		{
			var part = new Part {Dwg = new Drawing2()};
			var cutouts = new List<Pline>();

			using(var stm = new StorageStream(file, "Vectors"))
			{
				System.IO.Stream r = stm;

				var version = r.ReadInt32();
				// Version 4 or later has three layers and earlier versions two; only version 3 or
				// later has the compression word.
				var layers = version >= 4 ? 3 : 2;
				if(version >= 3 && r.ReadInt32() != 0) // this is marked compressed in header
					r = new LegoDecode(stm); // we need to decompress thumbnail vector data

				var scale = r.ReadDouble();
				r.Skip(16); // just skip
				var p1 = Point2.Zero; // each pt is the end of a segment
				var p2 = Point2.Zero; // arc center or mid point

				for(int layer = 0; layer < layers; layer++)
				{
					// A count of zero ends the layer. p1 is not reset between polylines, so each
					// one starts from the previous polyline's last end point.
					while(r.ReadInt16() is var count and not 0)
					{
						var p = new Pline();
						for(int n = 0; n < count; n++)
						{
							var code = r.ReadInt16();
							var pe = new Point2(r.ReadInt32(), r.ReadInt32());
							if(code is >= 2 and <= 4)
								p2 = new Point2(r.ReadInt32(), r.ReadInt32());
							switch(code)
							{
								case 1: p.Add(p1); break;
								case 2:
								// Codes 2 and 3 differ only in the flag passed with the arc.
								case 3: p.Add(p1, p2, code == 2); break;
								case 4: p = Pline.MakeCircle(p2, p2.DistTo(p1)); break;
							}

							p1 = pe;
						}

						// A circle is already complete, while other shapes still need their last
						// end point.
						if(!p.IsCircle)
							p.Add(p1);
						if(p.Count <= 0)
							continue;
						if(layer == 1)
							cutouts.Add(p);
						else
							part.Dwg.Entities.Add(new E2Pline(p));
					}
				}
			}

			part.Dwg.Entities.AddRange(cutouts.Select(a => new E2Pline(a)));
			return part;
		}
		catch(Exception)
		{
			return null;
		}
	}
}
