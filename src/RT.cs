/*
 * Runtime support that compiled BASIC programs call into: console printing and input, arithmetic
 * helpers that raise BASIC errors, a GOSUB return stack, string and maths built-ins, and line
 * drawing on the console window. All state is static and is shared by the whole run. Init sets the
 * invariant culture and fills the argument array read by ArgC and ArgArray. Errors are raised by
 * throwing the exception built by Error, tagged with CurLine, and Init installs a handler that
 * prints such an uncaught error with its line and exits with code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;

namespace basick
{
    public static class RT
    {
        /// <summary>
        /// Line number stamped on every error made by Error; it is a plain static field, so the
        /// value it holds at the moment of the error is the one reported.
        /// </summary>
        public static int CurLine;

        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Program arguments with the executable path at index 0; empty until Init fills it.
        /// </summary>
        private static string[] argv = new string[0];

        // the return stack of GOSUB
        private const int MAXRETURNSTACK = 100000;
        /// <summary>
        /// Filled by PushRet and emptied by PopRet; its depth is capped at MAXRETURNSTACK, so
        /// runaway recursion becomes a BASIC error instead of unbounded growth.
        /// </summary>
        private static Stack<int> returnstack = new Stack<int>();

        /// <summary>
        /// SetColor disposes and replaces this pen, so every drawing uses the last colour chosen,
        /// and white until then.
        /// </summary>
        private static Pen pen = new Pen(Color.White);
        /// <summary>
        /// Palette indexed 0 to 7 by SetColor.
        /// </summary>
        private static Color[] cols = new Color[] { Color.Black, Color.Blue, Color.Red, Color.Magenta,
                                                    Color.Green, Color.Cyan, Color.Yellow, Color.White };
        /// <summary>
        /// Created on the first drawing call by graphics() and reused afterwards.
        /// </summary>
        private static Graphics con;
        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow", SetLastError = true)]
        private static extern IntPtr GetConsoleWindow();

        private static Random rnd = new Random();

        /// <summary>
        /// Only builds the exception; callers write throw Error(...), so the throw is visible to
        /// the C# compiler even in methods that must return a value.
        /// </summary>
        public static BasickException Error(string msg)
        {
            return new BasickException(CurLine, msg);
        }

        // fixes the number format and catches errors
        public static void Init(string[] args)
        {
            // Applied to this thread and as the default for new threads, so numbers print and
            // parse with a dot, e.g. 2.5 never becomes 2,5.
            Thread.CurrentThread.CurrentCulture = inv;
            CultureInfo.DefaultThreadCurrentCulture = inv;
            // Sets console output to code page 437; if that fails, the error is ignored and the
            // default encoding stays.
            try { Console.OutputEncoding = System.Text.Encoding.GetEncoding(437); }
            catch (Exception) { }
            // The executable path followed by the program arguments; e.g. args {"x","y"} gives a
            // length of 3, which is what ArgC returns.
            argv = new string[args.Length + 1];
            argv[0] = Environment.GetCommandLineArgs()[0];
            Array.Copy(args, 0, argv, 1, args.Length);
            // Only a BasickException is reported here; other exceptions pass on to the default
            // handling. Stdout is flushed first so pending program output appears before the error
            // line.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                BasickException be = e.ExceptionObject as BasickException;
                if (be != null)
                {
                    Console.Out.Flush();
                    Console.Error.WriteLine("ERROR {0}: {1}", be.Line, be.Message);
                    Environment.Exit(1);
                }
            };
        }

        public static double ArgC()
        {
            return argv.Length;
        }

        // copied, so a program cannot change the real command line
        public static string[] ArgArray()
        {
            return (string[])argv.Clone();
        }

        public static string[] NewStrArray(int n)
        {
            // Every element starts as "" rather than null, so string functions such as FnLen work
            // on elements that were never assigned.
            string[] arr = new string[n];
            for (int i = 0; i < n; i++) arr[i] = "";
            return arr;
        }

        // numbers are printed like in classic basic: no .0 with whole numbers
        public static string Fmt(double d)
        {
            // Negative zero compares equal to 0, so it is printed as "0" as well.
            if (d == 0) return "0";
            // G15 drops trailing zeros and rounds to 15 significant digits, e.g. 3.0 gives "3" and
            // 0.1+0.2 gives "0.3".
            return d.ToString("G15", inv);
        }

        public static double Div(double a, double b)
        {
            // A zero divisor raises a BASIC error instead of producing infinity or NaN.
            if (b == 0) throw Error("Division by zero");
            return a / b;
        }

        public static double Mod(double a, double b)
        {
            if (b == 0) throw Error("Division by zero");
            return a % b;
        }

        public static double Pow(double a, double b)
        {
            // Unchecked: Math.Pow returns NaN or infinity for out-of-domain input, e.g. Pow(-8,
            // 0.5) is NaN.
            return Math.Pow(a, b);
        }

        /// <summary>
        /// Operands are truncated to long. C# uses only the low six bits of a long shift count, so
        /// Shl(1, 65) gives 2. The bit operations truncate the same way, e.g. BitAnd(7.9, 3) is 3.
        /// </summary>
        public static double Shl(double a, double b) { return (long)a << (int)(long)b; }
        public static double Shr(double a, double b) { return (long)a >> (int)(long)b; }
        public static double BitAnd(double a, double b) { return (long)a & (long)b; }
        public static double BitOr(double a, double b) { return (long)a | (long)b; }
        public static double BitXor(double a, double b) { return (long)a ^ (long)b; }
        public static double BitNot(double a) { return ~(long)a; }

        // array-index must be 0..size-1, otherwise a real error (e.g.  dim a[3], a[5]=1)
        public static double IndexCheck(double idx, double size)
        {
            // Casting truncates toward zero, so 2.9 is checked as index 2 and -0.5 as index 0,
            // which is accepted; the truncated index is what gets returned.
            long i = (long)idx;
            long n = (long)size;
            if (i < 0 || i >= n) throw Error("Array index " + i + " out of range (0 to " + (n - 1) + ")");
            return i;
        }

        public static void ResetRet()
        {
            returnstack.Clear();
        }

        public static void PushRet(int val)
        {
            if (returnstack.Count >= MAXRETURNSTACK) throw Error("Too many nested calls");
            returnstack.Push(val);
        }

        public static int PopRet()
        {
            if (returnstack.Count == 0) throw Error("Return without gosub");
            return returnstack.Pop();
        }

        public static void PrintN(double d)
        {
            Console.Write(Fmt(d));
        }

        public static void PrintS(string s)
        {
            Console.Write(s);
        }

        public static void PrintLnN(double d)
        {
            Console.WriteLine(Fmt(d));
        }

        public static void PrintLnS(string s)
        {
            Console.WriteLine(s);
        }

        public static string InputS()
        {
            string s = Console.ReadLine();
            // ReadLine returns null at the end of input, which becomes a BASIC error.
            if (s == null) throw Error("End of input");
            return s;
        }

        public static double InputN()
        {
            for (;;)
            {
                double d;
                string s = Console.ReadLine();
                if (s == null) throw Error("End of input");
                // On unparsable text it prints "Invalid number" and reads again, looping until it
                // gets a number or input ends.
                if (double.TryParse(s, NumberStyles.Float, inv, out d)) return d;
                Console.WriteLine("Invalid number");
            }
        }

        public static void Cls()
        {
            // Clear throws IOException when output is not a console window, e.g. when it is
            // redirected to a file; the program then carries on.
            try { Console.Clear(); } catch (IOException) { }
        }

        public static void GotoXY(double x, double y)
        {
            // Coordinates are truncated; a position outside the buffer is a BASIC error, while
            // IOException (no console) is ignored.
            try { Console.SetCursorPosition((int)x, (int)y); }
            catch (ArgumentOutOfRangeException) { throw Error("Cursor position outside the window"); }
            catch (IOException) { }
        }

        public static void SetCursor(double on)
        {
            try { Console.CursorVisible = on != 0; } catch (IOException) { }
        }

        public static void Delay(double ms)
        {
            // Fractions of a millisecond are truncated; a negative time does not wait.
            Thread.Sleep((int)Math.Max(ms, 0));
        }

        private static Graphics graphics()
        {
            if (con == null)
            {
                IntPtr w = IntPtr.Zero;
                // Any failure of the native call leaves w at zero and ends in the same "not
                // available" error.
                try { w = GetConsoleWindow(); } catch (Exception) { }
                if (w == IntPtr.Zero) throw Error("Graphics are not available here");
                con = Graphics.FromHwnd(w);
            }
            return con;
        }

        public static void SetColor(double c)
        {
            int i = (int)(long)c;
            pen.Dispose();
            // The double modulo maps any integer onto 0..7, negatives included: 9 gives 1 (blue)
            // and -1 gives 7 (white).
            pen = new Pen(cols[((i % 8) + 8) % 8]);
        }

        public static void Plot(double x, double y)
        {
            // A point is drawn as a line from x to x+1 on the same row.
            graphics().DrawLine(pen, (int)x, (int)y, (int)x + 1, (int)y);
        }

        public static void DrawLine(double x1, double y1, double x2, double y2)
        {
            graphics().DrawLine(pen, (int)x1, (int)y1, (int)x2, (int)y2);
        }

        public static void DrawRect(double x, double y, double w, double h)
        {
            graphics().DrawRectangle(pen, (int)x, (int)y, (int)w, (int)h);
        }

        // the built-in functions
        public static string FnHex(double a) { return ((long)a).ToString("X", inv); }
        /// <summary>
        /// Negative values come out in two's complement, e.g. -1 gives 64 ones, just as FnHex(-1)
        /// gives sixteen F's.
        /// </summary>
        public static string FnBin(double a) { return Convert.ToString((long)a, 2); }
        public static string FnStr(double a) { return Fmt(a); }
        public static string FnChr(double a)
        {
            long c = (long)a;
            // The code must fit in one UTF-16 char, 0 to 65535.
            if (c < 0 || c > 0xFFFF) throw Error("Invalid character code " + c);
            return ((char)c).ToString();
        }

        public static double FnVal(string s)
        {
            double d;
            // Surrounding spaces are ignored and unparsable text yields 0, e.g. " 12.5 " gives
            // 12.5 and "12abc" gives 0.
            return double.TryParse(s.Trim(), NumberStyles.Float, inv, out d) ? d : 0;
        }

        /// <summary>
        /// An empty string gives 0.
        /// </summary>
        public static double FnAsc(string s) { return s.Length > 0 ? (int)s[0] : 0; }
        public static double FnLen(string s) { return s.Length; }
        public static string FnMid(string s, double start, double length)
        {
            // The start is zero-based, and both values are clamped to the string: FnMid("hello",
            // 1, 10) gives "ello", and a start of 9 gives "".
            long a = (long)start;
            long n = (long)length;
            if (a < 0) a = 0;
            if (a > s.Length) a = s.Length;
            if (n < 0) n = 0;
            if (n > s.Length - a) n = s.Length - a;
            return s.Substring((int)a, (int)n);
        }
        public static string FnLeft(string s, double length)
        {
            long n = (long)length;
            if (n < 0) n = 0;
            if (n > s.Length) n = s.Length;
            return s.Substring(0, (int)n);
        }
        public static string FnRight(string s, double length)
        {
            long n = (long)length;
            if (n < 0) n = 0;
            if (n > s.Length) n = s.Length;
            // Takes the last n chars: FnRight("hello", 2) is Substring(3), which is "lo".
            return s.Substring(s.Length - (int)n);
        }

        public static string FnTime() { return DateTime.Now.ToString(inv); }

        public static string FnInkey()
        {
            string k = "";
            // Does not block: with no key waiting it returns "". KeyAvailable throws
            // InvalidOperationException when input is redirected, which also yields "".
            try { if (Console.KeyAvailable) k = Console.ReadKey(true).KeyChar.ToString(); }
            catch (InvalidOperationException) { }
            return k;
        }

        public static double FnSin(double a) { return Math.Sin(a); }
        public static double FnSqrt(double a) { return Math.Sqrt(a); }
        public static double FnAbs(double a) { return Math.Abs(a); }
        /// <summary>
        /// Floor, so -2.5 gives -3.
        /// </summary>
        public static double FnInt(double a) { return Math.Floor(a); }
        /// <summary>
        /// Base 10; FnLn is the natural log.
        /// </summary>
        public static double FnLog(double a) { return Math.Log10(a); }
        public static double FnLn(double a) { return Math.Log(a); }
        public static double FnPi() { return Math.PI; }
        public static double FnRnd() { return rnd.NextDouble(); }
        public static double FnIntrnd(double a)
        {
            long n = (long)a;
            // n must be between 1 and int.MaxValue, and the result is 0..n-1: intrnd(6) gives 0 to
            // 5, and 6.9 truncates to 6.
            if (n <= 0 || n > int.MaxValue) throw Error("Invalid intrnd range " + n);
            return rnd.Next((int)n);
        }
    }
}
