/*
 * Exposes fence-wall mesh creation on Mesh3 by forwarding one point list, or a sequence of them,
 * to FenceMeshBuilder.
 */
using System.Collections.Generic;

namespace Flux;

public partial class Mesh3
{

    public static Mesh3  MakeFenceWall( IReadOnlyList<Point3> lines )
    {
        return FenceMeshBuilder.CreateFenceMesh( lines );
    }

    public static Mesh3  MakeFenceWall( IEnumerable<IReadOnlyList<Point3>> linesList )
    {
        return FenceMeshBuilder.CreateFenceMesh( linesList );
    }
    
}
