using System.Reflection;
using System.Reflection.Emit;
using Flux;
using System;
using System.Collections.Generic;
using System.Text;

namespace Flux
   {
   /// <summary>
   /// Dynamic IL Generator used internally to build and compile delegates
   /// This simplifies IL generation and has a built-in "ToText" to debug and
   /// verify it is working properly.  Furthermore, with a few modifications,
   /// it could be used to write files to disk or to .dll\.exe assembles.
   /// </summary>
   public class ILWriter
      {
      /// <summary>
      /// When false, every text step is skipped, so the listing and text stack cost nothing beyond
      /// the flag tests.
      /// </summary>
      readonly bool mTxt;
      /// <summary>
      /// The text stack is a symbolic model of the IL evaluation stack and is used only for the
      /// listing. Emitted code never depends on it, and popping it when empty gives an empty string
      /// instead of throwing.
      /// </summary>
      List<string> mStack = new List<string>();
      private bool mIndent;
      Dictionary<string, LocalBuilder> mLocals = new Dictionary<string, LocalBuilder>();
      Dictionary<string, Label> mLabels = new Dictionary<string, Label>();
      int mnTmp = 0;
      string[] mArgs;

      DynamicMethod mDynMethod;
      System.Reflection.Emit.ILGenerator G;
      StringBuilder S = new StringBuilder();
      /// <summary>
      /// A shared counter that names each dynamic method. It is not advanced under BA.Testing, so
      /// listings made in tests all read IL0 and stay stable. It is not thread-safe.
      /// </summary>
      static int sMethodCount;

      /// <summary>Lookup table for loading function arguments</summary>
      static OpCode[] sLoadArg = new OpCode[] { OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldarg_3 };
      /// <summary>
      /// Indexed by value + 1: entry 0 is -1 and entry 9 is 8. For example, Load(5) emits Ldc_I4_5
      /// from index 6.
      /// </summary>
      static OpCode[] sLoadInts = new OpCode[] { OpCodes.Ldc_I4_M1, OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3, OpCodes.Ldc_I4_4,
   OpCodes.Ldc_I4_5,
   OpCodes.Ldc_I4_6,
   OpCodes.Ldc_I4_7,
   OpCodes.Ldc_I4_8
   };

      /// <summary>
      /// Construct a DynamicMethod writer
      /// </summary>
      /// <param name="returnType">Return type of the function</param>
      /// <param name="argTypes">Function argument types</param>
      /// <param name="argNames">Function argument names</param>
      /// <param name="iMakeTxt">True to write human-readable pseudo assembler</param>
      public ILWriter(Type returnType, Type[] argTypes, string[] argNames, bool iMakeTxt = false)
         {
         // Under testing the listing is always produced, whatever the caller passed.
         if (!BA.Testing)
            sMethodCount++;
         else
            iMakeTxt = true;
         // The final true skips JIT visibility checks, so the method can call non-public members
         // such as a private ToCurl.
         mDynMethod = new DynamicMethod("IL" + sMethodCount, returnType, argTypes, true);
         mArgs = argNames;
         mTxt = iMakeTxt;

         G = mDynMethod.GetILGenerator();

         // Write a suitable function comment
         if (mTxt)
            {
            ATxt("{0} IL{1} (", returnType.NiceName(), sMethodCount);
            for (int i = 0; i < argTypes.Length; ++i)
               {
               if (i > 0)
                  ATxt(", ");
               ATxt("{0} {1}", argTypes[i].NiceName(), argNames[i]);
               }
            ATxt(") {{");
            mIndent = true;
            }
         }

      /// <summary>Write an instruction to the text</summary>
      void Txt(string fmt, params object[] args)
         {
         if (mTxt)
            {
            S.AppendLine();
            if (mIndent)
               S.Append("   ");
            string rtn = string.Format(fmt, args);
            int i = rtn.IndexOf('|');
            // Aligns the "|" stack column to position 30. Text longer than that is left as it is,
            // and every "|" in the line is padded, not just the first.
            if (i > -1 && i < 30)
               rtn = rtn.Replace("|", new string(' ', 30 - i) + "|");
            S.Append(rtn);
            }
         }

      /// <summary>Append to the current instruction</summary>
      void ATxt(string fmt, params object[] args)
         {
         if (mTxt)
            S.AppendFormat(fmt, args);
         }

      /// <summary>Get the pseudo assembler text output by the assembler</summary>
      public string AsmText => S.ToString();

      /// <summary>Box a type: i.e convert value types to reference types</summary>
      public void Box(Type type)
         {
         if (type.IsValueType)
            G.Emit(OpCodes.Box, type);
         if (mTxt)
            Txt("Box {0}", type.NiceName());
         }

      /// <summary>Branch to a label in the case null</summary>
      public void Brnull(string name)
         {
         // Brfalse_S carries a one-byte offset, so the label must lie within -128..127 bytes of
         // this instruction or the generated code is invalid.
         G.Emit(OpCodes.Brfalse_S, GetLabel(name));
         if (mTxt)
            {
            TPop();
            Txt("Brfalse {0} {1}", name, TStack);
            }
         }

      /// <summary>Do the IL equivalent of a conv.target for target I4, I8, U4, U8</summary>
      public void Convert(string target)
         {
         // Only the IL is emitted, with no listing line and no change to the text stack.
         switch (target)
            {
            case "I4":
               G.Emit(OpCodes.Conv_I4);
               break;
            case "U4":
               G.Emit(OpCodes.Conv_U4);
               break;
            case "I8":
               G.Emit(OpCodes.Conv_I8);
               break;
            case "U8":
               G.Emit(OpCodes.Conv_U8);
               break;
            default:
               throw new NotImplementedException();
            }
         }

      /// <summary>Do a cast.  For value types, unbox is issued, for reference types a cast class uis done</summary>
      public ILWriter Cast(Type t)
         {
         // Casting replaces the top of the text stack instead of adding to it, matching the
         // one-in, one-out effect of unbox.any and castclass.
         TPush($"({t.NiceName()}){TPop()}");
         if (t.IsValueType)
            {
            G.Emit(OpCodes.Unbox_Any, t);
            if (mTxt)
               Txt("Unbox {0} {1}", t.NiceName(), TStack);
            }
         else
            {
            G.Emit(OpCodes.Castclass, t);
            if (mTxt)
               Txt("Cast {0} {1}", t.NiceName(), TStack);
            }
         return this;
         }

      /// <summary>Compile the method to its type T</summary>
      /// <param name="t">A Func<> type matching the function</param>
      public Delegate Compile(Type t)
         {
         return mDynMethod.CreateDelegate(t);
         }

      /// <summary>
      /// Call a function.  The function is pop'ed off the stack (like every other call so far) and
      /// it's appropriate call is generated based on static and type.  Also, the call stack is modified
      /// accordingly
      /// </summary>
      public ILWriter Call(MethodInfo mi)
         {
         // Methods on value types are called with Call, since Callvirt would need a boxed
         // receiver, and this writer passes their address instead.
         G.Emit((mi.IsStatic || mi.DeclaringType.IsValueType) ? OpCodes.Call : OpCodes.Callvirt, mi);
         if (mTxt)
            {
            for (int i = 0; i < mi.GetParameters().Length; ++i)
               TPop();
            // The instance receiver is popped after the arguments, because it lies below them on
            // the IL stack.
            if (!mi.IsStatic)
               TPop();
            if (mi.ReturnType.FullName != "System.Void")
               TPush("v" + (++mnTmp));
            Txt("Call {0}.{1} {2}", mi.DeclaringType == null ? "_internal_" : mi.DeclaringType.Name, mi.Name, TStack);
            }
         return this;
         }

      /// <summary>Find the right method on a type and generate a call to it</summary>
      public ILWriter Call(Type type, string name, params Type[] args)
         {
         MethodInfo mi = FindMethod(type, name, args);
         if (mi == null)
            Except.Incomplete("Method {0}.{1} not found", type.Name, name);
         return Call(mi);
         }

      /// <summary>Declare a local variable for use later in the function</summary>
      public ILWriter Declare(string name, Type t)
         {
         mLocals.Add(name, G.DeclareLocal(t));
         if (mTxt)
            {
            mIndent = false;
            Txt("var {0}:{1}", name, t.NiceName());
            mIndent = true;
            }
         return this;
         }

      /// <summary>Duplicate the current item top of the stack</summary>
      public ILWriter Dup()
         {
         G.Emit(OpCodes.Dup);
         if (mTxt)
            {
            string saved = TPop();
            TPush(saved);
            TPush(saved);
            Txt("Dup {0}", TStack);
            }
         return this;
         }

      /// <summary>Call at the very end to finalize compilation</summary>
      public void Finish()
         {
         mIndent = false;
         Txt("}}");     // for formatting of debug text
         }

      /// <summary>Public function to locate a method</summary>
      public static MethodInfo FindMethod(Type type, string name, params Type[] args)
         {
         MethodInfo mi;
         // Walk the type system looking for the target function since the
         // derived types do not inherit base method signatures as far as the Get is concerned.
         do
            {
            // Each level is searched with exact parameter types, both static and instance, public
            // or not. The walk stops before object, so members declared only on object are never
            // found.
            mi = type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
            if (mi != null)
               return mi;
            type = type.BaseType;
            }
         while (type != typeof(object) && type != null);
         return null;
         }

      /// <summary>Emit a Is check, which is equivalent to can_cast in the runtime</summary>
      public void Is(Type t)
         {
         // Only the IL is emitted, with no listing line, so the text stack stays out of step after
         // this call.
         G.Emit(OpCodes.Isinst, t);
         }

      /// <summary>
      /// Get a label.  GetLabel is not public because the API here abstracts that away
      /// if you want to go down, the ILGenerator is available in the G member field
      /// </summary>
      private Label GetLabel(string name)
         {
         if (!mLabels.TryGetValue(name, out Label l))
            {
            mLabels[name] = l = G.DefineLabel();
            }
         return l;
         }

      /// <summary>Load by name, this can be a local or argument</summary>
      public ILWriter Load(string name)
         {
         if (mLocals.TryGetValue(name, out LocalBuilder b))
            G.Emit(OpCodes.Ldloc, b);
         else
            {
            int i = Array.IndexOf(mArgs, name);
            if (i == -1)
               throw new ArgumentException("Unknown variable {0}", name);
            // Only indices 0..3 have a short load form in sLoadArg. Higher argument indices are
            // rejected instead of being emitted as ldarg with an operand.
            if (i > 3)
               throw new NotImplementedException("Only 4 local args supported");
            G.Emit(sLoadArg[i]);
            }

         if (mTxt)
            {
            TPush(name);
            Txt("Load [{0}] {1}", name, TStack);
            }
         return this;
         }

      /// <summary>Load by name a referernce to a local variable</summary>
      public void LoadAddr(string name)
         {
         if (mLocals.TryGetValue(name, out LocalBuilder b))
            G.Emit(OpCodes.Ldloca, b);
         else
            {
            int i = Array.IndexOf(mArgs, name);
            if (i == -1)
               throw new ArgumentException("Unknown variable {0}", name);
            G.Emit(OpCodes.Ldarga, (short)i);
            }
         if (mTxt)
            {
            TPush(name);
            Txt("LoadA [{0}] {1}", name, TStack);
            }
         }

      /// <summary>Load a constant value</summary>
      public ILWriter Load(int val)
         {
         if (val >= -1 && val <= 8)
            G.Emit(sLoadInts[val + 1]);
         else
            G.Emit(OpCodes.Ldc_I4, val);
         if (mTxt)
            {
            TPush(val);
            Txt("Load {0} {1}", val, TStack);
            }
         return this;
         }

      /// <summary>Load a field by name</summary>
      public ILWriter LoadField(string name, FieldInfo fi)
         {
         Load(name);
         return LoadField(fi);
         }

      /// <summary>Load a field known by the FieldInfo</summary>
      public ILWriter LoadField(FieldInfo fi)
         {
         G.Emit(OpCodes.Ldfld, fi);
         if (mTxt)
            {
            TPush(TPop() + "." + fi.Name);
            Txt("Ldfld {0} {1}", fi.Name, TStack);
            }
         return this;
         }

      /// <summary>Push a value on the writer's text stack</summary>
      private void TPush(object val) => mStack.Add(val.ToString());
      /// <summary>Pop a value off the writer's text stack</summary>
      private string TPop() => (mStack.Count <= 0) ? "" : mStack.RemoveLast();
      private string TStack
         {
         get
            {
            string s = "|";
            for (int i = 0; i < mStack.Count; ++i)
               s += "  " + mStack[i];
            return s;
            }
         }

      /// <summary>Load the length of an array</summary>
      public void LoadLen()
         {
         G.Emit(OpCodes.Ldlen);
         // Ldlen yields a native unsigned int, and the conversion narrows it to int32 for the
         // arithmetic helpers that follow.
         G.Emit(OpCodes.Conv_I4);
         if (mTxt)
            {
            TPush(TPop() + ".Len");
            Txt("Ldlen {0}", TStack);
            }
         }

      private void TxtBinaryOp(string op, string opcode)
         {
         string rhs = TPop();
         string lhs = TPop();
         TPush(lhs + op + rhs);
         Txt(opcode + " {0}", TStack);
         }

      /// <summary>Multiply</summary>
      public void Mul()
         {
         G.Emit(OpCodes.Mul);
         if (mTxt)
            TxtBinaryOp("*", "Mul");
         }

      /// <summary>Add</summary>
      public void Add()
         {
         G.Emit(OpCodes.Add);
         if (mTxt)
            TxtBinaryOp("+", "Add");
         }

      /// <summary>Mark the position in the code of the label</summary>
      public void MarkLabel(string name)
         {
         G.MarkLabel(GetLabel(name));
         if (mTxt)
            {
            mIndent = false;
            Txt("{0}:", name);
            mIndent = true;
            }
         }

      /// <summary>Invoke a construtor</summary>
      public ILWriter New(Type type, ConstructorInfo ci)
         {
         // On value types the constructor runs with Call, which expects an address already on the
         // stack and pushes nothing. The listing still shows a new value being pushed.
         G.Emit(type.IsValueType ? OpCodes.Call : OpCodes.Newobj, ci);
         if (mTxt)
            {
            for (int i = 0; i < ci.GetParameters().Length; ++i)
               TPop();
            TPush($"v{++mnTmp}");
            Txt("new {0} {1}", type.NiceName(), TStack);
            }
         return this;
         }

      /// <summary>Call a constructor this can be a value or an array</summary>
      public ILWriter New(Type type, params Type[] args)
         {
         // For a one-dimensional array, the length must already be on the stack, and args is
         // ignored.
         if (type.IsArray && type.GetArrayRank() == 1)
            {
            if (mTxt)
               {
               TPop();
               TPush($"a{++mnTmp}");
               Txt("Newarr {0}[] {1}", type.GetElementType().NiceName(), TStack);
               }
            G.Emit(OpCodes.Newarr, type.GetElementType());
            return this;
            }

         ConstructorInfo ci = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);
         if (ci == null)
            throw new Exception("Constructor not found on type " + type.FullName);
         return New(type, ci);
         }

      /// <summary>Emit a pop</summary>
      public void Pop()
         {
         G.Emit(OpCodes.Pop);
         if (mTxt)
            {
            TPop();
            Txt("pop {0}", TStack);
            }
         }

      /// <summary>Proceed to return - optionally load a return value</summary>
      public ILWriter Return(string var = null)
         {
         // With a named local, that local is loaded and returned. Without a name, the return value
         // must already be on the stack.
         if (var != null)
            G.Emit(OpCodes.Ldloc, mLocals[var]);
         if (mTxt)
            {
            if (var == null)
               TPop();
            Txt("Ret {0} {1}", var, TStack);
            }
         G.Emit(OpCodes.Ret);
         return this;
         }

      /// <summary>Write a ldelem</summary>
      public void Ldelem(Type elemtype)
         {
         string s = elemtype.Name;
         // Byte arrays use the specific U1 and I1 opcodes, which read the element zero-extended
         // and store its low 8 bits.
         if (s == "Byte")
            G.Emit(OpCodes.Ldelem_U1);
         else
            G.Emit(OpCodes.Ldelem, elemtype);
         if (mTxt)
            {
            TPop();
            TPop();
            TPush($"v{++mnTmp}");
            Txt("Ldelem {0}", TStack);
            }
         }

      /// <summary>Write a stelem</summary>
      public void Stelem(Type elemtype)
         {
         string s = elemtype.Name;
         if (s == "Byte")
            G.Emit(OpCodes.Stelem_I1);
         else
            G.Emit(OpCodes.Stelem, elemtype);
         if (mTxt)
            {
            TPop();
            TPop();
            TPop();
            Txt("Stelem {0}", TStack);
            }
         }

      /// <summary>Store a local by name</summary>
      public ILWriter Store(string var)
         {
         G.Emit(OpCodes.Stloc, mLocals[var]);
         if (mTxt)
            {
            TPop();
            Txt("Stloc [{0}] {1}", var, TStack);
            }
         return this;
         }

      /// <summary>Store a field by FieldInfo</summary>
      public void StoreField(FieldInfo fi)
         {
         G.Emit(OpCodes.Stfld, fi);
         if (mTxt)
            {
            TPop();
            TPop();
            Txt("Stfld {0} {1}", fi.Name, TStack);
            }
         }

      /// <summary>Convert any to target type</summary>
      public ILWriter UnboxAny(Type type)
         {
         G.Emit(OpCodes.Unbox_Any, type);
         if (mTxt)
            {
            TPush($"({type.NiceName()}){TPop()}");
            Txt("Unbox.Any {0} {1}", type.NiceName(), TStack);
            }
         return this;
         }
      }
   }
