/*
 * Builds a tree of bending-tool nodes from bend mounts and turns each node into socket and plug
 * description strings and pose matrices relative to its parent. The constructor takes the node's
 * mount arrays, and PopulateValues derives its spans from them, except for pieces: PopulatePieces
 * creates those as inner nodes and sets their spans itself. AddChild and AddInner link a node to
 * its parent and mark inner, non-piece nodes. Most naming, offset and transform properties read
 * Parent, so the tree must be fully linked before any of them is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux.API;

namespace Flux.API;

/// <summary>
/// One node in the tool tree: a compound, a simple tool, or a single piece inside a mount.
/// </summary>
internal class BeldavexBTNode
{
    /// <summary>
    /// Compound is the case tested by IsComplex, Piece is the case tested by IsPiece, and Simple is
    /// neither.
    /// </summary>
    public enum EType
    {
        Compound,
        Simple,
        Piece
    }

    /// <summary>
    /// The first entry becomes SocketMount, and the whole array sets SocketLength and
    /// SocketPosition; an empty array makes First() throw in the constructor.
    /// </summary>
    private readonly BendMount[] mSocketMounts;

    private readonly BendMount[] mPlugMounts;

    /// <summary>
    /// Used for the overall Length and Position span; PlugInfo also treats more than one entry like
    /// a compound.
    /// </summary>
    private readonly BendMount[] mAllMounts;

    private readonly EType mType;

    /// <summary>
    /// Children hang below this node, while inner nodes are the members or pieces making up this
    /// node; both lists set the added node's Parent.
    /// </summary>
    private readonly List<BeldavexBTNode> mChildNodes = new List<BeldavexBTNode>();

    private readonly List<BeldavexBTNode> mInnerNodes = new List<BeldavexBTNode>();

    /// <summary>
    /// PopulateValues runs here, so every array must be non-empty before the node exists.
    /// </summary>
    public BeldavexBTNode(EType type, BendMount[] socketMnts, BendMount[] plugMnts, BendMount[] allMnts, BMPiece piece)
    {
        mType = type;
        mSocketMounts = socketMnts;
        mPlugMounts = plugMnts;
        mAllMounts = allMnts;
        Piece = piece;
        PopulateValues();
    }

    /// <summary>
    /// Adds one Piece node per piece of the mount, in PiecesBeldavexOrder, each centred on its own
    /// stretch of the mount. Example: a 100-long mount with pieces 30 and 70 gives offsets
    /// -50+0+15=-35 and -50+30+35=15. Upper mounts mirror the offsets.
    /// </summary>
    public static void PopulatePieces(BeldavexBTNode parent, BendMount mount, double xposition)
    {
        double lengthSoFar = 0.0;
        foreach (BMPiece item in mount.PiecesBeldavexOrder)
        {
            double pieceOffset = 0.0 - mount.Length / 2.0 + lengthSoFar + item.Length / 2.0;
            if (mount.IsUpper)
            {
                pieceOffset = 0.0 - pieceOffset;
            }

            // Each piece gets a single fresh mount serving as socket, plug and all-mount. Since
            // PopulateValues skips pieces, the spans are assigned below, after AddInner has set
            // Parent.
            BendMount[] pieceMounts = new BendMount[1] { new BendMount(mount.Q, -1) };
            BeldavexBTNode beldavexBTNode = new BeldavexBTNode(EType.Piece, pieceMounts, pieceMounts, pieceMounts, item);
            parent.AddInner(beldavexBTNode);
            // Socket and plug positions are measured from the mount's XPosition, but Position is
            // measured from the caller's xposition.
            beldavexBTNode.SocketPosition = (beldavexBTNode.PlugPosition = pieceOffset + mount.XPosition);
            beldavexBTNode.Position = pieceOffset + xposition;
            // A zero InsertLength falls back to the full piece length.
            beldavexBTNode.SocketLength = (item.InsertLength.IsZero() ? item.Length : item.InsertLength);
            beldavexBTNode.Length = (beldavexBTNode.PlugLength = item.Length);
            lengthSoFar += item.Length;
        }
    }

    public BendMount SocketMount { get; private set; }

    public BendMount PlugMount { get; private set; }

    public double Position { get; private set; }

    public double SocketPosition { get; private set; }

    public double PlugPosition { get; private set; }

    public double Length { get; private set; }

    public double SocketLength { get; private set; }

    public double PlugLength { get; private set; }

    public bool IsUpperTool => SocketMount.IsUpper;

    public bool IsInnerNodeOfComplex { get; private set; }

    public bool HasHemBlockAtPlug { get; set; }

    public string ToolName
    {
        get
        {
            // Maps known plug tool names to their output names; any other name passes through
            // unchanged.
            string text = PlugMount.ToolName switch
            {
                "OW/K 80 (OW390)" => "OW/K 80", 
                "OW/K 80 (OW391)" => "OW/K 80", 
                "FWZ/H (Front)" => "FWZ H150", 
                "FWZ/H (gedreht)" => "FWZ H150", 
                "OW320 R6/28 H100" => "OW320 R6 H100", 
                "EV Adapter Valdano" => "EV H50", 
                "EV Adapter Amada H40" => "EV Amada H40", 
                "EV Adapter Amada Clamping H40" => "EV Amada H40 Clamping", 
                "EV Adapter EHT H40" => "EV EHT H40", 
                "Adapter OW/S Amada TypA H80" => "OW/S Amada Typ A H80", 
                "Adapter OW/S Amada TypB H80" => "OW/S Amada Typ B H80", 
                "Adapter OW/S RALLERIX H80" => "OW/S RALLERIX H80", 
                "MF/EHT H40" => "OW/S EHT H40", 
                _ => PlugMount.ToolName, 
            };
            if (PlugMount.Tool.Q.IsSpringHemDie)
            {
                text += " fixed";
            }
            return text;
        }
    }

    public string SocketName
    {
        get
        {
            // Order matters: a hem block at the plug wins over the adapter checks, and the
            // ToolName fallback comes last.
            if (HasHemBlockAtPlug)
            {
                return "FLATTENINGBAR";
            }
            if (PlugMount.Tool is BAdapter { IsExtender: true })
            {
                return GenericName;
            }
            if (PlugMount.Tool is BAdapter { SplFlavor: BTool.ESplFlavor.RHolder })
            {
                return "HOLDER_TYPE_OW308";
            }
            string text = ToolName;
            if (text == "EV/70-M")
            {
                return "EV/70";
            }
            return text;
        }
    }

    public string ParentSocketName
    {
        get
        {
            // Pieces and inner nodes always report "Generic"; other nodes take the parent's
            // SocketName, and roots fall back to GenericName.
            if (IsPiece || IsInnerNodeOfComplex)
            {
                return "Generic";
            }
            if (Parent != null && !IsInnerNodeOfComplex)
            {
                return Parent.SocketName;
            }
            return GenericName;
        }
    }

    public string ParentPlugName
    {
        get
        {
            // Pieces always have a Parent, set by AddInner, and they climb through inner parents
            // until a non-inner ancestor supplies the name.
            if (IsPiece)
            {
                if (!Parent.IsInnerNodeOfComplex)
                {
                    return Parent.ParentSocketName;
                }
                return Parent.ParentPlugName;
            }
            if (Parent != null && !IsInnerNodeOfComplex)
            {
                return Parent.SocketName;
            }
            if (IsInnerNodeOfComplex)
            {
                return Parent.ParentPlugName;
            }
            return GenericName;
        }
    }

    private string GenericName
    {
        get
        {
            // Depends only on whether the socket mount is upper.
            if (!IsUpperTool)
            {
                return "13MM_TOOL_SEAT";
            }
            return "MODUFIX";
        }
    }

    public string SocketInfo
    {
        get
        {
            // Produces "(y,z,x)(yRot,0,xRot)(0,0,length)". Z is rounded up, while Y and X are
            // rounded away from zero. Example: RelativeMountPtZ 12.2 gives 13, and a parent with
            // Position minus PlugPosition of 2.5 gives x of 3.
            if (IsPiece || IsInnerNodeOfComplex)
            {
                return "(0,0,0)(0,0,0)(Infinity,Infinity,Infinity)";
            }
            int zOffset = (int)Math.Ceiling(RelativeMountPtZ);
            int yOffset = (int)Math.Round(SocketYOffset + ToolYOffset, MidpointRounding.AwayFromZero);
            int xOffset = ((Parent != null) ? ((int)Math.Round(Parent.Position - Parent.PlugPosition, MidpointRounding.AwayFromZero)) : 0);
            int yRotation = 0;
            int xRotation = 0;
            if (IsSocketRotated)
            {
                yRotation = 180;
                xRotation = 180;
            }
            // The parent's PlugLength is rounded, and a root uses a fixed length instead.
            long length = ((Parent != null) ? ((int)Math.Round(Parent.PlugLength)) : 100000000000L);
            return $"({yOffset},{zOffset},{xOffset})({yRotation},0,{xRotation})(0,0,{length})";
        }
    }

    public string PlugInfo
    {
        get
        {
            int yRotation = 0;
            int xRotation = 0;
            int yOffset;
            int xOffset;
            int length;
            if (IsPiece)
            {
                // For pieces with an insert length, the seat shifts half the uninserted part
                // toward the ear side. Example: Length 50 and InsertLength 40 give +5 for RightEar
                // and -5 for any other kind.
                double insertLength = Piece.InsertLength;
                double seatShift = 0.0;
                if (!insertLength.IsZero())
                {
                    seatShift = (double)((Piece.Kind == BTool.EPiece.RightEar) ? 1 : (-1)) * (Piece.Length - insertLength) / 2.0;
                }
                xOffset = (int)Math.Round(seatShift, MidpointRounding.AwayFromZero);
                yOffset = (int)Math.Floor(PieceYOffset);
                // When there is no parent, the comparison with false fails, so only orientation
                // rotation applies.
                if (IsPieceOrientationRotated || (IsHemBlockFront && Parent?.IsSocketRotated == false))
                {
                    yRotation = 180;
                    xRotation = 180;
                }
                // The cast truncates rather than rounds the length.
                length = (int)(insertLength.IsZero() ? Piece.Length : insertLength);
            }
            else
            {
                // Simple nodes offset by the plug mount's MountPtOffset; compounds use their
                // Position's distance from the socket span centre.
                if (!IsComplex)
                {
                    xOffset = (int)Math.Round(PlugMount.MountPtOffset, MidpointRounding.AwayFromZero);
                }
                else
                {
                    xOffset = (int)Math.Round(Position - SocketPosition, MidpointRounding.AwayFromZero);
                }
                yOffset = (int)Math.Floor(ToolYOffset + HemYExtend);
                if (IsPlugRotated)
                {
                    yRotation = 180;
                    xRotation = 180;
                }
                // Compounds and nodes with several mounts report their socket span; single-mount
                // simple tools report the plug mount's insert length.
                length = (int)Math.Round((IsComplex || mAllMounts.Length > 1) ? SocketLength : PlugMount.InsertLength);
            }
            return $"({yOffset},0,{xOffset})({yRotation},0,{xRotation})(0,0,{length})";
        }
    }

    /// <summary>
    /// Height relative to the parent after removing the parent's plug height offset; roots are 0.
    /// </summary>
    public double RelativeMountPtZ => ((Parent != null) ? (MountPtZ - Parent.MountPtZ - Parent.PlugMount.HeightOffset) : 0.0);

    public double RelativePosition
    {
        get
        {
            // Roots measure from the machine's NC X centre, and others from the parent's Position.
            // The sign flips for upper tools, and for non-pieces under a flipped parent plug.
            // Example: Position 120 under a lower, unflipped parent at 100 gives 20; an upper tool
            // gives -20.
            return (((Parent?.PlugMount.IsFlipped ?? false) && !IsPiece) ? (-1) : 1) * (IsUpperTool ? (-1) : 1) * ((Parent == null) ? (Position - PlugMount.Q.Setup.Owner.BMachine.NCXCenter) : (Position - Parent.Position));
        }
    }

    public Matrix3 PoseTransform
    {
        get
        {
            double m11 = 1.0;
            double m12 = 0.0;
            double m13 = 0.0;
            double m14 = 0.0;
            double m21 = 0.0;
            double m22 = 1.0;
            double m23 = 0.0;
            double m24 = 0.0;
            double m31 = 0.0;
            double m32 = 0.0;
            double m33 = 1.0;
            double m34 = 0.0;
            double m41 = 0.0;
            double m42 = 0.0;
            // Identity rotation with the translation built up in m43.
            double m43 = RelativePosition;
            double m44 = 1.0;
            m43 += Position - SocketPosition;
            if (!IsPiece)
            {
                // Flipped plug mounts apply MountPtOffset in the opposite direction.
                m43 += ((!PlugMount.IsFlipped) ? 1 : (-1)) * PlugMount.MountPtOffset;
            }
            if (Parent != null && !IsInnerNodeOfComplex)
            {
                // Direct children cancel the parent's Position to PlugPosition gap, but inner
                // nodes do not.
                m43 -= Parent.Position - Parent.PlugPosition;
            }
            if (Parent != null && IsInnerNodeOfComplex && PlugMount.IsFlipped != Parent.PlugMount.IsFlipped)
            {
                // An inner node whose flip differs from its parent's gets diag(-1,1,-1), a
                // 180-degree turn about Y.
                m11 = (m33 = -1.0);
            }
            return new Matrix3(m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, m41, m42, m43, m44);
        }
    }

    public Matrix3 LocalPoseTransform
    {
        get
        {
            double m11 = 1.0;
            double m12 = 0.0;
            double m13 = 0.0;
            double m14 = 0.0;
            double m21 = 0.0;
            double m22 = 1.0;
            double m23 = 0.0;
            double m24 = 0.0;
            double m31 = 0.0;
            double m32 = 0.0;
            double m33 = 1.0;
            double m34 = 0.0;
            double m41 = 0.0;
            double m42 = 0.0;
            double m43 = RelativePosition;
            double m44 = 1.0;
            if (!IsPiece)
            {
                m41 = SocketYOffset - HemYExtend;
                // Asks the socket mount for a height offset against the parent; a zero result, or
                // having no parent, falls back to RelativeMountPtZ.
                double heightOffset = Parent?.PlugMount == null ? 0.0 : SocketMount.GetLocalPosHeightOffset(Parent);
                if (heightOffset.IsZero())
                {
                    heightOffset = RelativeMountPtZ;
                }
                m42 = heightOffset;
                if (IsPiecesRotated)
                {
                    m11 = (m33 = -1.0);
                }
            }
            else
            {
                m43 += Position - SocketPosition;
            }
            // Compounds always use RelativeMountPtZ, overriding the value chosen above.
            if (IsComplex)
            {
                m42 = RelativeMountPtZ;
            }
            return new Matrix3(m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, m41, m42, m43, m44);
        }
    }

    private double SocketYOffset
    {
        get
        {
            double y = PlugMount.MountPt.Y;
            if (IsHemBlock)
            {
                // For hem blocks the Y is taken relative to the parent's plug mount point, so
                // Parent must be set.
                y -= Parent.PlugMount.MountPt.Y;
            }
            return ((Parent?.IsPlugRotated ?? false) ? (-1) : 1) * y;
        }
    }

    public double MountPtZ
    {
        get
        {
            // Upper tools negate Z, and Parent's MountPtZ is subtracted in RelativeMountPtZ.
            if (!IsUpperTool)
            {
                return SocketMount.MountPt.Z;
            }
            return 0.0 - SocketMount.MountPt.Z;
        }
    }

    public double PlugMountPtZ
    {
        get
        {
            if (!IsUpperTool)
            {
                return PlugMount.MountPt.Z;
            }
            return 0.0 - PlugMount.MountPt.Z;
        }
    }

    public bool IsComplex => mType == EType.Compound;

    public bool IsPiece => mType == EType.Piece;

    public BMPiece Piece { get; }

    public BeldavexBTNode Parent { get; private set; }

    /// <summary>
    /// Both arrays are copies, so callers cannot change the lists through them.
    /// </summary>
    public BeldavexBTNode[] ChildNodes => mChildNodes.ToArray();

    public BeldavexBTNode[] InnerNodes => mInnerNodes.ToArray();

    /// <summary>
    /// No duplicate check is made; adding a node twice lists it twice, and the last call decides
    /// its Parent.
    /// </summary>
    public void AddChild(BeldavexBTNode node)
    {
        mChildNodes.Add(node);
        node.Parent = this;
    }

    public void AddInner(BeldavexBTNode node)
    {
        mInnerNodes.Add(node);
        // Pieces keep IsInnerNodeOfComplex false and are told apart by IsPiece instead.
        if (!node.IsPiece)
        {
            node.IsInnerNodeOfComplex = true;
        }
        node.Parent = this;
    }

    public override string ToString()
    {
        return SocketName;
    }

    private bool IsPlugRotated
    {
        get
        {
            // Blade tools, Z dies with a holder and front hem blocks always rotate the plug; other
            // nodes rotate when their flip differs from the parent's, or from none at a root.
            if (IsPieceOrientationRotated || IsHemBlockFront)
            {
                return true;
            }
            if (Parent == null)
            {
                return PlugMount.IsFlipped;
            }
            return Parent.PlugMount.IsFlipped != PlugMount.IsFlipped;
        }
    }

    private bool IsPieceOrientationRotated
    {
        get
        {
            if (!IsBladeTool)
            {
                return IsZDieWithHolder;
            }
            return true;
        }
    }

    private bool IsPiecesRotated
    {
        get
        {
            // Same flip test as IsPlugRotated, except that nodes whose orientation is already
            // rotated report false, so LocalPoseTransform does not mirror them a second time.
            if (IsPieceOrientationRotated)
            {
                return false;
            }
            if (Parent == null)
            {
                return PlugMount.IsFlipped;
            }
            return Parent.PlugMount.IsFlipped != PlugMount.IsFlipped;
        }
    }

    private bool IsSocketRotated
    {
        get
        {
            if (IsHemBlockFront)
            {
                // A front hem block rotates unless the parent's plug is flipped, which includes
                // having no parent.
                return Parent?.PlugMount.IsFlipped != true;
            }
            if (!IsZDieWithHolder)
            {
                return IsBladeTool;
            }
            return true;
        }
    }

    private double PieceYOffset
    {
        get
        {
            if (IsHemBlockFront)
            {
                // When there is no parent, the test is not false, so the shape's XMin is used.
                return (Parent?.IsSocketRotated == false) ? 0f : PlugMount.Tool.Shape[0].Bound.XMin;
            }
            if (IsHemBlockRear)
            {
                return HemYExtend;
            }
            if (IsBladeTool)
            {
                return BladeToolYOffset;
            }
            return 0.0;
        }
    }

    private double ToolYOffset
    {
        get
        {
            if (!IsBladeTool)
            {
                return 0.0;
            }
            return BladeToolYOffset;
        }
    }

    /// <summary>
    /// Non-zero only for tools whose name contains "FZW", where it is the negated XMax of the first
    /// shape.
    /// </summary>
    private double HemYExtend => IsFWZRear ? (0f - PlugMount.Tool.Shape[0].Bound.XMax) : 0f;

    private double BladeToolYOffset
    {
        get
        {
            // That valency uses a fixed -3; other blade tools use the first shape's XMin.
            if ((int)PlugMount.Tool.Q.TopValency == 304)
            {
                return -3.0;
            }
            return PlugMount.Tool.Shape[0].Bound.XMin;
        }
    }

    private bool IsBladeTool => PlugMount.Tool.Q.TopValency.IsBlade();

    private bool IsZDieWithHolder => PlugMount.Tool.Q.BottomValency == EBValency.SZB;

    /// <summary>
    /// The first special parameter selects front at 0 or rear at 1; any other value makes the hem
    /// block neither.
    /// </summary>
    private bool IsHemBlockFront => IsHemBlock && PlugMount.Tool.SplParams[0] == 0f;

    private bool IsHemBlockRear => IsHemBlock && PlugMount.Tool.SplParams[0] == 1f;

    private bool IsHemBlock => PlugMount.Tool.SplFlavor == BTool.ESplFlavor.HemBlock;

    private bool IsFWZRear => PlugMount.Tool.Q.Name.Contains("FZW");

    private void PopulateValues()
    {
        Tuple<double, double> GetLengthAndPos(BendMount[] mounts)
        {
            // Spans from the smallest LPosition to the largest end, gaps included, and returns the
            // length and centre. Example: mounts at 0 with length 100 and at 150 with length 50
            // give length 200 and centre 100.
            double minLPos = mounts.MinBy((BendMount e) => e.LPosition).LPosition;
            BendMount bendMount = mounts.MaxBy((BendMount f) => f.LPosition + f.Length);
            double length = bendMount.LPosition + bendMount.Length - minLPos;
            return Tuple.Create(length, minLPos + length / 2.0);
        }

        SocketMount = mSocketMounts.First();
        PlugMount = mPlugMounts.First();
        // Piece spans are left at 0 here and filled in by PopulatePieces.
        if (mType != EType.Piece)
        {
            Tuple<double, double> lengthAndPos = GetLengthAndPos(mSocketMounts);
            SocketLength = lengthAndPos.Item1;
            SocketPosition = lengthAndPos.Item2;
            lengthAndPos = GetLengthAndPos(mPlugMounts);
            PlugLength = lengthAndPos.Item1;
            PlugPosition = lengthAndPos.Item2;
            lengthAndPos = GetLengthAndPos(mAllMounts);
            Length = lengthAndPos.Item1;
            Position = lengthAndPos.Item2;
        }
    }
}
