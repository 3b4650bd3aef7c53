using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Flux;

namespace Flux
{
	//-----------------------------------------------------------------------------------------------------------------------------------
	// This file is a formatted copy of the data structures in the MCB file and code for reading and writing and dumping the
	// structures. The data structures then serves as a specification of the contents of the file. It is also intended to support
	// implementing new versions of the file-reading code.
	//
	// Some lists can be of two different types of entities. This has been handled by treating the lists as a list of unqualified
	// items in assorted orders. The lists are then parsed by the caller by testing the qualifying variable to see whether it is
	// the flag (constant) that allows access to the entity.

	internal class MCBData
	{
		//-------------------------------------------------------------------------------------------------------------------------------
		// Enumerate the structure of the MCB file:

		//Overall file structure:
		public ManagementBlock	  Info  = new ManagementBlock(); //Initial descriptive header
		public FlatPatternBlock   Flat  = new FlatPatternBlock(); //Flat-pattern analysis
		public ModelBlock	  Model = new ModelBlock(); //Model-space geometry of each face
		public ProcessBlock	 Process= new ProcessBlock(); //Bends and tools for each part
		public ToolBlock	  Tools = new ToolBlock(); //Tooling

		private static readonly BindingFlags mBinding = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		//-------------------------------------------------------------------------------------------------------------------------------
		// Dump the whole structure as indented lines of text:
		public string[] Dump()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("MCB = {");
			Dump(sb, this);
			sb.AppendLine("}");

			// Indentation is derived from brackets alone: a line ending in "[" or "{" deepens the
			// next lines by 3 spaces and a line starting with "]" or "}" is dedented before
			// padding. Two levels deep gives 6 leading spaces.
			int indent = 0;
			// ToString overrides mix "\r\n" and "\n", so both are normalised before splitting.
			string[] lines = sb.ToString().Replace("\r\n", "\n").Split('\n', StringSplitOptions.None);
			for (int i = 0; i < lines.Length; ++i)
			{
				string line = lines[i];
				if (line.StartsWith("]") || line.StartsWith("}")) --indent;
				if (indent > 0) line = new string(' ', indent * 3) + line;
				if (line.EndsWith("[") || line.EndsWith("{")) ++indent;
				lines[i] = line;
			}
			return lines;
		}

		// Read the whole file:
		public void ReadMCB(string file)
		{
			using (BinaryReader br = new BinaryReader(File.OpenRead(file)))
			{
				Info.ReadMCB(br);
				// Flat, Model and Process all hold one contour per face, so the header contour
				// count drives all three sections; they must be read in this order because the
				// file has no offsets.
				int cFaces = Info.Header.NContours;
				Flat.ReadMCB(br, cFaces);
				Model.ReadMCB(br, cFaces);
				// NPoses is the number of process records, each of which again repeats every face.
				Process.ReadMCB(br, Info.Header.NPoses, cFaces);
				// The number of tool records is taken as the count of commas in MetalMold; for
				// example "a,b,c" gives 2. The comma count also includes any commas after the
				// first NUL, because the whole 80-char array is scanned.
				Tools.ReadMCB(br, Info.Header.MetalMold.Count(','));
			}
		}

		// Write the whole file:
		public byte[] WriteMCB()
		{
			MemoryStream ms = new MemoryStream();
			using (BinaryWriter bw = new BinaryWriter(ms))
			{
				// The write order must match the read order in ReadMCB. Header counts are written
				// as stored, not recomputed from list sizes (Model's CEdges excepted), so lists
				// and counts must agree before writing.
				Info.WriteMCB(bw);
				Flat.WriteMCB(bw);
				Model.WriteMCB(bw);
				Process.WriteMCB(bw);
				Tools.WriteMCB(bw);
			}
			// ToArray still works after the writer has disposed the MemoryStream, so the bytes can
			// be returned outside the using block.
			return ms.ToArray();
		}

		/// <summary>
		/// Walks fields recursively. Types that SimpleValue handles, including [AuPrimitive]
		/// classes, print through their ToString; lists of other types and Flux.* types are
		/// expanded field by field; anything else prints as "****".
		/// </summary>
		private void Dump(StringBuilder sb, object obj)
		{
			foreach (FieldInfo field in obj.GetType().GetFields(mBinding))
			{
				sb.Append($"{field.Name} = ");
				Type type = field.FieldType;
				object value = field.GetValue(obj);
				string simple = SimpleValue(value);
				if (simple != null)
				{
					sb.Append(simple);
				}
				else if (value is IList list)
				{
					// This assumes the list is generic; a plain array reaching this point would
					// have no generic arguments and fail here.
					sb.AppendFormat("{0} [", type.GetGenericArguments()[0].Name);
					if (list.Count > 0) sb.AppendLine();
					else sb.Append(' ');

					for (int i = 0; i < list.Count; ++i)
					{
						object item = list[i];
						simple = SimpleValue(item);
						if (simple != null)
						{
							sb.Append(simple + "\n");
							// A separator is added only between multi-line items, to keep one-line
							// items compact.
							if (i < list.Count - 1 && simple.Contains('\n')) sb.AppendLine("----------");
						}
						else
						{
							Dump(sb, item);
							if (i < list.Count - 1) sb.AppendLine("----------");
						}
					}
					sb.Append(']');
				}
				else if (type.FullName.StartsWith("Flux."))
				{
					sb.AppendFormat("{0} {{\n", type.Name);
					Dump(sb, value);
					sb.Append('}');
				}
				else
				{
					sb.Append("****");
				}
				sb.AppendLine();
			}
		}

		private string SimpleValue(object obj)
		{
			if (obj == null) return null;

			Type type = obj.GetType();
			if (type.IsPrimitive)
			{
				// A NUL char prints as empty, so unset single-character fields stay invisible.
				if (obj is char c && c == 0) return "";
				return obj.ToString();
			}
			if (type.Name == "Vector3f") return obj.ToString();
			// Fixed-width text fields are padded with NULs, so the text is cut at the first one.
			if (type.Name == "Char[]") return new string((char[])obj).TrimAtNul();
			if (type.Name == "Int32[]") return ((int[])obj).ToCompactCSV();
			if (type.Name == "Single[]") return ((float[])obj).ToCompactCSV();
			if (type.HasAttribute<AuPrimitiveAttribute>()) return obj.ToString();
			return null;
		}

		/// <summary>
		/// Reads fields in GetFields declaration order, which must match the on-disk order exactly;
		/// reordering, adding or removing a field in any of these classes shifts every byte that
		/// follows. Arrays and lists are filled in place, so their preset length fixes how many
		/// elements are read.
		/// </summary>
		private static T ReadObj<T>(BinaryReader br, T obj)
		{
			foreach (FieldInfo field in obj.GetType().GetFields(mBinding))
			{
				object value = field.GetValue(obj);
				switch (field.FieldType.Name)
				{
				  case "Vector3f":
					value = new Vector3f(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
					break;
				  case "Point2f":
					value = new Point2f(br.ReadSingle(), br.ReadSingle());
					break;
				  case "Point3f":
					value = new Point3f(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
					break;
				  default:
					if (value is IList list)
					{
					  // GetElementType only yields a type for arrays, so a List<T> field reaching
					  // this branch would hand null to ReadPrim; only fixed-size arrays are read
					  // element by element here.
					  for (int i = 0; i < list.Count; ++i) list[i] = ReadPrim(br, field.FieldType.GetElementType());
					}
					else value = ReadPrim(br, field.FieldType);
					break;
				}
				field.SetValue(obj, value);
			}
			return obj;
		}

		private static object ReadPrim(BinaryReader br, Type type)
		{
			switch (type.Name)
			{
			  case "Single": return br.ReadSingle();
			  case "Double": return br.ReadDouble();
			  case "Boolean": return br.ReadBoolean();
			  // Characters are stored as single bytes, so a char[20] identifier occupies 20 bytes
			  // on disk, not 40.
			  case "Char": return (char)br.ReadByte();
			  case "Int32": return br.ReadInt32();
			  // Any field type without a case here stops the read with an exception instead of
			  // silently misaligning the stream.
			  default: throw new NotSupportedException($"Unsupported field type {type.Name}");
			}
		}

		/// <summary>
		/// Mirror of ReadObj: the same field order and element counts must be kept, or files
		/// written here will not read back.
		/// </summary>
		private static void WriteObj(BinaryWriter bw, object obj)
		{
			foreach (FieldInfo field in obj.GetType().GetFields(mBinding))
			{
				object value = field.GetValue(obj);
				switch (field.FieldType.Name)
				{
				  case "Vector3f":
					Vector3f v = (Vector3f)value;
					bw.Write(v.X);
					bw.Write(v.Y);
					bw.Write(v.Z);
					break;
				  case "Point2f":
					Point2f p2 = (Point2f)value;
					bw.Write(p2.X);
					bw.Write(p2.Y);
					break;
				  case "Point3f":
					Point3f p3 = (Point3f)value;
					bw.Write(p3.X);
					bw.Write(p3.Y);
					bw.Write(p3.Z);
					break;
				  default:
					// Arrays are written at their current length, so replacing Identifier with a
					// shorter or longer array changes the record size.
					if (value is IList list)
					{
					  for (int i = 0; i < list.Count; ++i) WritePrim(bw, list[i]);
					}
					else WritePrim(bw, value);
					break;
				}
			}
		}

		private static void WritePrim(BinaryWriter bw, object obj)
		{
			// A null field value fails here when GetType is called, so every written field must
			// hold a value.
			switch (obj.GetType().Name)
			{
			  case "Int32": bw.Write((int)obj); return;
			  case "Single": bw.Write((float)obj); return;
			  case "Double": bw.Write((double)obj); return;
			  case "Boolean": bw.Write((bool)obj); return;
			  // The upper byte of each char is dropped, keeping one byte per character to match
			  // ReadPrim.
			  case "Char": bw.Write((byte)(char)obj); return;
			  default: throw new NotSupportedException($"Unsupported field type {obj.GetType().Name}");
			}
		}

		internal class Segment3DS
		{
		  public int    Id;
		  public int    NPlane;
		  public int    NContour;
		  public int    NEdge;
		  public int    Kind;
		  public E3Plane    Plane;
		  public Pline      Contour;
		  public int      NOtherPlane;
		  public int      NOtherContour;
		  public int      NOtherEdge;
		  public int      mnOverlap;

		  internal Segment	Edge;
		  internal Segment	OtherEdge;
		  internal E3Flex	Flex;
		};

		// Layout of the geometry of the "management block" ...
		[AuPrimitive]
		internal class HeaderData //This is the start of the file
		{
		  public int		NContours = default; //number of contours
		  public int		NPoses = default; //number of (flipped) processes
		  public int		NEdges = default; //number of geometric segments

		  public float	Thickness = default; //Sheet thickness
		  public float	OpenHeight = default; //Height of machine open
		  public float	MCBottom = default; //Machine bottom
		  public float	MCBendHeight = default; //This machine's bend-height in home position
		  public float	TableLength = default; //Table length

		  public float	DieMinGap = default; //Highest (min gap) fixture height on tool cart in home position
		  public float	DieNormalGap = default; //Normal highest fixture height in home position
		  public float	DieGapPitch = default; //Increment between fixture heights

		  public int	MatlID = default; //Material ID
		  public int	MatlTensile = default; //Material tensile strength

		  public int	NClamps = default; //Number of clamping devices installed
		  public float	BGWidth = default; //Blank Gage
		  public float	BGThickness = default; //Full blank gage max thickness
		  public float	BGDepth = default; //Full blank gage max depth
		  public Vector3f	ProdPan = default; //Product camera rotation
		  public Vector3f	ProcPan = default; //Process camera rotation

		  public char[]	Identifier = new char[20]; //Product ID
		  /// <summary>
		  /// Character arrays have a fixed on-disk width equal to their length here; Version takes
		  /// 10 bytes.
		  /// </summary>
		  public char[]	Version = new char[10]; //MCB File version marker
		  public int	Quantity = 999; //Production quantity size: cosmetic!

		  public float[]	Bound = new float[4]; //Horizontal quadrangle (x0,y0,x1,y1) outlining product
		  public char[]	MetalMold = new char[80]; //Comma separated list of user tool names
		  public char[]	MatlName = new char[80]; //Material name

		  public float	DieVWidth = 16.0f; //V-die opening width
		  public int	DieStyle = 1; //Underarm or overarm die punch-straps
		  public int	ProductFace = 2; //Closest face in product coordinates
		  public Vector3f	ProdRot = new Vector3f(45, 45, 0); //Product camera rotation
		  public float	ProdScale = 1.0f; //Product camera scaling
		  public int	ProcFace = 2; //Closest face in process coordinates
		  public Vector3f	ProcRot = new Vector3f(-15, 0, -45); //Process camera rotation
		  public float	ProcScale = 1.0f; //Process camera scaling

		  public float[]	FBuffer = new float[10]; //Spares...
		  public int[]	NBuffer = new int[10]; //Spares...

		  public override string ToString()
		  {
			string name = new String(MetalMold).TrimAtNul();
			string mat = new String(MatlName).TrimAtNul();
			string s = $"Contours:{NContours}  Poses:{NPoses}  Edges:{NEdges}  Thickness:{Thickness}\n";
			s += $"   Bound:{Bound.Select((a) => a.ToS(3)).ToCSV(",", "'")}  OpenHeight:{OpenHeight}  Table:{TableLength}  DieGap:{DieMinGap}..{DieNormalGap}|{DieGapPitch}\n";
			s += $"   MetalMold:'{name}'  Matl:{MatlID}:{mat}  Strength:{MatlTensile}  Clamps:{NClamps}\n";
			s += $"   VWidth:{DieVWidth}  DieStyle:{DieStyle}  BGSize:{BGWidth}x{BGDepth}x{BGThickness}";
			return s;
		  }
		}

		// Layout of the geometry of the "management block" ...
		[AuPrimitive]
		internal class SerialGeomSegData
		{
		  public SerialGeomSegData() {}
		  public SerialGeomSegData(int id, int plane, int contour, int edge, int kind)
		  {
			Id = id;
			NPlane = plane;
			NContour = contour;
			NEdge = edge;
			Kind = kind;
		  }

		  internal int	Id = default; //Serial ID
		  internal int	NPlane = default; //Plane number (1..6 or 0=Mystery)
		  internal int	NContour = default; //Contour number within face
		  internal int	NEdge = default; //Edge number within face
		  internal int	Kind = default; //100 = bend

		  public override string ToString()
		  {
			string s = $"#{Id}  {NPlane}:{NContour}:{NEdge}";
			if (Kind == 100) s += "  Bend";
			return s;
		  }
		}

		// Layout of the lists of geometric segments ...
		[AuPrimitive]
		public class ManagementBlock
		{
		  internal HeaderData		Header = new HeaderData();
		  internal List<SerialGeomSegData>	GeomData = new List<SerialGeomSegData>(); //Number = Header.NEdges, size 0x14 bytes (20)

		  public override string ToString()
		  {
			string s = $"Header = {Header}\n";

			s += "   GeomData = ";
			// Non-bend segments are grouped into runs: a new plane begins a list, and each change
			// of contour within it starts a new counter. The result shows one entry per plane with
			// the edge count of each contour. Planes are numbered in order of appearance, not by
			// NPlane.
			int prevPlane = -1;
			List<List<int>> perPlane = new List<List<int>>();
			int prevContour = -1;
			foreach (SerialGeomSegData seg in GeomData) {
			  if (seg.Kind != 100) {
				if (seg.NPlane != prevPlane) {
				  prevPlane = seg.NPlane;
				  perPlane.Add(new List<int>());
				  prevContour = -1;
				}
				if (seg.NContour != prevContour) {
				  prevContour = seg.NContour;
				  perPlane.Final().Add(0);
				}
				List<int> pnl = perPlane.Final();
				++pnl[pnl.Count - 1];
			  }
			}
			for (int i = 0; i < perPlane.Count; ++i) s += $"\n      Plane{i+1} = ({perPlane[i].ToCSV(",", "'")})";


			s += "\n   Bends = ";
			foreach (SerialGeomSegData seg in GeomData.Where((a) => a.Kind == 100))
			  s += $"\n      #{seg.Id}  {seg.NPlane}:{seg.NContour}:{seg.NEdge}";

			return s;
		  }
		  // Read:
		  internal void ReadMCB(BinaryReader br)
		  {
			// Layout of the management block: Variables are parent entities
			ReadObj(br, Header);
			// GeomData holds exactly NEdges records of 20 bytes (five ints) each.
			for (int i = 0; i < Header.NEdges; ++i) GeomData.Add(ReadObj(br, new SerialGeomSegData()));
		  }

		  // Write:
		  internal void WriteMCB(BinaryWriter bw)
		  {
			WriteObj(bw, Header);
			for (int i = 0; i < GeomData.Count; ++i) WriteObj(bw, GeomData[i]);
		  }
		}

		// Layout of the geometry of a part contour-definition segment ...
		[AuPrimitive]
		public class FaceFigureData
		{
		  // Complete flat blank.
		  public int	FormSign = 1;
		  public int	Class = 3;

		  public int		NPlane = default; //With respect to die edge resting on FT plane
		  public int		NContour = default;
		  public int		CEdges = default;
		  public int		CPoints = default; //Point list elements, unused
		  public int		CLines = default;
		  public int		CBends = default;
		  public int		CArcs = default;
		  public int		CCircles = default;
		  public int		CBarring = default;
		  public int		CHoles = default;
		  public float	Thickness = default;
		  public int	RayCalcVect = default; // Method used to determine direction of ray

		  public float[]	FBuffer = new float[10];
		  public int[]	NBuffer = new int[10];

		  public override string ToString()
		  {
			return $"{NPlane}:{NContour}  Lines:{CLines}  Bends:{CBends}  Holes:{CHoles}  Class:{Class}";
		  }
		}

		// Layout of the geometry of a part contour-definition segment ...
		[AuPrimitive]
		public class GeomBendLineData
		{
		  public int		NPlane = default; //In MCB space even if contour lies within bounds of a punch.
		  public int		NContour = default;
		  public int		NEdge = default;
		  public int		Kind = default;

		  // Hole
		  public Point2f		Center = default;
		  public float	Radius = default;

		  // Bend
		  public Point2f		Start = default;
		  public Point2f		End = default;

		  // Bend Lines only:
		  public int	Direction = default;
		  public int	NOtherPlane = default;
		  public int	NOtherEdge = default;
		  public int	NOtherSerial = default;

		  // All lines:
		  public int	NSerial = default; //Order intuited from structure data is edge instance
		  public int	SeqNo = default;

		  public override string ToString()
		  {
			string s = $"#{NSerial}  {NPlane}:{NContour}:{NEdge}  ({Start.ToS(1)})..({End.ToS(1)})";
			if (Kind == 100) s += $"  BendDir:{Direction}  Other:{NOtherPlane}:{NOtherEdge} (#{NOtherSerial})  SeqNo:{SeqNo}";
			return s;
		  }
		}

		// A contour for 2D flat-pattern construction ...
		public class FlatPatternSubFaceBlock
		{
		  public FaceFigureData				Header = new FaceFigureData();
		  public List<GeomBendLineData>			Edges = new List<GeomBendLineData>(); //Number = CEdges + CBends
		}

		// Layout of the "flat-pattern block" ...
		public class FlatPatternBlock
		{
		  public List<FlatPatternSubFaceBlock>		Contours = new List<FlatPatternSubFaceBlock>();

		  // Read:
		  internal void ReadMCB(BinaryReader br, int cFaces)
		  {
			for (int i = 0; i < cFaces; ++i)
			{
			  // Layout of each contour ...
			  FlatPatternSubFaceBlock subFace = new FlatPatternSubFaceBlock();
			  Contours.Add(subFace);
			  ReadObj(br, subFace.Header);
		
			  // Each flat contour is followed by CEdges + CBends records, so bends are stored
			  // alongside the edges rather than in a separate list.
			  int c = subFace.Header.CEdges + subFace.Header.CBends;
			  for (int j = 0; j < c; ++j) subFace.Edges.Add(ReadObj(br, new GeomBendLineData()));
			}
		  }

		  // Write:
		  internal void WriteMCB(BinaryWriter bw)
		  {
			foreach (FlatPatternSubFaceBlock subFace in Contours)
			{
			  // Layout of each contour ...
			  WriteObj(bw, subFace.Header);
			  // Edges are written as held; CEdges and CBends in the header are not updated, so
			  // they must still add up to Edges.Count.
			  foreach (GeomBendLineData data in subFace.Edges) WriteObj(bw, data);
			}
		  }
		}

		// Layout of the geometry of a part contour-definition segment ...
		[AuPrimitive]
		public class ModelFaceFigureData
		{
		  // Complete flat blank.
		  public int	FormSign = 1;
		  public int	Class = 3;

		  public int		NPlane = default; //With respect to die edge resting on FT plane
		  public int		NContour = default;
		  public int		CEdges = default; //The punched edge list
		  public int		CEdgesPlus = default; //more with barring places, also ...+1: duplicate of initial point to close last edge in the loop
		  public int		CPoints = default; //unused
		  public int		CLines = default;
		  public int		CBends = default;
		  public int		CArcs = default;
		  public int		CCircles = default;
		  public int		CBarring = default;
		  public int		CHoles = default;
		  public Vector3f	Ray = default; //pointing into the material for punch location detection
		  public float	Thickness = default;

		  public float[]	FBuffer = new float[10];
		  public int[]	NBuffer = new int[10];

		  public override string ToString()
		  {
			string s = $"{NPlane}:{NContour}  Edges:{CEdges}";
			if (Class == 1) s += $"/{CEdgesPlus}  Holes:{CHoles}";
			s += $"  Lines:{CLines}  Bends:{CBends}  Ray:{Ray}";
			return s;
		  }
		}

		// Layout of the geometry of a part contour ...
		public class ModelGeomSegData
		{
		  public int		NPlane = default; //With respect to die edge resting on FT plane, but not on product
		  public int		NContour = default;
		  public int		NEdge = default;
		  public int		Kind = default;
		  public char		Barring = default;

		  // Extended data
		  public float	Radius = default;
		  public Point3f	Center = default;
		  public Point3f	Start = default, End = default;

		  public Point3f	CenterB = default;
		  public Point3f	StartB = default, EndB = default;

		  public float	BarRadius = default;
		  public Point3f	BarCenter = default;
		  public Point3f	BarStart = default, BarEnd = default;

		  public Point3f	BarCenterB = default;
		  public Point3f	BarStartB = default, BarEndB = default;

		  public float	BarHeight = default;

		  public int	Serial = default;
		}

		[AuPrimitive]
		public class ModelSubFaceBlock
		{
		  public ModelFaceFigureData			Header = new ModelFaceFigureData();
		  public List<ModelGeomSegData>			Edges = new List<ModelGeomSegData>();

		  public override string ToString()
		  {
			string s = $"Header = {Header}\r\nFrontEdges =";

			void OutEdges(bool front)
			{
			  for (int i = 0; i < Edges.Count; ++i)
			  {
				if (i > 0 && i % 5 == 0) s += "\r\n  ";
				Point3f pFrom = front ? Edges[i].Start : Edges[i].StartB;
				s += " (" + pFrom.ToS(1) + ")";

				// Pairs each start point with the end of the previous edge, wrapping at the start
				// of the list, and flags "*JUMP*" where the loop is not continuous.
				int j = i.Wrap(Edges.Count, -1);
				Point3f pTo = front ? Edges[j].End : Edges[j].EndB;
				if (!pFrom.EQ(pTo)) s += "*JUMP*";
			  }
			}

			OutEdges(true);
			s += "\r\nBackEdges = ";
			OutEdges(false);
			return s;
		  }
		}

		public class ModelBlock
		{
		  public List<ModelSubFaceBlock>		Contours = new List<ModelSubFaceBlock>();

		  // Read:
		  internal void ReadMCB(BinaryReader br, int cFaces)
		  {
			for (int i = 0; i < cFaces; ++i)
			{
			  // Read header:
			  ModelSubFaceBlock subFace = new ModelSubFaceBlock { Header = new ModelFaceFigureData() };
			  ReadObj(br, subFace.Header);

			  // Read edges:
			  for (int j = 0; j < subFace.Header.CEdges; ++j) subFace.Edges.Add(ReadObj(br, new ModelGeomSegData()));

			  Contours.Add(subFace);
			}
		  }

		  // Write:
		  internal void WriteMCB(BinaryWriter bw)
		  {
			for (int i = 0; i < Contours.Count; ++i)
			{
			  ModelSubFaceBlock subFace = Contours[i];
			  // CEdges is refreshed from the list before the header is written, so edges added or
			  // removed in memory stay consistent on disk. The flat, process and tool sections do
			  // not do this.
			  subFace.Header.CEdges = subFace.Edges.Count;

			  WriteObj(bw, subFace.Header);
			  for (int j = 0; j < subFace.Edges.Count; ++j) WriteObj(bw, subFace.Edges[j]);
			}
		  }
		}

		// Layout of the geometry of a part contour-definition segment ...
		[AuPrimitive]
		internal class ToolBlockData
		{
		  internal int		Id = default; //From 0
		  internal int		Used = default; //Device is used yes/no
		  internal int		Type = default;
		  internal int		CLines = default;
		  internal int		CSegments = default;
		  internal float	Height = default;
		  internal float	WorkHeight = default;
		  internal int	DieVType = default;
		  internal Point2f	TopPt = default;
		  internal Point2f	BottomPt = default;
		  internal Point2f	DieV2Pt = default;
		  internal Vector3f	Ray = default;
		  internal char[]	Name = new char[30];

		  internal float[]	Bound = new float[4];
		  internal int[]	SubData = new int[15];

		  internal float[]	FBuffer = new float[10];
		  internal int[]	NBuffer = new int[10];

		  public override string ToString()
		  {
			string s = new string(Name).TrimAtNul();
			string r = $"{Id}:'{s}'  Type:{Type}  Height:{Height.ToS(6)}";
			if (!WorkHeight.EQ(Height)) r += $"  WorkHeight:{WorkHeight.ToS(6)}";
			if (CLines > 0 || CSegments > 0) r += $"  Lines:{CLines}  Pieces:{CSegments}";
			if (DieVType != 1) r += $"  {DieV2Pt.ToS(1)}";
			r += $"  Top:{TopPt.ToS(1)}  Bot:{BottomPt.ToS(1)}";
			r += $"  Bound:{Bound.Select((a)=>a.ToS(3)).ToCSV(",", "'")}";
			return r;
		  }
		}

		// Layout of the geometry of a busy tool ...
		[AuPrimitive]
		internal class ToolGeomData
		{
		  public int	N = default;
		  public int	Kind = default;
		  public float	Radius = default;
		  public Point3f	Center = default;
		  public Point3f	Start = default;
		  public Point3f	End = default;

		  public override string ToString()
		  {
			Point2f s = new Point2f(Start.X, Start.Y);
			Point2f e = new Point2f(End.X, End.Y);
			string r = $"${N}  ({s.ToS(1)})..({e.ToS(1)})";
			if (Kind != 1)
			{
			  Point2f c = new Point2f(Center.X, Center.Y);
			  r += $"  Cen:({c.ToS(1)})  R:{Radius.ToS(2)}";
			}
			return r;
		  }
		}

		// Layout of the geometry of a busy tool ...
		[AuPrimitive]
		internal class UsedToolData
		{
		  internal int	Id = default;
		  internal int	Used = default; //FALSE=0 device-is-not-used marker
		  internal float	XPos = default;
		  internal float	Length = default;
		  internal int	Direction = default; //Direction of device: =1, TRUE for right-facing punch, =0, FALSE for left-facing punch
		  internal char[]	Memo = new char[51];

		  public override string ToString()
		  {
			string s = $"#{Id}  Pos:{XPos.ToS(3)}  Length:{Length.ToS(3)}";
			if (Used != 1) s += "  Unused";
			if (Direction != 1) s += "  Flipped";
			return s;
		  }
		}

		// Layout of the "tool block" ...
		[AuPrimitive]
		internal class ToolNativeBlock
		{
		  internal ToolBlockData			Tool = new ToolBlockData();
		  internal List<ToolGeomData>		Geometry = new List<ToolGeomData>(); //Number of edges = Tool.CLines
		  internal List<UsedToolData>		Usage = new List<UsedToolData>(); //Number of pieces = Tool.CSegments

		  public override string ToString()
		  {
			string s = $"Tool = {Tool}";

			if (Geometry.Count > 0) {
			  s += $"\nGeometry =";
			  for (int i = 0; i < Geometry.Count; ++i)
			  {
				ToolGeomData g = Geometry[i];

				Point2f p = new Point2f(g.Start.X, g.Start.Y);
				if (i > 0 && i % 5 == 0) s += "\n   ";
				s += $" ({p.ToS(1)})";

				if (g.Kind != 1) {
				  p = new Point2f(g.Center.X, g.Center.Y);
				  s += $":({p.ToS(1)})/{g.Radius.ToS(2)}";
				}
			  }
			}

			if (Usage.Count > 0) {
			  s += "\nUsage = ";
			  if (Usage.Count > 1) {
				s += "[";
				foreach (var u in Usage)
				  s += $"\n{u}";
				s += "\n]";
			  }
			  else
				s += $"[ {Usage[0]} ]";
			}

			return s;
		  }
		}

		public class ToolBlock
		{
		  internal List<ToolNativeBlock>		Data = new List<ToolNativeBlock>();

		  // Read:
		  internal void ReadMCB(BinaryReader br, int cTools)
		  {
			for (int i = 0; i < cTools; ++i)
			{
			  ToolNativeBlock tools = new ToolNativeBlock();
			  ReadObj(br, tools.Tool);

			  // Each tool is followed by CLines geometry records and then CSegments usage records,
			  // in that order.
			  for (int j = 0; j < tools.Tool.CLines; ++j) tools.Geometry.Add(ReadObj(br, new ToolGeomData()));
			  for (int j = 0; j < tools.Tool.CSegments; ++j) tools.Usage.Add(ReadObj(br, new UsedToolData()));
			  Data.Add(tools);
			}
		  }

		  // Write:
		  internal void WriteMCB(BinaryWriter bw)
		  {
			for (int i = 0; i < Data.Count; ++i)
			{
			  ToolNativeBlock tools = Data[i];

			  WriteObj(bw, tools.Tool);
			  for (int j = 0; j < tools.Geometry.Count; ++j) WriteObj(bw, tools.Geometry[j]);
			  for (int j = 0; j < tools.Usage.Count; ++j) WriteObj(bw, tools.Usage[j]);
			}
		  }
		}

		// Layout of the geometry of a process
		[AuPrimitive]
		internal class ProcessFigureData
		{
		  //On disk, during operation, etc...:
		  internal float	BG2X = -50;
		  internal float	BG1X = 50;
		  internal float	BG2Z = 0.8f;
		  internal float	BG1Z = 0.8f;

		  //Kind of noise...:
		  internal int	PunchDir = 1;
		  internal int	DieDir = 1;
		  internal int	HolderDir = 1;
		  internal int	DieBlockDir = 1;

		  // Actual methodological data:
		  internal int		SeqNo = default;
		  internal int		Kind = default;

		  internal int		NPlane = default;
		  internal int		NEdge = default;

		  internal int		Status = default; //NONE, FORWARD, BACK
		  internal int		Flip = default; // Whether part is flipped

		  internal float	Angle = default; //angle of bend

		  internal float	Pullback = default; //(forward) bend line to where face edge actually lies...
		  internal int	FaceSense = default; // Sense of side with respect to +/-Y:
		  internal float	XOffset = default;

		  internal float	Decentering = default;
		  internal float	Length = default; //Bend length
		  internal float	DieSize = default;
		  internal double	BG1Y = default; //these are the distances from the X = 0 plane

		  internal float	LSpan = default; //material pickup
		  internal float	RSpan = default; //material pickup

		  internal int	CPunches = default;
		  internal int	CDies = default;
		  internal int	CDieHolders = default;
		  internal int	CPunchHolders = default;

		  internal int	RightBGFace = default;
		  internal int	LeftBGFace = default; // face index of last processed bend plane

		  internal int	CFacesPos = default;
		  internal int	CFacesNeg = default;

		  internal float	BG2Y = default; // subsequent to part flip, this is distance of FT plane from X = 0.
		  internal float[]	FBuffer = new float[2]; //spares
		  internal float[]	FBuffer2 = new float[7]; //spares

		  internal int[]	NBuffer = new int[10]; //spares

		  public override string ToString()
		  {
			string s = $"${SeqNo}";
			// The full detail is shown only when Status is 1; any other value prints just the
			// sequence number.
			if (Status == 1)
			{
			  s += $"  {NPlane}:{NEdge}  Flip:{Flip}  Angle:{Angle.R2D().ToS(1)}  Pullback:{Pullback.ToS(1)}  Length:{Length.ToS(1)}";
			  s += $"  FaceSense:{FaceSense}  XOffset:{XOffset.ToS(1)}  Decenter:{Decentering.ToS(3)}";
			  s += $"\n   Span:{LSpan.ToS(1)},{RSpan.ToS(1)}  BG1:({BG1X.ToS(1)},{BG1Y.ToS(1)},{BG1Z.ToS(1)})  BG2:({BG2X.ToS(1)},{BG2Y.ToS(1)},{BG2Z.ToS(1)})";
			  s += $"  BGFaces:{LeftBGFace},{RightBGFace}  CFaces:{CFacesPos}+/{CFacesNeg}-  ToolsDir:{PunchDir},{DieDir},{HolderDir},{DieBlockDir}";
			}
			return s;
		  }
		}

		// Layout of the geometry of a part contour ...
		[AuPrimitive]
		public class ProcessFaceDataHeader
		{
		  // Complete flat blank, but closed*...
		  internal int	FormSign = 1;
		  internal int	Class = 3;

		  public int NPlane = default; //With respect to die edge resting on FT plane, but not on product
		  internal int NContour = default;
		  internal int CEdges = default; //The punched edge list
		  internal int CEdgesPlus = default; //more with barring places, also ...+1: duplicate of initial point to close last edge in the loop
		  internal int CPoints = default; //unused
		  internal int CLines = default;
		  internal int CBends = default;
		  internal int CArcs = default;
		  internal int CCircles = default;
		  internal int CBarring = default;
		  internal int CHoles = default;
		  internal Vector3f Ray = default; //pointing into the material for punch location detection
		  internal float Thickness = default;
		  internal int RayCalcVect = default; // Method used to fine ray direction
		  internal int BendFlag = default; // Quick way to identify Bend face edges in MM DATA Management block

		  internal float[]FBuffer = new float[10];
		  internal int[] NBuffer = new int[10];

		  public override string ToString()
		  {
			string s = $"{NPlane}:{NContour}  Edges:{CEdges}";
			if (Class == 1) s += $"/{CEdgesPlus}  Holes:{CHoles}";
			s += $"  Lines:{CLines}  Bends:{CBends}  Ray:{Ray}  Thick:{Thickness}  Bend:{BendFlag}";
			return s;
		  }
		}

		// Layout of the geometry of a part contour ...
		[AuPrimitive]
		internal class ProcessGeomSegData
		{
		  public int		NPlane = default; //With respect to die edge resting on FT plane, but not on product
		  public int		NContour = default;
		  public int		NEdge = default;
		  public int		Kind = default;
		  public char		Barring = default;

		  // Extended data
		  public float	Radius = default;
		  public Point3f	Center = default;
		  public Point3f	Start = default, End = default;

		  public Point3f	CenterB = default;
		  public Point3f	StartB = default, EndB = default;

		  public Point3f	BarCenter = default;
		  public Point3f	BarStart = default, BarEnd = default;

		  public Point3f	BarCenterB = default;
		  public Point3f	BarStartB = default, BarEndB = default;
		}

		[AuPrimitive]
		internal class ProcessFaceInformation
		{
		  internal int	NPlane = default; //With respect to die edge resting on FT plane
		  internal int	NContour = default;

		  public override string ToString()
		  {
			return $"Contour:{NPlane}:{NContour}";
		  }
		}

		[AuPrimitive]
		internal class ProcessToolData
		{
		  internal int	Type = default;
		  internal int	ToolNo = default;

		  public override string ToString()
		  {
			return $"Type:{Type}  Tool:{ToolNo}";
		  }
		}

		// Layout of the geometry of a busy process
		[AuPrimitive]
		internal class ProcessFaceDataNative
		{
		  public ProcessFaceDataHeader		Header = new ProcessFaceDataHeader();
		  public List<ProcessGeomSegData>	Edges = new List<ProcessGeomSegData>(); //Number of edges = Header.CEdges

		  public override string ToString()
		  {
			string s = $"Face = {Header}\r\nFrontEdges = ";

			void OutEdges(bool front)
			{
			  for (int i = 0; i < Edges.Count; ++i)
			  {
				if (i > 0 && i % 5 == 0) s += "\r\n  ";
				Point3f pFrom = front ? Edges[i].Start : Edges[i].StartB;
				s += " (" + pFrom.ToS(1) + ")";

				int j = i.Wrap(Edges.Count, -1);
				Point3f pTo = front ? Edges[j].End : Edges[j].EndB;
				if (!pFrom.EQ(pTo)) s += "*JUMP*";

			  }
			}

			OutEdges(true);
			s += "\r\nBackEdges = ";
			OutEdges(false);
			return s;
		  }
		}

		// Layout of the geometry of a busy process
		[AuPrimitive]
		public class ProcessNativeBlock
		{
		  internal ProcessFigureData				Info = new ProcessFigureData();
		  internal List<ProcessFaceDataNative>		Contours = new List<ProcessFaceDataNative>();

		  internal List<ProcessFaceInformation>		BendDataPos = new List<ProcessFaceInformation>(); //Kind-of same as faces, but not.
		  internal List<ProcessFaceInformation>		BendDataNeg = new List<ProcessFaceInformation>(); //Kind-of same as faces, but not.

		  internal List<ProcessToolData>		ToolData = new List<ProcessToolData>();

		  public override string ToString()
		  {
			string s = $"Info = {Info}\nContours = ProcessFaceDataNative [";
			for (int i = 0; i < Contours.Count; ++i)
			{
			  s += $"\n{Contours[i]}";
			  if (i < Contours.Count - 1) s += "\n----------";
			}
			s += "\n]";
			// Only plane numbers greater than zero are listed, each one once.
			string posPlanes = BendDataPos.Select((a) => a.NPlane).Where((a) => a > 0).Distinct().ToCSV(",", "'");
			string negPlanes = BendDataNeg.Select((a) => a.NPlane).Where((a) => a > 0).Distinct().ToCSV(",", "'");
			s += $"\nBendDataPos = [{posPlanes}]\nBendDataNeg = [{negPlanes}]";

			if (ToolData.Count > 0) {
			  s += "\nToolData = ProcessToolData[";
			  foreach (var u in ToolData)
				s += $"\n{u}";
			  s += "\n]";
			}

			return s;
		  }
		}

		// Layout of the "process block" ...
		public class ProcessBlock
		{
		  public List<ProcessNativeBlock>			Data = new List<ProcessNativeBlock>();

		  // Read:
		  internal void ReadMCB(BinaryReader br, int cProcs, int cFaces)
		  {
			for (int i = 0; i < cProcs; ++i)
			{
			  ProcessNativeBlock proc = new ProcessNativeBlock();
			  Data.Add(proc);

			  // Layout of the first item in each process ...
			  ReadObj(br, proc.Info);

			  for (int j = 0; j < cFaces; ++j)
			  {
				ProcessFaceDataNative face = new ProcessFaceDataNative();
				ReadObj(br, face.Header);
				for (int k = 0; k < face.Header.CEdges; ++k) face.Edges.Add(ReadObj(br, new ProcessGeomSegData()));
				proc.Contours.Add(face);
			  }

			  // After the faces come two lists of cFaces face records, the positive list first and
			  // then the negative one.
			  for (int j = 0; j < 2; ++j)
			  {
				List<ProcessFaceInformation> lint = j == 0 ? proc.BendDataPos : proc.BendDataNeg;

				for (int k = 0; k < cFaces; ++k) lint.Add(ReadObj(br, new ProcessFaceInformation()));
			  }

			  // The number of tool references is the sum of the four per-kind counts; those counts
			  // must match ToolData.Count on write.
			  int cTools = proc.Info.CPunches + proc.Info.CDies + proc.Info.CDieHolders + proc.Info.CPunchHolders;

			  // Layout of the tool structures ...
			  for (int j = 0; j < cTools; ++j) proc.ToolData.Add(ReadObj(br, new ProcessToolData()));
			}
		  }

		  // Write:
		  internal void WriteMCB(BinaryWriter bw)
		  {
			for (int i = 0; i < Data.Count; ++i)
			{
			  ProcessNativeBlock proc = Data[i];

			  WriteObj(bw, proc.Info);

			  // On write the face and bend lists are emitted at their in-memory lengths. Reading
			  // assumes cFaces entries each, so every process must keep exactly NContours contours
			  // and bend records.
			  for (int j = 0; j < proc.Contours.Count; ++j)
			  {
				ProcessFaceDataNative face = proc.Contours[j];
				WriteObj(bw, face.Header);
				for (int k = 0; k < face.Edges.Count; ++k) WriteObj(bw, face.Edges[k]);
			  }

			  for (int j = 0; j < 2; ++j)
			  {
				List<ProcessFaceInformation> lint = j == 0 ? proc.BendDataPos : proc.BendDataNeg;

				for (int k = 0; k < lint.Count; ++k) WriteObj(bw, lint[k]);
			  }

			  for (int j = 0; j < proc.ToolData.Count; ++j) WriteObj(bw, proc.ToolData[j]);
			}
		  }
		}
	
	}
}
