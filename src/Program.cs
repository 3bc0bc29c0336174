/*
 * Entry point: sets the culture and console encoding, reads options up to the first argument that
 * is not an option, then takes the program from that file, or from all the remaining arguments
 * after -i. It prints a banner unless that is switched off, checks the options, chooses the
 * optimizer switches and passes everything to Compile.Run, together with i, the position where
 * option scanning stopped. A BasickException from Run is printed with its line and gives exit code
 * 1.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading;

namespace basick
{
    internal class Program
    {
        private const string DEFAULTEXT = ".bsk";

        // a file name without extension gets ".bsk"; one with an extension is used as typed
        private static string SourceFile(string name)
        {
            if (Path.GetExtension(name) != "") return name;
            // "demo" becomes demo.bsk if that exists, else demo if that exists, else demo.bsk, so
            // the read error names the default form.
            if (File.Exists(name + DEFAULTEXT)) return name + DEFAULTEXT;
            return File.Exists(name) ? name : name + DEFAULTEXT;
        }

        private static OptFlags OptName(string n)
        {
            // Case-insensitive; an unknown name gives None, which Main treats as "not an optimizer
            // option".
            switch (n.ToLowerInvariant())
            {
                case "fold": return OptFlags.Fold;
                case "dead": return OptFlags.Dead;
                case "jump": return OptFlags.Jump;
                case "cheap": return OptFlags.Cheap;
                case "inline": return OptFlags.Inline;
                default: return OptFlags.None;
            }
        }

        private static int Main(string[] args)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = inv;
            CultureInfo.DefaultThreadCurrentCulture = inv;
            Console.OutputEncoding = System.Text.Encoding.GetEncoding(437);

            string prg = "";
            string programFile = null;
            bool compile = false;
            string outFile = null;
            // Bits: 1 for -s, 2 for -p, 4 for -v-.
            int flags = 0;
            int i;
            bool gotProg = false;
            OptFlags opts = OptFlags.None;
            bool optOff = false;

            i = 0;
            // Options count only before the program; scanning stops at the file name or at -i.
            while (i < args.Length)
            {
                if (args[i] == "-s") flags |= 1;
                else if (args[i] == "-p") flags |= 2;
                else if (args[i] == "-v-") flags |= 4;    // no banner
                else if (args[i] == "-O0") optOff = true; // the optimizer off
                else if (args[i] == "-O") opts |= OptFlags.None;
                else if (args[i].StartsWith("-O") && OptName(args[i].Substring(2)) != OptFlags.None)
                    opts |= OptName(args[i].Substring(2));
                else if (args[i] == "-c") compile = true;
                else if (args[i] == "-o")
                {
                    // -o needs a following name and implies -c.
                    if (++i >= args.Length) { Console.Error.WriteLine("-o needs a file name"); return 1; }
                    outFile = args[i];
                    compile = true;
                }
                else if (args[i] == "-i")
                {
                    // the rest of the line is the program itself
                    for (i++; i < args.Length; i++)
                        prg = prg + " " + args[i];
                    // Every remaining argument is appended after a space, and i ends at
                    // args.Length, so no arguments are left over.
                    gotProg = true;
                    break;
                }
                else if (args[i].StartsWith("-") && args[i].Length > 1)
                {
                    // Reached by -Ofoo as well, because OptName gives None for it; a lone "-" is
                    // not treated as an option and is read as a file name.
                    Console.Error.WriteLine("Unknown option " + args[i]);
                    return 1;
                }
                else
                {
                    string src = SourceFile(args[i]);
                    try
                    {
                        prg = File.ReadAllText(src);
                        // Kept so the default .exe name can be derived from it.
                        programFile = src;
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Can't read {0}: {1}", src, e.Message);
                        return 1;
                    }
                    gotProg = true;
                    // With -c, "-o name" may follow the program, as the usage shows.
                    if (compile && i + 2 < args.Length && args[i + 1] == "-o") outFile = args[i + 2];
                    // The break leaves i on the file name's index.
                    break;
                }
                i++;
            }

            // Banner unless bit 4 (-v-) is set.
            if ((flags & 4) == 0)
                Console.WriteLine("BasicK version 2.07   (c) 2023-2024 Alex Example");

            if (!gotProg)
            {
                Console.Error.WriteLine("usage: basick [-s] [-p] [-v-] program[.bsk] [arguments]");
                Console.Error.WriteLine("       basick [-s] [-p] [-v-] -i statements...");
                Console.Error.WriteLine("       basick [-v-] -c program[.bsk] [-o program.exe]   write an .exe");
                Console.Error.WriteLine("  -s  show compiler output (with -c: the IL)   -p  show source   -v-  no banner");
                Console.Error.WriteLine("  -O0 no optimizer   -Ofold -Odead -Ojump -Ocheap -Oinline  only these (default: all)");
                return 1;
            }

            if (compile && outFile == null)
            {
                // e.g. demo.bsk gives demo.exe.
                if (programFile != null)
                    outFile = Path.ChangeExtension(programFile, ".exe");
                else if ((flags & 1) == 0)
                {
                    // With -i there is no file to name the output after; -s alone is allowed, in
                    // which case outFile stays null and no "wrote" line is printed.
                    Console.Error.WriteLine("-c with -i needs -o name.exe (or -s, to only show the IL)");
                    return 1;
                }
            }

            try
            {
                Compile c = new Compile();
                // -O0 wins; otherwise the named switches are combined, e.g. -Ofold -Ojump gives 5,
                // and with none named every switch (31) is on.
                c.optFlags = optOff ? OptFlags.None : (opts != OptFlags.None ? opts : OptFlags.All);
                int rc = c.Run(prg, flags, args, i, compile, outFile);
                if (compile && rc == 0 && outFile != null)
                    Console.WriteLine("wrote {0} (needs basick.exe in the same folder)", outFile);
                return rc;
            }
            catch (BasickException e)
            {
                // Flushed first so program output appears before the error line.
                Console.Out.Flush();
                Console.Error.WriteLine("ERROR {0}: {1}", e.Line, e.Message);
                return 1;
            }
        }
    }
}
