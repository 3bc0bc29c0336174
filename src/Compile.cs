/*
 * Compiles a small BASIC dialect in one recursive-descent pass. statement and expression read
 * tokens from lex and append (Opcodes, operand) pairs to prg, with each source line in prgLines
 * and each symbol in sym. Jump operands start as label ids; fixup turns them into prg indexes.
 * link then assigns variable and array slots, maps each pair to an Instr and remaps jumps to image
 * indexes. Run calls prescan first, so a def can be called above its definition, then fixup, link
 * and the optimizer. It finally hands the image to listing, to emitExe, which builds a console
 * assembly with a static method per def, or to execute, a stack interpreter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace basick
{
   /// <summary>
   /// Parser state (prg, prgLines, sym, labels, funcs, curFn, exprLine) and emitter state (gNum,
   /// gStr, gArr, fmeth) are instance fields shared by the methods below.
   /// </summary>
   internal class Compile
   {
      /// <summary>
      /// The front-end opcodes the parser records in prg, each with a string operand. link maps
      /// every one to one or two image Ops, and reads the operand as a number, a symbol name, a
      /// label or def id, or an operator text.
      /// </summary>
      public enum Opcodes
      {
         ConstantString,
         Constantnum,
         OperatorUnary,
         OperatorBinary,
         CallFunction,
         CallProcedure,
         Variable,
         VariableString,
         VariableAddr,
         VariableStringAddr,
         /// <summary>
         /// Never stored: opcode() returns early on Label, and setlabel records a label's position
         /// in labels instead.
         /// </summary>
         Label,
         /// <summary>
         /// Jump operands hold a label id until fixup replaces it with a prg index; link later
         /// remaps that to an image index.
         /// </summary>
         JumpTrue,
         JumpFalse,
         Jump,
         /// <summary>
         /// Call and Return implement gosub; Call's operand is a label, like Jump's.
         /// </summary>
         Call,
         Return,
         Nop,
         Dup,
         /// <summary>
         /// Arrayindex ends an element address used as a store target; ArrayindexValue ends an
         /// element access whose value is read.
         /// </summary>
         Arrayindex,
         ArrayindexValue,
         /// <summary>
         /// Operand is "arrayname,dimension", so link can find which dimension bounds the index
         /// just computed.
         /// </summary>
         IndexCheck,
         /// <summary>
         /// Operand is the def id, which is the def's index in funcList and so also in img.funcs.
         /// </summary>
         CallUser,
         /// <summary>
         /// Operand is the id of the def whose body it ends; the interpreter uses it to restore
         /// that def's locals.
         /// </summary>
         RetUser,
         Pop,
         Exit,
      }
      //
      // compile
      //
      private class Slot { public FieldInfo field; public LocalBuilder local; }
      /// <summary>
      /// Emit-time record of a pending store target. For Var, nothing is on the IL stack and the
      /// store writes the slot directly. For Arr and Elem, the array reference (and, after
      /// ArrIndex, the int index) is already on the IL stack for a Stelem.
      /// </summary>
      private struct Addr { public AddrKind kind; public int id; }
      private enum AddrKind { Var, Arr, Elem }
      /// <summary>
      /// Slots indexed by the image's numeric, string and array slot numbers; emitExe fills them
      /// with static fields, and emitMethod clones the scalar ones per body so a def can swap its
      /// locals in.
      /// </summary>
      private Slot[] gNum, gStr, gArr;
      /// <summary>
      /// One method per image function, indexed by def id, all defined before any body is emitted,
      /// so a CallUser can target any def, including itself.
      /// </summary>
      private MethodBuilder[] fmeth;
      /// <summary>
      /// Upper bound on an array's total element count: the interpreter packs an element index into
      /// the low 24 bits of an encoded address (see ArrIndex in execute), and 0xffffff is the
      /// largest 24-bit value.
      /// </summary>
      const int MAXARRAY = 0xffffff;
      /// <summary>
      /// Size of the interpreter's value stack, and also the largest size stmDim accepts for a
      /// single dimension.
      /// </summary>
      const int STACKSIZE = 65536;

      /// <summary>
      /// Maps operator text from the parser to an image Op. The "str" forms are the string variants
      /// that expression emits through the second column of operators. "and" and "or" map to the
      /// bitwise ops; expression adds the short-circuit jumps around them.
      /// </summary>
      private static readonly Dictionary<string, Op> binops =
         new Dictionary<string, Op>
         {
            { "+",   Op.Add   }, { "-",   Op.Sub   }, { "*",   Op.Mul    }, { "/", Op.Div },
            { "%",   Op.Mod   }, { "mod", Op.Mod   }, { "**",  Op.Pow    }, { "<<", Op.Shl }, { ">>", Op.Shr },
            { "&",   Op.BitAnd}, { "|",   Op.BitOr }, { "^",   Op.BitXor },  { "and", Op.BitAnd }, { "or", Op.BitOr },
            { "<",   Op.Lt }, { "<=",  Op.Le }, { ">",   Op.Gt }, { ">=",    Op.Ge },
            { "=",   Op.Eq }, { "==",  Op.Eq }, { "!=",  Op.Ne }, { "<>",    Op.Ne },
            { "str+",  Op.SAdd },
            { "str<",  Op.SLt }, { "str<=", Op.SLe }, { "str>",  Op.SGt }, { "str>=", Op.SGe },
            { "str=",  Op.SEq }, { "str!=", Op.SNe }, { "str<>", Op.SNe },
         };
      /// <summary>
      /// Compound assignment tokens and the arithmetic Op that link stores in Instr.b of a StoreOp;
      /// "str+=" is handled separately, and ++/-- reach here as += and -= with a constant 1 through
      /// incr.
      /// </summary>
      private static readonly Dictionary<string, Op> assignops =
         new Dictionary<string, Op>
         {
            { "+=", Op.Add }, { "-=", Op.Sub }, { "*=", Op.Mul }, { "/=", Op.Div }, { "%=", Op.Mod },
         };

      /// <summary>
      /// Looks up a public method of RT by name and throws at emit time if it isn't found, so a
      /// typo fails the build instead of emitting a call to null.
      /// </summary>
      static MethodInfo rt(string name)
      {
         var m = typeof(RT).GetMethod(name);
         if (m == null) throw new InvalidOperationException("RT." + name + " missing");
         return m;
      }
      /// <summary>
      /// A def's locals and parameters have a LocalBuilder in their slot; every other variable is a
      /// static field, so one call site serves both.
      /// </summary>
      private static void ld(IL il, Slot s)
      {
         if (s.local != null) il.Emit(OpCodes.Ldloc, s.local); else il.Emit(OpCodes.Ldsfld, s.field);
      }
      /// <summary>
      /// Store counterpart of ld; the value must already be on the IL stack.
      /// </summary>
      private static void st(IL il, Slot s)
      {
         if (s.local != null) il.Emit(OpCodes.Stloc, s.local); else il.Emit(OpCodes.Stsfld, s.field);
      }
      /// <summary>
      /// A procedure (ExpType.Empty) gets a void method; a def fn gets double or string by its $
      /// suffix.
      /// </summary>
      private static Type retType(ExpType t)
      {
         switch (t)
         {
            case ExpType.Numeric: return typeof(double);
            case ExpType.String:  return typeof(string);
            default:              return typeof(void);
         }
      }
      /// <summary>
      /// Gives the IL-style type name, used only in the method headers of the listing text.
      /// </summary>
      private static string typeName(Type t)
      {
         return t == typeof(double) ? "float64" : t == typeof(string) ? "string" : t == typeof(void) ? "void" : t.Name;
      }

      //
      // generates a real assembly instead of interpreting the image.
      // one class holds the program: variables and arrays as static fields, user functions as static methods.
      //
      private void emitExe(Image img, string outfile, bool listing)
      {
         // Without an output file, the assembly is still built (so a listing can be printed) under
         // a temporary path, but the method returns before Save and nothing is written.
         bool ownFile = outfile != null;
         if (!ownFile) outfile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "basick-listing.exe");
         string full = System.IO.Path.GetFullPath(outfile);
         string dir = System.IO.Path.GetDirectoryName(full);
         string file = System.IO.Path.GetFileName(full);
         string name = System.IO.Path.GetFileNameWithoutExtension(file);
         // The runtime methods called by the emitted code live in the assembly that contains RT;
         // its file is copied beside the output at the end.
         string rtLoc = typeof(RT).Assembly.Location;
         // An output with the same file name as that assembly would clash with the copy made at
         // the end, so it is rejected before anything is built.
         if (ownFile && string.Equals(System.IO.Path.GetFileName(rtLoc), file, StringComparison.OrdinalIgnoreCase))
            error(0, "Output file can't be named like the compiler: " + file);

         // RunAndSave with dir makes the later Save write into the output's directory.
         AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(
               new AssemblyName(name), AssemblyBuilderAccess.RunAndSave, dir);
         // Single-module assembly whose module file is the output file itself.
         ModuleBuilder mb = ab.DefineDynamicModule(name, file);
         TypeBuilder tb = mb.DefineType("BasickProgram", TypeAttributes.Public);
         const FieldAttributes fa = FieldAttributes.Public | FieldAttributes.Static;

         gNum = new Slot[img.numvars.Count];
         // Every symbol-table variable gets a field, including def locals under their mangled
         // names; inside a def body, emitMethod overrides those slots with locals.
         for (int i = 0; i < gNum.Length; i++) gNum[i] = new Slot { field = tb.DefineField("n_" + img.numvars[i], typeof(double), fa) };
         gStr = new Slot[img.strvars.Count];
         for (int i = 0; i < gStr.Length; i++) gStr[i] = new Slot { field = tb.DefineField("s_" + img.strvars[i], typeof(string), fa) };
         gArr = new Slot[img.arrays.Count];
         // Each array is one flat field; multi-dimensional indexes are already flattened to a
         // single number by process_array.
         for (int i = 0; i < gArr.Length; i++) gArr[i] = new Slot { field = tb.DefineField("a_" + img.arrays[i].name,
               img.arrays[i].type == ExpType.String ? typeof(string[]) : typeof(double[]), fa) };

         // All def signatures are defined first, before any body, so calls resolve no matter where
         // a def sits in the source.
         fmeth = new MethodBuilder[img.funcs.Count];
         for (int k = 0; k < fmeth.Length; k++)
         {
            FuncInfo f = img.funcs[k];
            Type[] ps = new Type[f.paramSlot.Length];
            // Parameter types come from paramStr, which link filled from the $ suffix of each
            // parameter.
            for (int i = 0; i < ps.Length; i++) ps[i] = f.paramStr[i] ? typeof(string) : typeof(double);
            fmeth[k] = tb.DefineMethod("def_" + f.name, MethodAttributes.Public | MethodAttributes.Static,
                  retType(f.ret), ps);
         }
         // Main returns int, so its return value becomes the process exit code; its string[]
         // argument is passed to RT.Init at start-up.
         MethodBuilder main = tb.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(int), new Type[] { typeof(string[]) });
         IL mainIl = new IL(main.GetILGenerator(), listing, "public static int32 Main(string[] args)", true);
         // Main's body is the whole image minus the def bodies; fi == -1 selects that mode in
         // emitMethod.
         emitMethod(mainIl, img, -1);

         string listText = mainIl.Text;
         for (int k = 0; k < fmeth.Length; k++)
         {
            FuncInfo f = img.funcs[k];
            string[] ps = new string[f.paramSlot.Length];
            // The listing header names each parameter by the variable name of its slot, looked up
            // in strvars or numvars according to its type.
            for (int i = 0; i < ps.Length; i++) ps[i] = (f.paramStr[i] ? "string" : "float64") + " " + (f.paramStr[i] ? img.strvars : img.numvars)[f.paramSlot[i]];
            string header = "public static " + typeName(retType(f.ret)) + " def_" + f.name + "(" + string.Join(", ", ps) + ")";
            IL fil = new IL(fmeth[k].GetILGenerator(), listing, header, false);
            emitMethod(fil, img, k);
            listText += Environment.NewLine + fil.Text;
         }

         // The listing is printed before CreateType, so it appears even without an output file.
         if (listing) Console.Write(listText);
         // The type must be created before the entry point is set and the assembly is saved.
         tb.CreateType();
         ab.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
         if (!ownFile) return;
         // Saved by file name only; the directory was fixed when the assembly was defined.
         ab.Save(file);
         string dst = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(rtLoc));
         // The runtime assembly is copied next to the executable so the emitted calls into RT can
         // be resolved there; an existing copy is left untouched.
         if (!System.IO.File.Exists(dst)) System.IO.File.Copy(rtLoc, dst);
      }
      //
      // emits the image code of one body, main (fi == -1) or a def
      //
      private void emitMethod(IL il, Image img, int fi)
      {
         // code is shared by all bodies; each body picks its own range of it below.
         Instr[] code = img.code;
         FuncInfo f = fi >= 0 ? img.funcs[fi] : null;
         // The scalar slot arrays are cloned so that swapping a def's variables to locals affects
         // only this body; arrays are never local (stmLocal rejects them), so gArr is shared.
         Slot[] gNum = (Slot[])this.gNum.Clone();
         Slot[] gStr = (Slot[])this.gStr.Clone();
         Slot[] gArr = this.gArr;
         if (f != null)
         {
            // Every local of the def, its parameters included, becomes an IL local named after the
            // variable, and ld/st in this body then use it.
            foreach (int v in f.numLocals) gNum[v] = new Slot { local = il.DeclareLocal(typeof(double), img.numvars[v]) };
            foreach (int v in f.strLocals) gStr[v] = new Slot { local = il.DeclareLocal(typeof(string), img.strvars[v]) };
         }
         // Scratch locals used by compound assignments to array elements and by strings, to
         // reorder the array, index and value on the IL stack.
         LocalBuilder tmpD = il.DeclareLocal(typeof(double), "tmp_d");
         LocalBuilder tmpS = il.DeclareLocal(typeof(string), "tmp_s");
         LocalBuilder tmpI = il.DeclareLocal(typeof(int), "tmp_i");
         LocalBuilder tmpAD = il.DeclareLocal(typeof(double[]), "tmp_ad");
         LocalBuilder tmpAS = il.DeclareLocal(typeof(string[]), "tmp_as");
         // The emitted code stores the current 1-based source line into RT.CurLine, as the
         // interpreter does before each instruction.
         FieldInfo curLine = typeof(RT).GetField("CurLine");

         if (f == null)
         {
            il.Comment("start up: variables, arrays, argc");
            // Main's args array is passed to RT.Init first, before any array or argc set-up that
            // calls back into RT.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, rt("Init"));
            // String fields would otherwise start as null; the interpreter starts every string at
            // "", and this keeps both back ends alike.
            for (int i = 0; i < gStr.Length; i++) { il.Emit(OpCodes.Ldstr, ""); st(il, gStr[i]); }
            for (int i = 0; i < gArr.Length; i++)
            {
               ArrInfo ai = img.arrays[i];
               // args$ is the only dynamic array and gets its array from RT.ArgArray; the others
               // get a fixed size from ai.total.
               if (ai.dynamic) il.Emit(OpCodes.Call, rt("ArgArray"));
               else if (ai.type == ExpType.String) { il.Emit(OpCodes.Ldc_I4, ai.total); il.Emit(OpCodes.Call, rt("NewStrArray")); }
               else { il.Emit(OpCodes.Ldc_I4, ai.total); il.Emit(OpCodes.Newarr, typeof(double)); }
               st(il, gArr[i]);
            }
            // argc exists only if the program's symbol table has it; Run always adds it, so this
            // normally runs.
            if (img.argcSlot >= 0) { il.Emit(OpCodes.Call, rt("ArgC")); st(il, gNum[img.argcSlot]); }
         }
         else
         {
            il.Comment("the def: parameters and local variables");
            // Non-parameter string locals start at "", as the interpreter resets them on CallUser;
            // the parameter loop below then overwrites the ones that are parameters.
            foreach (int v in f.strLocals) { il.Emit(OpCodes.Ldstr, ""); st(il, gStr[v]); }
            for (int i = 0; i < f.paramSlot.Length; i++)
            {
               // The methods are static, so argument i is parameter i, in the order callUser
               // pushed them.
               il.Emit(OpCodes.Ldarg, i);
               st(il, f.paramStr[i] ? gStr[f.paramSlot[i]] : gNum[f.paramSlot[i]]);
            }
         }

         // Main walks the whole image and skips def bodies through inBody; a def walks only its
         // own range, where end is exclusive.
         int from = f != null ? f.entry : 0, to = f != null ? f.end : code.Length;
         //
         // which instructions belong to a def, and the jump targets
         //
         bool[] inBody = new bool[code.Length + 1];
         // Only main skips def bodies, since each body is emitted into its own method; the jump
         // stmDef put before each body still lands right after it in main.
         if (f == null) foreach (FuncInfo g in img.funcs) for (int j = g.entry; j < g.end; j++) inBody[j] = true;
         bool[] isTarget = new bool[code.Length + 1];
         List<int> retPoints = new List<int>();
         Dictionary<int, int> retIndex = new Dictionary<int, int>();
         // First pass: marks which image indexes need an IL label, so the second pass knows where
         // control can arrive from elsewhere.
         for (int ip = from; ip < to; ip++)
         {
            if (inBody[ip]) continue;
            switch (code[ip].op)
            {
               case Op.Jump: case Op.JumpTrue: case Op.JumpFalse: case Op.Call:
                  isTarget[code[ip].a] = true; break;
            }
            // Each gosub Call gets a return number. Example: Calls at 10 and 20 give retIndex
            // {10:0, 20:1} and retLabels [L[11], L[21]]; the Call at 20 passes 1 to RT.PushRet,
            // and a Return branches through Switch on RT.PopRet's value, so 1 reaches L[21].
            if (code[ip].op == Op.Call) { retIndex[ip] = retPoints.Count; retPoints.Add(ip + 1); isTarget[ip + 1] = true; }
         }
         Label[] L = new Label[code.Length + 1];
         // A label exists for every index of the range, including one past its end, so any jump
         // operand in range has a Label to refer to.
         for (int i = from; i <= to; i++) L[i] = il.DefineLabel();
         Label[] retLabels = new Label[retPoints.Count];
         for (int i = 0; i < retLabels.Length; i++) retLabels[i] = L[retPoints[i]];
         // Mirrors, at emit time, the store targets pushed by AddrVar and AddrArr, so Store,
         // StoreOp and StoreAddS know whether to write a slot or emit a Stelem.
         var arrAddr = new Stack<Addr>();
         // The last source line stored into CurLine; -1 forces the next instruction to store its
         // line again.
         int curIl = -1;
         for (int ip = from; ip < to; ip++)
         {
            if (inBody[ip]) continue;
            Instr a = code[ip];
            // At a jump target, control may come from code on another line, so the line is stored
            // again there.
            if (isTarget[ip]) { il.MarkLabel(L[ip]); curIl = -1; }
            il.Comment(string.Format("{0:d4} {1}    (line {2})", ip, a, a.line + 1));
            // The line store is emitted only when the line changes, which keeps runs of
            // instructions from one source line to a single store.
            if (a.line != curIl)
            {
               il.Emit(OpCodes.Ldc_I4, a.line + 1);
               il.Emit(OpCodes.Stsfld, curLine);
               curIl = a.line;
            }
            switch (a.op)
            {
               case Op.PushNum: il.Emit(OpCodes.Ldc_R8, a.num); break;
               case Op.PushStr: il.Emit(OpCodes.Ldstr, a.str); break;
               case Op.LoadNum: ld(il, gNum[a.a]); break;
               case Op.LoadStr: ld(il, gStr[a.a]); break;
               // No IL here: the variable is written later by st in Store, so only the Addr entry
               // records which slot.
               case Op.AddrVar: arrAddr.Push(new Addr { kind = AddrKind.Var, id = a.a }); break;
               case Op.AddrArr:
                  // The array reference goes on the IL stack under the index that the following
                  // instructions compute.
                  ld(il, gArr[a.a]);
                  arrAddr.Push(new Addr { kind = AddrKind.Arr, id = a.a }); break;
               case Op.IndexCheck:
                  // The bound passed with the index to RT.IndexCheck is the args$ array's actual
                  // length, or the fixed size of dimension a.b; the double result stays on the
                  // stack as the index.
                  if (img.arrays[a.a].dynamic) { ld(il, gArr[a.a]); il.Emit(OpCodes.Ldlen); il.Emit(OpCodes.Conv_R8); }
                  else il.Emit(OpCodes.Ldc_R8, (double)img.arrays[a.a].dims[a.b]);
                  il.Emit(OpCodes.Call, rt("IndexCheck"));
                  break;
               // Stelem needs an int32 index, so the double index is converted here; the entry
               // becomes Elem because the address is now complete.
               case Op.ArrIndex: il.Emit(OpCodes.Conv_I4); arrAddr.Pop(); arrAddr.Push(new Addr { kind = AddrKind.Elem, id = a.a }); break;
               // Reads consume the array and index, so their Addr entry is popped: nothing is left
               // to store into.
               case Op.ArrLoadNum: il.Emit(OpCodes.Conv_I4); il.Emit(OpCodes.Ldelem_R8); arrAddr.Pop(); break;
               case Op.ArrLoadStr: il.Emit(OpCodes.Conv_I4); il.Emit(OpCodes.Ldelem_Ref); arrAddr.Pop(); break;
               case Op.Store: case Op.StoreS:
               {
                  Addr ad = arrAddr.Pop();
                  bool isStr = a.op == Op.StoreS;
                  // For a variable only the value is on the stack; for an element the stack holds
                  // array, index and value, exactly the operands Stelem expects.
                  if (ad.kind == AddrKind.Var) st(il, isStr ? gStr[ad.id] : gNum[ad.id]);
                  else il.Emit(isStr ? OpCodes.Stelem_Ref : OpCodes.Stelem_R8);
                  break;
               }
               case Op.StoreOp:
               {
                  Addr ad = arrAddr.Pop();
                  // The right-hand value is moved aside first, because the old value has to be
                  // loaded beneath it.
                  il.Emit(OpCodes.Stloc, tmpD);
                  if (ad.kind == AddrKind.Var) { ld(il, gNum[ad.id]); il.Emit(OpCodes.Ldloc, tmpD); emitArith((Op)a.b, il); st(il, gNum[ad.id]); }
                  else
                  {
                     // Example a(3) += 2: the stack holds arr, 3, 2. tmpD takes 2, tmpI 3 and
                     // tmpAD arr; then arr, 3 are pushed for the store and arr, 3 again for the
                     // load, giving arr, 3, arr[3] + 2 for Stelem_R8.
                     il.Emit(OpCodes.Stloc, tmpI);
                     il.Emit(OpCodes.Stloc, tmpAD);
                     il.Emit(OpCodes.Ldloc, tmpAD); il.Emit(OpCodes.Ldloc, tmpI);
                     il.Emit(OpCodes.Ldloc, tmpAD); il.Emit(OpCodes.Ldloc, tmpI); il.Emit(OpCodes.Ldelem_R8);
                     il.Emit(OpCodes.Ldloc, tmpD); emitArith((Op)a.b, il);
                     il.Emit(OpCodes.Stelem_R8);
                  }
                  break;
               }
               case Op.StoreAddS:
               {
                  Addr ad = arrAddr.Pop();
                  MethodInfo concat = typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) });
                  // Same reordering as StoreOp, but with string[] and String.Concat, so s$ += t$
                  // appends t$ to the old value.
                  il.Emit(OpCodes.Stloc, tmpS);
                  if (ad.kind == AddrKind.Var) { ld(il, gStr[ad.id]); il.Emit(OpCodes.Ldloc, tmpS); il.Emit(OpCodes.Call, concat); st(il, gStr[ad.id]); }
                  else
                  {
                     il.Emit(OpCodes.Stloc, tmpI);
                     il.Emit(OpCodes.Stloc, tmpAS);
                     il.Emit(OpCodes.Ldloc, tmpAS); il.Emit(OpCodes.Ldloc, tmpI);
                     il.Emit(OpCodes.Ldloc, tmpAS); il.Emit(OpCodes.Ldloc, tmpI); il.Emit(OpCodes.Ldelem_Ref);
                     il.Emit(OpCodes.Ldloc, tmpS); il.Emit(OpCodes.Call, concat);
                     il.Emit(OpCodes.Stelem_Ref);
                  }
                  break;
               }
               case Op.Add: case Op.Sub: case Op.Mul: case Op.Div: case Op.Mod:
               case Op.Pow: case Op.Shl: case Op.Shr:
               case Op.BitAnd: case Op.BitOr: case Op.BitXor:
                  emitArith(a.op, il); break;
               // The comparisons push int32 0 or 1, and Conv_R8 turns that into the 0.0 or 1.0 the
               // interpreter also produces.
               case Op.Lt: il.Emit(OpCodes.Clt); il.Emit(OpCodes.Conv_R8); break;
               case Op.Gt: il.Emit(OpCodes.Cgt); il.Emit(OpCodes.Conv_R8); break;
               case Op.Eq: il.Emit(OpCodes.Ceq); il.Emit(OpCodes.Conv_R8); break;
               // Cgt_Un is true when a > b or either value is NaN, so comparing it with 0 gives a
               // <= b, and false for NaN, like C#'s <=; Ge below mirrors this with Clt_Un.
               case Op.Le: il.Emit(OpCodes.Cgt_Un); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); il.Emit(OpCodes.Conv_R8); break;
               case Op.Ge: il.Emit(OpCodes.Clt_Un); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); il.Emit(OpCodes.Conv_R8); break;
               // ceq followed by == 0 negates the equality, so a NaN operand gives 1, like C#'s
               // !=.
               case Op.Ne: il.Emit(OpCodes.Ceq); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); il.Emit(OpCodes.Conv_R8); break;
               case Op.SAdd:
                  il.Emit(OpCodes.Call, typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) })); break;
               case Op.SLt: case Op.SLe: case Op.SGt: case Op.SGe: case Op.SEq: case Op.SNe:
                  // CompareOrdinal leaves a negative, zero or positive int32, and each case turns
                  // that into 0 or 1. Example: for a result of -5, SLt gives 1 (-5 < 0), SLe gives
                  // 1 (-5 < 1), SGt gives 0 and SGe gives 0 (-5 > -1 is false).
                  il.Emit(OpCodes.Call, typeof(string).GetMethod("CompareOrdinal", new Type[] { typeof(string), typeof(string) }));
                  switch (a.op)
                  {
                     case Op.SLt: il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Clt); break;
                     case Op.SLe: il.Emit(OpCodes.Ldc_I4_1); il.Emit(OpCodes.Clt); break;
                     case Op.SGt: il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Cgt); break;
                     case Op.SGe: il.Emit(OpCodes.Ldc_I4_M1); il.Emit(OpCodes.Cgt); break;
                     case Op.SEq: il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); break;
                     case Op.SNe: il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); break;
                  }
                  il.Emit(OpCodes.Conv_R8); break;
               case Op.Neg: il.Emit(OpCodes.Neg); break;
               case Op.Plus: break;
               case Op.BitNot: il.Emit(OpCodes.Call, rt("BitNot")); break;
               case Op.Dup: il.Emit(OpCodes.Dup); break;
               case Op.Nop: break;
               case Op.Jump: il.Emit(OpCodes.Br, L[a.a]); break;
               // Beq branches when the condition equals 0.0, meaning false.
               case Op.JumpFalse: il.Emit(OpCodes.Ldc_R8, 0.0); il.Emit(OpCodes.Beq, L[a.a]); break;
               // Bne_Un also branches for NaN, which matches the interpreter's "!= 0" test.
               case Op.JumpTrue: il.Emit(OpCodes.Ldc_R8, 0.0); il.Emit(OpCodes.Bne_Un, L[a.a]); break;
               // Pushes this Call's return number, then branches to the subroutine.
               case Op.Call: il.Emit(OpCodes.Ldc_I4, retIndex[ip]); il.Emit(OpCodes.Call, rt("PushRet")); il.Emit(OpCodes.Br, L[a.a]); break;
               // Switch picks the return label by the number RT.PopRet gives back, the same number
               // that the matching Call passed to RT.PushRet.
               case Op.Return: il.Emit(OpCodes.Call, rt("PopRet")); il.Emit(OpCodes.Switch, retLabels); break;
               case Op.Exit:
                  // In main, the exit code is returned from Main and becomes the process exit
                  // code.
                  if (f == null) { il.Emit(OpCodes.Ldc_I4, a.a); il.Emit(OpCodes.Ret); }
                  else
                  {
                     il.Emit(OpCodes.Ldc_I4, a.a);
                     // Inside a def the program ends through Environment.Exit; the dummy value and
                     // ret after it keep the method's IL well-formed for its return type.
                     il.Emit(OpCodes.Call, typeof(Environment).GetMethod("Exit", new Type[] { typeof(int) }));
                     if (f.ret == ExpType.Numeric) il.Emit(OpCodes.Ldc_R8, 0.0); else if (f.ret == ExpType.String) il.Emit(OpCodes.Ldstr, "");
                     il.Emit(OpCodes.Ret);
                  }
                  break;
               case Op.CallUser:
                  il.Emit(OpCodes.Call, fmeth[a.a]);
                  // The def's body stores its own lines into CurLine, so the caller's line must be
                  // stored again before its next instruction.
                  curIl = -1;
                  break;
               // The def fn's value, if any, is the top of the IL stack and is returned as is.
               case Op.RetUser: il.Emit(OpCodes.Ret); break;
               case Op.Pop: il.Emit(OpCodes.Pop); break;
               // Adds the constant a.num to numeric variable a.a in place, with nothing left on
               // the stack.
               case Op.AddNum: ld(il, gNum[a.a]); il.Emit(OpCodes.Ldc_R8, a.num); il.Emit(OpCodes.Add); st(il, gNum[a.a]); break;
               case Op.PopNum: st(il, gNum[a.a]); break;
               case Op.PopStr: st(il, gStr[a.a]); break;
               case Op.CallFn:
                  // Library functions and procedures are called directly; their arguments are
                  // already on the IL stack in parameter order.
                  il.Emit(OpCodes.Call, Library.FunctionList[a.a].Method);
                  break;
               case Op.CallProc:
                  il.Emit(OpCodes.Call, Library.ProcList[a.a].Method);
                  break;
               default: throw new InvalidOperationException("Not implemented op " + a.op.ToString());
            }
         }
         // Main must not run off its end, so it returns 0 after the last instruction, as Main has
         // to end with a ret.
         if (f == null)
         {
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
         }
      }
      /// <summary>
      /// Add, Sub and Mul map to IL instructions; every other operator goes through a two-double RT
      /// method. Both plain operators and StoreOp use this.
      /// </summary>
      private static void emitArith(Op op, IL il)
      {
         switch (op)
         {
            case Op.Add: il.Emit(OpCodes.Add); break;
            case Op.Sub: il.Emit(OpCodes.Sub); break;
            case Op.Mul: il.Emit(OpCodes.Mul); break;
            case Op.Div: il.Emit(OpCodes.Call, rt("Div")); break;
            case Op.Mod: il.Emit(OpCodes.Call, rt("Mod")); break;
            case Op.Pow: il.Emit(OpCodes.Call, rt("Pow")); break;
            case Op.Shl: il.Emit(OpCodes.Call, rt("Shl")); break;
            case Op.Shr: il.Emit(OpCodes.Call, rt("Shr")); break;
            case Op.BitAnd: il.Emit(OpCodes.Call, rt("BitAnd")); break;
            case Op.BitOr: il.Emit(OpCodes.Call, rt("BitOr")); break;
            case Op.BitXor: il.Emit(OpCodes.Call, rt("BitXor")); break;
            default: throw new InvalidOperationException("Not an arithmetic op " + op.ToString());
         }
      }

      /// <summary>
      /// All optimizations by default; Run skips the Optimizer entirely when this is None.
      /// </summary>
      public OptFlags optFlags = OptFlags.All;
      /// <summary>
      /// quite a direct mapping; jumps and calls are fixed up to real image indexes at the end
      /// </summary>
      private Image link(int argcount)
      {
         Image img = new Image();
         //
         // assign slots to the variables and arrays
         //
         Dictionary<string, int> slot = new Dictionary<string, int>();
         // Variables are numbered in ordinal name order, separately for numbers and strings.
         // Example: variables b, a$ and a give numvars [a, b] with slots 0 and 1, and strvars [a$]
         // with slot 0.
         foreach (KeyValuePair<string, (SymType, ExpType, int)> kv in sym.Where(x => x.Value.Item1 == SymType.Variable).OrderBy(x => x.Key, StringComparer.Ordinal))
         {
            var list = kv.Value.Item2 == ExpType.String ? img.strvars : img.numvars;
            slot[kv.Key] = list.Count;
            list.Add(kv.Key);
         }
         // Run always adds argc, so its slot is normally set and main stores the argument count
         // there.
         if (slot.ContainsKey("argc")) img.argcSlot = slot["argc"];
         Dictionary<string, int> arrSlot = new Dictionary<string, int>();
         // "name%i" entries only hold dimension sizes, so they are skipped; the loop below reads
         // them.
         foreach (KeyValuePair<string, (SymType, ExpType, int)> kv in sym.Where(x => x.Value.Item1 == SymType.Array && !x.Key.Contains("%")).OrderBy(x => x.Key, StringComparer.Ordinal))
         {
            ArrInfo ai = new ArrInfo { name = kv.Key, type = kv.Value.Item2, dims = new int[kv.Value.Item3], total = 1 };
            for (int i = 0; i < ai.dims.Length; i++)
            {
               // Example dim a(3,4): sym has a = (Array, Numeric, 2), a%0 = 3 and a%1 = 4, so dims
               // becomes [3,4] and total 12.
               ai.dims[i] = sym[kv.Key + "%" + i].Item3;
               ai.total *= ai.dims[i];
            }
            // args$ has no size of its own; it is sized from the argument count at the end of
            // link.
            ai.dynamic = kv.Key == "args$";
            arrSlot[kv.Key] = img.arrays.Count;
            if (ai.dynamic) img.argsArray = img.arrays.Count;
            img.arrays.Add(ai);
         }
         List<Instr> code = new List<Instr>();
         // map turns a prg index into the image index of the first Instr made for it, since one
         // prg entry can become two Instrs (inputn/inputs).
         int[] map = new int[prg.Count + 1];
         // Array slots of element accesses whose indexes are still being built; nested accesses
         // such as a(b(1)) stack up and are popped by their own Arrayindex or ArrayindexValue.
         Stack<int> arrs = new Stack<int>(); // arrays of the element accesses being built
         for (int i = 0; i < prg.Count; i++)
         {
            map[i] = code.Count;
            string o = prg[i].Item2;
            int line = prgLines[i];
            // Every Instr takes the source line of the prg entry it came from, so both back ends
            // can report it.
            var emit = new Action<Op, int, int>((op, a, b) => code.Add(new Instr { op = op, a = a, b = b, line = line }));
            switch (prg[i].Item1)
            {
               // Parsed with the invariant culture, the same way process_primary validated the
               // token, so "1.5" means the same everywhere.
               case Opcodes.Constantnum: code.Add(new Instr { op = Op.PushNum, num = double.Parse(o, NumberStyles.Float, CultureInfo.InvariantCulture), line = line }); break;
               case Opcodes.ConstantString: code.Add(new Instr { op = Op.PushStr, str = o, line = line }); break;
               case Opcodes.Variable: case Opcodes.VariableString:
                  // The symbol's type decides between a string and a numeric load, whatever the
                  // opcode's spelling.
                  emit(sym[o].Item2 == ExpType.String ? Op.LoadStr : Op.LoadNum, slot[o], 0); break;
               case Opcodes.VariableAddr: case Opcodes.VariableStringAddr:
                  // An array address records its slot so the later Arrayindex or ArrayindexValue
                  // knows which array it ends.
                  if (sym[o].Item1 == SymType.Array) { arrs.Push(arrSlot[o]); emit(Op.AddrArr, arrSlot[o], 0); }
                  else emit(Op.AddrVar, slot[o], 0);
                  break;
               case Opcodes.IndexCheck:
               {
                  string[] p = o.Split(',');
                  // Becomes IndexCheck(array slot, dimension).
                  emit(Op.IndexCheck, arrSlot[p[0]], int.Parse(p[1]));
                  break;
               }
               case Opcodes.Arrayindex: emit(Op.ArrIndex, arrs.Pop(), 0); break;
               case Opcodes.ArrayindexValue:
                  int ai = arrs.Pop();
                  emit(img.arrays[ai].type == ExpType.String ? Op.ArrLoadStr : Op.ArrLoadNum, ai, 0);
                  break;
               // Any unary operator other than - and + can only be ~, since expression accepts
               // only those three.
               case Opcodes.OperatorUnary: emit(o == "-" ? Op.Neg : o == "+" ? Op.Plus : Op.BitNot, 0, 0); break;
               case Opcodes.OperatorBinary:
                  // "assign" and "assignstring" are plain stores; any other operator that names
                  // neither a compound assignment nor a binary operator is reported as an error.
                  if (o == "assign") emit(Op.Store, 0, 0);
                  else if (o == "assignstring") emit(Op.StoreS, 0, 0);
                  else if (o == "str+=") emit(Op.StoreAddS, 0, 0);
                  else if (assignops.ContainsKey(o)) emit(Op.StoreOp, 0, (int)assignops[o]);
                  else if (binops.ContainsKey(o)) emit(binops[o], 0, 0);
                  else error("Not implemented operator " + o);
                  break;
               case Opcodes.CallFunction: emit(Op.CallFn, Library.Functions[o].Id, 0); break;
               case Opcodes.CallProcedure:
                  // Input becomes the procedure call followed by a store, which writes the value
                  // into the address stmInput pushed before it.
                  if (o == "inputn") { emit(Op.CallProc, (int)Proc.InputN, 0); emit(Op.Store, 0, 0); }
                  else if (o == "inputs") { emit(Op.CallProc, (int)Proc.InputS, 0); emit(Op.StoreS, 0, 0); }
                  else emit(Op.CallProc, (int)Library.Procs[o].Id, 0);
                  break;
               case Opcodes.CallUser: emit(Op.CallUser, int.Parse(o), 0); break;
               case Opcodes.RetUser: emit(Op.RetUser, int.Parse(o), 0); break;
               case Opcodes.Pop: emit(Op.Pop, 0, 0); break;
               case Opcodes.Dup: emit(Op.Dup, 0, 0); break;
               case Opcodes.Jump: emit(Op.Jump, int.Parse(o), 0); break;     // target is fixed up below
               case Opcodes.JumpTrue: emit(Op.JumpTrue, int.Parse(o), 0); break;
               case Opcodes.JumpFalse: emit(Op.JumpFalse, int.Parse(o), 0); break;
               case Opcodes.Call: emit(Op.Call, int.Parse(o), 0); break;
               case Opcodes.Return: emit(Op.Return, 0, 0); break;
               case Opcodes.Nop: emit(Op.Nop, 0, 0); break;
               // An exit without a number, or with one that isn't an integer, exits with 0.
               case Opcodes.Exit: emit(Op.Exit, int.TryParse(o, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ec) ? ec : 0, 0); break;
               default: error("Not implemented opcode " + prg[i].Item1.ToString()); break;
            }
         }
         // One more entry past the end, so an index equal to prg.Count also maps, to code.Count.
         map[prg.Count] = code.Count;
         // The jump operands are prg indexes after fixup and become image indexes here; assigning
         // ins.a inside foreach compiles only because Instr is a reference type.
         foreach (Instr ins in code) if (ins.op == Op.Jump || ins.op == Op.JumpTrue || ins.op == Op.JumpFalse || ins.op == Op.Call) ins.a = map[ins.a];
         //
         // the user functions keep their bodies as their own ranges of the image
         //
         foreach (FuncDef fd in funcList)
         {
            // The error has no line (0), since the def's header gives no position here.
            if (!fd.defined) error(0, "Function " + fd.name + " is used but never defined");
            // entry and end are image indexes through map, with end exclusive: the body runs up to
            // its final RetUser.
            FuncInfo fi = new FuncInfo { name = fd.name, entry = map[fd.bodyStart], end = map[fd.bodyEnd], ret = fd.ret,
               paramStr = new bool[fd.ptypes.Count], paramSlot = new int[fd.ptypes.Count] };
            List<int> nums = new List<int>(), strs = new List<int>();
            for (int i = 0; i < fd.localSyms.Count; i++)
            {
               string s = fd.localSyms[i];
               bool isStr = sym[s].Item2 == ExpType.String;
               (isStr ? strs : nums).Add(slot[s]);
               // stmDef adds the parameters to localSyms before any local statement can run, so
               // the first ptypes.Count entries are the parameters, in order.
               if (i < fd.ptypes.Count) { fi.paramStr[i] = isStr; fi.paramSlot[i] = slot[s]; }
            }
            // The interpreter saves and restores exactly these slots around a call, and emitMethod
            // turns them into IL locals.
            fi.numLocals = nums.ToArray(); fi.strLocals = strs.ToArray();
            img.funcs.Add(fi);
         }
         //
         // args$ is as big as the extra command line arguments
         //
         if (img.argsArray >= 0) { img.arrays[img.argsArray].dims[0] = argcount; img.arrays[img.argsArray].total = argcount; }
         img.code = code.ToArray();
         return img;
      }
      private void listing(Image img)
      {
         // Prints each image instruction with its index, which is the form jump operands refer to.
         for (int i = 0; i < img.code.Length; i++) Console.WriteLine("{0:d4} {1}", i, img.code[i]);
         Console.WriteLine();
         for (int i = 0; i < img.numvars.Count; i++) Console.WriteLine("num   {0} = {1}", i, img.numvars[i]);
         for (int i = 0; i < img.strvars.Count; i++) Console.WriteLine("str   {0} = {1}", i, img.strvars[i]);
         for (int i = 0; i < img.funcs.Count; i++)
         {
            FuncInfo f = img.funcs[i];
            // A def with ExpType.Empty is shown as "proc"; end - 1 is shown because end is
            // exclusive.
            Console.WriteLine("func  {0} = {1} {2} params {3} code {4}-{5}", i, f.name, f.ret == ExpType.Empty ? "proc" : f.ret.ToString(), f.paramSlot.Length, f.entry, f.end - 1);
         }
         for (int i = 0; i < img.arrays.Count; i++) Console.WriteLine("array {0} = {1} {2} [{3}]", i, img.arrays[i].name, img.arrays[i].type, string.Join(",", img.arrays[i].dims));
      }
      /// <summary>
      /// One stack cell with room for both a number and a string; each opcode reads only the field
      /// that matches its type, and the other field may hold stale data.
      /// </summary>
      private struct Value { public double n; public string s; }

      private int execute(Image img)
      {
         Instr[] code = img.code;
         // Numeric variables in var and string variables in strVar, both indexed by the slots link
         // assigned.
         double[] var = new double[img.numvars.Count];
         string[] strVar = new string[img.strvars.Count];
         for (int i = 0; i < strVar.Length; i++) strVar[i] = "";
         // Each array slot is allocated in only one of the two tables, by type; the other table
         // keeps null at that slot.
         double[][] arr = new double[img.arrays.Count][];
         string[][] strArr = new string[img.arrays.Count][];
         for (int i = 0; i < img.arrays.Count; i++)
         {
            if (img.arrays[i].type == ExpType.String) strArr[i] = RT.NewStrArray(img.arrays[i].total);
            else arr[i] = new double[img.arrays[i].total];
         }
         // used counts the command line arguments the compiler consumed itself, so argc holds only
         // the program's own ones.
         if (img.argcSlot >= 0) var[img.argcSlot] = argv.Length - used;
         if (img.argsArray >= 0)
         {
            // The extra arguments fill args$ from index 0; link sized it to exactly their count.
            for (int i = 0, k = used; k < argv.Length; k++, i++) strArr[img.argsArray][i] = argv[k];
         }
         // only the variables of the def being run are saved on a call and restored on the return
         List<double> varStack = new List<double>();
         List<string> strVarStack = new List<string>();
         // Fixed-size value stack; sp points at the next free cell, so the top value is stack[sp -
         // 1].
         Value[] stack = new Value[STACKSIZE];
         int sp = 0, ip = 0;
         // Clears the gosub/def return stack in RT before the run starts.
         RT.ResetRet();
         while (true)
         {
            Instr a = code[ip];
            // The 1-based source line of every instruction is stored before it runs, matching what
            // the compiled code keeps in RT.CurLine.
            RT.CurLine = a.line + 1;
            switch (a.op)
            {
               case Op.PushNum: stack[sp++].n = a.num; break;
               case Op.PushStr: stack[sp++].s = a.str; break;
               case Op.LoadNum: stack[sp++].n = var[a.a]; break;
               case Op.LoadStr: stack[sp++].s = strVar[a.a]; break;
               // A variable's address is its slot number, always >= 0, which is how the stores
               // tell it from an encoded element address.
               case Op.AddrVar: stack[sp++].n = a.a; break;
               // Nothing is pushed: ArrIndex knows the array from its own operand.
               case Op.AddrArr: break;
               case Op.IndexCheck:
                  // The checked (or adjusted) index replaces the raw one on the stack; the bound
                  // is the dimension's size.
                  stack[sp - 1].n = RT.IndexCheck(stack[sp - 1].n, img.arrays[a.a].dims[a.b]);
                  break;
               // Packs array slot and element index into one negative number. Example: slot 2,
               // index 5 gives -((2 << 24) + 5) - 1 = -33554438; the stores decode n = 33554437,
               // with n >> 24 = 2 and n & 0xffffff = 5. These values are far below 2^53, so a
               // double holds them exactly.
               case Op.ArrIndex: stack[sp - 1].n = -(((long)a.a << 24) + (long)stack[sp - 1].n) - 1; break;
               // The element index on top of the stack is replaced by the element's value.
               case Op.ArrLoadNum: stack[sp - 1].n = arr[a.a][(int)stack[sp - 1].n]; break;
               case Op.ArrLoadStr: stack[sp - 1].s = strArr[a.a][(int)stack[sp - 1].n]; break;
               case Op.Store:
               {
                  // The value was pushed after the address, so it is popped first.
                  double v = stack[--sp].n;
                  double idx = stack[--sp].n;
                  // A non-negative address is a variable slot; a negative one is an encoded
                  // element.
                  if (idx >= 0) var[(int)idx] = v;
                  else unchecked { long n = -(long)idx - 1; arr[(int)(n >> 24)][(int)(n & 0x00ffffff)] = v; }
                  break;
               }
               case Op.StoreS:
               {
                  string sv = stack[--sp].s;
                  double idx = stack[--sp].n;
                  if (idx >= 0) strVar[(int)idx] = sv;
                  else unchecked { long n = -(long)idx - 1; strArr[(int)(n >> 24)][(int)(n & 0x00ffffff)] = sv; }
                  break;
               }
               case Op.StoreOp:
               {
                  double v = stack[--sp].n;
                  double idx = stack[--sp].n;
                  // Works like Store, but combines the old value with v through arith, using the
                  // operator link stored in a.b.
                  if (idx >= 0) var[(int)idx] = arith((Op)a.b, var[(int)idx], v);
                  else unchecked { long n = -(long)idx - 1; double[] arrAt = arr[(int)(n >> 24)]; int ei = (int)(n & 0x00ffffff); arrAt[ei] = arith((Op)a.b, arrAt[ei], v); }
                  break;
               }
               case Op.StoreAddS:
               {
                  string sv = stack[--sp].s;
                  double idx = stack[--sp].n;
                  if (idx >= 0) strVar[(int)idx] += sv;
                  else unchecked { long n = -(long)idx - 1; strArr[(int)(n >> 24)][(int)(n & 0x00ffffff)] += sv; }
                  break;
               }
               // After sp--, stack[sp - 1] is the left operand and stack[sp] the right one, and
               // the result overwrites the left.
               case Op.Add: sp--; stack[sp - 1].n += stack[sp].n; break;
               case Op.Sub: sp--; stack[sp - 1].n -= stack[sp].n; break;
               case Op.Mul: sp--; stack[sp - 1].n *= stack[sp].n; break;
               case Op.Div: case Op.Mod: case Op.Pow: case Op.Shl: case Op.Shr:
               case Op.BitAnd: case Op.BitOr: case Op.BitXor:
                  sp--;
                  stack[sp - 1].n = arith(a.op, stack[sp - 1].n, stack[sp].n);
                  break;
               // Comparisons leave 1 or 0 as a number, which JumpTrue and JumpFalse test against
               // 0.
               case Op.Lt: sp--; stack[sp - 1].n = stack[sp - 1].n < stack[sp].n ? 1 : 0; break;
               case Op.Le: sp--; stack[sp - 1].n = stack[sp - 1].n <= stack[sp].n ? 1 : 0; break;
               case Op.Gt: sp--; stack[sp - 1].n = stack[sp - 1].n > stack[sp].n ? 1 : 0; break;
               case Op.Ge: sp--; stack[sp - 1].n = stack[sp - 1].n >= stack[sp].n ? 1 : 0; break;
               case Op.Eq: sp--; stack[sp - 1].n = stack[sp - 1].n == stack[sp].n ? 1 : 0; break;
               case Op.Ne: sp--; stack[sp - 1].n = stack[sp - 1].n != stack[sp].n ? 1 : 0; break;
               case Op.SAdd: sp--; stack[sp - 1].s = stack[sp - 1].s + stack[sp].s; break;
               // the compiled code does an ordinal comparison (CompareOrdinal)
               case Op.SLt: sp--; stack[sp - 1].n = string.CompareOrdinal(stack[sp - 1].s, stack[sp].s) < 0 ? 1 : 0; break;
               case Op.SLe: sp--; stack[sp - 1].n = string.CompareOrdinal(stack[sp - 1].s, stack[sp].s) <= 0 ? 1 : 0; break;
               case Op.SGt: sp--; stack[sp - 1].n = string.CompareOrdinal(stack[sp - 1].s, stack[sp].s) > 0 ? 1 : 0; break;
               case Op.SGe: sp--; stack[sp - 1].n = string.CompareOrdinal(stack[sp - 1].s, stack[sp].s) >= 0 ? 1 : 0; break;
               case Op.SEq: sp--; stack[sp - 1].n = string.CompareOrdinal(stack[sp - 1].s, stack[sp].s) == 0 ? 1 : 0; break;
               case Op.SNe: sp--; stack[sp - 1].n = string.CompareOrdinal(stack[sp - 1].s, stack[sp].s) != 0 ? 1 : 0; break;
               case Op.Neg: stack[sp - 1].n = -stack[sp - 1].n; break;
               case Op.Plus: break;
               case Op.BitNot: stack[sp - 1].n = RT.BitNot(stack[sp - 1].n); break;
               // Copies the whole cell, so a string operand is duplicated too.
               case Op.Dup: stack[sp] = stack[sp - 1]; sp++; break;
               case Op.Nop: break;
               // Jump targets are stored as target - 1 because ip++ at the end of the loop runs
               // after every instruction.
               case Op.Jump: ip = a.a - 1; break;
               case Op.JumpFalse: if (stack[--sp].n == 0) ip = a.a - 1; break;
               case Op.JumpTrue: if (stack[--sp].n != 0) ip = a.a - 1; break;
               // The index after the Call is kept through RT.PushRet, and the next Return
               // continues there via RT.PopRet.
               case Op.Call: RT.PushRet(ip + 1); ip = a.a - 1; break;
               case Op.Return: ip = RT.PopRet() - 1; break;
               case Op.CallUser:
               {
                  // saves the local variables of the def, they are restored on its return
                  FuncInfo u = img.funcs[a.a];
                  foreach (int n in u.numLocals) varStack.Add(var[n]);
                  foreach (int n in u.strLocals) strVarStack.Add(strVar[n]);
                  // Locals and parameters are reset after being saved, so a non-parameter local
                  // starts at 0 or "" on every call, recursion included.
                  foreach (int n in u.numLocals) var[n] = 0;
                  foreach (int n in u.strLocals) strVar[n] = "";
                  // The arguments were pushed left to right, so after dropping sp by their count,
                  // stack[sp + i] holds parameter i. Example: f(1, 2) leaves ..., 1, 2 on the
                  // stack; with sp reduced by 2, parameter 0 gets 1 and parameter 1 gets 2.
                  sp -= u.paramSlot.Length;
                  for (int i = 0; i < u.paramSlot.Length; i++)
                  {
                     if (u.paramStr[i]) strVar[u.paramSlot[i]] = stack[sp + i].s; else var[u.paramSlot[i]] = stack[sp + i].n;
                  }
                  RT.PushRet(ip + 1);
                  ip = u.entry - 1;
                  break;
               }
               case Op.RetUser:
               {
                  FuncInfo u = img.funcs[a.a];
                  // The saves were pushed in list order, so they come back in reverse. Strings and
                  // numbers have separate stacks, and a return value on the value stack is not
                  // touched.
                  for (int i = u.strLocals.Length - 1; i >= 0; i--) { strVar[u.strLocals[i]] = strVarStack[strVarStack.Count - 1]; strVarStack.RemoveAt(strVarStack.Count - 1); }
                  for (int i = u.numLocals.Length - 1; i >= 0; i--) { var[u.numLocals[i]] = varStack[varStack.Count - 1]; varStack.RemoveAt(varStack.Count - 1); }
                  ip = RT.PopRet() - 1;
                  break;
               }
               case Op.Pop: sp--; break;
               case Op.AddNum: var[a.a] += a.num; break;
               case Op.PopNum: var[a.a] = stack[--sp].n; break;
               case Op.PopStr: strVar[a.a] = stack[--sp].s; break;
               // Exit ends the interpreter loop, and its code becomes Run's return value.
               case Op.Exit: return a.a;
               case Op.CallFn:
                  // Each Kind tells how many arguments to pop and which field gets the result.
                  // SN_S, for example, pops a number above a string and leaves a string where the
                  // string was; Z_ kinds take nothing and push.
                  FnDef f = Library.FunctionList[a.a];
                  switch (f.Kind)
                  {
                     case FnKind.N_N: stack[sp - 1].n = f.NN(stack[sp - 1].n); break;
                     case FnKind.N_S: stack[sp - 1].s = f.NS(stack[sp - 1].n); break;
                     case FnKind.S_N: stack[sp - 1].n = f.SN(stack[sp - 1].s); break;
                     case FnKind.SN_S: sp--; stack[sp - 1].s = f.SNS(stack[sp - 1].s, stack[sp].n); break;
                     case FnKind.SNN_S: sp -= 2; stack[sp - 1].s = f.SNNS(stack[sp - 1].s, stack[sp].n, stack[sp + 1].n); break;
                     case FnKind.Z_S: stack[sp++].s = f.ZS(); break;
                     case FnKind.Z_N: stack[sp++].n = f.ZN(); break;
                  }
                  break;
               // Each procedure pops its arguments; for the multi-argument ones sp is lowered
               // first, so stack[sp] is the first argument.
               case Op.CallProc:
                  switch ((Proc)a.a)
                  {
                     case Proc.PrintN: RT.PrintN(stack[--sp].n); break;
                     case Proc.PrintS: RT.PrintS(stack[--sp].s); break;
                     case Proc.PrintLnN: RT.PrintLnN(stack[--sp].n); break;
                     case Proc.PrintLnS: RT.PrintLnS(stack[--sp].s); break;
                     case Proc.InputN: stack[sp++].n = RT.InputN(); break;
                     case Proc.InputS: stack[sp++].s = RT.InputS(); break;
                     case Proc.Cls: RT.Cls(); break;
                     case Proc.GotoXY: sp -= 2; RT.GotoXY(stack[sp].n, stack[sp + 1].n); break;
                     case Proc.SetCursor: RT.SetCursor(stack[--sp].n); break;
                     case Proc.Color: RT.SetColor(stack[--sp].n); break;
                     case Proc.Plot: sp -= 2; RT.Plot(stack[sp].n, stack[sp + 1].n); break;
                     case Proc.Line: sp -= 4; RT.DrawLine(stack[sp].n, stack[sp + 1].n, stack[sp + 2].n, stack[sp + 3].n); break;
                     case Proc.Rectangle: sp -= 4; RT.DrawRect(stack[sp].n, stack[sp + 1].n, stack[sp + 2].n, stack[sp + 3].n); break;
                     case Proc.Delay: RT.Delay(stack[--sp].n); break;
                  }
                  break;
               default: throw RT.Error("Not implemented opcode " + a.op.ToString());
            }
            // Advances after every instruction, jumps included, which is why jump targets are
            // stored minus one.
            ip++;
         }
      }
      //
      // the numeric operators of the interpreter
      //
      internal static double arith(Op op, double a, double b)
      {
         // Add, Sub and Mul are used here only through StoreOp, since execute computes the plain
         // ones inline; the remaining operators go through RT methods shared with the compiled
         // code.
         switch (op)
         {
            case Op.Add: return a + b;
            case Op.Sub: return a - b;
            case Op.Mul: return a * b;
            case Op.Div: return RT.Div(a, b);
            case Op.Mod: return RT.Mod(a, b);
            case Op.Pow: return RT.Pow(a, b);
            case Op.Shl: return RT.Shl(a, b);
            case Op.Shr: return RT.Shr(a, b);
            case Op.BitAnd: return RT.BitAnd(a, b);
            case Op.BitOr: return RT.BitOr(a, b);
            case Op.BitXor: return RT.BitXor(a, b);
         }
         throw RT.Error("Not implemented operator " + op.ToString());
      }

      public void error(string msg)
      {
         // The current token's line is 0-based, so one is added for the message.
         throw new BasickException(lex.token.Item3 + 1, msg);
      }
      public void error(int line, string msg)
      {
         // Takes a 1-based line; 0 is passed where there is no source position.
         throw new BasickException(line, msg);
      }
      public void NeedToken(string value)
      {
         // Checks the current token's text and moves past it, so the caller continues after the
         // expected token.
         if (lex.token.Item2 != value) error(value + " expected");
         lex.GetToken();
      }

      public void opcode(Opcodes op, string val)
      {
         // Label is dropped, so label positions come only from setlabel; this keeps prg indexes
         // equal to the real instructions.
         if (op == Opcodes.Label) return;
         prg.Add((op, val));
         // Each entry gets lex.prevLine, the line kept in step with prg for errors and CurLine.
         prgLines.Add(lex.prevLine);
      }
      private List<(Opcodes, string)> prg = new List<(Opcodes, string)>();
      private List<int> prgLines = new List<int>();
      public int currentopcode()
      {
         // The index the next recorded opcode will get, which is what setlabel stores as a label's
         // position.
         return prg.Count;
      }

      /// <summary>
      /// Index is the label id; the value is a prg index, or -1 while the label's position is still
      /// unknown, as for a goto ahead of its label.
      /// </summary>
      private List<int> labels = new List<int>();
      private int createlabel()
      {
         labels.Add(-1);
         return labels.Count - 1;
      }
      private void setlabel(int ptr)
      {
         labels[ptr] = currentopcode();
      }
      private int getlabel(int ptr)
      {
         return labels[ptr];
      }
      private string labelname(int n)
      {
         // Finds a source label with this id for the error message; labels made by the compiler
         // for loops and ifs have no symbol, so their number is shown.
         foreach (KeyValuePair<string, (SymType, ExpType, int)> kv in sym) if (kv.Value.Item1 == SymType.Label && kv.Value.Item3 == n) return kv.Key;
         return n.ToString();
      }
      /// <summary>
      /// Run calls this once, after parsing, to turn every label id in a jump operand into the prg
      /// index stored by setlabel, before link remaps it.
      /// </summary>
      private void fixup()
      {
         Opcodes[] usesArg = { Opcodes.Jump, Opcodes.JumpTrue, Opcodes.JumpFalse, Opcodes.Call };
         for (int i = 0; i < prg.Count; i++)
         {
            if (usesArg.Contains(prg[i].Item1))
            {
               int k = getlabel(int.Parse(prg[i].Item2));
               if (k == -1)
               {
                  // A goto or gosub to a label that never appeared in the source stays at -1 and
                  // is reported with the jump's line.
                  error(prgLines[i] + 1, "Missing label " + labelname(int.Parse(prg[i].Item2)));
               }

               prg[i] = (prg[i].Item1, k.ToString());
            }
         }
      }

      //
      // operator precedence
      //
      private List<(string, string, int)> operators = new List<(string, string, int)>
      {
         ("**",  "",    11),
         ("*",   "",    9), ("/", "", 9), ("mod", "", 9), ("%", "", 9),
         ("+",   "str+",8), ("-", "", 8),
         ("<<",  "",    7), (">>", "", 7),
         ("<",   "str<", 6), ("<=",  "str<=", 6), (">",   "str>", 6), (">=",  "str>=", 6),
         ("=",   "str=", 5), ("==",  "str=",  5), ("!=",  "str!=", 5), ("<>",  "str<>", 5),
         ("&",   "",    4),
         ("^",   "",    3),
         ("|",   "",    2),
         ("and", "",    1),
         ("or",  "",    0),
      };
      /// <summary>
      /// When &gt;= 0, an operator on a line after exprLine doesn't continue the expression, so
      /// print and return values end at their line; -1 lets the expression span lines.
      /// </summary>
      private int exprLine = -1;
      private string[] unary_operators = { "~", "+", "-" };
      public int Run(string program, int flags, string[] argv, int used, bool compile, string outfile)
      {
         // Bit 2 of flags echoes the source before it is compiled.
         if ((flags & 2) == 2)
         {
            Console.WriteLine(program);
         }

         lex = new Lex(program);
         this.argv = argv;
         this.used = used;
         // argc is declared before parsing, so a program can read it without assigning it first.
         addsym("argc", SymType.Variable, ExpType.Numeric, 0);
         // args$ holds the program's command line arguments
         addsym("args$", SymType.Array, ExpType.String, 1);
         // A size-1 placeholder for the single dimension of args$; link replaces it with the real
         // argument count.
         addsym("args$%0", SymType.Array, ExpType.String, 1);
         // Registers every def header first, so a call above the def's body already knows its
         // parameters.
         prescan(program);
         while (lex.token.Item1 != LexRet.EOF) statement(0);
         // The final Exit stops the interpreter at the end of the program instead of running past
         // the last instruction.
         opcode(Opcodes.Exit, "0");
         fixup();
         // Math.Max keeps the args$ size from going negative when used exceeds argv.Length.
         Image img = link(Math.Max(0, argv.Length - used));
         if (optFlags != OptFlags.None) new Optimizer(img, optFlags).Run();
         // Bit 1 of flags prints the image listing instead of running it; when compiling, the same
         // bit asks emitExe for the IL listing.
         if ((flags & 1) == 1 && !compile)
         {
            listing(img);
            return 0;
         }
         if (compile)
         {
            emitExe(img, outfile, (flags & 1) == 1);
            return 0;
         }
         // Returns the program's exit code from its Exit instruction.
         return execute(img);
      }
      private Lex lex;
      private string[] argv;
      private int used;

      /// <summary>
      /// read array, values ... fills all elements of an array
      /// </summary>
      private void doread()
      {
         lex.GetToken();
         string name = lex.token.Item2;
         lex.GetToken();
         symbolexists(name);
         if (lookupsymbolSymType(name) != SymType.Array) error("array type expected " + lex.token.Item2);
         NeedToken(",");
         int count;
         ExpType type = lookupsymbolExpType(name);
         // For an array the symbol's data is its dimension count, and each "name%i" entry holds
         // the size of dimension i.
         count = lookupsymbolData(name);
         int index = 0;
         int size = 1;
         for (int i = 0; i < count; i++) size *= lookupsymbolData(name + "%" + i);
         // One value per element, stored by flat index. Example: dim a(2,3) gives size 6, so read
         // needs six values, stored into indexes 0 to 5 with no IndexCheck.
         for (int i = 0; i < size; i++)
         {
            opcode(Opcodes.VariableAddr, name);
            opcode(Opcodes.Constantnum, index.ToString());
            opcode(Opcodes.Arrayindex, "");
            exp(type);
            opcode(Opcodes.OperatorBinary, type == ExpType.String ? "assignstring" : "assign");
            if (i != size - 1)
            {
               // Every value but the last must be followed by a comma, so too few values give this
               // error.
               if (lex.token.Item2 != ",") error(string.Format("{0} items expected in read statement", size));
               NeedToken(",");
            }
            index++;
         }
      }

      private bool ExpCmp(ExpType one, ExpType two)
      {
         return one == two;
      }
      private bool TypeCompatible(ExpType one, ExpType two)
      {
         if (one == two) return true;
         // Bool and Numeric are interchangeable, so a comparison result can be used as a number
         // and a number as a condition.
         return (one == ExpType.Numeric || one == ExpType.Bool) && (two == ExpType.Numeric || two == ExpType.Bool);
      }

      /// <summary>
      /// Precedence climbing over levels 0 to 13: a level parses an operand at level + 1, then
      /// loops over the operators of its own level, left-associatively. Level 12 handles
      /// parentheses, 13 a primary, 10 unary signs, and 11 power, whose right operand starts again
      /// at UNARY.
      /// </summary>
      private ExpType expression(int level, ExpType type)
      {
         const int PRIMARY = 13;
         const int PARENTHESES = 12;
         const int POWER = 11;
         const int UNARY = 10;
         const int BOOLLEVEL = 5;
         const int BOOLLEVEL2 = 6;
         const int BOOLANDOR = 1;

         int i;
         if (level == PRIMARY)
         {
            type = process_primary();
         }
         else
         {
            if (level == PARENTHESES)
            {
               if (lex.token.Item2 == "(")
               {
                  // A parenthesized expression starts over at level 0, with the line limit lifted
                  // until ")".
                  int saved = exprLine; // parenthesized expressions
                  exprLine = -1;        // may freely span several lines
                  lex.GetToken();
                  type = expression(0, type);
                  if (ExpCmp(type, ExpType.Empty)) error("Empty expression");
                  NeedToken(")");
                  exprLine = saved;
               }
               else type = expression(level + 1, type);
            }
            else
            {
               if (level == UNARY)
               {
                  for (i = 0; i < unary_operators.Length; i++)
                  {
                     if (lex.token.Item2 == unary_operators[i])
                     {
                        lex.GetToken();
                        // Recursing at the same level allows repeated signs such as --x, and the
                        // operand is parsed through POWER, so -2**2 gives -(2**2) = -4.
                        ExpType m = expression(level, type);
                        if (ExpCmp(m, ExpType.Empty)) error("Empty unary expression");
                        if (m != ExpType.Numeric && m != ExpType.Bool) error("Invalid datatype unary");
                        type = ExpType.Numeric;
                        opcode(Opcodes.OperatorUnary, unary_operators[i]);
                        break;
                     }
                  }
                  // With no unary sign, the operand is parsed at the next level.
                  if (i == unary_operators.Length) type = expression(level + 1, type);
               }
               else
               {
                  type = expression(level + 1, type);
               }

               while (true)
               {
                  for (i = 0; i < operators.Count; i++)
                  {
                     int s = -1;
                     // Only operators of this level count, and when exprLine is set, only ones on
                     // or before that line.
                     if (operators[i].Item3 == level && operators[i].Item1 == lex.token.Item2 &&
                           (exprLine < 0 || lex.token.Item3 <= exprLine))
                     {
                        lex.GetToken();
                        if (ExpCmp(type, ExpType.Empty)) error("Missing term in expression");
                        if (operators[i].Item1 == "and" || operators[i].Item1 == "or")
                        {
                           // Short-circuit: the left value is duplicated, and if it already
                           // decides the result (0 for and, non-zero for or), the jump lands at s
                           // with that value left as the result. Otherwise the copy is consumed by
                           // the jump, the right side is evaluated, and the operator combines
                           // both.
                           s = createlabel(); // short-circuit
                           opcode(Opcodes.Dup, "");
                           if (operators[i].Item1 == "and")
                              opcode(Opcodes.JumpFalse, s.ToString());
                           else
                              opcode(Opcodes.JumpTrue, s.ToString());
                        }

                        ExpType t;
                        // Taking the right operand of ** at UNARY makes a**b**c parse as a**(b**c)
                        // and allows a**-1.
                        if (level == POWER) t = expression(UNARY, type); else t = expression(level + 1, type);
                        if (ExpCmp(t, ExpType.Empty)) error("Missing term in expression"); else if (!TypeCompatible(t, type)) error("Datatypes not the same");
                        if (type == ExpType.String)
                        {
                           // operator relates to a string, or is invalid
                           if (operators[i].Item2 != "")
                           {
                              // String + stays a string, and the string comparisons give a number.
                              if (operators[i].Item1 == "+") t = ExpType.String; else t = ExpType.Numeric;
                              opcode(Opcodes.OperatorBinary, operators[i].Item2);
                           }
                           else error("Invalid operator with a string");
                        }
                        else
                        {
                           opcode(Opcodes.OperatorBinary, operators[i].Item1);
                           // Mixing Bool with Numeric, as in (a < b) + 1, gives Numeric.
                           if (t != type) t = ExpType.Numeric;
                        }

                        // The short-circuit target lands after the operator, where the result is
                        // complete.
                        if (s != -1) { setlabel(s); opcode(Opcodes.Label, s.ToString()); }
                        // Levels 5 and 6 (equality, relational) and 0 and 1 (or, and) yield Bool.
                        if (operators[i].Item3 == BOOLLEVEL || operators[i].Item3 == BOOLLEVEL2 ||
                              operators[i].Item3 <= BOOLANDOR)
                        {
                           t = ExpType.Bool;
                        }

                        // Restarting the operator scan on the same level makes operators
                        // left-associative, so a - b - c is (a - b) - c.
                        type = t;
                        break;
                     }
                  }

                  // No operator of this level follows, so the operand so far is the result.
                  if (i == operators.Count)
                  {
                     break;
                  }
               }
            }
         }

         return type;
      }

      private ExpType exp()
      {
         // No type check: callers such as print accept any type, including Empty for no
         // expression.
         return expression(0, ExpType.Empty);
      }

      private ExpType exp(ExpType expected)
      {
         ExpType type = expression(0, ExpType.Empty);
         if (!TypeCompatible(type, expected)) error("expression expected of type " + expected.ToString());
         return type;
      }
      private string varName(string name)
      {
         string mangled;
         // Inside a def, a parameter or local name resolves to its mangled symbol name; any other
         // name refers to the global symbol.
         if (curFn != null && curFn.locals.TryGetValue(name, out mangled)) return mangled;
         return name;
      }
      /// <summary>
      /// the type of a declared variable or parameter: a $ name is a string
      /// </summary>
      private static ExpType typeOfName(LexRet t)
      {
         return t == LexRet.idstr ? ExpType.String : ExpType.Numeric;
      }

      /// <summary>
      /// reads the def headers before the main pass
      /// </summary>
      /// <param name="program"></param>
      private void prescan(string program)
      {
         // the def headers are read before any code, so a def can be called from above too.
         // only the header is handled like this, the body is gone through in the same pass as
         // the main code, with the datatypes of its parameters fixed by then. also a program
         // that doesn't lex to the end still runs, its lex error is found in the main pass.
         try
         {
            // A separate Lex, so the main pass still starts at the first token.
            Lex pre = new Lex(program);
            while (pre.token.Item1 != LexRet.EOF)
            {
               if (pre.token.Item1 == LexRet.id && pre.token.Item2 == "def")
                  prescanHeader(pre);
               else pre.GetToken();
            }
         }
         catch (BasickException) { }
      }
      private void prescanHeader(Lex l)
      {
         l.GetToken();
         bool isFn = false;
         // "def fn name" declares a function with a value; plain "def name" declares a procedure.
         if (l.token.Item1 == LexRet.id && l.token.Item2 == "fn")
         {
            isFn = true;
            l.GetToken();
         }
         // A malformed header is simply not registered; stmDef reports the error with its line in
         // the main pass.
         if (l.token.Item1 != LexRet.id && l.token.Item1 != LexRet.idstr) return;
         var fd = new FuncDef { name = l.token.Item2 };
         fd.ret = isFn ? typeOfName(l.token.Item1) : ExpType.Empty;
         l.GetToken();
         if (l.token.Item2 != "(") return;
         l.GetToken();
         while (l.token.Item2 != ")")
         {
            if (l.token.Item1 != LexRet.id && l.token.Item1 != LexRet.idstr) return;
            fd.pnames.Add(l.token.Item2);
            fd.ptypes.Add(typeOfName(l.token.Item1));
            l.GetToken();
            if (l.token.Item2 == ",") l.GetToken();
            else if (l.token.Item2 != ")") return;
         }
         // The first header for a name wins; its id is its position in funcList, which link keeps
         // as the index into img.funcs.
         if (!funcs.ContainsKey(fd.name)) { fd.id = funcList.Count; funcs.Add(fd.name, fd); funcList.Add(fd); }
      }

      /// <summary>
      /// funcs finds a def by name, funcList by id; both hold the same FuncDef objects.
      /// </summary>
      private Dictionary<string, FuncDef> funcs = new Dictionary<string, FuncDef>();
      private List<FuncDef> funcList = new List<FuncDef>();
      /// <summary>
      /// The def whose body is being parsed, or null in the main program; goto, labels and nested
      /// defs check it.
      /// </summary>
      private FuncDef curFn;
      /// <summary>
      /// Label ids of the innermost loop's exit and continue points, or -1 outside any loop.
      /// </summary>
      private int breaklabel = -1;
      private int continuelabel = -1;

      private void stmDef()
      {
         if (curFn != null) error("def inside def is not possible");
         lex.GetToken();
         bool isFn = false;
         if (lex.token.Item1 == LexRet.id && lex.token.Item2 == "fn")
         {
            isFn = true;
            lex.GetToken();
         }
         if (lex.token.Item1 != LexRet.id && lex.token.Item1 != LexRet.idstr) error("Name expected after def");
         string name = lex.token.Item2;
         ExpType retType = typeOfName(lex.token.Item1);
         // A procedure returns nothing, so a $ name, which would mean a string result, is
         // rejected.
         if (!isFn && retType == ExpType.String) error("A procedure has no value, so no $ in its name (use def fn " + name + ")");
         // a def name can't be a statement, a library function or procedure, or an existing symbol
         if (statements.ContainsKey(name) || Library.Functions.ContainsKey(name) || Library.Procs.ContainsKey(name) || sym.ContainsKey(name)) error("Name " + name + " is already used");
         // Reuses the FuncDef from prescan when there is one, so calls parsed earlier and the body
         // share the same id.
         if (!funcs.TryGetValue(name, out FuncDef f))
         {
            f = new FuncDef { name = name, id = funcList.Count }; funcs.Add(name, f); funcList.Add(f);
         }
         if (f.defined) error(name + " is already defined");
         f.ret = isFn ? retType : ExpType.Empty;
         // The parameters are read again in this pass, replacing the prescan's copy.
         f.pnames.Clear(); f.ptypes.Clear();
         lex.GetToken();
         NeedToken("(");
         while (lex.token.Item2 != ")")
         {
            if (lex.token.Item1 != LexRet.id && lex.token.Item1 != LexRet.idstr) error("Parameter name expected");
            if (f.pnames.Contains(lex.token.Item2)) error("Parameter " + lex.token.Item2 + " is used twice");
            f.pnames.Add(lex.token.Item2);
            f.ptypes.Add(typeOfName(lex.token.Item1));
            lex.GetToken();
            if (lex.token.Item2 == ",") lex.GetToken(); else if (lex.token.Item2 != ")") error(") expected");
         }
         lex.GetToken();
         f.defined = true;
         // the body doesn't execute in the normal flow, only when called
         for (int i = 0; i < f.pnames.Count; i++) addLocal(f, f.pnames[i], f.ptypes[i]);
         // The main flow jumps over the body; the skip label is set after the body's last opcode.
         int skip = createlabel();
         opcode(Opcodes.Jump, skip.ToString());
         f.bodyStart = currentopcode();
         int oldBreak = breaklabel, oldCont = continuelabel;
         // break and continue inside the body can't reach a loop outside the def.
         breaklabel = -1; continuelabel = -1;
         curFn = f;
         // The body is a single statement, normally a begin/end or { } block.
         statement(0);
         // just in case statements drop off the end without a return
         if (f.ret == ExpType.Numeric) opcode(Opcodes.Constantnum, "0");
         else if (f.ret == ExpType.String) opcode(Opcodes.ConstantString, "");
         // The default value pushed just before is what a body that ends without return gives
         // back.
         opcode(Opcodes.RetUser, f.id.ToString());
         curFn = null;
         breaklabel = oldBreak; continuelabel = oldCont;
         // Exclusive end, so the body's range includes its final RetUser.
         f.bodyEnd = currentopcode();
         setlabel(skip);
      }

      /// <summary>
      /// a local variable of a def is a regular variable with its own unique name, so it's
      /// not conflicting with an array or a variable of the main program
      /// </summary>
      private void addLocal(FuncDef f, string name, ExpType type)
      {
         // symName gives the name under which the local lives in sym; the locals map keeps it for
         // varName.
         string mangled = f.symName(name);
         f.locals[name] = mangled;
         f.localSyms.Add(mangled);
         // addsym leaves an existing symbol with this name unchanged.
         addsym(mangled, SymType.Variable, type, 0);
      }

      /// <summary>
      /// local var1, var2$   - declares local variables, can only be used inside a def
      /// </summary>
      private void stmLocal()
      {
         if (curFn == null) error("local only works inside a def");
         while (true)
         {
            lex.GetToken();
            if (lex.token.Item1 != LexRet.id && lex.token.Item1 != LexRet.idstr) error("Variable name expected");
            string name = lex.token.Item2;
            // Parameters are in locals too, so a local can't repeat a parameter's name.
            if (curFn.locals.ContainsKey(name)) error(name + " is already a local variable");
            if (lookupsymbol(name) && lookupsymbolSymType(name) == SymType.Array) error(name + " is an array, arrays are always global");
            addLocal(curFn, name, typeOfName(lex.token.Item1));
            lex.GetToken();
            // The list ends at the first token that isn't a comma; that token is left for
            // statement.
            if (lex.token.Item2 != ",") break;
         }
      }

      private void callUser(FuncDef f)
      {
         lex.GetToken();
         if (lex.token.Item2 != "(") error("( expected after " + f.name);
         lex.GetToken();
         // Arguments may span lines, so the caller's line limit is saved and restored.
         int saved = exprLine;
         exprLine = -1; // arguments may run over several lines
         for (int i = 0; i < f.ptypes.Count; i++)
         {
            // Checked before and after the comma, so too few arguments report the count. Example:
            // f(1) for two parameters stops at ")" with "needs 2 parameters".
            if (lex.token.Item2 == ")") error(f.name + " needs " + f.ptypes.Count + " parameters");
            if (i > 0) NeedToken(",");
            if (lex.token.Item2 == ")") error(f.name + " needs " + f.ptypes.Count + " parameters");
            exp(f.ptypes[i]);
         }
         if (lex.token.Item2 == ",") error(f.name + " has only " + f.ptypes.Count + " parameters");
         NeedToken(")");
         exprLine = saved;
         // CallUser comes after the arguments, which are on the stack in parameter order.
         opcode(Opcodes.CallUser, f.id.ToString());
      }

      /// <summary>
      /// a function call in a procedure form, the value (if any) is thrown away
      /// </summary>
      private void stmCallUser(FuncDef f)
      {
         callUser(f);
         // Drops a def fn's unused value so the stack stays balanced.
         if (f.ret != ExpType.Empty) opcode(Opcodes.Pop, "");
      }

      private void stmReturnUser()
      {
         // The line of the return keyword, used to decide what belongs to the return statement.
         int saved = lex.token.Item3;
         lex.GetToken();
         if (curFn.ret == ExpType.Empty)
         {
            // In a procedure, anything else on the return's line other than ;, } or end would be a
            // value, which a procedure can't return.
            if (lex.token.Item1 != LexRet.EOF && lex.token.Item3 == saved &&
               lex.token.Item2 != ";" && lex.token.Item2 != "}" && lex.token.Item2 != "end")
               error("The procedure " + curFn.name + " has no value to return");
         }
         else
         {
            int s = exprLine;
            exprLine = saved;      // a return value doesn't continue to the next line
            exp(curFn.ret);
            exprLine = s;
         }
         // RetUser is emitted even without a value, so a return in the middle of the body leaves
         // the def at once.
         opcode(Opcodes.RetUser, curFn.id.ToString());
      }

      public void process_function(FnDef fn, ExpType type)
      {
         // The function's result type must match what the name's suffix asks for: numeric for a
         // plain name, string for a $ name.
         if (fn.Ret != type) error("Invalid type function " + fn.Name);
         int saved = exprLine;
         // Arguments run until ")" and may span lines.
         exprLine = -1;
         for (int i = 0; i < fn.Params.Length; i++)
         {
            exp(fn.Params[i]);
            if (i < fn.Params.Length - 1) NeedToken(",");
         }

         NeedToken(")");
         exprLine = saved;
         opcode(Opcodes.CallFunction, fn.Name);
      }

      public void process_array(string name, ExpType type, bool assign)
      {
         // create an address for an element
         if (type == ExpType.Numeric) opcode(Opcodes.VariableAddr, name);
         else opcode(Opcodes.VariableStringAddr, name);
         // For an array symbol, the data is its dimension count.
         int count = lookupsymbolData(name);
         int index = 0;
         {
            int saved = exprLine;
            exprLine = -1; // an index may run over the lines, ex x(i +\n 1)
            // Builds a row-major flat index. Example dim a(3,4,5), a(i,j,k): each index is
            // bound-checked against its dimension, i is multiplied by 4*5 = 20 and j by 5, and the
            // sums give i*20 + j*5 + k.
            while (index < count)
            {
               exp(ExpType.Numeric);
               opcode(Opcodes.IndexCheck, name + "," + index);
               if (index < count - 1)
               {
                  int value = 1;
                  // Multiplies the sizes of all later dimensions, counting back from the last one.
                  for (int t = 1; t < count - index; t++)
                  {
                     value *= lookupsymbolData(name + "%" + (count - t));
                  }

                  opcode(Opcodes.Constantnum, value.ToString());
                  opcode(Opcodes.OperatorBinary, "*");
                  NeedToken(",");
               }

               // The first index has nothing to add to yet, and a one-dimensional access is just
               // its index.
               if (count > 1 && index != 0) opcode(Opcodes.OperatorBinary, "+");
               index++;
            }

            NeedToken(")");
            exprLine = saved;
         }
         opcode(assign ? Opcodes.Arrayindex : Opcodes.ArrayindexValue, "");
      }

      private void process_variable(bool assignment, ExpType exptype)
      {
         string name = lex.token.Item2;
         // Def names are checked first, so a def name in an expression is always a call.
         if (funcs.TryGetValue(name, out FuncDef f))
         {
            if (assignment) error("Function not allowed here");
            if (f.ret == ExpType.Empty) error(name + " is a procedure, it has no value");
            callUser(f);
         }
         else
         {
         name = varName(name); // a local variable of a def is given its real name here
         if (Library.Functions.TryGetValue(name, out FnDef fn))
         {
            if (assignment) error("Function not allowed here");
            lex.GetToken();
            NeedToken("(");
            process_function(fn, exptype);
         }
         else
         {
            // Reading requires an existing symbol; assignment creates a scalar of the requested
            // type on first use.
            if (!assignment) symbolexists(name);
            if (!lookupsymbol(name)) addsym(name, SymType.Variable, exptype, 0);
            SymType symtype = lookupsymbolSymType(name);
            if (symtype == SymType.Array)
            {
               lex.GetToken();
               NeedToken("(");
               process_array(name, lookupsymbolExpType(name), assignment);
            }
            else if (symtype == SymType.Variable)
            {
               lex.GetToken();
               opcode(assignment ? Opcodes.VariableAddr : Opcodes.Variable, name);
            }
            else error("Invalid type");
         }
         }
      }

      /// <summary>
      /// variables and constants
      /// </summary>
      public ExpType process_primary()
      {
         ExpType type = ExpType.Empty;
         if (lex.token.Item1 == LexRet.val)     // constants
         {
            type = ExpType.Numeric;
            // Invalid and infinite numbers are rejected here, so link's double.Parse of the same
            // text succeeds.
            if (!double.TryParse(lex.token.Item2, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || double.IsInfinity(v)) error("Invalid number " + lex.token.Item2);
            opcode(Opcodes.Constantnum, lex.token.Item2);
            lex.GetToken();
         }
         else if (lex.token.Item1 == LexRet.valstr)
         {
            type = ExpType.String;
            // Removes the first and last characters of the token, the string's quotes.
            opcode(Opcodes.ConstantString, lex.token.Item2.Substring(1, lex.token.Item2.Length - 2));
            lex.GetToken();
         }
         else if (lex.token.Item1 == LexRet.idstr) // variable with $
         {
            type = ExpType.String;
            process_variable(false, ExpType.String);
         }
         else if (lex.token.Item1 == LexRet.id) // variable
         {
            type = ExpType.Numeric;
            // x++ and x--: the value is the old one, the ++ or -- must be on the same line as x
            int idLine = lex.token.Item3, fromOp = prg.Count;
            process_variable(false, ExpType.Numeric);
            // Postfix x++: the value was pushed first, then the same access is emitted again as an
            // address and incremented, so the old value stays on the stack. Example: x = 5, y =
            // x++ leaves 5 for y and sets x to 6; an array index expression is emitted, and so
            // evaluated, a second time.
            if ((lex.token.Item2 == "++" || lex.token.Item2 == "--") && lex.token.Item3 == idLine && IsPlainVariable(fromOp))
            {
               string op = lex.token.Item2;
               lex.GetToken();
               CopyAs(fromOp, prg.Count, true);
               incr(op);
            }
         }
         // the prefix form ++var: var = var + 1, and the value is the new one
         else if (lex.token.Item1 == LexRet.op && (lex.token.Item2 == "++" || lex.token.Item2 == "--"))
         {
            type = ExpType.Numeric;
            string op = lex.token.Item2;
            int line = lex.token.Item3;
            lex.GetToken();
            // The variable must follow on the same line; otherwise ++ could join tokens across
            // lines.
            if (lex.token.Item1 != LexRet.id || lex.token.Item3 != line) error(line + 1, op + " needs a numeric variable next to it");
            int varStart = prg.Count;
            process_variable(true, ExpType.Numeric);
            if (!IsPlainVariable(varStart)) error("Invalid use of " + op);
            int end = prg.Count;
            incr(op);
            // Prefix form: the address is built first and incremented, then the access is copied
            // as a value, so the new value is left on the stack.
            CopyAs(varStart, end, false);
         }
         return type;
      }
      /// <summary>
      /// true if the opcodes process_variable() made from start are a variable or an
      /// array element, not a function result
      /// </summary>
      private bool IsPlainVariable(int start)
      {
         // A scalar is a single opcode. An element starts with VariableAddr, which process_array
         // always emits, and ends with an index opcode; a function call ends with CallFunction or
         // CallUser and fails this test.
         int n = prg.Count - start;
         if (n == 1) return prg[start].Item1 == Opcodes.Variable || prg[start].Item1 == Opcodes.VariableAddr;
         Opcodes last = prg[prg.Count - 1].Item1;
         return prg[start].Item1 == Opcodes.VariableAddr && (last == Opcodes.ArrayindexValue || last == Opcodes.Arrayindex);
      }
      /// <summary>
      /// copies the opcodes from start to end, as an address or as a value
      /// </summary>
      private void CopyAs(int start, int end, bool address)
      {
         var part = prg.GetRange(start, end - start);
         for (int i = 0; i < part.Count; i++)
         {
            Opcodes op = part[i].Item1;
            string val = part[i].Item2;
            // Only the first or only opcode and the last one carry the address/value distinction;
            // the index expression and its IndexChecks are copied unchanged.
            if (part.Count == 1) op = address ? Opcodes.VariableAddr : Opcodes.Variable;
            else if (i == part.Count - 1) op = address ? Opcodes.Arrayindex : Opcodes.ArrayindexValue;
            opcode(op, val);
         }
      }

      /// <summary>
      /// adds or subtracts one, with op being ++ or --
      /// </summary>
      /// <param name="op"></param>
      private void incr(string op)
      {
         // ++ becomes += 1, which link turns into a StoreOp with Op.Add on the address already on
         // the stack.
         opcode(Opcodes.Constantnum, "1");
         opcode(Opcodes.OperatorBinary, op == "++" ? "+=" : "-=");
      }

      /// <summary>
      /// Maps a name to (kind, type, data). data is the dimension count of an array, the size of a
      /// "name%i" dimension entry, the label id of a label, or 0 for a variable.
      /// </summary>
      private Dictionary<string, (SymType, ExpType, int)> sym = new Dictionary<string, (SymType, ExpType, int)>();

      private void initstatements()
      {
         // Built on the first statement call. Statement keywords take priority over assignment
         // only when the token is an id or an operator.
         statements = new Dictionary<string, Action>
         {
            { "read",     doread },
            { "loop",     stmLoop },
            { "do",       stmDo },
            { "while",    stmWhile },
            { "if",       stmIf },
            { "else",     () => error("Misplaced else statement") },
            { "for",      stmFor },
            { "print",    stmPrint },
            { "println",  stmPrint },
            { "input",    stmInput },
            { "dim",      stmDim },
            { "goto",     stmGoto },
            { "gosub",    stmGoto },
            { "return",   stmReturn },
            { "exit",     stmExit },
            { "break",    stmBreak },
            { "continue", stmContinue },
            { "nop",      stmNop },
            { "def",      stmDef },
            { "local",    stmLocal },
            { "++",       stmPrefixIncr },
            { "--",       stmPrefixIncr },
         };
         // Library procedures from Proc.Cls onwards become statements by name; the earlier ids are
         // print and input, which have their own parsing.
         foreach (ProcDef p in Library.ProcList)
            if (p.Id >= Proc.Cls) // print and input have their own statements
            {
               // A copy per iteration, so each lambda keeps its own procedure.
               ProcDef proc = p;
               statements[p.Name] = () => stmProc(proc);
            }
      }
      private Dictionary<string, Action> statements;
      public void statement(int mode)
      {
         if (statements == null) initstatements();
         // mode 0 parses one statement (or one block), mode 1 repeats until end or }.
         do
         {
            string c = lex.token.Item2;
            if (c == "begin" || c == "{")
            {
               // many statements
               lex.GetToken();
               // The block is parsed with mode 1 and consumes its own end.
               statement(1);
            }
            else if (c == "end" || c == "}")
            {
               lex.GetToken();
               // end or } outside a block is an error; inside one it sets mode to 0, which ends
               // the loop.
               if (mode == 0) error("Missing begin statement");
               mode = 0;
            }
            else if (lex.token.Item1 == LexRet.EOF)
            {
               // A block reaching the end of the source without its end is an error.
               if (mode == 1) error("Missing end statement");
               mode = 0;
            }
            else
            {
               if ((lex.token.Item1 == LexRet.id || lex.token.Item1 == LexRet.op) && statements.TryGetValue(c, out Action stm))
                  stm();
               else
                  stmAssign();
            }

            // An optional ; after any statement, which lets "if c then a; else b" reach the else.
            if (lex.token.Item2 == ";") lex.GetToken();
         } while (mode == 1);
      }

      /// <summary>
      /// loop statement: repeats until a break
      /// </summary>
      private void stmLoop()
      {
         int top = createlabel();
         int exit = createlabel();
         int oldBreak = breaklabel, oldContinue = continuelabel;
         breaklabel = exit;
         // continue repeats the body, and break jumps past the Jump back to the top.
         continuelabel = top;
         lex.GetToken();
         opcode(Opcodes.Label, top.ToString());
         setlabel(top);
         statement(0);
         opcode(Opcodes.Jump, top.ToString());
         opcode(Opcodes.Label, exit.ToString());
         setlabel(exit);
         breaklabel = oldBreak;
         continuelabel = oldContinue;
      }

      private void stmDo()
      {
         int top = createlabel();
         int cont = createlabel();
         int exit = createlabel();
         int oldBreak = breaklabel, oldContinue = continuelabel;
         breaklabel = exit;
         // continue goes to the condition check, not straight to the top, so the condition is
         // still tested.
         continuelabel = cont;
         lex.GetToken();
         opcode(Opcodes.Label, top.ToString());
         setlabel(top);
         statement(0);
         opcode(Opcodes.Label, cont.ToString());
         setlabel(cont);
         NeedToken("while");
         exp(ExpType.Bool);
         // The loop repeats while the condition is true, so the body always runs at least once.
         opcode(Opcodes.JumpTrue, top.ToString());
         opcode(Opcodes.Label, exit.ToString());
         setlabel(exit);
         breaklabel = oldBreak;
         continuelabel = oldContinue;
      }

      private void stmWhile()
      {
         int top = createlabel();
         int exit = createlabel();
         int oldBreak = breaklabel, oldContinue = continuelabel;
         breaklabel = exit;
         continuelabel = top;
         lex.GetToken();
         opcode(Opcodes.Label, top.ToString());
         setlabel(top);
         // The condition is tested before each pass, and continue goes back to that test.
         exp(ExpType.Bool);
         opcode(Opcodes.JumpFalse, exit.ToString());
         statement(0);
         opcode(Opcodes.Jump, top.ToString());
         opcode(Opcodes.Label, exit.ToString());
         setlabel(exit);
         breaklabel = oldBreak;
         continuelabel = oldContinue;
      }

      private void stmFor()
      {
         string var;
         int loop = createlabel();
         int ok = createlabel();
         int exit = createlabel();
         int cond = createlabel();
         int to = 0;
         int oldBreak = breaklabel;
         int oldContinue = continuelabel;

         continuelabel = loop;
         breaklabel = exit;
         lex.GetToken();
         // Only a plain numeric name can be a loop variable, not a $ name.
         if (lex.token.Item1 != LexRet.id) error("Only scalar numerics allowed");
         // The resolved name is used in the loop's own Variable opcodes, so a def's local loop
         // variable is the local.
         var = varName(lex.token.Item2); // a local loop variable of a def is just a local variable
         process_variable(true, ExpType.Numeric);
         NeedToken("=");
         exp(ExpType.Numeric);
         opcode(Opcodes.OperatorBinary, "assign");

         if (lex.token.Item2 == "downto")
         {
            to = 1;
            lex.GetToken();
         }
         else if (lex.token.Item2 == "upto")
         {
            to = -1;
            lex.GetToken();
         }
         else NeedToken("to");

         // evaluate the end condition
         setlabel(cond);
         opcode(Opcodes.Variable, var);
         exp(ExpType.Numeric);
         // upto excludes the end value, to includes it, and downto counts down while the variable
         // is >= the end.
         if (to == -1) opcode(Opcodes.OperatorBinary, "<");
         else if (to == 0) opcode(Opcodes.OperatorBinary, "<=");
         else opcode(Opcodes.OperatorBinary, ">=");
         opcode(Opcodes.JumpFalse, exit.ToString());
         opcode(Opcodes.Jump, ok.ToString());
         setlabel(loop);
         opcode(Opcodes.VariableAddr, var);
         opcode(Opcodes.Variable, var);
         if (lex.token.Item2 == "step")
         {
            lex.GetToken();
            exp(ExpType.Numeric);
         }
         else opcode(Opcodes.Constantnum, "1");
         // downto subtracts the step; to and upto add it.
         if (to == 1)
            opcode(Opcodes.OperatorBinary, "-");
         else
            opcode(Opcodes.OperatorBinary, "+");
         opcode(Opcodes.OperatorBinary, "assign");
         opcode(Opcodes.Jump, cond.ToString());
         setlabel(ok);
         statement(0);
         opcode(Opcodes.Jump, loop.ToString());
         setlabel(exit);
         breaklabel = oldBreak;
         continuelabel = oldContinue;
      }

      private void stmBreak()
      {
         lex.GetToken();
         // -1 means no enclosing loop in this body.
         if (breaklabel > -1)
            opcode(Opcodes.Jump, breaklabel.ToString());
         else
            error("Misplaced break statement");
      }

      private void stmContinue()
      {
         lex.GetToken();
         if (continuelabel > -1)
            opcode(Opcodes.Jump, continuelabel.ToString());
         else
            error("Misplaced continue statement");
      }

      private void stmIf()
      {
         int label = createlabel();
         lex.GetToken();
         exp(ExpType.Bool);
         // If the condition is false, control jumps past the then part, or to the else part.
         opcode(Opcodes.JumpFalse, label.ToString());
         if (lex.token.Item2 == "then") lex.GetToken(); // optional then
         statement(0);
         // A nested if without its own else takes the next else first, so else binds to the
         // nearest if.
         if (lex.token.Item2 == "else")
         {
            int label2 = createlabel();
            // The then part jumps over the else part.
            opcode(Opcodes.Jump, label2.ToString());
            setlabel(label);
            lex.GetToken();
            statement(0);
            opcode(Opcodes.Label, label2.ToString());
            setlabel(label2);
         }
         else
         {
            opcode(Opcodes.Label, label.ToString());
            setlabel(label);
         }
      }

      private void stmPrint()
      {
         string command = lex.token.Item2;                          // the expressions of a print
         int saved = lex.token.Item3;                               // end at the end of its line
         bool first = true;
         do
         {
            lex.GetToken();
            // After a comma, the next item may start on a new line, and that line becomes the new
            // limit.
            if (!first) saved = lex.token.Item3;
            ExpType type = ExpType.Empty;
            // The first item must be on print's own line; a bare print outputs an empty string.
            if (!first || lex.token.Item3 <= saved)
            {
               int s = exprLine;
               exprLine = saved;
               type = exp();
               exprLine = s;
            }
            first = false;
            if (type == ExpType.Empty)
            {
               opcode(Opcodes.ConstantString, "");
               type = ExpType.String;
            }
            // The procedure name joins the command and the type letter. Example: println a$ gives
            // "printlns", and print 3 gives "printn".
            opcode(Opcodes.CallProcedure, command + (type == ExpType.String ? "s" : "n"));
         } while (lex.token.Item2 == "," && lex.token.Item3 <= saved);
      }
      private void stmInput()
      {
         lex.GetToken();
         if (lex.token.Item1 == LexRet.id || lex.token.Item1 == LexRet.idstr)
         {
            bool isString = lex.token.Item1 == LexRet.idstr;
            // The variable is parsed as an address; link adds the store after the input call.
            process_variable(true, isString ? ExpType.String : ExpType.Numeric);
            opcode(Opcodes.CallProcedure, isString ? "inputs" : "inputn");
         }
         else error("Variable expected");
      }
      private void stmDim()
      {
         lex.GetToken();
         if (lex.token.Item1 == LexRet.id || lex.token.Item1 == LexRet.idstr)
         {
            string var = lex.token.Item2;
            ExpType type = lex.token.Item1 == LexRet.id ? ExpType.Numeric : ExpType.String;
            int dims = 0;
            int value;
            long total = 1;
            if (Library.Functions.ContainsKey(var)) error("Symbol already exists " + var);
            // An existing symbol with this name is an error, so an array can't be declared twice.
            lookupsymbol(var, true);
            lex.GetToken();
            NeedToken("(");
            while (lex.token.Item1 == LexRet.val)
            {
               // Only unsigned integer literals are accepted as dimensions; NumberStyles.None
               // rejects signs, decimals and spaces.
               if (!int.TryParse(lex.token.Item2, NumberStyles.None, CultureInfo.InvariantCulture, out value)) error("Invalid dimension");
               // total is a long, so the product can't overflow before the MAXARRAY check.
               // Example: dim a(65536,65536) gives 2^32, over the limit.
               total = total * value;
               if (value < 1 || value > STACKSIZE) error("Invalid dimension");
               // Dimension i is stored as "name%i", which link and process_array read back.
               addsym(var + "%" + dims, SymType.Array, type, value);
               dims++;
               lex.GetToken();
               if (lex.token.Item2 != ",") break;
               lex.GetToken();
            }

            if (dims == 0) error("invalid array definition");
            if (total > MAXARRAY) error("Array too large"); // the interpreter encodes an element index in 24 bits
            addsym(var, SymType.Array, type, dims);
            NeedToken(")");
         }
         else error("Variable expected");
      }
      private void stmGoto()
      {
         int label;
         string command = lex.token.Item2;
         if (curFn != null) error(command + " is not possible inside a def");
         lex.GetToken();
         if (lex.token.Item1 != LexRet.id) error("Label expected");
         // A label named before it is defined gets a label id now; stmAssign fills in its position
         // when the label appears.
         if (lookupsymbol(lex.token.Item2) && lookupsymbolSymType(lex.token.Item2) == SymType.Label)
            label = lookupsymbolData(lex.token.Item2);
         else
         {
            label = createlabel();
            addsym(lex.token.Item2, SymType.Label, ExpType.Empty, label);
         }

         // gosub becomes Call, which Return pairs with.
         if (command == "goto") opcode(Opcodes.Jump, label.ToString());
         else opcode(Opcodes.Call, label.ToString());
         lex.GetToken();
      }
      private void stmReturn()
      {
         if (curFn != null)
         {
            // Inside a def, return leaves the def instead of returning from a gosub.
            stmReturnUser(); // returns a value if it's a def with a datatype
         }
         else
         {
            lex.GetToken();
            opcode(Opcodes.Return, "");
         }
      }
      private void stmExit()
      {
         string value = "";
         lex.GetToken();
         // Only a literal number on the same statement is taken as the exit code; otherwise the
         // operand stays empty and link uses 0.
         if (lex.token.Item1 == LexRet.val)
         {
            value = lex.token.Item2;
            lex.GetToken();
         }

         opcode(Opcodes.Exit, value);
      }
      /// <summary>
      /// "++var" and "--var" as a statement
      /// </summary>
      private void stmPrefixIncr()
      {
         string op = lex.token.Item2;
         int line = lex.token.Item3;
         lex.GetToken();
         if (lex.token.Item1 != LexRet.id || lex.token.Item3 != line) error(line + 1, op + " needs a numeric variable next to it, like i" + op + " or " + op + "i");
         // As a statement, the value isn't needed, so only the increment is emitted and nothing is
         // left on the stack.
         process_variable(true, ExpType.Numeric);
         incr(op);
      }
      private void stmNop()
      {
         lex.GetToken();
         opcode(Opcodes.Nop, "");
      }
      /// <summary>
      /// a library procedure with its parameters
      /// </summary>
      private void stmProc(ProcDef p)
      {
         lex.GetToken();
         // Arguments follow the procedure name without parentheses, separated by commas.
         for (int i = 0; i < p.Params.Length; i++)
         {
            if (i > 0) NeedToken(",");
            exp(p.Params[i]);
         }

         opcode(Opcodes.CallProcedure, p.Name);
      }

      private void stmAssign()
      {
         bool let = false;
         // A def name at the start of a statement is a call whose value, if any, is dropped.
         if ((lex.token.Item1 == LexRet.id || lex.token.Item1 == LexRet.idstr) && funcs.TryGetValue(lex.token.Item2, out FuncDef f))
         {
            stmCallUser(f);
         }
         else
         {
            if (lex.token.Item2 == "let")
            {
               // just if it wants to say let
               lex.GetToken();
               let = true;
            }

            // A label token keeps its trailing ":"; after let it isn't accepted as a label.
            if (!let && lex.token.Item1 == LexRet.label)
            {
               // a label
               int label = -1;
               if (curFn != null) error("A label is not possible inside a def");
               string name = lex.token.Item2;
               name = name.Substring(0, name.Length - 1); // leave the :
               lex.GetToken();
               // A label may already exist from a goto that came first; if its position is still
               // unset, it is set now, otherwise it is defined twice.
               if (lookupsymbol(name))
               {
                  // does the symbol exist?
                  if (lookupsymbolSymType(name) == SymType.Label && getlabel(lookupsymbolData(name)) == -1)
                     label = lookupsymbolData(name);
                  else
                     error("Label " + name + " already defined");
               }
               else
               {
                  label = createlabel();
                  addsym(name, SymType.Label, ExpType.Empty, label);
               }

               setlabel(label); // the label's address is here
            }
            else if (lex.token.Item1 == LexRet.id)
            {
               int idLine = lex.token.Item3;
               process_variable(true, ExpType.Numeric);
               // x++ as a statement only increments; the ++ must be on the same line as the
               // variable.
               if ((lex.token.Item2 == "++" || lex.token.Item2 == "--") && lex.token.Item3 == idLine)
               {
                  string op = lex.token.Item2;
                  lex.GetToken();
                  incr(op);
               }
               else if (assignops.ContainsKey(lex.token.Item2))
               {
                  string op = lex.token.Item2;
                  lex.GetToken();
                  exp(ExpType.Numeric);
                  opcode(Opcodes.OperatorBinary, op);
               }
               else
               {
                  NeedToken("=");
                  exp(ExpType.Numeric);
                  opcode(Opcodes.OperatorBinary, "assign");
               }
            }
            else if (lex.token.Item1 == LexRet.idstr)
            {
               process_variable(true, ExpType.String);
               // Strings have only plain assignment and += (append).
               if (lex.token.Item2 == "+=")
               {
                  lex.GetToken();
                  exp(ExpType.String);
                  opcode(Opcodes.OperatorBinary, "str+=");
               }
               else
               {
                  NeedToken("=");
                  exp(ExpType.String);
                  opcode(Opcodes.OperatorBinary, "assignstring");
               }
            }
            else error("Lvalue expected");
         }
      }

      public bool addsym(string name, SymType symtype, ExpType exptype, int val)
      {
         // The first definition wins: an existing name is left unchanged and false is returned,
         // with no error.
         if (sym.ContainsKey(name))
         {
            return false;
         }
         else
         {
            sym.Add(name, (symtype, exptype, val));
            return true;
         }
      }
      public void symbolexists(string name)
      {
         if (!sym.ContainsKey(name)) error("Undefined variable " + name);
      }
      public bool lookupsymbol(string name, bool errwhendefined = false)
      {
         if (sym.ContainsKey(name))
         {
            if (errwhendefined) error("Symbol already exists " + name);
            return true;
         }
         return false;
      }
      public ExpType lookupsymbolExpType(string name)
      {
         // The lookup functions use the indexer, so a name not in sym throws KeyNotFoundException;
         // callers check with lookupsymbol or symbolexists first.
         return sym[name].Item2;
      }
      public SymType lookupsymbolSymType(string name)
      {
         return sym[name].Item1;
      }
      public int lookupsymbolData(string name)
      {
         return sym[name].Item3;
      }
      public void listsymbols()
      {
         foreach (KeyValuePair<string, (SymType, ExpType, int)> x in sym)
         {
            // Lists variables and arrays, including the "name%i" dimension entries; labels are
            // left out.
            if (x.Value.Item1 == SymType.Variable || x.Value.Item1 == SymType.Array)
               Console.WriteLine("{0} {1} {2} {3}", x.Key, x.Value.Item1, x.Value.Item2, x.Value.Item3);
         }
      }
   }
}
