using System;
using System.Collections.Generic;

namespace Flux.Hula;

public partial class Hoops
{
    /// <summary>Loads a CAD file and returns the model pointer.</summary>
    public nint LoadModel(string file, bool readAttributes, bool sew, bool readHidden)
    {
        Check(CoBRepApi.LoadModel(file, out var model));
        return sew ? SewModel(model) : model;
    }

    /// <summary>Sews the model's faces together; returns the sewn model.</summary>
    public nint SewModel(nint pModel)
    {
        Check(CoBRepApi.SewModel(pModel, out var sewn));
        return sewn;
    }

    /// <summary>Converts a CAD file to another format; returns the toolkit's status code.</summary>
    public int Convert(string infile, string outfile, bool sew)
    {
        var res = CoBRepApi.LoadModel(infile, out var model);
        if (res < 0)
            return res;
        if (sew)
            res = CoBRepApi.SewModel(model, out model);
        CoBRepApi.Delete(model);
        return res < 0 ? res : CoBRepApi.NotSupported;
    }

    public void DeleteModel(nint pModel) => CoBRepApi.Delete(pModel);

    /// <summary>Tessellates a representation item at the given level and sets its TessBase.</summary>
    public void ComputeTesellation(RepItem repItem, ETessLOD lod, bool useHeights)
    {
        Check(CoBRepApi.ComputeTessellation(repItem.This, (int)lod, out var tess));
        repItem.TessBase = tess;
    }

    /// <summary>Attributes of the model root: shown, not removed.</summary>
    public CAttributes CreateCAttributes() => new CAttributes { Show = true };

    public void DeleteCAttributes(CAttributes attributes) { }

    /// <summary>The attributes of the entity at p, taking what it does not set from its father.</summary>
    public CAttributes InheritCAttributes(CAttributes father, nint p)
    {
        var ret = new CAttributes
        {
            This = p, Show = father.Show, Removed = father.Removed, UsesMaterial = father.UsesMaterial,
            ColorIndex = father.ColorIndex, CoordSystem = father.CoordSystem,
        };
        Check(CoBRepApi.Get(p, null, out var e));
        if (e.Data.TryGetValue("Show", out var show)) ret.Show = (bool)show;
        if (e.Data.TryGetValue("Removed", out var removed)) ret.Removed = ret.Removed || (bool)removed;
        if (e.Data.TryGetValue("ColorIndex", out var color)) ret.ColorIndex = System.Convert.ToUInt32(color);
        if (e.Data.TryGetValue("CoordSystem", out var cs)) ret.CoordSystem = (nint)System.Convert.ToInt64(cs);
        return ret;
    }

    /// <summary>The name/value attributes of the entity at p, or null when it has none.</summary>
    public MiscAttribute[] GetMiscAttributes(nint p)
    {
        Check(CoBRepApi.Get(p, null, out var e));
        if (!e.Data.TryGetValue("MiscAttributes", out var v) || v is not IDictionary<string, string> dict)
            return null;
        var ret = new List<MiscAttribute>();
        foreach (var kv in dict)
            ret.Add(new MiscAttribute { Name = kv.Key, Value = kv.Value });
        return ret.ToArray();
    }

    /// <summary>The kind of curve at p.</summary>
    public ECurve GetCurveType(nint p)
    {
        Check(CoBRepApi.Get(p, null, out var e));
        return e.Kind switch
        {
            nameof(Line) => ECurve.Line,
            nameof(Circle) => ECurve.Circle,
            nameof(Ellipse) => ECurve.Ellipse,
            nameof(NurbCurve) => ECurve.Nurb,
            _ => ECurve.Unknown,
        };
    }

    /// <summary>The kind of surface at p.</summary>
    public ESurface GetSurfaceType(nint p)
    {
        Check(CoBRepApi.Get(p, null, out var e));
        return e.Kind switch
        {
            nameof(Plane) => ESurface.Plane,
            nameof(Cylinder) => ESurface.Cylinder,
            nameof(Cone) => ESurface.Cone,
            nameof(Sphere) => ESurface.Sphere,
            nameof(Torus) => ESurface.Torus,
            nameof(NurbSurface) => ESurface.Nurb,
            nameof(RuledSurface) => ESurface.Ruled,
            nameof(SpunSurface) => ESurface.Revolution,
            nameof(ExtrudedSurface) => ESurface.Extrusion,
            _ => ESurface.Unknown,
        };
    }

    /// <summary>The coordinate system at p.</summary>
    public HCoordSystem GetCoordSystem(nint p)
    {
        var ret = new HCoordSystem();
        Check(ret.Init(p));
        return ret;
    }
}
