/*
 * Imports a DXF drawing into a late-bound CAM application, tools and sequences the resulting part,
 * and saves it as a .pdg file named after the drawing. The application object is obtained once in
 * the constructor, and each later call goes through it.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.CompilerServices;

using System.IO;

namespace Solnetix
{
	public class MetaCAMNesting
	{
		
		/// <summary>
		/// The application object that every call is made on; only the constructor sets it.
		/// </summary>
		object gMCAM;
		
		object part;
		object lyt;
		object job;
		
		public double ShtDX;
		public double ShtDY;
		
		public MetaCAMNesting()
		{
			gMCAM = System.AppDomain.CurrentDomain.GetData("MetaCAM5.Application.5") ?? Interaction.GetObject(null, "MetaCAM5.Application.5"); // a MetaCAM running in this process (no COM) is found first
		}
		
		public void MetaAutoTooler(string DXFPath, int MachineId, string Mat, double thk)
		{
			object[] args = new object[] {DXFPath};
			bool[] copyBack = new bool[] {true};
			// ImportDXF takes the path by reference, so a changed value is copied back into
			// DXFPath before the file name is built from it.
			object result = NewLateBinding.LateGet(gMCAM, null, "ImportDXF", args, null, null, copyBack);
			if (copyBack[0])
				DXFPath = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(args[0]), typeof(string));
			part = RuntimeHelpers.GetObjectValue(result);
			string filename;
			filename = "C:\\MCAMDATA\\Parts\\" + System.IO.Path.GetFileNameWithoutExtension(DXFPath) + ".pdg";
			
			// Versioned.TypeName gives "Nothing" for a null reference, so the part is set up and
			// saved only when the import returned one.
			if (Operators.CompareString(Versioned.TypeName(RuntimeHelpers.GetObjectValue(part)), "Nothing", false) != 0)
			{
				NewLateBinding.LateSet(part, null, "Machine", new object[] {MachineId}, null, null);
				NewLateBinding.LateSet(part, null, "Material", new object[] {Mat}, null, null);
				// thk is multiplied by 25.4, the inch-to-millimetre factor, so 0.25 becomes 6.35.
				NewLateBinding.LateSet(part, null, "Thickness", new object[] {thk * 25.4}, null, null);
				
				// Tooling runs before sequencing, and both run before the save, so the saved file
				// holds the sequenced part.
				NewLateBinding.LateCall(part, null, "AutoTool", new object[] {}, null, null, null, true);
				
				NewLateBinding.LateCall(part, null, "DoSequencing", new object[] {0}, null, null, null, true);
				
				args = new object[] {filename};
				copyBack = new bool[] {true};
				NewLateBinding.LateCall(part, null, "SaveAs", args, null, null, copyBack, true);
				if (copyBack[0])
					filename = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(args[0]), typeof(string));
			}
		}
	}
}
