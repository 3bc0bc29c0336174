/*
 * Defines the instruction record, per-array and per-function records, and the Image bundling code
 * with its variable, array and function tables. Library's static constructor fills, for functions
 * and for procedures alike, a list indexed by id and a dictionary keyed by source name. Each
 * function registration finds its method on RT by name, derives a shape from its parameter and
 * return types, and builds the one typed delegate for that shape. A missing method, unknown shape
 * or duplicate name throws inside the static constructor, which leaves Library unusable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace basick
{
    /// <summary>
    /// An instruction we can interpret or (with the assembly back end) emit as IL.
    ///
    /// The stack machine mirrors what the old code had: pushes happen left to right
    /// through an expression, so when an operator runs, the left operand is *under*
    /// the right. StoreOp relies on that.
    ///
    /// Operand a is an index (local slot, fn/proc id) wherever one fits; num/str carry
    /// immediates. Nothing here knows about Tokens or ASTs.
    /// </summary>
    internal class Instr
    {
        public Op op;
        public int a;                  // index: variable/array/function/label-target
        public int b;                  // second index (dims, operator code, arg count)
        public double num;
        public string str;
        public int line;                // source line, carried through optimisation

        /// <summary>
        /// Appends only the operands the opcode uses; CallFn looks a up in FunctionList, so a must
        /// be the function's position there, and StoreOp prints b as an Op name. Unmatched opcodes
        /// print their bare name.
        /// </summary>
        public override string ToString()
        {
            string s = op.ToString();
            if (op == Op.PushNum) s += " " + RT.Fmt(num);
            else if (op == Op.PushStr) s += " \"" + str + "\"";
            else if (op == Op.CallFn) s += " " + Library.FunctionList[a].Name;
            else if (op == Op.CallProc) s += " " + (Proc)a;
            else if (op == Op.CallUser || op == Op.RetUser) s += " " + a;
            else if (op == Op.AddNum) s += " " + a + ", " + RT.Fmt(num);
            else if (op == Op.StoreOp) s += " " + (Op)b;
            else if (op == Op.IndexCheck) s += " " + a + "," + b;
            else if (op == Op.LoadNum || op == Op.LoadStr || op == Op.AddrVar || op == Op.AddrArr
                  || op == Op.PopNum || op == Op.PopStr || op == Op.ArrIndex
                  || op == Op.ArrLoadNum || op == Op.ArrLoadStr
                  || op == Op.Jump || op == Op.JumpTrue || op == Op.JumpFalse || op == Op.Call || op == Op.Exit)
                s += " " + a;
            return s;
        }
    }

    internal class ArrInfo
    {
        public string name;
        public ExpType type;
        public int[] dims;
        public int total;
        public bool dynamic;
    }

    /// <summary>
    /// The body is the half-open range from entry to end, so five instructions starting at 10 have
    /// end 15.
    /// </summary>
    internal class FuncInfo
    {
        public string name;
        public int entry;               // first instruction of the body
        public int end;                 // one past the last
        public ExpType ret;
        public bool[] paramStr;         // whether each parameter is a string
        public int[] paramSlot;         // stack slot in the new frame
        public int[] numLocals;         // numeric locals (params included)
        public int[] strLocals;
    }

    internal class Image
    {
        public Instr[] code;
        public List<FuncInfo> funcs = new List<FuncInfo>();
        public List<string> numvars = new List<string>();
        public List<string> strvars = new List<string>();
        public List<ArrInfo> arrays = new List<ArrInfo>();
        /// <summary>
        /// -1 marks not yet declared, so either must be checked for a negative value before use as
        /// an index.
        /// </summary>
        public int argcSlot = -1;       // slot of argc
        public int argsArray = -1;      // slot of args$
    }

    /// <summary>One entry in the function table the compiler resolves names against.</summary>
    internal class FnDef
    {
        /// <summary>
        /// Fn sets this to the list's count just before appending, so it equals the definition's
        /// position in FunctionList.
        /// </summary>
        public int Id;
        public string Name;
        public ExpType Ret;
        public ExpType[] Params;
        public MethodInfo Method;
        public FnKind Kind;

        // Typed delegates, built once at startup.
        public Func<double, double> NN;
        public Func<double, string> NS;
        public Func<string, double> SN;
        public Func<string, double, string> SNS;
        public Func<string, double, double, string> SNNS;
        public Func<string> ZS;
        public Func<double> ZN;
    }

    internal class ProcDef
    {
        public Proc Id;
        public string Name;
        public ExpType[] Params;
        public MethodInfo Method;
    }

    internal static class Library
    {
        public static readonly List<FnDef> FunctionList = new List<FnDef>();
        public static readonly Dictionary<string, FnDef> Functions = new Dictionary<string, FnDef>();
        public static readonly List<ProcDef> ProcList = new List<ProcDef>();
        public static readonly Dictionary<string, ProcDef> Procs = new Dictionary<string, ProcDef>();

        private const ExpType N = ExpType.Numeric;
        private const ExpType S = ExpType.String;

        /// <summary>
        /// Writes N or S per parameter, then &gt;, then the return letter: mid$ with S, N, N
        /// returning a string gives SNN&gt;S, and pi gives &gt;N. A shape with no case, such as
        /// NN&gt;N, throws, and CreateDelegate throws if the method's real signature does not fit
        /// the chosen Func type.
        /// </summary>
        private static void Fn(string name, ExpType ret, string method, params ExpType[] ps)
        {
            FnDef f = new FnDef { Id = FunctionList.Count, Name = name, Ret = ret, Params = ps, Method = typeof(RT).GetMethod(method) };
            // GetMethod returns null for an unknown name, so a misspelt method fails here with its
            // name instead of leaving a null method in the table.
            if (f.Method == null) throw new InvalidOperationException("RT." + method + " missing");

            string shape = "";
            // Any type other than Numeric counts as S.
            foreach (ExpType p in ps) shape += p == ExpType.Numeric ? "N" : "S";
            shape += ">" + (ret == ExpType.Numeric ? "N" : "S");

            switch (shape)
            {
                case "N>N": f.Kind = FnKind.N_N; f.NN = (Func<double, double>)Delegate.CreateDelegate(typeof(Func<double, double>), f.Method); break;
                case "N>S": f.Kind = FnKind.N_S; f.NS = (Func<double, string>)Delegate.CreateDelegate(typeof(Func<double, string>), f.Method); break;
                case "S>N": f.Kind = FnKind.S_N; f.SN = (Func<string, double>)Delegate.CreateDelegate(typeof(Func<string, double>), f.Method); break;
                case "SN>S": f.Kind = FnKind.SN_S; f.SNS = (Func<string, double, string>)Delegate.CreateDelegate(typeof(Func<string, double, string>), f.Method); break;
                case "SNN>S": f.Kind = FnKind.SNN_S; f.SNNS = (Func<string, double, double, string>)Delegate.CreateDelegate(typeof(Func<string, double, double, string>), f.Method); break;
                case ">S": f.Kind = FnKind.Z_S; f.ZS = (Func<string>)Delegate.CreateDelegate(typeof(Func<string>), f.Method); break;
                case ">N": f.Kind = FnKind.Z_N; f.ZN = (Func<double>)Delegate.CreateDelegate(typeof(Func<double>), f.Method); break;
                default: throw new InvalidOperationException("function shape " + shape);
            }
            FunctionList.Add(f);
            // Dictionary.Add throws on a repeated name, so each source name maps to one
            // definition.
            Functions.Add(name, f);
        }

        /// <summary>
        /// Procedures keep only the method and declared parameter types, with no shape check or
        /// delegate, and Id comes from the caller, so it need not match the ProcList position.
        /// </summary>
        private static void Pr(Proc id, string name, string method, params ExpType[] ps)
        {
            ProcDef p = new ProcDef { Id = id, Name = name, Params = ps, Method = typeof(RT).GetMethod(method) };
            if (p.Method == null) throw new InvalidOperationException("RT." + method + " missing");
            ProcList.Add(p);
            Procs.Add(name, p);
        }

        /// <summary>
        /// Function ids follow registration order, so inserting a function anywhere but at the end
        /// renumbers every function after it. Lookups use the default case-sensitive comparer, so
        /// these lowercase names match only exactly.
        /// </summary>
        static Library()
        {
            Fn("hex$", ExpType.String, "FnHex", N);
            Fn("bin$", ExpType.String, "FnBin", N);
            Fn("mid$", ExpType.String, "FnMid", S, N, N);
            Fn("left$", ExpType.String, "FnLeft", S, N);
            Fn("right$", ExpType.String, "FnRight", S, N);
            Fn("str$", ExpType.String, "FnStr", N);
            Fn("val", ExpType.Numeric, "FnVal", S);
            Fn("asc", ExpType.Numeric, "FnAsc", S);
            Fn("chr$", ExpType.String, "FnChr", N);
            Fn("time$", ExpType.String, "FnTime");
            Fn("inkey$", ExpType.String, "FnInkey");
            Fn("sin", ExpType.Numeric, "FnSin", N);
            Fn("sqrt", ExpType.Numeric, "FnSqrt", N);
            Fn("rnd", ExpType.Numeric, "FnRnd");
            Fn("intrnd", ExpType.Numeric, "FnIntrnd", N);
            Fn("abs", ExpType.Numeric, "FnAbs", N);
            Fn("int", ExpType.Numeric, "FnInt", N);
            Fn("len", ExpType.Numeric, "FnLen", S);
            Fn("pi", ExpType.Numeric, "FnPi");
            Fn("log", ExpType.Numeric, "FnLog", N);
            Fn("ln", ExpType.Numeric, "FnLn", N);

            Pr(Proc.PrintN, "printn", "PrintN", N);
            Pr(Proc.PrintS, "prints", "PrintS", S);
            Pr(Proc.PrintLnN, "printlnn", "PrintLnN", N);
            Pr(Proc.PrintLnS, "printlns", "PrintLnS", S);
            Pr(Proc.InputN, "inputn", "InputN");
            Pr(Proc.InputS, "inputs", "InputS");
            Pr(Proc.Cls, "cls", "Cls");
            Pr(Proc.GotoXY, "gotoxy", "GotoXY", N, N);
            Pr(Proc.SetCursor, "setcursor", "SetCursor", N);
            // Source and method names may differ, as color maps to SetColor; only the method
            // string must exist on RT.
            Pr(Proc.Color, "color", "SetColor", N);
            Pr(Proc.Plot, "plot", "Plot", N, N);
            Pr(Proc.Line, "line", "DrawLine", N, N, N, N);
            Pr(Proc.Rectangle, "rectangle", "DrawRect", N, N, N, N);
            Pr(Proc.Delay, "delay", "Delay", N);
        }
    }
}
