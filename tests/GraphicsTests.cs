/*
 * Runs drawing programs on a virtual X display and reads pixels back from a screenshot; with
 * DISPLAY unset, color still works but drawing ends in an error.
 */
using Xunit;
using static basick.Tests.Basick;

namespace basick.Tests
{
    /// <summary>color, line, rectangle and plot through the console-window stand-in (stubs/kernel32.c) on Xvfb.</summary>
    public class GraphicsTests
    {
        [Fact]
        public void DrawsOnTheXDisplay()
        {
            string src = Write("draw.bsk", "color 4\nline 10, 10, 200, 150\ncolor 2\nrectangle 50, 60, 100, 40\ncolor 6\nfor x = 20 to 120 step 10 plot x, 200\ndelay 3000\n");
            // Inside the shell $0 is the exe and $1 the source; the screenshot is taken while
            // delay 3000 keeps the window up, and wait hands back the program's exit code.
            Result r = Start("xvfb-run", null, "-a", "-s", "-noreset -screen 0 1280x1024x24", "sh", "-c",
                "mono \"$0\" -v- \"$1\" & sleep 2; xwd -root -silent | convert xwd:- shot.png; wait", Exe, src);
            Assert.Equal(new Result("", "", 0), r);
            // Probes the line's start point, the rectangle's left edge and its top right corner,
            // the first plotted point, and an empty spot that stays black.
            string pixels = Start("convert", null, "shot.png", "-format",
                "%[pixel:p{10,10}] %[pixel:p{50,80}] %[pixel:p{150,60}] %[pixel:p{20,200}] %[pixel:p{30,150}]", "info:").Out;
            Assert.Equal("srgb(0,128,0) srgb(255,0,0) srgb(255,0,0) srgb(255,255,0) srgb(0,0,0)", pixels);
        }

        [Fact]
        public void WithoutADisplayColorWorksAndDrawingFails()
        {
            Assert.Equal(new Result("ok\n", "", 0), Start("env", null, "-u", "DISPLAY", "mono", Exe, "-v-", "-i", "color 3; println \"ok\""));
            Assert.Equal(new Result("", "ERROR 1: Graphics are not available here\n", 1), Start("env", null, "-u", "DISPLAY", "mono", Exe, "-v-", "-i", "line 1, 1, 5, 5"));
        }
    }
}
