using System;

namespace Flux.Hula;

public partial class Hoops
{
    /// <summary>
    ///   Aborts the load process (Set from the LoadCb callback)
    /// </summary>
    public void Abort()
    {
        // Sets a shared static flag on the native side, so the abort affects any load that is
        // running, not just one tied to this instance. Nothing in this class resets the flag.
        CoBRepApi.bvk = 1;
    }

    /// <summary>
    ///   Accessor to retrieve information about a <see cref="CoEdge">HOOPS Coedge.</see>
    /// </summary>
    /// <returns><see cref="CoEdge" /> that corresponds to the pointer passed in.</returns>
    public CoEdge GetCoEdge(nint pCoEdge)
    {
        // Every accessor below follows the same pattern. It builds an empty container, lets Init
        // fill it from the native pointer, and treats any negative code as failure. Zero and
        // positive codes count as success, and the partly filled container is discarded when the
        // exception is thrown.
        var ret = new CoEdge();
        var res = ret.Init(pCoEdge);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a <see cref="BRepData" />.  This really isn't
    ///   useful since the length of the Faces array contain all the needed information.
    /// </summary>
    /// <returns><see cref="BRepData" /> that corresponds to the pointer passed in.</returns>
    public BRepData GetBRepData(nint pBRepData)
    {
        // The pointer must reference native data of the matching kind. Nothing here checks the
        // type, and null handling is left to Init.
        var ret = new BRepData();
        var res = ret.Init(pBRepData);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a <see cref="BRepModel">HOOPS BRepModel</see>
    /// </summary>
    /// <returns><see cref="BRepModel" /> that corresponds to the pointer passed in.</returns>
    public BRepModel GetBRepModel(nint pBRepModel)
    {
        var ret = new BRepModel();
        var res = ret.Init(pBRepModel);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a <see cref="Circle">HOOPS 3D circle</see>
    /// </summary>
    /// <returns><see cref="Circle" /> that corresponds to the pointer passed in.</returns>
    public Circle GetCircle(nint pCircle)
    {
        var ret = new Circle();
        var res = ret.Init(pCircle);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a connex.
    /// </summary>
    /// <returns><see cref="Connex" /> that corresponds to the pointer passed in.</returns>
    public Connex GetConnex(nint pConnex)
    {
        var ret = new Connex();
        var res = ret.Init(pConnex);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a <see cref="Cone">HOOPS 3D cone</see>
    /// </summary>
    /// <returns><see cref="Cone" /> that corresponds to the pointer passed in.</returns>
    public Cone GetCone(nint pCone)
    {
        var ret = new Cone();
        var res = ret.Init(pCone);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Cylinder">HOOPS 3D cylinder</see>
    /// </summary>
    /// <returns><see cref="Cylinder" /> that corresponds to the pointer passed in.</returns>
    public Cylinder GetCylinder(nint pCylinder)
    {
        var ret = new Cylinder();
        var res = ret.Init(pCylinder);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="ExtrudedSurface">HOOPS 3D extrude object</see>
    /// </summary>
    /// <returns><see cref="ExtrudedSurface" /> that corresponds to the pointer passed in.</returns>
   public ExtrudedSurface GetExtrudedSurface(nint pExtrudedSurface)
    {
        var ret = new ExtrudedSurface();
        var res = ret.Init(pExtrudedSurface);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Ellipse">HOOPS 3D ellipse</see>
    /// </summary>
    /// <returns><see cref="Ellipse" /> that corresponds to the pointer passed in.</returns>
    public Ellipse GetEllipse(nint pEllipse)
    {
        var ret = new Ellipse();
        var res = ret.Init(pEllipse);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="HCoordSystem">HOOPS 3D Coordinate System</see>
    /// </summary>
    /// <returns><see cref="HCoordSystem" /> that corresponds to the pointer passed in.</returns>
    public HCoordSystem GetMiscTransform(nint pMiscTransform)
    {
        var ret = new HCoordSystem();
        var res = ret.Init(pMiscTransform);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Edge">Hoops 3D BRep Edge</see>
    /// </summary>
    /// <returns><see cref="Edge" /> that corresponds to the pointer passed in.</returns>
    public Edge GetEdge(nint pEdge)
    {
        var ret = new Edge();
        var res = ret.Init(pEdge);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a     <see cref="Face">Hoops 3D BRep Face</see>
    /// </summary>
    /// <returns><see cref="Face" /> that corresponds to the pointer passed in.</returns>
    public Face GetFace(nint pFace)
    {
        var ret = new Face();
        var res = ret.Init(pFace);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Loop">Hoops 3D BRep Loop</see>
    /// </summary>
    /// <returns><see cref="Loop" /> that corresponds to the pointer passed in.</returns>
    public Loop GetLoop(nint pLoop)
    {
        var ret = new Loop();
        var res = ret.Init(pLoop);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Model">Hoops 3D Model node</see>
    /// </summary>
    /// <returns><see cref="Model" /> that corresponds to the pointer passed in.</returns>
    public Model GetModel(nint pModel)
    {
        var ret = new Model();
        var res = ret.Init(pModel);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="GraphicsData">Hoops 3D Graphics Data</see> attached to a repitem.
    /// </summary>
    /// <returns><see cref="GraphicsData" /> that corresponds to the pointer passed in.</returns>
    public GraphicsData GetGraphicsData(nint pRootBaseWithGraphics)
    {
        var ret = new GraphicsData();
        var res = ret.Init(pRootBaseWithGraphics);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Line">Hoops 3D Line</see>
    /// </summary>
    /// <returns><see cref="Line" /> that corresponds to the pointer passed in.</returns>
    public Line GetLine(nint pLine)
    {
        var ret = new Line();
        var res = ret.Init(pLine);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="NurbCurve">Hoops imported 3D NurbcCurve</see>
    /// </summary>
    /// <returns><see cref="NurbCurve" /> that corresponds to the pointer passed in.</returns>
    public NurbCurve GetNurbCurve(nint pNurbCurve)
    {
        var ret = new NurbCurve();
        // Passing false with tolerance 0 reads the curve as an existing NURBS. Compare
        // GetAsNurbCurve, which asks Init to convert with a tolerance.
        var res = ret.Init(pNurbCurve, false, 0);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="NurbCurve">Hoops imported 3D NurbcCurve </see> from an arbitrary curve container representation
    /// </summary>
    /// <returns><see cref="NurbCurve" /> that corresponds to the pointer passed in.</returns>
    public NurbCurve GetAsNurbCurve(nint pCrvBase, double tolerance)
    {
        var ret = new NurbCurve();
        // Passing true asks Init to convert an arbitrary curve into NURBS form within the given
        // tolerance. The tolerance only matters in this mode.
        var res = ret.Init(pCrvBase, true, tolerance);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="NurbSurface">Hoops imported 3D NurbSurface</see>
    /// </summary>
    /// <returns><see cref="NurbSurface" /> that corresponds to the pointer passed in.</returns>
    public NurbSurface GetNurbSurface(nint pNurbSurface)
    {
        var ret = new NurbSurface();
        // As with curves, false and 0 read an existing NURBS surface with no conversion.
        var res = ret.Init(pNurbSurface, false, 0);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="NurbSurface">Hoops imported 3D NurbSurface </see> from an arbitrary surface container representation
    /// </summary>
    /// <returns><see cref="NurbSurface" /> that corresponds to the pointer passed in.</returns>
    public NurbSurface GetAsNurbSurface(nint pSurfBase, double tolerance)
    {
        var ret = new NurbSurface();
        // Converts an arbitrary surface into NURBS form within the given tolerance.
        var res = ret.Init(pSurfBase, true, tolerance);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Part">Hoops Part Instance containerc</see>
    /// </summary>
    /// <returns><see cref="Part" /> that corresponds to the pointer passed in.</returns>
    public Part GetPart(nint pPart)
    {
        var ret = new Part();
        var res = ret.Init(pPart);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Plane">Hoops 3D plane object</see>
    /// </summary>
    /// <returns><see cref="Plane" /> that corresponds to the pointer passed in.</returns>
    public Plane GetPlane(nint pPlane)
    {
        var ret = new Plane();
        var res = ret.Init(pPlane);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Product">Hoops Product instance container</see>
    /// </summary>
    /// <returns><see cref="Product" /> that corresponds to the pointer passed in.</returns>
    public Product GetProduct(nint pProductOccurence)
    {
        var ret = new Product();
        var res = ret.Init(pProductOccurence);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="RepItem">Hoops repype 3d generic container</see>
    /// </summary>
    /// <returns><see cref="RepItem" /> that corresponds to the pointer passed in.</returns>
    public RepItem GetRepItem(nint pRepItembase)
    {
        var ret = new RepItem();
        var res = ret.Init(pRepItembase);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="RepItemSet">Hoops arrary of 3d Repitems</see>
    /// </summary>
    /// <returns><see cref="RepItemSet" /> that corresponds to the pointer passed in.</returns>
    public RepItemSet GetRepItemSet(nint pRepItemSet)
    {
        var ret = new RepItemSet();
        var res = ret.Init(pRepItemSet);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="RuledSurface">Hoops imported 3D RuledSurfacess</see>
    /// </summary>
    /// <returns><see cref="RuledSurface" /> that corresponds to the pointer passed in.</returns>
    public RuledSurface GetRuledSurface(nint pRuledSurface)
    {
        var ret = new RuledSurface();
        var res = ret.Init(pRuledSurface);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Shell">Hoops 3D BRep Shell</see>
    /// </summary>
    /// <returns><see cref="Shell" /> that corresponds to the pointer passed in.</returns>
    public Shell GetShell(nint pShell)
    {
        var ret = new Shell();
        var res = ret.Init(pShell);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Sphere">Hoops 3D Sphere</see>
    /// </summary>
    /// <returns><see cref="Sphere" /> that corresponds to the pointer passed in.</returns>
    public Sphere GetSphere(nint pSphere)
    {
        var ret = new Sphere();
        var res = ret.Init(pSphere);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="SpunSurface">Hoops imported 3D SpunSurfacess</see>
    /// </summary>
    /// <returns><see cref="SpunSurface" /> that corresponds to the pointer passed in.</returns>
    public SpunSurface GetSpunSurface(nint pSurfRevolution)
    {
        var ret = new SpunSurface();
        var res = ret.Init(pSurfRevolution);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Torus">Hoops 3D Torus</see>
    /// </summary>
    /// <returns><see cref="Torus" /> that corresponds to the pointer passed in.</returns>
    public Torus GetTorus(nint pTorus)
    {
        var ret = new Torus();
        var res = ret.Init(pTorus);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///   Accessor to retrieve information about a
    ///   <see cref="Tess3D">Hoops 3D TessBase</see>
    /// </summary>
    /// <returns><see cref="Tess3D" /> that corresponds to the pointer passed in.</returns>
    public Tess3D GetTess3D(nint pTess3D)
    {
        var ret = new Tess3D();
        var res = ret.Init(pTess3D);
        if (res < 0)
            throw new HoopsException(res);
        return ret;
    }

    /// <summary>
    ///  Returns the HOOPS version string (24.3)
    /// </summary>
    /// <returns></returns>
    public string GetVersion()
    {
        // The version is fixed in code and does not query the loaded native library.
        int major = 24;
        int minor = 3;

        return $"{major}.{minor}";
    }

    /// <summary>
    /// Shares the accessors' rule that negative means failure and zero or positive means success,
    /// so callers can check native codes without repeating the test.
    /// </summary>
    internal void Check(int code)
    {
        if (code < 0)
            throw new HoopsException(code);
    }


}

/// <summary>
/// Code keeps the native failure code. The message is the default one, so Code is the only detail
/// carried about the failure.
/// </summary>
public class HoopsException : Exception
{
    public int Code;

    public HoopsException(int code)
    {
        Code = code;
    }
}
