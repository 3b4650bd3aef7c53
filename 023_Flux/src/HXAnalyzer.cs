/*
 * Decides whether a model's B-rep geometry carries co-edge neighbor links by walking from products
 * through parts, representation items, bodies, faces and loops down to co-edges. Connected stores
 * the shared H, then the recursive loaders update the counters mTotal and mPaired and the stop
 * flag mDone. Each product, part or item level inherits attributes from its parent, skips hidden
 * or removed entries, and deletes its attributes only after its children finish.
 */
using Flux.Hula;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Flux
{
    class HXAnalyzer
    {
        /// <summary>
        /// Returns true once any visited co-edge has a neighbor.
        /// </summary>
        public bool Connected(Hoops h, IntPtr pModel)
        {
            H = h;

            var model = H.GetModel(pModel);

            // Root attributes serve as the father of every top-level product and are freed after
            // the whole walk.
            var pAttributes = H.CreateCAttributes();
            foreach (var pProduct in model.Products)
            {
                LoadProduct(pProduct, pAttributes);
            }
            H.DeleteCAttributes(pAttributes);

            return mPaired > 0;
        }

        void LoadCoEdge(nint pCoEdge)
        {
            var le = H.GetCoEdge(pCoEdge);

            ++mTotal;
            if (Valid(le.Neighbor)) ++mPaired;

            // The walk stops early after one pair, or after more than 100 co-edges with none. For
            // example, the 101st unpaired co-edge sets mDone. The flag is only checked at product,
            // part and item entry, so faces of a body already being scanned still finish.
            if (mTotal > 100 || mPaired > 0) mDone = true;
        }

        void LoadLoop(nint pLoop)
        {
            var e = H.GetLoop(pLoop);

            foreach (var coEdge in e.CoEdges)
            {
                LoadCoEdge(coEdge);
            }
        }

        void LoadFace(nint pFace)
        {
            var f = H.GetFace(pFace);

            foreach (var loop in f.Loops)
            {
                LoadLoop(loop);
            }
        }

        void LoadRepItem(nint pRepItem, CAttributes father)
        {
            if (mDone) return;

            // Deleted at the end of this call, after the nested items have used it as their
            // father.
            var attributes = H.InheritCAttributes(father, pRepItem);
            if (attributes.Show && !attributes.Removed)
            {
                var item = H.GetRepItem(pRepItem);
                switch (item.Type)
                {
                    case RepItem.ERepItem.BREP_MODEL:
                        {
                            var d = H.GetBRepModel(pRepItem);

                            var bd = H.GetBRepData(d.BRepData);

                            foreach (var connex in bd.Connexes.Select(a => H.GetConnex(a)))
                            {
                                foreach (var shell in connex.Shells.Select(a => H.GetShell(a)))
                                {
                                    shell.Faces.ForEach(LoadFace);
                                }
                            }

                            break;
                        }
                    case RepItem.ERepItem.REP_ITEM_SET:
                        {
                            var a = H.GetRepItemSet(pRepItem);

                            foreach (var pRepItem1 in a.RepItems)
                            {
                                // Nested sets recurse with this level's attributes, so show and
                                // removed flags accumulate down the tree.
                                LoadRepItem(pRepItem1, attributes);
                            }
                            break;
                        }
                }
            }

            H.DeleteCAttributes(attributes);
        }

        /// <summary>
        /// Keyed by part id, so a part shared by several products is scanned once. The stored value
        /// is only a marker.
        /// </summary>
        readonly Dictionary<ulong, Block3> mBlockMap = [];

        void LoadPart(nint pPart, CAttributes father)
        {
            if (mDone) return;

            var attributes = H.InheritCAttributes(father, pPart);
            if (attributes.Show && !attributes.Removed)
            {
                var part = H.GetPart(pPart);
                if (!mBlockMap.TryGetValue(part.PId, out Block3 block))
                {
                    foreach (var repItem in part.RepItems)
                    {
                        LoadRepItem(repItem, attributes);
                    }
                    mBlockMap[part.PId] = null;
                }
            }

            H.DeleteCAttributes(attributes);
        }

        void LoadProduct(IntPtr pProduct, CAttributes father)
        {
            if (mDone) return;

            var attributes = H.InheritCAttributes(father, pProduct);
            if (attributes.Show && !attributes.Removed)
            {
                var a = H.GetProduct(pProduct);

                if (Valid(a.Part)) LoadPart(a.Part, attributes);
                // A prototype takes precedence over an external reference, which takes precedence
                // over children. Only one of the three is followed, although the part is loaded as
                // well.
                if (Valid(a.Prototype)) LoadProduct(a.Prototype, attributes);
                else if (Valid(a.External)) LoadProduct(a.External, attributes);
                else if (a.Children != null)
                {
                    foreach (var pChild in a.Children)
                    {
                        LoadProduct(pChild, attributes);
                    }
                }
            }

            H.DeleteCAttributes(attributes);
        }

        static bool Valid(IntPtr p)
        {
            // A zero handle marks an absent reference.
            return p != IntPtr.Zero;
        }

        private Hoops H;
        int mTotal;
        int mPaired;
        bool mDone;
    }
}
