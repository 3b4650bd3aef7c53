/*
 * Immutable render meshes for the API. A Mesh holds nodes made of a position and a normal, a flat
 * face index list, and a flat wire list of index pairs. The nested Builder gathers geometry from
 * several sources into one node list, and the * operator places a whole mesh with a matrix.
 * Materials and Glob are thin wrappers that save or flush the material list and clear the current
 * glob.
 */
using System.Collections.Immutable;

namespace Flux.API {
    public class Mesh {
        public ImmutableArray<(Point3f,Vector3h)> Nodes => mNodes;
        public ImmutableArray<int> Faces => mFaces;
        public ImmutableArray<int> Wires => mWires;
        /// <summary>
        /// Built once on first read and reused after that.
        /// </summary>
        public static Mesh Empty => mEmpty!=null ? mEmpty : 
            mEmpty = new Builder().Build();
        /// <summary>
        /// Emptiness is judged by faces alone, so a mesh with nodes or wires but no faces counts as
        /// empty.
        /// </summary>
        public bool IsEmpty => Faces.Length==0;

        /// <summary>
        /// Positions and normals go into a new node list. Face and wire indices still point at the
        /// same node slots, so they are reused as they are.
        /// </summary>
        public static Mesh operator*(Mesh m,Matrix3 xfm) {
            var nodes2 = new List<(Point3f,Vector3h)>();
            foreach(var it in m.Nodes) {
                nodes2.Add((it.Item1*xfm,it.Item2*xfm));
            }
            return new Mesh {
                mNodes = nodes2.ToIArray(),
                mFaces = m.Faces,
                mWires = m.Wires,
            };
        }

        internal class Builder {
            /// <summary>
            /// Each Add appends after the nodes already present, so incoming indices are shifted by
            /// the prior node count. With 10 nodes already added, face index 3 becomes 13. Each
            /// silhouette pair becomes two consecutive wire entries.
            /// </summary>
            public void Add(Flux.Mesh3 m) {
                int off = mNodes.Count;
                foreach(var node in m.Nodes) {
                    mNodes.Add((new(node.Pos),new(node.Normal)));
                }
                foreach(int index in m.Indices) {
                    mFaces.Add(index+off);
                }
                foreach(var (i1,i2) in m.Silhouette) {
                    mWires.Add(i1+off); mWires.Add(i2+off);
                }
            }

            public void Add(CMesh m,Flux.Matrix3 xfm) {
                var nodes = new List<PosNormal>();
                var inds = new List<int>();
				var sils = new List<int>();

				// Receives the current node count as a base. The returned face and wire indices
				// are then appended without further shifting, while the nodes are transformed by
				// xfm here.
				m.UnpackForRender(nodes,inds,sils,mNodes.Count);
                foreach(var n in nodes) {
                    var pt = new Point3f(n.Pos*xfm);
                    var faceNrml = new Vector3h((Flux.Vector3f)n.Normal*xfm);
                    mNodes.Add((pt,faceNrml));
                }
                mFaces.AddRange(inds);
				mWires.AddRange(sils);
			}

            /// <summary>
            /// The lists are copied into immutable arrays, so later Adds on the builder do not
            /// alter a mesh already built.
            /// </summary>
            public Mesh Build() {
                return new() {
                    mNodes = mNodes.ToIArray(),
                    mFaces = mFaces.ToIArray(),
                    mWires = mWires.ToIArray()
                };
            }
            List<(Point3f Pos,Vector3h Normal)> mNodes = new();
            List<int> mFaces = new();
			List<int> mWires = new();
		}

		ImmutableArray<(Point3f Pos,Vector3h Normal)> mNodes;
		ImmutableArray<int> mFaces;
        ImmutableArray<int> mWires;

        static Mesh mEmpty;
    }

    public static class Materials {
        public static void Save() {
            var materials = new Flux.Materials { All = Flux.Material.All.ToList() };
            AuCurl.Save(materials,FX.DataDir+"/System/material.curl");
        }
        public static void Flush() => Flux.Material.Flush();
	}

    public static class Glob {
        public static void Close() => Flux.Glob.Current = null;
    }

}
