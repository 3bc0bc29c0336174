/*
 * Rewrites the instruction list of an Image while keeping what the program computes. Run copies
 * img.code into a working list and repeats the enabled fold, peephole, jump and reachability
 * passes until none reports a change, for at most 50 rounds. When inlining is enabled, it
 * alternates inline expansion with more cleanup rounds, then writes the list back. Each pass marks
 * indices in a delete array and calls Compact, which remaps jump, call and function-boundary
 * operands so the next pass sees consistent indices. Branch targets are recomputed at the start of
 * every pass, and multi-instruction folds fire only when no branch lands inside the span.
 */
using System;
using System.Collections.Generic;

namespace basick
{
    /// <summary>
    /// Post-codegen rewriting on the internal image. Stages: (1) peephole folds
    /// of constant expressions, constant conditional jumps and pure library
    /// calls, (2) removal of index checks on in-range constant indices and
    /// rewriting of simple compound assignments, (3) jump threading,
    /// (4) unreachable code removal and compaction, (5) a conservative inliner
    /// for small user routines. A constant is folded only when its evaluation
    /// does not fail and yields a finite value.
    /// </summary>
    internal class Optimizer
    {
        /// <summary>
        /// Mutated in place: code is replaced at the end of Run, funcs entry/end values are
        /// remapped by every compaction, and DeadPass may shrink the funcs list.
        /// </summary>
        private readonly Image img;
        private readonly OptFlags flags;
        /// <summary>
        /// Working copy that Compact and InlinePass replace wholesale, so an index taken before one
        /// of those calls is stale afterwards.
        /// </summary>
        private List<Instr> code;

        public Optimizer(Image img, OptFlags flags) { this.img = img; this.flags = flags; }

        /// <summary>
        /// flags is a bit set; a pass runs when any bit of f is present.
        /// </summary>
        private bool on(OptFlags f) { return (flags & f) != 0; }

        public void Run()
        {
            // The passes edit this list; img.code keeps the original array until the final
            // assignment below.
            code = new List<Instr>(img.code);
            Cleanup();
            // Inline passes are followed by another cleanup round; a few are
            // allowed so inlined constants/dead code fold away.
            if (on(OptFlags.Inline))
                for (int round = 0; round < 4; round++)
                {
                    // False means no call site was expanded, so another round would find nothing
                    // new.
                    if (!InlinePass()) break;
                    Cleanup();
                }
            img.code = code.ToArray();
        }

        private void Cleanup()
        {
            // The 50-round cap bounds the fixpoint loop even if passes keep reporting changes.
            for (int round = 0; round < 50; round++)
            {
                bool changed = false;
                // Each pass compacts before returning, so the next pass always starts from dense,
                // correctly remapped indices.
                if (on(OptFlags.Fold)) changed |= FoldPass();
                if (on(OptFlags.Cheap)) changed |= CheapPass();
                if (on(OptFlags.Jump)) changed |= JumpPass();
                if (on(OptFlags.Dead)) changed |= DeadPass();
                if (!changed) break;
            }
        }

        /// <summary>
        /// Along with Call, these are the opcodes whose operand a is a code index; CallUser's
        /// operand is a function number instead.
        /// </summary>
        private static bool isJump(Op op)
        {
            return op == Op.Jump || op == Op.JumpTrue || op == Op.JumpFalse;
        }

        /// <summary>Which instruction indices are branch targets of any kind
        /// (conditional/unconditional jumps, subroutine calls, the instruction
        /// after a call, and function entry/end). A pass may only merge an
        /// instruction into its predecessor when it is not a target, so
        /// splicing never changes control flow for runs reaching the start.</summary>
        private bool[] Targets()
        {
            // Two spare slots: a call at the last index marks t[code.Count], and a function end
            // may equal code.Count.
            bool[] t = new bool[code.Count + 2];
            for (int i = 0; i < code.Count; i++)
            {
                Op op = code[i].op;
                // CallUser is not marked here because its operand is a function number; routine
                // entries are marked from img.funcs below.
                if (isJump(op) || op == Op.Call) t[code[i].a] = true;
                if (op == Op.Call || op == Op.CallUser) t[i + 1] = true;   // after-call boundary
            }
            // Marking both ends keeps any fold from merging instructions across a routine
            // boundary.
            foreach (FuncInfo f in img.funcs) { t[f.entry] = true; t[f.end] = true; }
            return t;
        }

        /// <summary>True if no target falls strictly inside (i, i+len).</summary>
        private static bool free(bool[] tg, int i, int len)
        {
            // k starts at 1 because i itself may be a target; a jump to i still runs the whole
            // replacement.
            for (int k = 1; k < len; k++) if (tg[i + k]) return false;
            return true;
        }

        /// <summary>Removes the indices marked in the del array and compacts
        /// the code, remapping every jump target, call target and function
        /// boundary. Jump targets point at the instruction that must execute
        /// next, or the end-of-code index; both remap to "first kept index
        /// >= old index", which is exact for deletions.</summary>
        private void Compact(bool[] del)
        {
            int n = code.Count;
            // One extra slot so that a target equal to n (end of code) maps to the new count.
            int[] map = new int[n + 1];
            int w = 0;
            // A deleted index gets w, the position the next kept instruction will take. Example:
            // del = {F,T,F} gives map = [0,1,1] and map[3] = 2, so a jump to old 1 lands on old 2,
            // now at 1.
            for (int i = 0; i < n; i++) { map[i] = w; if (!del[i]) w++; }
            map[n] = w;
            List<Instr> outc = new List<Instr>(w);
            for (int i = 0; i < n; i++)
                if (!del[i])
                {
                    Instr c = code[i];
                    // The kept Instr object itself is modified, and only operands that are code
                    // indices are remapped; CallUser and RetUser operands are function numbers.
                    if (isJump(c.op) || c.op == Op.Call) c.a = map[c.a];
                    outc.Add(c);
                }
            code = outc;
            // A boundary whose instruction was deleted moves to the next kept one, so an emptied
            // routine ends up with entry == end.
            foreach (FuncInfo f in img.funcs) { f.entry = map[f.entry]; f.end = map[f.end]; }
        }

        /// <summary>
        /// Only op, a and line are set; b, num and str keep their defaults.
        /// </summary>
        private static Instr make(Op op, int a, int line)
        {
            var i = new Instr(); i.op = op; i.a = a; i.line = line; return i;
        }

        private static bool isNumCompare(Op op)
        {
            return op == Op.Lt || op == Op.Le || op == Op.Gt || op == Op.Ge || op == Op.Eq || op == Op.Ne;
        }

        private static bool isNumBinary(Op op)
        {
            // The arithmetic and bitwise operators are the opcodes from Add to BitXor.
            if (op >= Op.Add && op <= Op.BitXor) return true;
            return isNumCompare(op);
        }

        private static bool isStrCompare(Op op)
        {
            return op == Op.SLt || op == Op.SLe || op == Op.SGt || op == Op.SGe || op == Op.SEq || op == Op.SNe;
        }

        // --- number / string evaluation. Returns false when evaluation errors
        // or yields a non-finite value (left for the VM to report). ---

        private static bool evalBinary(Op op, double x, double y, out double r)
        {
            // r is assigned before the try because the out parameter must be set on the exception
            // path too.
            r = 0;
            try
            {
                switch (op)
                {
                    case Op.Lt: r = x < y ? 1 : 0; return true;
                    case Op.Le: r = x <= y ? 1 : 0; return true;
                    case Op.Gt: r = x > y ? 1 : 0; return true;
                    case Op.Ge: r = x >= y ? 1 : 0; return true;
                    case Op.Eq: r = x == y ? 1 : 0; return true;
                    case Op.Ne: r = x != y ? 1 : 0; return true;
                    // All non-comparison opcodes are delegated to Compile.arith; any exception it
                    // throws makes the fold give up.
                    default: r = Compile.arith(op, x, y); break;
                }
            }
            catch (Exception) { return false; }
            // A NaN or infinite result also reports failure, so the original instructions stay for
            // the runtime to handle.
            return !(double.IsNaN(r) || double.IsInfinity(r));
        }

        private static bool evalStrCompare(Op op, string x, string y, out double r)
        {
            // Ordinal comparison orders by character code, independent of culture; for example "B"
            // sorts before "a".
            int c = string.CompareOrdinal(x, y);
            switch (op)
            {
                case Op.SLt: r = c < 0 ? 1 : 0; break;
                case Op.SLe: r = c <= 0 ? 1 : 0; break;
                case Op.SGt: r = c > 0 ? 1 : 0; break;
                case Op.SGe: r = c >= 0 ? 1 : 0; break;
                case Op.SEq: r = c == 0 ? 1 : 0; break;
                // Callers filter with isStrCompare, so the default branch is reached only for SNe.
                default: r = c == 0 ? 0 : 1; break;      // Op.SNe
            }
            // String comparison cannot fail, so every string compare is folded.
            return true;
        }

        private static Instr num(double v, int line)
        {
            // Builds a fresh PUSHNUM; a, b and str keep their defaults.
            Instr i = new Instr(); i.op = Op.PushNum; i.num = v; i.line = line; return i;
        }

        private static Instr str(string v, int line)
        {
            Instr i = new Instr(); i.op = Op.PushStr; i.str = v; i.line = line; return i;
        }

        private static bool finite(double v) { return !(double.IsNaN(v) || double.IsInfinity(v)); }

        /// <summary>Library functions treated as pure, so a call with
        /// constant arguments may be evaluated at compile time.</summary>
        private static readonly HashSet<string> pure = new HashSet<string>
        {
            "hex$", "bin$", "mid$", "left$", "right$", "str$", "val", "asc", "chr$",
            "sin", "sqrt", "abs", "int", "len", "pi", "log", "ln"
        };

        /// <summary>Simulates constant binary operations on PUSHNUM/PUSHSTR
        /// operands, pure-function calls, neg/bitnot of constants and
        /// conditional jumps on constants. Never folds across a jump target.</summary>
        private bool FoldPass()
        {
            // n is fixed for the whole scan: instructions are overwritten in place, and indices
            // only shift in the Compact at the end.
            int n = code.Count;
            bool[] del = new bool[n];
            bool[] tg = Targets();
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                Instr a = code[i];
                // These are deleted even when they are branch targets, because Compact redirects
                // such jumps to the next kept instruction.
                if (a.op == Op.Nop || a.op == Op.Plus)
                {
                    // Standalone no-op: always safe, the target remaps.
                    del[i] = true; any = true; continue;
                }
                Instr b = i + 1 < n ? code[i + 1] : null;
                Instr c = i + 2 < n ? code[i + 2] : null;
                Instr d = i + 3 < n ? code[i + 3] : null;
                // A zero-argument pure call becomes a single PUSHNUM of its result. Being one
                // instruction, it needs no target check.
                if (a.op == Op.CallFn)
                {
                    // The operand a of CALLFN indexes Library.FunctionList.
                    FnDef f = Library.FunctionList[a.a];
                    if (f.Kind == FnKind.Z_N && pure.Contains(f.Name))
                    {
                        double r = f.ZN();
                        if (finite(r)) { code[i] = num(r, a.line); any = true; }
                    }
                    continue;
                }
                if (a.op == Op.PushNum && b != null)
                {
                    // PUSHNUM x; PUSHNUM y; op becomes PUSHNUM r with x on the left, so 2, 3, Sub
                    // folds to -1.
                    if (b.op == Op.PushNum && c != null && isNumBinary(c.op) && free(tg, i, 3))
                    {
                        double r;
                        if (evalBinary(c.op, a.num, b.num, out r))
                        {
                            code[i] = num(r, a.line);
                            // The consumed instructions are skipped. A folded result that now
                            // precedes another constant is combined in the next Cleanup round.
                            del[i + 1] = del[i + 2] = true; any = true; i += 2;
                        }
                    }
                    else if ((b.op == Op.Neg || b.op == Op.BitNot) && free(tg, i, 2))
                    {
                        // Neg is computed directly, while BitNot goes through the runtime's
                        // RT.BitNot; an exception from it cancels the fold.
                        double r = b.op == Op.Neg ? -a.num : 0;
                        bool good = true;
                        if (b.op == Op.BitNot)
                            try { r = RT.BitNot(a.num); } catch (Exception) { good = false; }
                        if (good && finite(r))
                        {
                            code[i] = num(r, a.line);
                            del[i + 1] = true; any = true; i++;
                        }
                    }
                    else if ((b.op == Op.JumpFalse || b.op == Op.JumpTrue) && free(tg, i, 2))
                    {
                        // The branch is taken when JumpFalse sees 0 or JumpTrue sees a non-zero
                        // value. PUSHNUM 0; JUMPFALSE L becomes JUMP L, while PUSHNUM 5; JUMPFALSE
                        // L disappears entirely.
                        bool taken = (b.op == Op.JumpFalse) == (a.num == 0);
                        if (taken) code[i] = make(Op.Jump, b.a, b.line); else del[i] = true;
                        del[i + 1] = true; any = true; i++;
                    }
                    else if (b.op == Op.CallFn && free(tg, i, 2))
                    {
                        FnDef f = Library.FunctionList[b.a];
                        // Only pure one-number functions are folded here: N_N returns a number and
                        // N_S returns a string.
                        if (pure.Contains(f.Name) && (f.Kind == FnKind.N_N || f.Kind == FnKind.N_S))
                            try
                            {
                                if (f.Kind == FnKind.N_N)
                                {
                                    double r = f.NN(a.num);
                                    if (finite(r)) { code[i] = num(r, a.line); del[i + 1] = true; any = true; i++; }
                                }
                                else
                                {
                                    string s = f.NS(a.num);
                                    // A null string result is left unfolded.
                                    if (s != null) { code[i] = str(s, a.line); del[i + 1] = true; any = true; i++; }
                                }
                            }
                            catch (Exception) { /* constant args out of domain: leave the call to run at runtime */ }
                    }
                }
                else if (a.op == Op.PushStr && b != null)
                {
                    // Two string constants fold only when followed by concatenation or a string
                    // comparison; any other third instruction leaves them untouched.
                    if (b.op == Op.PushStr && c != null && free(tg, i, 3))
                    {
                        if (c.op == Op.SAdd)
                        {
                            code[i] = str(a.str + b.str, a.line);
                            del[i + 1] = del[i + 2] = true; any = true; i += 2;
                        }
                        else if (isStrCompare(c.op))
                        {
                            // The comparison yields 1 or 0 as a number, matching the numeric
                            // comparisons.
                            double r; evalStrCompare(c.op, a.str, b.str, out r);
                            code[i] = num(r, a.line);
                            del[i + 1] = del[i + 2] = true; any = true; i += 2;
                        }
                    }
                    else if (b.op == Op.CallFn && free(tg, i, 2))
                    {
                        FnDef f = Library.FunctionList[b.a];
                        if (pure.Contains(f.Name) && f.Kind == FnKind.S_N)
                            try
                            {
                                double r = f.SN(a.str);
                                if (finite(r)) { code[i] = num(r, a.line); del[i + 1] = true; any = true; i++; }
                            }
                            catch (Exception) { }
                    }
                    else if (b.op == Op.PushNum && c != null && c.op == Op.CallFn && free(tg, i, 3))
                    {
                        // String then number pushed as constants, consumed by an SN_S function,
                        // collapse to one PUSHSTR.
                        FnDef f = Library.FunctionList[c.a];
                        if (pure.Contains(f.Name) && f.Kind == FnKind.SN_S)
                            try
                            {
                                string s = f.SNS(a.str, b.num);
                                if (s != null) { code[i] = str(s, a.line); del[i + 1] = del[i + 2] = true; any = true; i += 2; }
                            }
                            catch (Exception) { }
                    }
                    else if (b.op == Op.PushNum && c != null && c.op == Op.PushNum && d != null
                        && d.op == Op.CallFn && free(tg, i, 4))
                    {
                        // A string and two numbers pushed in that order, consumed by an SNN_S
                        // function, collapse to one PUSHSTR.
                        FnDef f = Library.FunctionList[d.a];
                        if (pure.Contains(f.Name) && f.Kind == FnKind.SNN_S)
                            try
                            {
                                string s = f.SNNS(a.str, b.num, c.num);
                                if (s != null) { code[i] = str(s, a.line); del[i + 1] = del[i + 2] = del[i + 3] = true; any = true; i += 3; }
                            }
                            catch (Exception) { }
                    }
                }
            }
            // any can also be true when only in-place replacements happened; Compact with no
            // deletions leaves indices unchanged.
            if (any) Compact(del);
            return any;
        }

        /// <summary>Small peephole cleanups: index checks on in-range constant
        /// indices are dropped, and simple compound assignments to a variable
        /// are rewritten to ADDNUM or STOREOP.</summary>
        private bool CheapPass()
        {
            int n = code.Count;
            bool[] del = new bool[n];
            bool[] tg = Targets();
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                Instr a = code[i];
                // The INDEXCHECK operand a selects the entry in img.arrays, and b selects which
                // dimension's bound applies.
                if (a.op == Op.PushNum && i + 1 < n && code[i + 1].op == Op.IndexCheck && free(tg, i, 2))
                {
                    Instr c = code[i + 1];
                    ArrInfo ai = img.arrays[c.a];
                    // Constant integral index inside the static bounds: the
                    // check can never raise.
                    if (!ai.dynamic && a.num == Math.Floor(a.num) && a.num >= 0 && a.num < ai.dims[c.b])
                    {
                        // Only the check is deleted; the constant stays as the index value. With
                        // dims[b] = 10, k = 9 drops the check, while 10, -1 or 2.5 keep it.
                        del[i + 1] = true; any = true; i++;
                    }
                }
                else if (a.op == Op.AddrVar)
                {
                    // ADDRVAR n; PUSHNUM k; STOREOP +|- -> ADDNUM n, +/-k.
                    if (i + 2 < n && free(tg, i, 3) && code[i + 1].op == Op.PushNum
                        && code[i + 2].op == Op.StoreOp && (code[i + 2].b == (int)Op.Add || code[i + 2].b == (int)Op.Sub))
                    {
                        // Sub negates k, so ADDNUM always adds its num. For example, PUSHNUM 3
                        // with Sub gives ADDNUM n, -3.
                        double v = code[i + 2].b == (int)Op.Sub ? -code[i + 1].num : code[i + 1].num;
                        // Object initializer: b and str keep their defaults.
                        code[i] = new Instr { op = Op.AddNum, a = a.a, num = v, line = a.line };
                        del[i + 1] = del[i + 2] = true; any = true; i += 2;
                    }
                    // ADDRVAR n; LOADNUM n; PUSHNUM|LOADNUM; ADD|SUB|MUL|DIV|MOD; STORE
                    // -> ADDNUM for a constant ADD/SUB, otherwise ADDRVAR n; RHS; STOREOP.
                    else if (i + 4 < n && free(tg, i, 5) && code[i + 1].op == Op.LoadNum
                        && code[i + 1].a == a.a && code[i + 4].op == Op.Store
                        && (code[i + 2].op == Op.PushNum || code[i + 2].op == Op.LoadNum)
                        && (code[i + 3].op == Op.Add || code[i + 3].op == Op.Sub
                            || code[i + 3].op == Op.Mul || code[i + 3].op == Op.Div
                            || code[i + 3].op == Op.Mod))
                    {
                        Instr rhs = code[i + 2];
                        Op bop = code[i + 3].op;
                        // A constant Add or Sub collapses the whole five-instruction window into
                        // one ADDNUM, with Sub negating the constant.
                        if (rhs.op == Op.PushNum && (bop == Op.Add || bop == Op.Sub))
                        {
                            code[i] = new Instr { op = Op.AddNum, a = a.a,
                                num = bop == Op.Sub ? -rhs.num : rhs.num, line = a.line };
                            del[i + 1] = del[i + 2] = del[i + 3] = del[i + 4] = true;
                            any = true; i += 4;
                        }
                        else if (rhs.op == Op.PushNum || rhs.a != a.a)
                        {
                            // Generic: ADDRVAR n; RHS; STOREOP op.
                            code[i + 1] = rhs;
                            // Slots i+1 and i+2 are reused, so only the old operator and STORE are
                            // deleted. StoreOp keeps the binary opcode as an int in b. When the
                            // right side loads the same variable, this branch is not taken and the
                            // window stays as it was.
                            code[i + 2] = new Instr { op = Op.StoreOp, b = (int)bop, line = code[i + 3].line };
                            // The whole five-instruction window is skipped, including the two
                            // deleted slots.
                            del[i + 3] = del[i + 4] = true; any = true; i += 4;
                        }
                    }
                }
            }
            if (any) Compact(del);
            return any;
        }

        /// <summary>Jump threading through chains of unconditional jumps,
        /// removal of jumps to the immediately following instruction, and
        /// inversion of a conditional jump over an unconditional one; the
        /// latter merge requires the skipped jump not be a branch target.</summary>
        private bool JumpPass()
        {
            int n = code.Count;
            bool[] del = new bool[n];
            bool[] tg = Targets();
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                Instr c = code[i];
                if (!isJump(c.op)) continue;
                int t = c.a;
                // Follows at most 30 unconditional jumps. The bound stops cycles such as A→B→A,
                // and the self-jump check stops on a jump to itself.
                for (int hops = 0; hops < 30 && t < n && code[t].op == Op.Jump && code[t].a != t; hops++)
                    t = code[t].a;
                // c is the list's own object, so retargeting here changes code[i] directly.
                if (t != c.a) { c.a = t; any = true; }
                // A jump to the next instruction does nothing. An unconditional one is deleted,
                // and a conditional one becomes POP so the condition value it would have consumed
                // is still discarded.
                if (t == i + 1)
                {
                    if (c.op == Op.Jump) del[i] = true;
                    else code[i] = make(Op.Pop, 0, c.line);   // value is dead either way
                    any = true;
                }
                else if (c.op != Op.Jump && i + 1 < n && code[i + 1].op == Op.Jump
                         && c.a == i + 2 && !tg[i + 1])
                {
                    // JUMPFALSE to i+2 over JUMP 50 becomes JUMPTRUE 50. If i+1 were a target,
                    // deleting it would send those runs to i+2 instead of 50, hence the tg check
                    // above.
                    c.op = c.op == Op.JumpFalse ? Op.JumpTrue : Op.JumpFalse;
                    c.a = code[i + 1].a;
                    del[i + 1] = true; any = true; i++;
                }
            }
            if (any) Compact(del);
            return any;
        }

        /// <summary>Control-flow flood fill from the program entry, following
        /// jumps, subroutine calls and user-routine entries, then compaction of
        /// everything unreached. Function table entries whose span became empty
        /// are dropped and the CALLUSER/RETUSER operands renumbered.</summary>
        private bool DeadPass()
        {
            int n = code.Count;
            bool[] reach = new bool[n];
            Stack<int> wl = new Stack<int>();
            // Execution starts at index 0; anything reached from there is kept.
            wl.Push(0);
            while (wl.Count > 0)
            {
                int i = wl.Pop();
                // Follows straight-line execution until it hits an already-reached instruction or
                // leaves the code; branch targets wait on the worklist.
                while (i >= 0 && i < n && !reach[i])
                {
                    reach[i] = true;
                    Instr c = code[i];
                    switch (c.op)
                    {
                        case Op.Jump: i = c.a; continue;
                        case Op.JumpTrue: case Op.JumpFalse:
                        // Conditional jumps and CALL push their target and also fall through, so
                        // the instruction after a CALL stays reachable via i++.
                        case Op.Call: wl.Push(c.a); break;
                        // A user call pushes the routine's entry and then falls through to the
                        // instruction after the call.
                        case Op.CallUser: wl.Push(img.funcs[c.a].entry); break;
                        // These end the straight line; what follows is kept only if some other
                        // path reaches it.
                        case Op.Return: case Op.Exit: case Op.RetUser: i = -1; continue;
                    }
                    i++;
                }
            }
            bool[] del = new bool[n];
            bool any = false;
            for (int i = 0; i < n; i++) if (!reach[i]) { del[i] = true; any = true; }
            // Nothing unreachable was found, so the code and the function table stay untouched.
            if (!any) return false;
            Compact(del);

            int[] newId = new int[img.funcs.Count];
            List<FuncInfo> kept = new List<FuncInfo>();
            for (int i = 0; i < img.funcs.Count; i++)
            {
                FuncInfo f = img.funcs[i];
                // After compaction, a routine whose instructions were all deleted has entry == end
                // and is dropped.
                if (f.entry == f.end) newId[i] = -1;
                else { newId[i] = kept.Count; kept.Add(f); }
            }
            // Renumbering is needed only when a routine was dropped; newId maps old function
            // numbers to positions in kept.
            if (kept.Count != img.funcs.Count)
            {
                img.funcs.Clear();
                img.funcs.AddRange(kept);
                foreach (Instr c in code)
                    if (c.op == Op.CallUser || c.op == Op.RetUser) c.a = newId[c.a];
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Inlining
        // ------------------------------------------------------------------

        /// <summary>Body size cap (instructions) for an inlinee: small
        /// routines; larger ones stay as real calls.</summary>
        private const int MAXINLINE = 40;

        /// <summary>A routine is eligible when its span [entry,end) holds at
        /// most MAXINLINE instructions, contains no CALL, RETURN, EXIT or
        /// CALLUSER, leaves only through its own RETUSER (at least once), and
        /// every jump in it goes forward to a target inside the span.</summary>
        private bool Eligible(int fi)
        {
            FuncInfo f = img.funcs[fi];
            // Span length check: for example, entry 100 and end 141 give 41 instructions, which
            // exceeds 40 and is rejected.
            if (f.end - f.entry > MAXINLINE) return false;
            int exits = 0;
            for (int i = f.entry; i < f.end; i++)
            {
                Instr c = code[i];
                switch (c.op)
                {
                    // These leave the routine or call elsewhere; excluding CALLUSER also keeps a
                    // single expansion from pulling in further user calls.
                    case Op.Call: case Op.Return: case Op.Exit: case Op.CallUser:
                        return false;
                    case Op.RetUser:
                        // A RETUSER's operand names the routine it returns from, and it must be
                        // this one.
                        if (c.a != fi) return false;
                        exits++; break;
                    case Op.Jump: case Op.JumpTrue: case Op.JumpFalse:
                        // Expand relocates copied jumps by a fixed offset, which is only valid for
                        // targets inside the span. Requiring forward targets also rules out loops.
                        if (c.a <= i || c.a >= f.end) return false; break;
                    default: break;
                }
            }
            // Without a RETUSER, the copied body would never jump to the point after the inlined
            // call.
            return exits > 0;
        }

        /// <summary>True when the local slot must be zeroed in the inlined
        /// prologue: the routine has any jump, reads the slot before it is
        /// stored, or its first store to the slot is not a plain store.</summary>
        private bool NeedsZero(FuncInfo f, int slot, bool isStr)
        {
            // A routine with any jump may reach a read of a slot before its
            // writes.
            for (int i = f.entry; i < f.end; i++)
                if (isJump(code[i].op)) return true;
            // Scans in order, so the first load or ADDNUM, or the first address-taking of the slot,
            // decides the answer.
            Op load = isStr ? Op.LoadStr : Op.LoadNum;
            for (int i = f.entry; i < f.end; i++)
            {
                Instr c = code[i];
                if (c.op == load && c.a == slot) return true;
                // ADDNUM, from the cheap pass, reads the slot it adds to.
                if (!isStr && c.op == Op.AddNum && c.a == slot) return true;
                // Address of the slot: walk to the store that consumes it.
                if (c.op == Op.AddrVar && c.a == slot && isStr == StoreIsString(f, i))
                {
                    // depth counts pending address pushes: each nested ADDRVAR or ADDRARR adds one
                    // and each store removes one. Example: ADDRVAR s; ADDRARR x; …; STORE; STORE
                    // brings depth to 1 at the first STORE and to 0 at the second, which stores s.
                    int depth = 1;    // depth 1: value store of this slot
                    for (int j = i + 1; j < f.end; j++)
                    {
                        Instr d = code[j];
                        if (d.op == Op.AddrVar || d.op == Op.AddrArr) { depth++; continue; }
                        // Loading the slot while its right-hand side is computed reads the old
                        // value, so zeroing is needed.
                        if (d.op == load && d.a == slot) return true;   // early LOAD
                        if (d.op == Op.Store || d.op == Op.StoreS || d.op == Op.StoreOp || d.op == Op.StoreAddS)
                            if (--depth == 0)
                            {
                                // A plain STORE writes the slot without
                                // reading it first.
                                return d.op != Op.Store && d.op != Op.StoreS;
                            }
                    }
                    // No matching store was found in the span, so the slot is zeroed to be
                    // conservative.
                    return true;
                }
            }
            // The slot is never loaded and never has its address taken in the body, so zeroing is
            // skipped.
            return false;
        }

        /// <summary>True when the store that consumes the address taken at
        /// index j is a string store.</summary>
        private bool StoreIsString(FuncInfo f, int j)
        {
            // Uses the same depth matching as NeedsZero to find the store that consumes this
            // address.
            int depth = 1;
            for (int i = j + 1; i < f.end; i++)
            {
                Op o = code[i].op;
                if (o == Op.AddrVar || o == Op.AddrArr) { depth++; continue; }
                if (o == Op.Store || o == Op.StoreS || o == Op.StoreOp || o == Op.StoreAddS)
                    if (--depth == 0) return o == Op.StoreS || o == Op.StoreAddS;
            }
            // When no matching store exists, the address is treated as numeric.
            return false;
        }

        /// <summary>Replaces every CALLUSER of an eligible routine by a copy of
        /// its body behind an argument/zeroing prologue, then remaps all other
        /// jumps, calls and function boundaries. Returns false when nothing
        /// was inlined.</summary>
        private bool InlinePass()
        {
            int nf = img.funcs.Count;
            bool[] el = new bool[nf];
            bool anyEl = false;
            // Eligibility is judged once on the current code, before any expansion, and is indexed
            // by function number.
            for (int i = 0; i < nf; i++) anyEl |= el[i] = Eligible(i);
            if (!anyEl) return false;

            int n = code.Count;
            List<Instr> outc = new List<Instr>(n + 64);
            // Copied jumps already hold output indices, while every other operand still holds an
            // input index; this set keeps the two apart during remapping.
            HashSet<Instr> fresh = new HashSet<Instr>();       // copied jumps already aimed at the new code, not remapped
            // Input index to output index; an expanded call site maps to the start of its
            // prologue, so jumps to the call land on the prologue.
            int[] map = new int[n + 1];
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                map[i] = outc.Count;
                Instr c = code[i];
                // Bounded size: stop expanding hugely nested inline bombs.
                if (c.op == Op.CallUser && el[c.a] && outc.Count < 40000)
                {
                    // Expand copies from code, which is still the unexpanded list, so each copy
                    // comes from the routine's current body.
                    Expand(outc, fresh, img.funcs[c.a], c.a, c.line);
                    any = true;
                }
                else outc.Add(c);
            }
            map[n] = outc.Count;
            if (!any) return false;
            // Original jumps and CALLs are translated through map; copies recorded in fresh are
            // left alone.
            foreach (Instr c in outc)
                if ((isJump(c.op) || c.op == Op.Call) && !fresh.Contains(c))
                    c.a = map[c.a];
            // Routine bodies stay in the output; once no CALLUSER reaches one, DeadPass can remove
            // it in the following Cleanup.
            foreach (FuncInfo f in img.funcs) { f.entry = map[f.entry]; f.end = map[f.end]; }
            code = outc;
            return true;
        }

        /// <summary>
        /// Emits a prologue and a relocated copy of routine fi's span [entry,end) in place of one
        /// call site. Arguments are on the stack with the last on top, so they are popped into
        /// parameter slots from last to first; for two parameters, slot[1] is filled before
        /// slot[0]. Locals that are not parameters and could be read before a store are then set to
        /// 0 or "". Each RETUSER becomes a JUMP to the index just past the copy, and internal jumps
        /// are shifted by off. Example: body starting at output 20 for span 100 to 110 gives off =
        /// -80, exit 30, and a jump to 105 becomes 25.
        /// </summary>
        private void Expand(List<Instr> outc, HashSet<Instr> fresh, FuncInfo f, int fi, int line)
        {
            // Prologue: pop every argument into its parameter slot, last first.
            for (int i = f.paramSlot.Length - 1; i >= 0; i--)
                outc.Add(make(f.paramStr[i] ? Op.PopStr : Op.PopNum, f.paramSlot[i], line));
            // Zero the other locals that could be observed before a store.
            foreach (int s in f.numLocals)
                if (!isParam(f, s, false) && NeedsZero(f, s, false))
                {
                    outc.Add(num(0, line)); outc.Add(make(Op.PopNum, s, line));
                }
            foreach (int s in f.strLocals)
                if (!isParam(f, s, true) && NeedsZero(f, s, true))
                {
                    outc.Add(str("", line)); outc.Add(make(Op.PopStr, s, line));
                }
            int bodyTarget = outc.Count;
            int exitTarget = bodyTarget + (f.end - f.entry);
            int off = bodyTarget - f.entry;
            for (int i = f.entry; i < f.end; i++)
            {
                Instr c = code[i];
                Instr n = new Instr();
                // Copied field by field so the inlined instruction is a new object, independent of
                // the original body.
                n.op = c.op; n.a = c.a; n.b = c.b; n.num = c.num; n.str = c.str; n.line = c.line;
                if (c.op == Op.RetUser)
                {
                    n.op = Op.Jump;
                    n.a = exitTarget;                 // exit continues after the inlined body
                    // Recorded so InlinePass does not remap this already-final output index.
                    fresh.Add(n);
                }
                else if (isJump(c.op))
                {
                    n.a = off + c.a;
                    fresh.Add(n);
                }
                outc.Add(n);
            }
        }

        /// <summary>
        /// A slot counts as a parameter only when both its number and its string/number kind match.
        /// </summary>
        private static bool isParam(FuncInfo f, int slot, bool isStr)
        {
            for (int i = 0; i < f.paramSlot.Length; i++)
                if (f.paramSlot[i] == slot && f.paramStr[i] == isStr) return true;
            return false;
        }
    }
}
