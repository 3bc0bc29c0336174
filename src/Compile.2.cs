/*
 * Shared definitions for the compiler: a record for each user function, plus enums that name
 * runtime procedures, built-in function kinds, expression and symbol types, instruction opcodes
 * and optimizer switches.
 */
using System;
using System.Reflection.Emit;
using System.Collections.Generic;

namespace basick
{
    /// <summary>
    /// One user function: its name and number, parameter names with the matching type in ptypes at
    /// the same index, its return type, its local names and the bounds of its body.
    /// </summary>
    internal class FuncDef
    {
        public string name;
        public int id;
        public bool defined = false;
        public string symName(string v) { return name + "." + v; }  // so a local name never collides with a global one
        public ExpType ret = ExpType.Empty;
        public List<string> pnames = new List<string>();
        public List<ExpType> ptypes = new List<ExpType>();
        public Dictionary<string, string> locals = new Dictionary<string, string>();   // BASIC-name → symName
        public List<string> localSyms = new List<string>();
        /// <summary>
        /// Both start at -1, a value no real position has.
        /// </summary>
        public int bodyStart = -1, bodyEnd = -1;
    }

    internal enum Proc
    {
        PrintN, PrintS, PrintLnN, PrintLnS, InputN, InputS, Cls, GotoXY, SetCursor,
        Color, Plot, Line, Rectangle, Delay
    }

    internal enum FnKind
    {
        N_N, N_S, S_N, SN_S, SNN_S, Z_S, Z_N
    }

    public enum ExpType { Empty, Numeric, String, Bool }

    public enum SymType { Variable, Label, Function, Array }

    internal enum Op
    {
        PushNum, PushStr, LoadNum, LoadStr, AddrVar, AddrArr, IndexCheck, ArrIndex, ArrLoadNum, ArrLoadStr,
        Store, StoreS, StoreOp, StoreAddS,
        Add, Sub, Mul, Div, Mod, Pow, Shl, Shr, BitAnd, BitOr, BitXor, Lt, Le, Gt, Ge, Eq, Ne, SAdd,
        SLt, SLe, SGt, SGe, SEq, SNe, Neg, Plus, BitNot, Dup, Jump, JumpTrue, JumpFalse, Call, Return,
        Nop,
        Exit,
        CallFn, CallProc, CallUser, RetUser, Pop, AddNum, PopNum, PopStr
    }

    // the optimizer, all switchable (see OptName in Program.cs)
    [Flags]
    internal enum OptFlags
    {
        /// <summary>
        /// Each switch is its own bit, so switches combine with |; All is 31, which is 1+2+4+8+16,
        /// every switch at once.
        /// </summary>
        None = 0, Fold = 1, Dead = 2, Jump = 4,
        Cheap = 8,
        Inline = 16,
        All = 31
    }
}
