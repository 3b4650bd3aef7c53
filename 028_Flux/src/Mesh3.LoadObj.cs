/*
 * Parses OBJ text into a Mesh3 line by line. Only position records and face records are read, and
 * each face is fanned into triangles that get one flat normal computed from their three corners.
 * Any exception is rethrown as a FileParseException carrying the file name and the count of lines
 * read. The path overload opens the file and passes its name along for that error, and ToCMesh
 * hands the whole mesh to a CMesh builder.
 */
using System;

namespace Flux;

public partial class Mesh3
{
    /// <summary>
    /// Reads only v and f records; faces with more corners are split into triangles and take
    /// only the position index before any slash, 1-based.
    /// </summary>
    public static Mesh3  LoadObj( System.IO.TextReader sr, double scale= 1, bool stencil= false, string filename= "" )
    {
        var m= new Mesh3();
        int lcount= 0;
        try
        {
            while ( true )
            {
                string? s= sr.ReadLine();
                // The counter goes up before the end-of-input check, so when an error is thrown it
                // holds the number of the line being parsed.
                lcount++;
                if ( s == null )  break;
                s= s.Trim();
                if ( s.Length < 2 )  continue;
                switch ( s[0] )
                {
                case 'v':
                case 'V':
                    // This test rejects records such as "vn" or "vt", whose second character is
                    // not whitespace, so only plain positions are read.
                    if ( !char.IsWhiteSpace( s[1] ) )  break;
                    var sa= s[1..].Split( new char[]{' ', '\t'}, StringSplitOptions.RemoveEmptyEntries );
                    // A record with fewer than three numbers throws IndexOutOfRange here, which
                    // the catch below turns into a FileParseException.
                    m.AddPos( new Point3f( BA.ParseF( sa[0] )*scale, BA.ParseF( sa[1] )*scale, BA.ParseF( sa[2] )*scale ) );
                    break;
                case 'f':
                case 'F':
                    sa= s[1..].Split( new char[]{' ', '\t'}, StringSplitOptions.RemoveEmptyEntries );
                    int[] idx= new int[3];
                    // Polygons with more than three corners are split into a fan of triangles.
                    for ( int t= 2;  t < Math.Max( sa.Length, 3 );  t++ )
                    {
                        for ( int i= 0;  i < 3;  i++ )
                        {
                            // Each triangle is built from corner 0 and corners t-1 and t. For "f 1
                            // 2 3 4", the first triangle uses corners 1 2 3 and the second uses 1
                            // 3 4. Only the part before the first slash is kept.
                            var sb= sa[ i == 0 ? 0 : t-2+i ].Split( '/' );
                            idx[i]= int.Parse( sb[0] )-1;
                        }
                        // Every referenced position must already have been read, because the
                        // normal is computed right away from Position.
                        var normal= (Vector3f)Geo.GetNormal( m.Position[ idx[0] ], m.Position[ idx[1] ], m.Position[ idx[2] ] ).Normalized();
                        int nid= m.AddNormal( normal );
                        // Each corner gets its own PIdx and NIdx entries, and Vertex stores the
                        // index of that PIdx slot.
                        m.AddVertex( m.AddPIdx( idx[0] ) );  m.AddNIdx( nid );
                        m.AddVertex( m.AddPIdx( idx[1] ) );  m.AddNIdx( nid );
                        m.AddVertex( m.AddPIdx( idx[2] ) );  m.AddNIdx( nid );
                    }
                    break;
                default:
                    break;
                }
            }

            // One true bit is added per Vertex entry, so every triangle edge is reported by
            // Silhouette.
            if ( stencil )  m.Vertex.ForEach( a => m.Edge.Add( true ) );

            return m;
        }
        catch ( Exception ex )
        {
            // The column is always 0, since only the line is tracked.
            throw new FileParseException( filename, lcount, 0, ex.Message );
        }
    }

    public CMesh  ToCMesh() 
    {
        var b= new CMesh.Builder();
        b.AddMesh( this );
        return b.Build();
    }

    public static Mesh3  LoadObj( string fname )
    {
        using var sr= new System.IO.StreamReader( fname );
        return LoadObj( sr, 1, false, fname );
    }
}
