using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Flux.Internal;

namespace Flux;

public class U3DWriter
{
    public void AddMesh(Mesh3 mesh, Color32 color, string meshName, Matrix3 xfm)
    {
        // Vertices are moved by xfm before they go into the bounds, so the camera framing covers
        // the placed geometry.
        var pts = mesh.Position.Select(a => a * xfm).ToArray();
        mBound.Union(pts);

        // The numbering starts at 1 and keeps resource names unique per mesh, e.g. the third mesh
        // gets ModelResource3.
        var no = $"{mMeshData.Count + 1}";

        var modelResourceName = $"ModelResource{no}";
        var materialResourceName = $"Material{no}";
        var shaderName = $"ShaderLitTexture{no}";

        var modelChain = CreateModelNodeBlock(meshName, modelResourceName, "TopGroup");
        var shaderChain = CreateShadingModiferBlock(meshName, 1, shaderName);

        var modifierChain = CreateModifierChainBlock(meshName, 0, modelChain, shaderChain);

        var clodDeclaration = CreateCLODMeshDeclarationBlock(
            modelResourceName,
            pts.Length, mesh.TriangleCount,
            0);
        var clodChain = CreateModifierChainBlock(modelResourceName, modelMeshChainIndex, clodDeclaration);

        var shaderBlock = CreateLitTextureShaderBlock(shaderName, materialResourceName, "");
        var materialBlock = CreateMaterialResourceBlock(materialResourceName, color, false);
        // The face indices must address pts in the same order, since the continuation block writes
        // them as position indices.
        var continueBlock = CreateCLODBaseMeshContinuationBlock(modelResourceName, pts, mesh.TriFaces.ToArray());

        mMeshData.Add(new MeshData(modifierChain, clodChain, shaderBlock, materialBlock, continueBlock));
    }
    
    private readonly List<MeshData> mMeshData = [];
    private Bound3 mBound = Bound3.Empty;

    private record MeshData(uint[] ModelNode,
        uint[] ModelResource,
        uint[] Texture,
        uint[] Material,
        uint[] Continue);

    /// <summary>
    /// Blocks are written in this order: priority, group, model nodes, view, light, resources,
    /// shaders, materials, another priority block, then mesh continuations. Geometry comes after
    /// every declaration it depends on.
    /// </summary>
    public byte[] Encode()
    {
        var list = new List<uint[]>
        {
            CreatePriorityUpdateBlock(0),
            CreateModifierChainBlock("Box3D", 0, CreateGroupNodeBlock("TopGroup", ""))
        };

        list.AddRange(mMeshData.Select(a => a.ModelNode));

        var defaultView = CreateViewNodeBlock("DefaultView", "DefCamera", "", mBound);
        list.Add(CreateModifierChainBlock("DefaultView", 0, defaultView));

        var light = CreateLightNodeBlock("Light1", "LightResource1", "");
        list.Add(CreateModifierChainBlock("Light1", 0, light));

        list.AddRange(mMeshData.Select(a => a.ModelResource));
        list.AddRange(mMeshData.Select(a => a.Texture));
        list.AddRange(mMeshData.Select(a => a.Material));
        list.Add(CreateLightResourceBlock("LightResource1", Color32.White));
        list.Add(CreateViewResourceBlock("DefCamera"));
        list.Add(CreatePriorityUpdateBlock(256));
        list.AddRange(mMeshData.Select(a => a.Continue));

        // The header goes in first but counts the words of every block after it.
        list.Insert(0, CreateFileHeaderBlock(list.Sum(a => a.Length)));

        using var strm = new MemoryStream();
        foreach (var twd in list)
        {
            for (int i = 0, j = twd.Length; i < j; i++)
            {
                // Each element is written as one four-byte word.
                strm.Write(twd[i]);
            }
        }

        return strm.ToArray();
    }

    /// <summary>
    /// Chain indices and types share this value. Changing it changes every use at once.
    /// </summary>
    private const int actualChainType = 1;

    private const int modelMeshChainIndex = nodeChainIndex;

    private const int nodeChainIndex = actualChainType;

    static void WriteIdentityMatrix(U3DBitStream w)
    {
        // Indices 0, 5, 10 and 15 are the diagonal of a 4x4 matrix, so these are set to 1 and the
        // rest to 0.
        for (var i = 0; i < 16; i++)
            w.F32(i % 5 == 0 ? 1 : 0);
    }

    #region Blocks

    private static uint[] CreateCLODBaseMeshContinuationBlock(string resourceTag, Point3f[] pts, int[] indices)
    {
        /*
            [modelResourceName: string]
            [bone weight count per vertex= U32 (0)]
            [face count = U32]
            [position count=U32]
            [normal count=U32]
            [diffuse color count= U32]
            [specular color count= U32]
            [texture coord count=U32]
            [bounding info =0 for no, 1 for yes]
            position 1
            position 2
            position 3
            bounding pos 1, if bounding info says so = U32
            …
            … – positions
            …
            position n
            bounding pos 2, if bounding info says so = U32
            normal 1
            normal 2
            normal 3
            bounding normal 1, if bounding info says so = U32
            …
            … – normals
            …
            normal n
            bounding normal 2, if bounding info says so = U32
            diffuse colors…(same coding as moderators above)
            specular colors…(same coding as moderators above)
            texture coords…(same coding as moderators above)
            [base mesh face prediction types = 0]
            [face normals bool=0 , face shading bool = 0]
            [normal 1]
            [diffusecolor 1]
            [specularcolor 1]
            [texcoord 1]
            [normal 2]
            [diffusecolor 2]
            [specularcolor 2]
            [texcoord 2]
            …
            … repeated for each face
            …
            [normal 3]
            [diffusecolor 3]
            [specularcolor 3]
            [texcoord 3]
        */
        var cPos = (uint)pts.Length;
        // Leftover indices that do not make a full triangle are ignored.
        var cFaces = (uint)(indices.Length / 3);

        var w = new U3DBitStream();

        w.Str(resourceTag);
        w.U32(0); // bone weight count
        w.U32(cFaces);
        w.U32(cPos); // pos count
        w.U32(0); // normal count
        w.U32(0); // diffuse count
        w.U32(0); // spec count
        w.U32(1); // texcoord count

        // Positions are written in array order, and face indices refer to them by that order.
        for (var pt = 0; pt < cPos; pt++)
        {
            w.F32(pts[pt].X);
            w.F32(pts[pt].Y);
            w.F32(pts[pt].Z);
        }

        // Exactly one texture coordinate is written, matching the count of 1 above.
        w.F32(0); // tex coords
        w.F32(0);
        w.F32(0);
        w.F32(1);

        for (var face = 0; face < cFaces; face++)
        {
            w.U32Zip(1, 0); // face normals and shading bool = 0

            for (var vert = 0; vert < 3; vert++)
            {
                // The range is one past the position count plus 1024, so any index below cPos can
                // be encoded.
                w.U32Zip(1024 + cPos, (uint)indices[face * 3 + vert]); // position
                w.U32Zip(1025, 0); // diffuse color
                w.U32Zip(1025, 0); // specular color
            }
        }

        return w.GetDataBlock(M3DChunkType.CLOD_BASE_MESH_CONTINUATION);
    }

    private static uint[] CreateCLODMeshDeclarationBlock(string resourceTag, int cVertex, int cFace, int cTexCoords)
    {
        /*
            [modelResourceName: string]
            [LOD type = U32 (1)= basic]
            [face count=U32]
            [position count=U32]
            [normal count=U32]
            [diffuse color count = U32]
            [specular color count=U32]
            [texture coordinates count=U32]
            [=0]
            [=1]
            [=0]
            [polygon count=U32]
            [per-mesh shading activated bool=0]
            [=0]
            [position count=U32]
            [=position count]
            [normal count=U32]
            [diffuse count=U32]
            [specular count=U32]
            [=0]
            [=1]
            [min char res pos 1 to 3 = F32]
            [max char res pos 1 to 3 = F32]
            [min char res normal 1 to 3 = F32]
            [max char res normal 1 to 3 = F32]
            [=0]
        */
        var w = new U3DBitStream();

        w.Str(resourceTag);
        w.U32(0);
        w.U32(1);
        w.U32((uint)cFace);
        w.U32((uint)cVertex);
        w.U32(0); // normals
        w.U32(0); // uv colors
        w.U32(0); // spec colors
        // Declares at least one coordinate, matching the single one in the continuation block.
        w.U32((uint)Math.Max(1, cTexCoords)); // uv coords
        w.U32(1);
        w.U32(0);
        w.U32(1);
        w.U32(2);
        w.U32(0);
        // Position count appears twice here, as the layout comment above shows.
        w.U32((uint)cVertex);
        w.U32((uint)cVertex);
        w.U32(0);
        w.U32(0);
        w.U32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.U32(0); // no max mesh detail

        return w.GetDataBlock(M3DChunkType.CLOD_MESH_DECLARATION);
    }

    private static uint[] CreateGroupNodeBlock(string groupName, string parentName)
    {
        /*
            [nodeName: string]
            [visibility: U32]
            [parentName: string]
            [4x4 transformΜ: F32[16]]
        */
        var w = new U3DBitStream();

        w.Str(groupName);
        // VISIBILITY_BOTH
        w.U32(1);
        w.Str(parentName);
        WriteIdentityMatrix(w);

        return w.GetDataBlock(M3DChunkType.GROUP_NODE);
    }

    private static uint[] CreateFileHeaderBlock(int extraQuads)
    {
        /*
            [major_ver:U16]
            [minor_ver:U16]
            [profile_id:U32]
            [declaration_size: U64]
            [character_encoding: U32]
            [profile_identifier_string: string]
        */
        var w = new U3DBitStream();
        w.U32(256);
        w.U32(0);
        w.U32(36);
        // The declared size is the header's 36 bytes plus four bytes per word in the blocks that
        // follow.
        w.U64((uint)(extraQuads * 4 + 36));
        w.U32(106);

        return w.GetDataBlock(M3DChunkType.FILE_HEADER);
    }

    private static uint[] CreateLightNodeBlock(string lightName, string lightResourceName, string parentName)
    {
        /*
            [nodeName: string]
            [visibility: U32]
            [parentName: string]
            [transform = F32[16]]
            [lightResourceName : string]
        */
        var w = new U3DBitStream();

        w.Str(lightName);
        // VISIBILITY_BOTH
        w.U32(1);
        w.Str(parentName);
        WriteIdentityMatrix(w);
        w.Str(lightResourceName);

        return w.GetDataBlock(M3DChunkType.LIGHT_NODE);
    }

    private static uint[] CreateLightResourceBlock(string lightResourceName, Color32 lightColor)
    {
        /*
            [lightResourceName: string]
            [lightType: U32 = 0]
            [color = F32 x 3]
            [ambientcolor = F32 x 3 = 0]
            [specular = F32 x 3]
            [constant = F32]
            [linear = F32]
            [quadratic = F32 = 0]
            [angle = F32 = 0[
            [falloff = F32]
        */
        var w = new U3DBitStream();

        w.Str(lightResourceName);
        // The light type is written as 1, not the 0 the layout comment shows.
        w.U32(1);
        w.U8(0);
        // Colour channels are scaled from 0–255 to 0–1, e.g. 255 gives 1.0.
        w.F32(lightColor.R / 255.0f);
        w.F32(lightColor.G / 255.0f);
        w.F32(lightColor.B / 255.0f);
        w.F32(1);
        w.F32(1);
        w.F32(1);
        w.F32(1);
        w.F32(45);
        w.F32(1);


        return w.GetDataBlock(M3DChunkType.LIGHT_RESOURCE);
    }

    private static uint[] CreateLitTextureShaderBlock(string tag, string materialName, string textureName)
    {
        /*
            [MaterialName: string]
            [use vetex colors bool = U32]
            [alpha blend value = F32 - only if shaderstages != 0]
            [blend dst = U32]
            [blend src = U32]
            [shader stages = U32]
            [texture activated = U32]
            [=0]
            [material name = string]
            base layer {
                [bitmap name = string]
                [intensity = F32]
                [blend function = U8 = 2  //multiply]
                [blend source = U8 = 0  //texture]
                [blend constant = F32 = 1]
                [ref xform = U8 = 0]
            }
            [diffuse blend function = U8 = 0 //replace]
            [diffuse blend source = U8 = 0 //lighting]
            [diffuse blend constant = F32 = 1]
            [specular blend function = U8 = 0 //replace]
            [specular blend source = U8 = 0 //lighting]
            [specular blend constant = F32 = 1]*/
        var w = new U3DBitStream();

        w.Str(tag);
        w.U32(1);
        w.F32(0);
        // The two blend values are written as hex constants.
        w.U32(0x617);
        w.U32(0x606);
        w.U32(1);
        // An empty name still counts as a texture. Only null leaves the layer out.
        w.U32(textureName != null ? 1u : 0u);
        w.U32(0);
        w.Str(materialName);

        if (textureName != null)
        {
            w.Str(textureName);
            w.F32(0.5f);
            w.U8(2);
            w.U8(0);
            w.F32(1);
            w.U8(0);

            WriteIdentityMatrix(w);
            WriteIdentityMatrix(w);

            w.U8(0);
        }

        return w.GetDataBlock(M3DChunkType.LIT_TEXTURE_SHADER);
    }

    private static uint[] CreateMaterialResourceBlock(string resourceTag, Color32 materialColor, bool setAmbient)
    {
        /*
            [materialResourceName: string]
            [attributes = U32 = 2]
            [materialAmbient = F32 x 3]
            [materialDiffuse = F32 x 3]
            [materialSpecular = F32 x 3]
            [materialEmissive = F32 x 3]
            [materialReflectivity = F32]
            [materialOpacity = F32 = 1]
        */
        var w = new U3DBitStream();

        w.Str(resourceTag);
        w.U32(2);

        if (setAmbient)
        {
            w.F32(1);
            w.F32(1);
            w.F32(1);
        }
        else
        {
            w.F32(0);
            w.F32(0);
            w.F32(0);
        }

        w.F32(materialColor.R / 255.0f);
        w.F32(materialColor.G / 255.0f);
        w.F32(materialColor.B / 255.0f);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(0);
        w.F32(1);

        return w.GetDataBlock(M3DChunkType.MATERIAL_RESOURCE);
    }

    private static uint[] CreateModelNodeBlock(string modelName, string modelResourceName, string parentName)
    {
        /*
            [nodeName: string]
            [visibility: U32]
            [parentName: string]
            [transform = F32[16]]
            [modelResourceName_1: string]
            [modelType = U32]
        */
        var w = new U3DBitStream();

        w.Str(modelName);
        // VISIBILITY_BOTH
        w.U32(1);
        w.Str(parentName);
        WriteIdentityMatrix(w);
        w.Str(modelResourceName);
        // VISIBILITY_MODEL = 3
        w.U32(3);

        return w.GetDataBlock(M3DChunkType.MODEL_NODE);
    }

    private static uint[] CreateModifierChainBlock(string chainName, int payloadType, params uint[][] payload)
    {
        /*
            [modifierChainName: string]   
            [payloadType: U32]
            [attributesReserved: U32] - must be set to 0
            [attributes: filler]
            [modifierChainCount: U32] = number of blocks in payload
            [payload blocks]
        */

        var w = new U3DBitStream();
        w.Str(chainName);
        w.U32((uint)payloadType);
        w.U32(0);
        // Padding is added so the chain count and payload start on a four-byte boundary.
        w.AlignTo4Byte();
        w.U32((uint)payload.Length);
        foreach (var pay in payload)
        {
            for (int i = 0, j = pay.Length; i < j; i++)
                w.U32(pay[i]);
        }

        return w.GetDataBlock(M3DChunkType.MODIFIER_CHAIN);
    }

    private static uint[] CreatePriorityUpdateBlock(int newPriority)
    {
        var w = new U3DBitStream();
        w.U32((uint)newPriority);

        return w.GetDataBlock(M3DChunkType.PRIORITY_UPDATE);
    }

    private static uint[] CreateShadingModiferBlock(string modifierName, int chainIndex, string shaderName)
    {
        /*
            [modifierName: string]
            [chainIndex: U32]
            [attributes: U32]
            [modifierPartCount: U32] - must be 1
            [modifierCountPartOne: U32]
            [shaderName : string]
        */
        var w = new U3DBitStream();

        w.Str(modifierName);
        w.U32((uint)chainIndex);
        w.U32(actualChainType);
        w.U32(1);
        w.U32(1);
        w.Str(shaderName); //shader

        return w.GetDataBlock(M3DChunkType.SHADING_MODIFIER);
    }

    private static uint[] CreateViewNodeBlock(string viewName, string viewResourceName, string parentName, Bound3 size)
    {
        /*
            [nodeName: string]
            [visibility: U32]
            [parentName: string]
            [transformΜ: F32[16]]
            [viewResourceName: string]
        */
        var w = new U3DBitStream();

        w.Str(viewName);
        // VISIBILITY_BOTH
        w.U32(1);
        w.Str(parentName);

        // Half of the bounds diagonal gives the radius of a sphere around all meshes.
        var radius = size.Diagonal / 2;

        // Backs the camera off so the sphere fills the view angle. The distance goes in slot 14,
        // which is Z translation in the last row.
        var dist = radius / Math.Sin(0.6108652381980153);

        for (int i = 0; i < 16; i++)
        {
            if (i == 14)
                w.F32((float)dist);
            else
                w.F32(i % 5 == 0 ? 1 : 0);
        }

        w.Str(viewResourceName);
        w.U32(0);
        // The near and far planes enclose the sphere, one radius either side of its centre. With
        // an empty bound both fall at zero.
        w.F32((float)(dist - radius));
        w.F32((float)(dist + radius));
        w.F32(35);
        w.F32(1);
        w.F32(1);
        w.F32(0);
        w.F32(0);
        w.U32(0);
        w.U32(0);

        return w.GetDataBlock(M3DChunkType.VIEW_NODE);
    }

    private static uint[] CreateViewResourceBlock(string resourceName)
    {
        var w = new U3DBitStream();

        w.Str(resourceName);
        w.U32(1);
        w.Str("");
        w.U32(0);
        w.U32(0);
        w.F32(1);
        w.F32(0);
        w.F32(0);
        w.F32(0.7f);
        w.F32(0);
        w.F32(1);

        return w.GetDataBlock(M3DChunkType.VIEW_RESOURCE);
    }

    #endregion

}
