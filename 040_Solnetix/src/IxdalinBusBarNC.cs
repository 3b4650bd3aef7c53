/*
 * Joins the NC text of every unique part in a late-bound layout into one output file, shifting X
 * coordinates so that repeated copies sit side by side. Each part's copy count and file path come
 * from the layout. Its .txt file is replayed once per copy, and a running offset carries on across
 * copies and parts.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.CompilerServices;

using System.IO;

namespace Solnetix
{
	public class IxdalinBusBarNC
	{
		public string NCPath;
		public double HalfShearWidth;
		
		
		
		
		public void MakeIxdalinBusCode(ref object bMCAM, ref object bLayout)
		{
			int copyCount, NumberOfPart, i;
			double dYOffset = 0, dY = 0;
			
			string fn, line;
			System.IO.StreamReader sr;
			
			// The output is always "1.txt" inside NCPath, and each call overwrites it.
			System.IO.StreamWriter sw = new StreamWriter(NCPath + "\\1.txt");
			
			NumberOfPart = Conversions.ToInteger(NewLateBinding.LateGet(bLayout, null, "GetUniquePartCount", new object[] {}, null, null, null));
			
			for (i = 0; i <= NumberOfPart - 1; i++)
			{
				object[] args = new object[] {i, 1};
				bool[] copyBack = new bool[] {true, false};
				// Late-bound calls pass i by reference, so a value copied back replaces the loop
				// index.
				object result = NewLateBinding.LateGet(bLayout, null, "GetUniquePartNumericProp", args, null, null, copyBack);
				if (copyBack[0])
					i = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(args[0]), typeof(int));
				
				copyCount = Conversions.ToInteger(result);
				
				args = new object[] {i, 2};
				copyBack = new bool[] {true, false};
				result = NewLateBinding.LateGet(bLayout, null, "GetUniquePartStringProp", args, null, null, copyBack);
				if (copyBack[0])
					i = (int)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(args[0]), typeof(int));
				
				fn = System.IO.Path.ChangeExtension(Conversions.ToString(result), "txt");
				sr = new StreamReader(fn);
				// With a copy count of zero the file is opened but nothing is written.
				for (int k = 1; k <= copyCount; k++)
				{
					
					line = sr.ReadLine();
					
					// Only the first block of the file is copied, because reading stops at the
					// first empty line or at end of file.
					do {
						if (line.Contains("X"))
						{
							int xStart = line.IndexOf("X") + 1;
							// The text between the first X and the first Y is taken as the
							// coordinate, so a line with an X needs a Y after it.
							var X_Coord = line.Substring(xStart, line.IndexOf("Y") - xStart);
							dY = Conversions.ToDouble(X_Coord) + dYOffset;
							line = line.Replace("X" + X_Coord, "X" + Conversions.ToString(dY));
						}
						sw.WriteLine(line);
						line = sr.ReadLine();
					} while (!string.IsNullOrEmpty(line));
					// The next copy starts half a shear width past the last shifted X. With an
					// offset of 0, a last line "X10.5Y3" and HalfShearWidth 0.25, the offset
					// becomes 10.75, so that line reads X21.25 in the next copy.
					dYOffset = Math.Round(dY + HalfShearWidth, 3);
					
					// Reopening the file rewinds it to its start for the next copy.
					sr = new StreamReader(fn);
				}
				sr = null;
			}
			sw.Close();
		}
		
		public IxdalinBusBarNC()
		{
		}
	}
}
