/*
 * Runs the command line as a user would and checks stdout, stderr and exit code together, covering
 * files and -i statements, listings with -s and -p, the banner, optimizer passes, compiling with
 * -c and -o, stdin, and errors.
 */
using System.IO;
using Xunit;
using static basick.Tests.Basick;

namespace basick.Tests
{
    /// <summary>One test a job of the command line, as a user runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Printed on stdout before the program's output unless -v- is given.
        /// </summary>
        const string Banner = "BasicK version 2.07   (c) 2023-2024 Alex Example\n";

        [Fact]
        public void RunsAFileWithItsArguments()
        {
            // argc counts the program too, so two arguments give 3, and the user's arguments start
            // at args$(1).
            string src = Write("argsprog.bsk", "println argc\nfor i = 1 to argc - 1 println args$(i)\n");
            Assert.Equal(new Result(Banner + "3\nx\ny z\n", "", 0), Run(src, "x", "y z"));
            // the extension may be left out
            Assert.Equal("1\n", Run("-v-", src.Replace(".bsk", "")).Out);
        }

        [Fact]
        public void RunsStatementsAfterDashI() =>
            Assert.Equal(new Result("5\n", "", 0), Run("-v-", "-i", "x = 2;", "println x + 3"));

        [Fact]
        public void DashSListsTheImageInsteadOfRunning()
        {
            string o = Run("-v-", "-s", "-i", "x = 7").Out;
            // The -s listing shows numbered instructions, then the table of variables.
            Assert.Contains("0000 AddrVar 1\n0001 PushNum 7\n0002 Store\n0003 Exit 0\n", o);
            Assert.Contains("num   1 = x\n", o);
        }

        [Fact]
        public void DashPShowsTheSourceFirst() =>
            Assert.Equal(" println 4\n4\n", Run("-v-", "-p", "-i", "println 4").Out);

        [Fact]
        public void DashVMinusDropsTheBanner()
        {
            Assert.Equal(Banner + "1\n", Run("-i", "println 1").Out);
            Assert.Equal("1\n", Run("-v-", "-i", "println 1").Out);
        }

        [Theory]
        [InlineData("-O")] [InlineData("-Ofold")] [InlineData("-Odead")] [InlineData("-Ojump")] [InlineData("-Ocheap")] [InlineData("-Oinline")]
        public void OptimizerPassesKeepTheOutput(string pass)
        {
            // The program has something for each pass to change: constants to fold, a dead line
            // after goto, a jump and a small def. Expected values: a(1) = 14 + twice(1) = 16 and
            // a(2) = 0 + twice(2) = 4.
            string src = Write("opt" + pass + ".bsk", @"
def fn twice(n) { local t; t = n; t += n; return t }
dim a(3)
a(1) = 2 + 3 * 4; x = 1; x = x + 4; s$ = ""a"" + ""b""
for i = 0 to 2 { if 1 then a(i) += twice(i) else println ""never"" }
println a(0), a(1), a(2), x, s$, len(""abc""), twice(5)
goto end
println ""skipped""
end: exit 0
");
            Result plain = Run("-v-", "-O0", src);
            Assert.Equal("0\n16\n4\n5\nab\n3\n10\n", plain.Out);
            // Record equality compares output, error text and exit code at once.
            Assert.Equal(plain, Run("-v-", pass, src));
        }

        [Fact]
        public void OptimizerFoldsOnlyWhenOn()
        {
            // Under -O0 both constants are pushed and then added, while -Ofold leaves one PushNum
            // 3 right before Store.
            Assert.Contains("PushNum 1\n0002 PushNum 2\n0003 Add", Run("-v-", "-O0", "-s", "-i", "x = 1 + 2").Out);
            Assert.Contains("0001 PushNum 3\n0002 Store", Run("-v-", "-Ofold", "-s", "-i", "x = 1 + 2").Out);
        }

        [Fact]
        public void DashCWritesAnExeThatRunsLikeTheInterpreter()
        {
            string src = Write("comp.bsk", "println argc, args$(1)\nexit 4\n");
            Result r = Run("-v-", "-c", src, "-o", "out1.exe");
            Assert.Equal(new Result("wrote out1.exe (needs basick.exe in the same folder)\n", "", 0), r);
            // The compiler copies basick.exe next to the exe it writes, here in the working folder
            // Temp.
            Assert.True(File.Exists(Path.Combine(Temp, "basick.exe")));
            Assert.Equal(new Result("2\nhi\n", "", 4), Mono(null, Path.Combine(Temp, "out1.exe"), "hi"));
            Assert.Equal(new Result("2\nhi\n", "", 4), Run("-v-", src, "hi"));
            // without -o the name comes from the program; -o alone implies -c
            Run("-v-", "-c", src);
            Assert.True(File.Exists(Path.Combine(Temp, "comp.exe")));
            Run("-v-", "-o", "out2.exe", src);
            Assert.True(File.Exists(Path.Combine(Temp, "out2.exe")));
        }

        [Fact]
        public void DashSWithDashCShowsTheIL()
        {
            Result r = Run("-v-", "-s", "-c", "-i", "println 5");
            Assert.Contains(".method public static int32 Main(string[] args) cil managed", r.Out);
            Assert.Contains("call void basick.RT::PrintLnN(float64)", r.Out);
            // Compiling -i statements without -s ends with code 1.
            Assert.Equal(1, Run("-v-", "-c", "-i", "println 5").Code);
        }

        [Fact]
        public void InputReadsStdin()
        {
            string src = Write("in.bsk", "input n\ninput s$\nprintln n * 2, s$\n");
            // abc is refused with a message on stdout, and the next line, 21, is read instead,
            // giving 42.
            Assert.Equal(new Result("Invalid number\n42\nhello\n", "", 0), Mono("abc\n21\nhello\n", Exe, "-v-", src));
            Assert.Equal(new Result("", "ERROR 1: End of input\n", 1), Mono("", Exe, "-v-", src));
        }

        [Fact]
        public void NoProgramPrintsUsage()
        {
            Result r = Run("-v-");
            Assert.Equal(1, r.Code);
            Assert.StartsWith("usage: basick [-s] [-p] [-v-] program[.bsk] [arguments]\n", r.Err);
            Assert.Equal(new Result("", "-o needs a file name\n", 1), Run("-v-", "-o"));
        }

        [Fact]
        public void ErrorsGiveTheirLineAndExit1()
        {
            Assert.Equal(new Result("1\n", "ERROR 3: Division by zero\n", 1), Run("-v-", "-i", "println 1\n\nprintln 1 / 0"));
            Assert.Equal(new Result("", "ERROR 2: Undefined variable y\n", 1), Run("-v-", "-i", "x = 1\nprintln y"));
            // The missing extension is added and the path is resolved against the working folder.
            Assert.Equal(new Result("", "Can't read nosuch.bsk: Could not find file \"" + Path.Combine(Temp, "nosuch.bsk") + "\"\n", 1), Run("-v-", "nosuch"));
        }

        [Fact]
        public void UnknownOptionIsRefused()
        {
            // The option is refused before the banner, so stdout stays empty even without -v-.
            Assert.Equal(new Result("", "Unknown option -x\n", 1), Run("-x", "-i", "println 1"));
            Assert.Equal(new Result("", "Unknown option -Ofoo\n", 1), Run("-Ofoo", "-i", "println 1"));
        }
    }
}
