/*
 * Converts an MXD text model into a t3 file made of layer blocks and mesh2 blocks. Process reads
 * two offset vectors from an XML file. Read parses the MXD body and wrist triangle sections into
 * Mesh objects, one for each layer name and color index. Write emits one layer block per distinct
 * layer name, then each mesh, shifting the wrist meshes by the offsets. Each Mesh keeps triangle
 * corners as indices into its point and normal lists, and Simplify must merge equal values before
 * MakeStencil can match shared edges and keep only boundary and crease edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;

/// <summary>
/// A value type whose default equality and hash compare the three fields, which lets Mesh.Simplify
/// use it as a dictionary key to merge equal points.
/// </summary>
struct Point3
{
    public double x;
    public double y;
    public double z;
    double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public static Point3 operator +(Point3 one, Point3 two)
    {
        return new Point3()
        {
            x = one.x + two.x,
            y = one.y + two.y,
            z = one.z + two.z,
        };
    }
    /// <summary>
    /// Parses one "&lt;x,y,z&gt;" group from the front of s, up to the first '&gt;', and cuts it
    /// off so repeated calls read successive groups; "&lt;1,2,3&gt;&lt;4,5,6&gt;9" yields (1,2,3)
    /// and leaves "&lt;4,5,6&gt;9".
    /// </summary>
    public static Point3 FromMXD(ref string s)
    {
        int i = s.IndexOf('>');
        double[] p = s.Substring(0, i)
            .Split(new char[] { '<', ' ', '\t', '>', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(a => double.Parse(a))
            .ToArray();
        s = s.Substring(i + 1);
        return new Point3() { x = p[0], y = p[1], z = p[2] };
    }
    /// <summary>
    /// Cross product of the triangle's edge vectors, written out per component, scaled to unit
    /// length unless its length is at most 1e-6, in which case a degenerate triangle keeps its tiny
    /// unscaled vector.
    /// </summary>
    public static Point3 GetNormal(Point3 p1, Point3 p2, Point3 p3)
    {
        double step1, step2, step3;
        step1 = ((p1.y * (p2.z - p3.z)) + (p2.y * (p3.z - p1.z)) + (p3.y * (p1.z - p2.z)));
        step2 = ((p1.z * (p2.x - p3.x)) + (p2.z * (p3.x - p1.x)) + (p3.z * (p1.x - p2.x)));
        step3 = ((p1.x * (p2.y - p3.y)) + (p2.x * (p3.y - p1.y)) + (p3.x * (p1.y - p2.y)));
        double m = Math.Sqrt(step1 * step1 + step2 * step2 + step3 * step3);
        if (m > 1e-6)
        {
            step1 /= m;
            step2 /= m;
            step3 /= m;
        }
        return new Point3() { x = step1, y = step2, z = step3 };
    }
    /// <summary>
    /// Dot product over the product of the lengths; returns 0 when that product is near zero, so
    /// MakeStencil's |cos| &lt; 0.75 test treats a degenerate normal as a crease.
    /// </summary>
    public double CosineBetween(Point3 other)
    {
        double s = x * other.x + y * other.y + z * other.z;
        double d = Length * other.Length;
        if (Math.Abs(d) < 1e-10) return 0;
        return s / d;
    }
}

/// <summary>
/// PIdx and VIdx hold one entry per triangle corner, three per triangle, indexing Pts and Vecs, and
/// WriteT3 requires them to be equal in length; SIdx holds pairs of point indices for edges to
/// draw.
/// </summary>
class Mesh
{
    List<Point3> Pts = new List<Point3>();
    List<Point3> Vecs = new List<Point3>();
    List<int> PIdx = new List<int>();
    List<int> VIdx = new List<int>();
    List<int> SIdx = new List<int>();
    public int Color;
    public string Layer;

    public Mesh() { }

    /// <summary>
    /// Adds three new points and one flat normal shared by all three corners; equal points are only
    /// merged later by Simplify.
    /// </summary>
    public void AddTri(Point3 a, Point3 b, Point3 c)
    {
        int i = Pts.Count;
        Pts.Add(a);
        Pts.Add(b);
        Pts.Add(c);
        PIdx.Add(i);
        PIdx.Add(i + 1);
        PIdx.Add(i + 2);
        i = Vecs.Count;
        Vecs.Add(Point3.GetNormal(a, b, c));
        VIdx.Add(i);
        VIdx.Add(i);
        VIdx.Add(i);
    }

    /// <summary>
    /// Parses an IndexedFaceSet block whose opening line is text[n] and leaves n on its closing "}"
    /// line; each branch leaves n on the last line it consumed so the n++ below moves past it.
    /// </summary>
    public Mesh(string[] text, ref int n, int color)
    {
        Color = color;
        n++;
        while (n < text.Length)
        {
            string s = text[n].Trim();
            if (s.StartsWith("solid"))
            {
                // skip
            }
            else if (s.StartsWith("coord Coordinate"))
            {
                LoadCoords(Pts, text, ref n);
            }
            else if (s.StartsWith("normal Normal"))
            {
                LoadCoords(Vecs, text, ref n);
            }
            else if (s.StartsWith("coordIndex"))
            {
                LoadIndices(PIdx, text, ref n);
            }
            else if (s.StartsWith("normalIndex"))
            {
                LoadIndices(VIdx, text, ref n);
            }
            else if (s.StartsWith("}"))
            {
                break;
            }
            else if (s.StartsWith("colorPerVertex ")
                || s.StartsWith("normalPerVertex "))
            {
                // skip
            }
            else if (s.StartsWith("color Color {"))
            {
                while (!text[n].Trim().StartsWith("}")) n++; // skip colors, we don't want them
            }
            else if (s.StartsWith("colorIndex ["))
            {
                while (!text[n].Trim().StartsWith("]")) n++; // skip colors, we don't want them
            }
            else
            {
                throw new Exception(string.Format("Unexpected {0} in IndexedFaceSet", s));
            }
            n++;
        }
        // Merging equal coordinates first gives neighbouring faces the same point indices, which
        // MakeStencil's edge keys need.
        Simplify();
        MakeStencil();
    }

    /// <summary>
    /// Fills SIdx with edges used by only one triangle, and with shared edges whose averaged
    /// normals have |cos| below 0.75, an angle between about 41 and 139 degrees.
    /// </summary>
    public void MakeStencil()
    {
        // Holds the first averaged normal seen for each edge. sharedEdges gets edges met more than
        // once, and creaseEdges gets shared edges whose faces meet at a sharp angle.
        Dictionary<long, Point3> edgeNormals = new Dictionary<long, Point3>();
        HashSet<long> sharedEdges = new HashSet<long>();
        HashSet<long> creaseEdges = new HashSet<long>();
        for (int i = 0; i < PIdx.Count; i += 3)
            for (int j = 0; j < 3; j++)
            {
                int n1 = PIdx[i + j];
                int n2 = PIdx[i + (j + 1) % 3];
                if (n1 > n2)
                {
                    int v = n1;
                    n1 = n2;
                    n2 = v;
                }
                // Packs the sorted pair so both directions of an edge share a key, with the
                // smaller index in the high 32 bits; indices 2 and 5 give 2·2^32+5, decoded back
                // at 191 and 192.
                long edgeKey = ((long)n1 << 32) + n2;
                int v1 = VIdx[i + j];
                int v2 = VIdx[i + (j + 1) % 3];
                Point3 p2 = Vecs[v1], p3 = Vecs[v2];
                // The average of the two corner normals; for meshes built by AddTri all corners of
                // a face share one normal, so this is the face normal.
                Point3 mp = new Point3()
                {
                    x = (p2.x + p3.x) / 2,
                    y = (p2.y + p3.y) / 2,
                    z = (p2.z + p3.z) / 2,
                };
                Point3 x;
                if (edgeNormals.TryGetValue(edgeKey, out x))
                {
                    sharedEdges.Add(edgeKey);
                    double w = Math.Abs(mp.CosineBetween(x));
                    // A third triangle on the same edge is compared with the first stored normal,
                    // not with the second.
                    if (w < 0.75) creaseEdges.Add(edgeKey);
                }
                else edgeNormals.Add(edgeKey, mp);
            }
        for (int i = 0; i < PIdx.Count; i += 3)
            for (int j = 0; j < 3; j++)
            {
                int n1 = PIdx[i + j];
                int n2 = PIdx[i + (j + 1) % 3];
                if (n1 > n2)
                {
                    int v = n1;
                    n1 = n2;
                    n2 = v;
                }
                long edgeKey = ((long)n1 << 32) + n2;
                // This pass runs per triangle side, so a crease edge is added once for each
                // triangle that has it.
                if (!sharedEdges.Contains(edgeKey) || creaseEdges.Contains(edgeKey))
                {
                    SIdx.Add((int)(edgeKey >> 32));
                    SIdx.Add((int)(edgeKey & 0xffffffff));
                }
            }
    }

    public void Shift(Point3 vec)
    {
        for (int i = 0; i < Pts.Count; i++)
            Pts[i] += vec;
    }

    public void Simplify()
    {
        Simplify(ref Pts, PIdx);
        Simplify(ref Vecs, VIdx);
    }

    /// <summary>
    /// Replaces opts by its distinct values in first-seen order and remaps idx; [A,B,A] with idx
    /// [2,1] becomes [A,B] with idx [0,1].
    /// </summary>
    private void Simplify(ref List<Point3> opts, List<int> idx)
    {
        List<Point3> newpts = new List<Point3>();
        Dictionary<Point3, int> newdict = new Dictionary<Point3, int>();
        List<int> indices = new List<int>();
        for (int i = 0; i < opts.Count; i++)
        {
            int n;
            if (!newdict.TryGetValue(opts[i], out n))
            {
                n = newpts.Count;
                newdict.Add(opts[i], n = newpts.Count);
                newpts.Add(opts[i]);
            }
            indices.Add(n);
        }
        for (int i = 0; i < idx.Count; i++)
            idx[i] = indices[idx[i]];
        opts = newpts;
    }

    /// <summary>
    /// Reads "x y z" triples, several per line separated by commas, until a line containing "}",
    /// leaving n on that line; "1 2 3, 4 5 6," adds two points.
    /// </summary>
    private void LoadCoords(List<Point3> pts, string[] text, ref int n)
    {
        n++;
        while (n < text.Length)
        {
            string s = text[n].Trim();
            if (s.StartsWith("point [") ||
                s.StartsWith("vector [") ||
                s.StartsWith("]"))
            {
                // skip
            }
            else if (s.Contains("}"))
            {
                return;
            }
            else
            {
                double[] xyz;
                string[] ss = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < ss.Length; i++)
                {
                    s = ss[i];
                    xyz = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(a => double.Parse(a))
                        .ToArray();
                    pts.Add(new Point3() { x = xyz[0], y = xyz[1], z = xyz[2] });
                }
            }
            n++;
        }
    }

    /// <summary>
    /// Reads comma-separated indices until a "]" line, leaving n there; -1 ends a face and is not
    /// stored, so "0, 1, 2, -1," adds 0,1,2, and a fourth corner in one face throws.
    /// </summary>
    private void LoadIndices(List<int> idx, string[] text, ref int n)
    {
        int count = 0;
        for (n++; n < text.Length; n++)
        {
            string s = text[n].Trim();
            if (s.StartsWith("]")) return;
            var ss = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int[] lineIndices = ss.Select(a => int.Parse(a)).ToArray();
            for (int i = 0; i < lineIndices.Length; i++)
            {
                if (lineIndices[i] == -1) count = 0;
                else
                {
                    idx.Add(lineIndices[i]);
                    if (++count > 3)
                        throw new Exception("Only triangles are supported now");
                }
            }
        }
    }

    /// <summary>
    /// Wraps output once a line passes 100 characters; setting Length to 2 keeps the two-space
    /// indent for the next line.
    /// </summary>
    void WriteT3(StreamWriter sw, List<Point3> pts)
    {
        StringBuilder sb = new StringBuilder("  ");
        foreach (Point3 p in pts)
        {
            sb.AppendFormat("<{0},{1},{2}> ", p.x, p.y, p.z);
            if (sb.Length > 100)
            {
                sw.WriteLine(sb);
                sb.Length = 2;
            }
        }
        if (sb.Length > 2)
            sw.WriteLine(sb);
    }

    void WriteT3(StreamWriter sw, List<int> idx)
    {
        StringBuilder sb = new StringBuilder("  ");
        foreach (int p in idx)
        {
            sb.AppendFormat("{0} ", p);
            if (sb.Length > 100)
            {
                sw.WriteLine(sb);
                sb.Length = 2;
            }
        }
        if (sb.Length > 2)
            sw.WriteLine(sb);
    }

    /// <summary>
    /// The header reads "1.1" when a quoted layer name follows and "1.0" otherwise, then the counts
    /// of points, normals, corners and stencil indices and the color, followed by the five lists in
    /// that order; an empty mesh writes nothing.
    /// </summary>
    public void WriteT3(StreamWriter sw)
    {
        if (PIdx.Count != VIdx.Count)
            throw new Exception("Point and vector counts mismatch");
        if (PIdx.Count == 0) return;
        sw.Write("mesh2 {{\r\n  1.{5} {0} {1} {2} {3} {4}",
            Pts.Count, Vecs.Count, PIdx.Count, SIdx.Count, Color,
            Layer == null ? 0 : 1);
        if (Layer != null)
            sw.Write(" \"{0}\"", Layer);
        sw.WriteLine();
        WriteT3(sw, Pts);
        WriteT3(sw, Vecs);
        WriteT3(sw, PIdx);
        WriteT3(sw, VIdx);
        WriteT3(sw, SIdx);
        sw.WriteLine("}\r\n");
    }
}

class MXD2T3
{
    List<Mesh> mMeshes = new List<Mesh>();
    /// <summary>
    /// Offsets that Write adds to the Wrist1 and Wrist2 meshes.
    /// </summary>
    Point3 mVecA, mVecB;

    public MXD2T3(Point3 vec1, Point3 vec2)
    {
        mVecA = vec1; mVecB = vec2;
    }

    /// <summary>
    /// Consumes lines up to and including the first whose trimmed text starts with match; there is
    /// no end-of-stream check, so the marker must be present.
    /// </summary>
    void SkipTo(StreamReader sr, string match)
    {
        while (true)
        {
            string s = sr.ReadLine().Trim();
            if (s.StartsWith(match)) return;
        }
    }

    /// <summary>
    /// Joins trimmed lines with no separator until the text ends with "}", so a triangle spread
    /// over several lines becomes one string.
    /// </summary>
    string ReadBlock(StreamReader r, string line)
    {
        while (true)
        {
            if (line.EndsWith("}"))
                return line;
            line += r.ReadLine().Trim();
        }
    }

    /// <summary>
    /// Drops the first ten characters, then reads three points; a wrist triangle follows them with
    /// one digit naming the layer ("Wrist1"), a body triangle with a vector whose components name
    /// it, so &lt;0,1,0&gt; gives "Body010".
    /// </summary>
    void AddTriangle(string s, bool iWrist)
    {
        s = s.Substring(10);
        Point3 p1 = Point3.FromMXD(ref s);
        Point3 p2 = Point3.FromMXD(ref s);
        Point3 p3 = Point3.FromMXD(ref s);
        string Layer;
        if (iWrist)
        {
            s = s.Trim();
            int i = int.Parse(s.Substring(0, 1));
            s = s.Substring(1);
            Layer = "Wrist" + i;
        }
        else
        {
            Point3 vec = Point3.FromMXD(ref s);
            Layer = string.Format("Body{0}{1}{2}", vec.x, vec.y, vec.z);
        }
        // What remains is the color index; int.Parse accepts the surrounding whitespace, so " 3}"
        // becomes 3.
        int c = int.Parse(s.Replace('}', ' '));
        Mesh m = FindMesh(Layer, c);
        m.AddTri(p1, p2, p3);
    }

    /// <summary>
    /// Red in the low byte, blue in the high byte: RGB(0,0,255) is 0xFF0000; Write unpacks in the
    /// same order.
    /// </summary>
    static int RGB(int r, int g, int b)
    {
        return r + (g << 8) + (b << 16);
    }

    /// <summary>
    /// MXD color indices 0 to 11 map to fixed colors; any other index gives white.
    /// </summary>
    static int MXDColor(int color)
    {
        switch (color)
        {
            case (0): return RGB(212, 160, 160);
            case (1): return RGB(0, 0, 255);
            case (2): return RGB(0, 255, 0);
            case (3): return RGB(255, 0, 0);
            case (4): return RGB(160, 212, 160);
            case (5): return RGB(255, 255, 255); // white
            case (6): return RGB(255, 255, 255); // white
            case (7): return RGB(230, 240, 255);
            case (8): return RGB(128, 192, 255);
            case (9): return RGB(128, 128, 128); // gray
            case (10): return RGB(200, 200, 0);
            case (11): return RGB(64, 64, 64);   // gray
        }
        return RGB(255, 255, 255);
    }

    /// <summary>
    /// Meshes are found by a linear search on the name layer + "_" + color index, such as
    /// "Wrist1_3", so each mesh holds one layer and one color.
    /// </summary>
    Mesh FindMesh(string layer, int colorid)
    {
        Mesh mesh;
        layer += "_" + colorid; // I want to split by both layer and color
        if (null == (mesh = mMeshes.FirstOrDefault(a => a.Layer == layer)))
        {
            mesh = new Mesh { Layer = layer, Color = MXDColor(colorid) };
            mMeshes.Add(mesh);
        }
        return mesh;
    }

    void AddLine(string s, bool iWrist)
    {
    }

    /// <summary>
    /// Reads the body_elements section and then the wrist_elements section from the same reader, so
    /// the file must have them in that order; each section ends at a line starting with "}", and
    /// other lines are ignored.
    /// </summary>
    public void Read(string infile)
    {
        StreamReader sr = new StreamReader(infile);
        for (int i = 0; i < 2; i++)
        {
            bool iWrist = (i == 1);
            SkipTo(sr, iWrist ? "wrist_elements " : "body_elements ");
            while (true)
            {
                string s = sr.ReadLine().Trim();
                if (s.Length == 0)
                {
                    continue;
                }
                else if (s.StartsWith("triangle "))
                {
                    s = ReadBlock(sr, s);
                    AddTriangle(s, iWrist);
                }
                else if (s.StartsWith("lines "))
                {
                    s = ReadBlock(sr, s);
                    AddLine(s, iWrist);
                }
                else if (s.StartsWith("}"))
                {
                    break;
                }
            }
        }
    }

    public void Write(string file)
    {
        using (StreamWriter sw = new StreamWriter(file))
        {
            sw.WriteLine("t3file version 1.0\r\n");
            sw.WriteLine("layer {\r\n 1.0 \"_dummy_\" <255,255,255>\r\n}\r\n");
            HashSet<string> layers = new HashSet<string>();
            foreach (Mesh m in mMeshes)
            {
                if (layers.Add(m.Layer))
                {
                    int r = m.Color & 255;
                    int g = (m.Color >> 8) & 255;
                    int b = (m.Color >> 16) & 255;
                    sw.WriteLine("layer {{\r\n  1.0 \"{0}\" <{1},{2},{3}>\r\n}}\r\n", m.Layer, r, g, b);
                }
            }
            // "Wrist1" matches "Wrist1_<color>"; the wrist number is a single digit, so no layer
            // starts with "Wrist10".
            foreach (Mesh m in mMeshes)
            {
                if (m.Layer.StartsWith("Wrist1"))
                    m.Shift(mVecA);
                else if (m.Layer.StartsWith("Wrist2"))
                    m.Shift(mVecB);
                // AddTri stored every corner separately, so Simplify must merge them after the
                // shift and before MakeStencil looks for shared edges.
                m.Simplify();
                m.MakeStencil();
                m.WriteT3(sw);
            }
        }
    }

    /// <summary>
    /// Wrist1 meshes move by WristAsDrawn and Wrist2 meshes by the same vector lowered in z by the
    /// first IKParams value; "10,0,5" with IKParams "2,..." gives (10,0,5) and (10,0,3).
    /// </summary>
    public static void Process(string mxd, string xml, string t3)
    {
        XDocument x = XDocument.Load(xml);
        XElement cam3d = x.Root.Element("CAM3D");
        string s = cam3d.Attribute("WristAsDrawn").Value;
        double[] p = s.Split(',').Select(a => double.Parse(a)).ToArray();
        Point3 v1 = new Point3 { x = p[0], y = p[1], z = p[2] };
        s = cam3d.Attribute("IKParams").Value;
        p = s.Split(',').Select(a => double.Parse(a)).ToArray();
        Point3 v2 = v1; v2.z -= p[0];
        MXD2T3 mx = new MXD2T3(v1, v2);
        mx.Read(mxd);
        mx.Write(t3);
    }
}
