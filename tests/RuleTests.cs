/*
 * Checks language rules through two helpers: Prints runs a program with both back ends through
 * Both and expects clean output, while Fails runs inline source in the interpreter only and
 * expects an error on stderr with exit code 1.
 */
using Xunit;
using static basick.Tests.Basick;

namespace basick.Tests
{
    /// <summary>The language rules the jobs rest on, each run by the interpreter and as a compiled .exe.</summary>
    public class RuleTests
    {
        static void Prints(string expected, string source) => Assert.Equal(new Result(expected, "", 0), Both(source));
        static void Fails(string error, string source) => Assert.Equal(new Result("", error + "\n", 1), Run("-v-", "-i", source));

        /// <summary>
        /// On the first loop line, i runs 1, 2 (continue), 3, 4, and then 5 breaks, printing 134.
        /// On the last, the break inside while leaves only that while, so j ends at 3.
        /// </summary>
        [Fact]
        public void Loops() => Prints("1 3 5 \n10 9 8 \n0 2 \n012\n0\n134\n3\n", @"
for i = 1 to 5 step 2 print i, "" ""
println
for i = 10 downto 8 print i, "" ""
println
for i = 0 upto 4 step 2 print i, "" ""
println
i = 0
while i < 3 { print i; i++ }
println
do i-- while i > 0
println i
loop { i++; if i == 2 then continue; if i > 4 then break; print i }
println
loop { j = 0; while 1 { j++; if j > 2 then break }; break }
println j
");

        [Fact]
        public void ExitEndsWithItsCode() =>
            Assert.Equal(new Result("a\n", "", 7), Both("println \"a\"\nexit 7\nprintln \"b\"\n"));

        [Fact]
        public void DelayBelowZeroGoesOn() => Prints("a\nb\n", "println \"a\"\ndelay 10 - 15\nprintln \"b\"\n");

        /// <summary>
        /// The else binds to the nearest if, so the nested line prints b.
        /// </summary>
        [Fact]
        public void GotoGosubAndIfElse() => Prints("in\nback\nyes\nb\n", @"
gosub sub
println ""back""
goto over
println ""skipped""
sub: println ""in""
return
over: if 0 then println ""no"" else println ""yes""
if 1 then if 0 then println ""a"" else println ""b""
");

        /// <summary>
        /// fact is called before its def. local k starts at zero in each call, so show prints 3 and
        /// then 4.
        /// </summary>
        [Fact]
        public void DefsWithLocalsAndRecursion() => Prints("120\nhel!\nk=\n3\nk=\n4\n", @"
println fact(5)
def fn fact(n) { if n <= 1 then return 1; return n * fact(n - 1) }
def fn cut$(a$, n) { local t$; t$ = left$(a$, n); return t$ + ""!"" }
def show(n) { local k; k += n; println ""k="", k }
println cut$(""hello"", 3)
show(3); show(4)
");

        /// <summary>
        /// read fills m row by row: m(1,2) is the sixth item and m(0,1) the second.
        /// </summary>
        [Fact]
        public void ArraysWithDimAndRead() => Prints("6\n2\n7\n8\n7\nxy\n", @"
dim m(2,3)
read m, 1, 2, 3, 4, 5, 6
println m(1,2), m(0,1)
dim a(3)
a(1) = 5; a(1) += 2; a(2) = a(1)++
println a(2), a(1), a(2)
dim s$(2)
s$(1) = ""x""; s$(1) += ""y""; println s$(1)
");

        /// <summary>
        /// -2 ** 2 gives -4, and ^ is exclusive or. z is 10 + 12, since y++ yields 10 and ++y then
        /// yields 12.
        /// </summary>
        [Fact]
        public void OperatorsAndPrecedence() => Prints("50\n-4\n1\n16\n2\n-6\n6\n7\n4\n0\n2\n1\n1\n0\n150\n31\n5\n22\n12\n1\n", @"
println 2 + 3 * 4 ** 2, -2 ** 2, 7 % 3, 1 << 4, 6 & 3, ~5, 5 ^ 3, 5 | 2, 8 >> 1
println 1 and 0, 2 or 0, (1 < 2) + 0, ""a"" < ""b"", ""a"" <> ""a"", 1.5e2, 0x1f, 0b101
y = 10; z = y++ + ++y; println z, y
x = 3; x += 2; x -= 1; x *= 3; x /= 4; x %= 2; println x
");

        /// <summary>
        /// mid$ counts from 0, val of 12abc is 0, and int rounds down.
        /// </summary>
        [Fact]
        public void StringFunctions() => Prints("ell\nbc\n4\nA\n66\nFF\n101\n1.5\n2.5\n0\n-3\n4\n", @"
println mid$(""hello"", 1, 3), right$(""abc"", 2), len(""abcd""), chr$(65), asc(""B""), hex$(255), bin$(5)
println str$(1.5), val("" 2.5 ""), val(""12abc""), int(-2.5), sqrt(16)
");

        [Fact]
        public void RuntimeErrorsInBothBackEnds()
        {
            // dim a(3) makes three elements, indices 0 to 2.
            Assert.Equal(new Result("", "ERROR 2: Array index 3 out of range (0 to 2)\n", 1), Both("dim a(3)\na(3) = 1\n"));
            Assert.Equal(new Result("", "ERROR 1: Return without gosub\n", 1), Both("return\n"));
            Assert.Equal(new Result("", "ERROR 1: Invalid character code -1\n", 1), Both("println chr$(-1)\n"));
        }

        [Fact]
        public void CompileErrors()
        {
            Fails("ERROR 1: Missing label nowhere", "goto nowhere");
            Fails("ERROR 1: expression expected of type String", "x$ = 1");
            Fails("ERROR 1: Datatypes not the same", "println \"a\" + 1");
            Fails("ERROR 1: Invalid operator with a string", "println \"a\" - \"b\"");
            Fails("ERROR 1: f has only 1 parameters", "def fn f(a) return a; println f(1, 2)");
            Fails("ERROR 1: Misplaced break statement", "break");
            Fails("ERROR 1: 6 items expected in read statement", "dim m(2,3); read m, 1, 2");
            Fails("ERROR 1: Unterminated string", "println \"abc");
            Fails("ERROR 1: local only works inside a def", "local x");
            // <= here is read as a comparison, not as an assignment form.
            Fails("ERROR 1: = expected", "x = 1; x <= 5");
        }
    }
}
