/*
 * Emits IL through an ILGenerator and, only when logging is on, builds a matching ILAsm-style
 * listing of the same method. Each Emit overload reads the current offset, emits the real
 * instruction, then passes that offset and a printable operand to put, which writes the listing
 * line. Text assembles the header, the locals and the body on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace basick
{
    /// <summary>
    /// Wraps an ILGenerator and keeps a readable listing of what was emitted. The
    /// compiler doesn't know or care whether logging is on.
    /// </summary>
    internal sealed class IL
    {
        private readonly ILGenerator g;
        private readonly bool log;
        private readonly StringBuilder body = new StringBuilder();
        private readonly List<string> locals = new List<string>();
        /// <summary>
        /// Filled even with logging off, because the Label overloads of Emit call lab
        /// unconditionally; a label not made by DefineLabel makes them throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Label, int> labelnr = new Dictionary<Label, int>();
        private readonly string header;
        private readonly bool entry;

        /// <summary>
        /// header is printed verbatim after .method, and entry adds .entrypoint, so a non-entry
        /// method passes its own signature text and false.
        /// </summary>
        public IL(ILGenerator g, bool log, string header = "public static int32 Main(string[] args)", bool entry = true)
        {
            this.g = g; this.log = log; this.header = header; this.entry = entry;
        }

        /// <summary>
        /// Rebuilt on every read; with logging off the locals block and body are empty, and every
        /// local but the last gets the comma .locals init needs.
        /// </summary>
        public string Text
        {
            get
            {
                StringBuilder o = new StringBuilder();
                o.AppendLine(".method " + header + " cil managed");
                o.AppendLine("{");
                if (entry) o.AppendLine("  .entrypoint");
                o.AppendLine("  .locals init (");
                for (int i = 0; i < locals.Count; i++)
                    o.AppendLine("    " + locals[i] + (i < locals.Count - 1 ? "," : ""));
                o.AppendLine("  )");
                o.AppendLine();
                o.Append(body.ToString());
                o.AppendLine("}");
                return o.ToString();
            }
        }

        public LocalBuilder DeclareLocal(Type t, string name)
        {
            LocalBuilder l = g.DeclareLocal(t);
            // LocalIndex is the slot the generator assigned, so the listing's [0] matches the V_0
            // printed by the LocalBuilder overload of Emit.
            if (log) locals.Add(string.Format("[{0}] {1} {2}", l.LocalIndex, typename(t), name));
            return l;
        }

        public Label DefineLabel()
        {
            Label l = g.DefineLabel();
            // Count is read before the entry is added, so the first label becomes L0 and the third
            // L2.
            labelnr[l] = labelnr.Count;
            return l;
        }

        public void MarkLabel(Label l)
        {
            g.MarkLabel(l);
            if (log) body.AppendLine("  " + lab(l) + ":");
        }

        public void Comment(string text)
        {
            if (log) body.AppendLine("  // " + text);
        }

        /// <summary>
        /// The offset is captured before g.Emit so a line shows where its instruction starts; byte
        /// 26 prints as IL_001a.
        /// </summary>
        public void Emit(OpCode op) { int at = g.ILOffset; g.Emit(op); put(at, op, null); }
        public void Emit(OpCode op, int v) { int at = g.ILOffset; g.Emit(op, v); put(at, op, v.ToString()); }
        /// <summary>
        /// Round-trip format with the invariant culture prints the exact value with a period, so
        /// 0.1 never shows as 0,1.
        /// </summary>
        public void Emit(OpCode op, double v) { int at = g.ILOffset; g.Emit(op, v); put(at, op, v.ToString("R", CultureInfo.InvariantCulture)); }
        public void Emit(OpCode op, string v) { int at = g.ILOffset; g.Emit(op, v); put(at, op, quote(v)); }
        public void Emit(OpCode op, LocalBuilder v) { int at = g.ILOffset; g.Emit(op, v); put(at, op, "V_" + v.LocalIndex); }
        public void Emit(OpCode op, Label v) { int at = g.ILOffset; g.Emit(op, v); put(at, op, lab(v)); }
        public void Emit(OpCode op, Label[] v) { int at = g.ILOffset; g.Emit(op, v); string[] ll = new string[v.Length]; for (int i = 0; i < v.Length; i++) ll[i] = lab(v[i]); put(at, op, "(" + string.Join(", ", ll) + ")"); }
        public void Emit(OpCode op, MethodInfo v)
        {
            int at = g.ILOffset; g.Emit(op, v);
            // g.Emit has already run, so only the reflection used to describe the signature is
            // skipped.
            if (!log) return;
            ParameterInfo[] ps = v.GetParameters();
            string[] pn = Array.ConvertAll(ps, (ParameterInfo p) => typename(p.ParameterType));
            put(at, op, string.Format("{0} {1}::{2}({3})", typename(v.ReturnType), v.DeclaringType.FullName, v.Name, string.Join(", ", pn)));
        }
        public void Emit(OpCode op, FieldInfo v) { int at = g.ILOffset; g.Emit(op, v); if (log) put(at, op, string.Format("{0} {1}::{2}", typename(v.FieldType), v.DeclaringType.FullName, v.Name)); }
        public void Emit(OpCode op, MethodBuilder v) { int at = g.ILOffset; g.Emit(op, v); put(at, op, "method " + v.Name); }
        public void Emit(OpCode op, Type v) { int at = g.ILOffset; g.Emit(op, v); if (log) put(at, op, typename(v)); }

        private void put(int at, OpCode op, string operand)
        {
            if (!log) return;
            body.AppendLine(string.Format("  IL_{0:x4}: {1}{2}", at, op.Name, operand == null ? "" : " " + operand));
        }

        private string lab(Label l) { return "L" + labelnr[l]; }

        /// <summary>
        /// Primitive types print as IL keywords, so typeof(double) becomes float64; other types
        /// print their full name.
        /// </summary>
        private static string typename(Type t)
        {
            if (t == typeof(double)) return "float64";
            if (t == typeof(int)) return "int32";
            if (t == typeof(string)) return "string";
            if (t == typeof(void)) return "void";
            if (t == typeof(double[])) return "float64[]";
            if (t == typeof(string[])) return "string[]";
            return t.FullName;
        }

        /// <summary>
        /// Keeps the literal on one line: quotes, backslashes and control characters are escaped,
        /// so code 7 becomes \x07, and other characters are copied as is.
        /// </summary>
        private static string quote(string s)
        {
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"') b.Append("\\\"");
                else if (c == '\\') b.Append("\\\\");
                else if (c == '\n') b.Append("\\n");
                else if (c == '\r') b.Append("\\r");
                else if (c == '\t') b.Append("\\t");
                else if (c < 32) b.Append("\\x" + ((int)c).ToString("x2"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
    }
}
