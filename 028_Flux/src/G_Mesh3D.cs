/*
 * Reads triangle meshes from OBJ text and binary STL bytes into a Mesh3. The OBJ reader either
 * writes positions and a flat normal per triangle straight into the mesh or, with AutoSmooth,
 * hands positions and indices to a SmoothMeshBuilder that builds the mesh after the last line. The
 * STL reader always uses the builder after merging identical corners.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Flux;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Flux
{
   public sealed class OBJReader:IDisposable
   {
      public OBJReader(Stream stm)
      {
         mStm=stm;
      }
      public OBJReader(string file)
      {
         mStm=File.OpenRead(file);
      }

      public void Dispose()
      {
         mStm.Dispose();
      }

      public bool AutoSmooth=false;
      const double mScale=1.0;

      /// <summary>
      /// Returns null when cancelled; other errors become a FileParseException carrying the line
      /// count. Disposing the StreamReader also closes mStm.
      /// </summary>
      public Mesh3 Load()
      {
         var sb=AutoSmooth ? new SmoothMeshBuilder(mMesh,Matrix3.Identity) : null;
         int nLine=0;
         using(StreamReader rdr=new(mStm))
         {
            try
            {
               int[] arr=new int[3];
               char[] chars={ ' ', '\t' };
               while(true)
               {
                  string s=rdr.ReadLine();
                  nLine++;
                  if(s==null) break;
                  // Cancellation is only checked every 100 lines.
                  if(nLine%100==0) CheckCancel();
                  s=s.Trim();
                  if(s.Length<2) continue;
                  switch(s[0])
                  {
                     case 'v':
                     case 'V':
                        // Only plain v lines are positions; vn, vt and similar records are skipped.
                        if(s[1]!=' ' && s[1]!='\t') break;
                        var ss=s[1..].Split(chars,StringSplitOptions.RemoveEmptyEntries);
                        var pos=Geo.P3(mScale*BA.ParseD(ss[0]),mScale*BA.ParseD(ss[1]),mScale*BA.ParseD(ss[2]));
                        if(AutoSmooth) sb.AddPt(pos);
                        else mMesh.AddPos((Point3f)pos);
                        break;
                     case 'f':
                     case 'F':
                        ss=s[1..].Split(chars,StringSplitOptions.RemoveEmptyEntries);
                        // Polygons with more than three corners are split into a fan of
                        // triangles. OBJ indices start at 1 and are shifted to 0.
                        for(int t=2; t<Math.Max(ss.Length,3); t++)
                        {
                           // Example: f 1 2 3 4 yields triangles (0,1,2) and (0,2,3).
                           for(int i=0; i<3; i++)
                           {
                              var nns=ss[i==0 ? 0 : t-2+i].Split('/');
                              arr[i]=int.Parse(nns[0])-1; // Ignore texture & normal indices
                           }
                           if(AutoSmooth) sb.AddIdx(arr);
                           else
                           {
                              // Reads back positions already in the mesh, so each face must follow
                              // the v lines it uses.
                              var nfl=(Vector3f)Geo.GetNormal((Point3)mMesh.Position[arr[0]],(Point3)mMesh.Position[arr[1]],(Point3)mMesh.Position[arr[2]]);
                              var nid=mMesh.AddNormal(nfl);
                              mMesh.AddVertex(mMesh.AddPIdx(arr[0]));
                              mMesh.AddNIdx(nid);
                              mMesh.AddVertex(mMesh.AddPIdx(arr[1]));
                              mMesh.AddNIdx(nid);
                              mMesh.AddVertex(mMesh.AddPIdx(arr[2]));
                              mMesh.AddNIdx(nid);
                           }
                        }
                        break;
                  }
               }
            } catch(OperationCanceledException)
            {
               return null;
            } catch(Exception e)
            {
               throw new FileParseException(rdr.GetFilename(),nLine,0,e.Message);
            }
         }
         if(AutoSmooth) sb.Build(mCancel);
         return mMesh;
      }

      /// <summary>
      /// The token is stored in a field, so a plain Load only sees a token set by an earlier
      /// LoadAsync.
      /// </summary>
      public Task<Mesh3> LoadAsync(CancellationToken cancel)
      {
         mCancel=cancel;
         return Task.Factory.StartNew(()=>Load());
      }

      void CheckCancel()
         => mCancel.ThrowIfCancellationRequested();

      Stream mStm;
      CancellationToken mCancel;
      /// <summary>
      /// One mesh per reader; a second Load adds to it.
      /// </summary>
      Mesh3 mMesh=new();
   }

   public static class STLReader
   {
      public static Mesh3 Load(byte[] arr)
      {
         Mesh3 mMesh=new();
         SmoothMeshBuilder sb=new(mMesh,Matrix3.Identity);
         // arr 0..80 is 80 char header, data is 84..~4+every 50 is one triangle
         int ntri=BitConverter.ToInt32(arr,80);
         // ToInt32 makes counts of 2^31 and above negative, so they fail this check too.
         if(ntri<0 || ntri>(arr.Length-82)/50)
            throw new InvalidDataException($"STL triangle count {ntri} does not fit in {arr.Length} bytes");
         double[] vals=new double[9];
         Dictionary<Point3,int> seen=new();
         for(int i=0; i<ntri; i++)
         {
            // The +12 skips each record's stored normal; triangle 1 starts its corners at byte
            // 146.
            for(int j=0; j<9; j++) vals[j]=BitConverter.ToSingle(arr,84+i*50+j*4+12);
            var p3=Geo.P3(vals);
            for(int j=0; j<3; j++)
            {
               // Exact position equality merges shared corners, with ids given in first-seen
               // order.
               if(!seen.TryGetValue(p3[j],out var id))
               {
                  id=seen.Count;
                  seen.Add(p3[j],id);
                  sb.AddPt(p3[j]);
               }
               sb.AddIdx(id);
            }
         }
         sb.Build();
         return mMesh;
      }

      public static Mesh3 Load(string file)
      {
         return Load(File.ReadAllBytes(file));
      }

   }
}
