using System;

namespace Flux.Hula;
/// <summary>
///   The 3D model container. Model objects are the root node of every data file on disk.
/// </summary>
/// <seealso cref="Hoops.GetModel" />
public class Model
{
    /// <summary>
    /// The values are not contiguous: 1, 8, 17, 21 and 42 have no member. A cast from a native code
    /// may therefore hold a value that matches no named member, so switch statements need a default
    /// branch.
    /// </summary>
    public enum EModeler
    {
        /// <summary>
        ///   The modeler is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Catia, Cadds and Euclid carry no doc comment, unlike their neighbours. Keep each numeric
        /// value unchanged, because the enum is read from native codes and renumbering would
        /// mislabel the modeler.
        /// </summary>
        Catia = 2,

        /// <summary>
        ///   Data was generated from the CATIA V5 Part read API.
        /// </summary>
        CatiaV5 = 3,

        /// <summary>
        /// Members named with a leading underscore (_3DXML, _3DStudio) use it only because a C#
        /// identifier cannot begin with a digit.
        /// </summary>
        Cadds = 4,

        /// <summary>
        ///   Data was generated from the Unigraphics read API.
        /// </summary>
        Unigraphics = 5,

        /// <summary>
        ///   Data was generated from the Parasolid API.
        /// </summary>
        Parasolid = 6,

        /// <summary>
        /// The NA and Unused labels describe this wrapper's handling, not whether the value can
        /// occur. Any listed value may still be returned.
        /// </summary>
        Euclid = 7,

        /// <summary>
        ///   Data was generated from the IGES import API.
        /// </summary>
        Iges = 9,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        Unisurf = 10,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        Vda = 11,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        Stl = 12,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        Wrl = 13,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        Dxf = 14,

        /// <summary>
        ///   Data was generated using Acis as the BRep modller
        /// </summary>
        Acis = 15,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        ProE = 16,

        /// <summary>
        ///   NA
        /// </summary>
        Step = 18,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        Ideas = 19,

        /// <summary>
        ///   NA
        /// </summary>
        Jt = 20,

        /// <summary>
        ///   NA
        /// </summary>
        Slw = 22,

        /// <summary>
        ///   NA
        /// </summary>
        Cgr = 23,

        /// <summary>
        ///   NA
        /// </summary>
        Prc = 24,

        /// <summary>
        ///   NA
        /// </summary>
        Xvl = 25,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        Hpgl = 26,

        /// <summary>
        ///   NA
        /// </summary>
        TopSolid = 27,

        /// <summary>
        ///   NA
        /// </summary>
        OneSpaceDesigner = 28,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        _3DXML = 29,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        Inventor = 30,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        PostScript = 31,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        PDF = 32,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        U3D = 33,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        IFC = 34,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        DWG = 35,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        DWF = 36,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        SE = 37,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        OBJ = 38,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        KMZ = 39,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        DAE = 40,

        /// <summary>
        ///   NA
        /// </summary>
        _3DStudio = 41,

        /// <summary>
        ///   NA
        /// </summary>
        Rhino = 43,

        /// <summary>
        ///   Unused modeler
        /// </summary>
        XML = 44,

        // Names of the upper-case API
        ACIS = Acis, STEP = Step, InventorIPT = Inventor, NXJT = Jt, ACIS_SAB = 45,
    }

    /// <summary>
    ///   Did the Cad data have units specified, or was <see cref="Unit" /> set to some kind of
    ///   default
    /// </summary>
    public bool UnitFromCad;

    /// <summary>
    ///   The native model units
    /// </summary>
    public double Unit;

    /// <summary>
    ///   What modeling engine was used to generate this geometry
    /// </summary>
    public EModeler Modeler;

    /// <summary>
    ///   Collection of root nodes in the model
    /// </summary>
    public nint[] Products;
}
