/*
 * Builds and caches-ready clone functions for AuType instances, either by serializing through
 * AuCurl or by emitting IL with ILWriter. The emitted code picks a declared Clone method when one
 * exists; otherwise it constructs a fresh object and copies each field according to its
 * CloneTactic. A per-thread stack of objects under construction (Push, PeekUp, Pop) lets uplink
 * fields in a nested clone point at the enclosing copy. CloneImp is the runtime entry for nested
 * deep copies and dispatches back into each type's CloneFunc.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
    internal class AuClonerWriter
    {
        /// <summary>
        /// Shared counter so each emitted null-skip label gets a distinct name, e.g. "nul1" then
        /// "nul2" for two array fields in one method.
        /// </summary>
        static int snLabel;

        public static Func<object, object> WriteFor(AuType mt) {
            // AuField fills FI only for plain fields, so any property-backed member makes this
            // true and the whole type is cloned by a save-and-reload round trip through AuCurl
            // instead.
            if (mt.AllFields.Any(x => x.IsProperty && x.FI == null)) {
                // Fall back to using curl WRT/RD
                return CloneStm;
            }

            var TYPE = mt.Type;
            var THIS = typeof(AuClonerWriter);
            var OBJECT = typeof(object);
            var W = new ILWriter(OBJECT, new Type[] { OBJECT }, new string[] { "obj" });
            W.Declare("src", TYPE);
            W.Declare("dest", TYPE);

            // A parameterless Clone declared on TYPE itself and returning exactly TYPE replaces
            // the field-by-field path; DeclaredOnly keeps inherited Clone methods out.
            var meth = TYPE.GetMethod("Clone", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[0], null);
            if (meth != null && meth.ReturnType == TYPE) {
                W.Load("obj").Cast(TYPE).Call(meth);
            } else {
                W.Load("obj").Cast(TYPE).Store("src");
                W.New(TYPE).Store("dest");
                // Registers the new copy on the per-thread stack before any field is filled, so
                // nested clones can reach it through PeekUp; Push consumes this load.
                W.Load("dest").Call(THIS, "Push", OBJECT);

                // dest stays on the evaluation stack through the loop: each tactic that writes a
                // field duplicates it first, so one reference remains on top after the loop.
                W.Load("dest");
                foreach (var f in mt.AllFields) {

                    var fi = f.FI;

                    switch (f.CloneTactic) {
                    case ECloneTactic.Skip:
                        // Leave at default value
                        break;
                    case ECloneTactic.ShallowCopy:
                        // MyClone.Foo = MyOriginal.Foo
                        W.Dup().LoadField("src", fi).StoreField(fi);
                        break;
                    case ECloneTactic.DeepCopy:
                        EmitCloneObj(W, fi);
                        break;
                    case ECloneTactic.CopyArray:
                        EmitCopyArray(W, fi);
                        break;
                    case ECloneTactic.CopyConstruct:
                        EmitCopyConstruct(W, fi);
                        var ft = AuType.Get(fi.FieldType);
                        // The copy constructor copies element references only; when the collection
                        // has one reference-type element type, each element is then cloned in
                        // place.
                        if (ft.ElemType.Length == 1 && ft.ElemType[0].IsReferenceType)
                            W.Dup().LoadField(fi).Call(THIS, "CloneElemsOfVector", typeof(IList));
                        break;
                    case ECloneTactic.Uplink:
                        // An uplink takes the parent copy, so a child cloned while building A'
                        // points at A' rather than at the original A.
                        W.Dup().Call(THIS, "PeekUp").Is(fi.FieldType).StoreField(fi);
                        break;
                    default:
                        Except.Incomplete("CloneTactic {0}", f.CloneTactic);
                        break;
                    }
                }
                // PostLoad runs on the finished copy, after every field is set and before it
                // leaves the cloning stack.
                var postLoad = ILWriter.FindMethod(TYPE, "PostLoad");
                if (postLoad != null)
                    W.Dup().Call(postLoad);

                // Pop returns nothing, so dest is still on top of the evaluation stack for Return.
                W.Call(THIS, "Pop");
            }
            W.Return(null);
            W.Finish();
            return (Func<object, object>)W.Compile(typeof(Func<object, object>));
        }

        /// <summary>
        /// ThreadStatic initializers run only once, on the first thread, so the list is created
        /// lazily per thread through Cloning.
        /// </summary>
        [ThreadStatic]
        static List<object> mCloning;
        static List<object> Cloning => mCloning ?? (mCloning = new List<object>());

        /// <summary>
        /// Dispatches on the runtime type, so a field declared as a base class is cloned with the
        /// derived type's CloneFunc.
        /// </summary>
        static object CloneImp(object obj) {
            if (obj == null)
                return null;
            var tt = obj.GetType();
            var at = AuType.Get(tt);
            return at.CloneFunc(obj);
        }

        static object CloneStm(object obj) {
            using (var ms = new MemoryStream()) {
                AuCurl.Save(obj, ms, true);
                // Rewinds after writing so Load reads the serialized data from the start.
                ms.Position = 0;
                return AuCurl.Load(ms);
            }
        }

        static void EmitCloneObj(ILWriter W, FieldInfo fi) {
            var OBJECT = typeof(object);
            W.Dup();
            // Value-type fields reach here only when they have their own Clone; boxing lets
            // CloneImp take them as object, and the cast unboxes the result.
            W.LoadField("src", fi).Box(fi.FieldType);
            W.Call(typeof(AuClonerWriter), "CloneImp", OBJECT);
            W.Cast(fi.FieldType).StoreField(fi);
        }

        static void EmitCopyArray(ILWriter W, FieldInfo fi) {
            var lb_nul = "nul" + ++snLabel;
            var ARRAY = typeof(Array);
            var INT = typeof(int);

            // A null source array jumps past everything, leaving dest's field at its default null.
            W.LoadField("src", fi).Brnull(lb_nul);
            W.Dup();
            var rank = fi.FieldType.GetArrayRank();
            switch (rank) {
            case 1:
                W.LoadField("src", fi).LoadLen().New(fi.FieldType);
                break;
            case 2:
                // Two-dimensional arrays are rebuilt from both lengths, e.g. a 3x4 source yields a
                // new 3x4 array.
                W.LoadField("src", fi).Load(0).Call(ARRAY, "GetLength", INT);
                W.LoadField("src", fi).Load(1).Call(ARRAY, "GetLength", INT);
                W.New(fi.FieldType, INT, INT);
                break;
            default:
                Except.Incomplete("Clone array of rank 3");
                break;
            }
            W.StoreField(fi);
            W.LoadField("src", fi).LoadField("dest", fi);
            W.LoadField("src", fi);
            if (fi.FieldType.GetArrayRank() == 1) {
                W.LoadLen();
            } else {
                // For rank 2 Length is the total count, so a 3x4 array copies all 12 elements
                // through Array.Copy; elements themselves are copied by reference or by value,
                // never deep-cloned here.
                W.Call(ARRAY, "get_Length");
            }
            W.Call(ARRAY, "Copy", ARRAY, ARRAY, INT);
            W.MarkLabel(lb_nul);
        }

        static void EmitCopyConstruct(ILWriter W, FieldInfo fi) {
            ConstructorInfo ci = null;
            // The first public constructor whose single parameter accepts the field type is taken,
            // such as one taking an enumerable or dictionary of the same elements.
            foreach (var cai in fi.FieldType.GetConstructors()) {
                var pis = cai.GetParameters();
                if (pis.Length == 1 && pis[0].ParameterType.IsAssignableFrom(fi.FieldType)) {
                    ci = cai;
                    break;
                }
            }
            if (ci == null)
                Except.Incomplete("Cloning {0} needs a copy-constructor", fi.FieldType.FullName);

            var lb_nul = "nul" + ++snLabel;
            // A null source collection leaves dest's field null.
            W.LoadField("src", fi).Brnull(lb_nul);
            W.Dup();
            W.LoadField("src", fi);
            W.New(fi.FieldType, ci);
            W.StoreField(fi);
            W.MarkLabel(lb_nul);
        }

        static object PeekUp() {
            // Count-2 is the object one level above the one being built: with stack [A', B'] it
            // returns A'; a top-level clone has no parent and gets null.
            if (Cloning.Count < 2)
                return null;
            return Cloning[Cloning.Count - 2];
        }

        static void CloneElemsOfVector(IList list) {
            if (list == null)
                return;
            // Each element is replaced by its own clone in the same slot; null elements stay null
            // through CloneImp.
            for (int ii = 0; ii < list.Count; ++ii) {
                list[ii] = CloneImp(list[ii]);
            }
        }

        static void Push(object cloning) {
            Cloning.Add(cloning);
        }
        static void Pop() {
            Cloning.Pop();
        }
    }
}
