/*
 * Mesh3 stores a triangle mesh in public lists. Position and Normal hold the data, and the
 * optional parallel lists PIdx and NIdx pair a position with a normal for each corner. Vertex
 * holds three entries per triangle, pointing into PIdx when it is in use and otherwise straight
 * into Position. Edge keeps one bit per Vertex entry to mark silhouette edges, and AuxLine adds
 * extra line pairs. Mutating methods call CheckFrozen first, and transforms clear the lazily
 * cached bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public partial class Mesh3
{
    //================================================================
    // Instance methods
    //================================================================

    public Bound3  Bound => _bound.IsEmpty ? ( _bound= new Bound3( Position ) ) : _bound;

    /// <summary>
    /// Freezing only blocks the methods that call CheckFrozen, and the public lists can still be
    /// changed directly.
    /// </summary>
    public bool  IsFrozen { get=> _frozen;  set=> _frozen= value; }


    //================================================================


    public IEnumerable<int>  Indices => Vertex;

    /// <summary>
    /// Enumerates the nodes of individual triangles
    /// </summary>
    public IEnumerable<Node>  Nodes 
    { 
        get
        {
            // Four layouts are recognized. The first has no PIdx and one shared normal. The second
            // has no PIdx and one normal per position. The third has PIdx entries but no NIdx and
            // one shared normal. The last is the general form, where each PIdx slot is paired with
            // a normal through NIdx, so NIdx must be as long as PIdx.
            if ( PIdx.Count == 0 && Normal.Count == 1 )
            {
                var theSingleNormal= Normal[0];
                for ( int i= 0;  i < Position.Count;  i++ )
                    yield return new Node( Position[i], theSingleNormal );
            }
            else if ( PIdx.Count == 0 && Position.Count == Normal.Count )
                for ( int i= 0;  i < Position.Count;  i++ )
                    yield return new Node( Position[i], Normal[i] );
            else if ( PIdx.Count > 0 && NIdx.Count == 0 && Normal.Count == 1 )
            {
                var theSingleNormal= Normal[0];
                for ( int i= 0;  i < PIdx.Count;  i++ )
                    yield return new Node( Position[PIdx[i]], theSingleNormal );
            }
            else
                for ( int i= 0, iend= PIdx.Count;  i < iend;  i++ )
                {
                    var idx= PIdx[i];
                    yield return new Node( Position[ idx ], Normal[ NIdx[i] ] );
                }
        }
    }

    public IEnumerable<(int,int)>  Silhouette
    {
        get
        {
            // Bit i+j marks the edge from corner j to corner (j+1)%3 of triangle i/3. With j = 2,
            // that edge runs back to corner 0.
            for ( int i= 0;  i < Edge.Count;  i+= 3 )
                for ( int j= 0;  j < 3;  j++ )
                    if ( Edge[i+j] )
                    {
                        int k= Vertex[i+j];
                        int l= Vertex[ i + ( j+1 )%3 ];
                        yield return ( k, l );
                    }
            // AuxLine is read in pairs, each pair being the start and end of one extra line.
            for ( int i= 0;  i < AuxLine.Count;  i+= 2 )
            {
                yield return ( AuxLine[i], AuxLine[i+1] );
            }
        }
    }

    //---------------------------------------------------------------

    public int  TriangleCount => Vertex.Count/3;
    
    /// <summary>
    /// When PIdx is in use, each Vertex entry is mapped through it to a position index, and the
    /// result is built into an array.
    /// </summary>
    public IEnumerable<int>  TriFaces => ( PIdx.Count == 0 ) ? Vertex : Vertex.Select( a => PIdx[a] ).ToArray();

    //---------------------------------------------------------------------

    public int  AddPos( Point3f pos )
    {
        CheckFrozen();
        Position.Add( pos );
        // The returned index is what PIdx entries or a direct Vertex entry should refer to.
        return Position.Count-1;
    }

    public int  AddPos( Point3 pos )
    {
        CheckFrozen();
        Position.Add( pos );
        return Position.Count-1;
    }

    public int  AddPIdx( int n )
    {
        CheckFrozen();
        PIdx.Add( n );
        // The returned index is the new PIdx slot, which is the value AddVertex(int) expects in
        // the indexed layout.
        return PIdx.Count-1;
    }

    public int  AddNormal( Vector3f vec )
    {
        CheckFrozen();
        Normal.Add( vec );
        return Normal.Count-1;
    }

    /// <summary>
    /// For example, reps = 3 gives all three corners of one triangle the same normal index.
    /// </summary>
    public void  AddNIdx( int n, int reps= 1 )
    {
        CheckFrozen();
        for ( int i= 0; i < reps; i++ )
            NIdx.Add( n );
    }

    public Mesh3  AddVertex( int pidx, int nidx )
    {
        CheckFrozen();
        // Only the last six PIdx slots, which cover the previous two triangles, are searched. A
        // corner shared with a recent triangle, such as a quad's diagonal, reuses its slot instead
        // of adding a duplicate.
        for ( int i= PIdx.Count-1, iend= Math.Max( PIdx.Count-6, 0 );  i >= iend;  i-- )
        {
            if ( PIdx[i] == pidx && NIdx[i] == nidx )
            {
                Vertex.Add( i );
                return this;
            }
        }
        PIdx.Add( pidx );
        NIdx.Add( nidx );
        Vertex.Add( PIdx.Count-1 );
        return this;
    }

    /// <summary>
    /// The index is added without pairing, so the caller decides whether it points into PIdx or
    /// Position.
    /// </summary>
    public int  AddVertex( int n )
    {
        CheckFrozen();
        Vertex.Add( n );
        return n;
    }

    public void  AddTriangle( int v1, bool e1, int v2, bool e2, int v3, bool e3 )
    {
        CheckFrozen();
        // The exception is thrown only when both the PIdx/NIdx counts and the Position/Normal
        // counts differ.
        if ( PIdx.Count != NIdx.Count && Position.Count != Normal.Count )  throw new InvalidOperationException( "This variant of AddTriangle can be used only if Position.Count == Normal.Count" );
        Vertex.AddM( v1, v2, v3 );
        // The three bits follow the three corners, so Silhouette can find them at the same offsets
        // as in Vertex.
        Edge.AddM( e1, e2, e3 );
    }


    //---------------------------------------------------------------------

    public Bound3  GetBound( Matrix3 xfm )
    {
        // The bound is computed from transformed positions and does not change the cached Bound.
        var b= Bound3.Empty;
        for ( int i= Position.Count-1;  i >= 0;  i-- )
            b.Union( Position[i] * xfm );
        return b;
    }

    /// <summary>
    /// Returns 2 Point3f at a time. The 2 points correspond to the start- and end-point of a silhouette edge
    /// </summary>
    public IEnumerable<Point3f>  GetSilhouetteLines()
    {
        // Silhouette indices are resolved through PIdx when it is in use, and otherwise used
        // directly as positions.
        foreach ( var (i,j) in Silhouette )
            if ( PIdx.Count > 0 )
            {
                yield return Position[ PIdx[i] ];
                yield return Position[ PIdx[j] ];
            }
            else
            {
                yield return Position[ i ];
                yield return Position[ j ];
            }
    }

    public IEnumerable<Tuple<Point3f,Point3f,Point3f>>  GetTriangles()
    {
        for ( int i= 0;  i < Vertex.Count;  i+= 3 )
        {
            int i0, i1, i2;
            if ( PIdx.Count > 0 )  {  i0= PIdx[ Vertex[i] ];  i1= PIdx[ Vertex[i+1] ]; i2= PIdx[ Vertex[i+2] ];  }
            else {  i0= Vertex[i];  i1= Vertex[i+1];  i2= Vertex[i+2];  }
            yield return Tuple.Create( Position[i0], Position[i1], Position[i2] );
        }
    }
        
    public Mesh3  Xform( Matrix3 mat )
    {
        CheckFrozen();
        // Positions are transformed in place. Normals are skipped when the matrix is only a
        // translation.
        mat.Transform( Position );
        if ( ! mat.IsPureTranslation )
            for ( int i= 0, iend= Normal.Count; i < iend; i++ )
                Normal[i]= (Vector3f)Normal[i] * mat;
        // Clearing the cache makes the next Bound read compute it again from the moved positions.
        _bound= Bound3.Empty;
        return this;
    }

    public void  XformPositions( Matrix3 xfm, Vector3f[] normals )
    {
        CheckFrozen();
        xfm.Transform( Position );
        // The array must have exactly one entry per existing normal, and it replaces the normals
        // instead of transforming them.
        if ( normals.Length != Normal.Count )  throw new ArgumentException( "normals array has incorrect length" );
        for ( int i= 0, iend= Normal.Count; i < iend; i++ )
            Normal[i]= normals[i];
        _bound= Bound3.Empty;
    }

    //----------------------------------------------------------------

    void  CheckFrozen()
    {
        if ( _frozen )  throw new InvalidOperationException( "Attempt to modify a frozen mesh" );
    }

    public Mesh3  Clone()
    {
        // The clone starts unfrozen with an empty bound cache, and its lists are separate from
        // this mesh's lists.
        var cl= new Mesh3();
        cl.Position.AddRange( Position );
        cl.Normal.AddRange( Normal );
        cl.PIdx.AddRange( PIdx );
        cl.NIdx.AddRange( NIdx );
        cl.Vertex.AddRange( Vertex );
        cl.Edge.AddRange( Edge );
        cl.Wireframe= Wireframe;
        cl.AuxLine.AddRange( AuxLine );
        return cl;
    }



    //================================================================

    public readonly List<int>  AuxLine= new();

    /// <summary>
    /// An empty bound means it has not been computed yet.
    /// </summary>
    Bound3  _bound= Bound3.Empty;

    public readonly List<Point3f>  Position= new();
    public readonly List<Vector3h>  Normal= new();

    public readonly List<int>  PIdx= new();
    public readonly List<int>  NIdx= new();
    public readonly List<int>  Vertex= new();
    /// <summary>
    /// Edge holds one bit per Vertex entry, matching the three corners of each triangle.
    /// </summary>
    public readonly BitVector  Edge= new();

    bool  _frozen;
    public bool  Wireframe;


    public Mesh3()
    {
    }


    /// <summary>
    /// This is one shared instance, and MakeExtrusion returns this same object when the height is
    /// negative.
    /// </summary>
    public static Mesh3  Empty= new();
}
