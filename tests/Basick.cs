using System;
using System.Diagnostics;
using System.IO;

namespace basick.Tests
{
    /// <summary>Starts bin/basick.exe (or an .exe it wrote) under mono and collects what it prints.</summary>
    public static class Basick
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        public static readonly string Exe = Path.Combine(Root, "bin", "basick.exe");

        public record Result(string Out, string Err, int Code);

        public static Result Mono(string stdin, params string[] args) => Start("mono", stdin, args);

        public static Result Run(params string[] args) => Start("mono", null, [Exe, .. args]);

        public static Result Start(string file, string stdin, params string[] args)
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Temp };
            foreach (string a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            if (stdin != null) p.StandardInput.Write(stdin);
            p.StandardInput.Close();
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return new Result(o.Replace("\r\n", "\n"), err.Result.Replace("\r\n", "\n"), p.ExitCode);
        }

        /// <summary>A folder of its own for each test run, holding the programs and the .exe files written.</summary>
        public static readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "basick-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        public static string Write(string name, string source)
        {
            string path = Path.Combine(Temp, name);
            File.WriteAllText(path, source);
            return path;
        }

        /// <summary>Runs a program with the interpreter and as a compiled .exe; both must print the same and end alike.</summary>
        public static Result Both(string source)
        {
            string name = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string src = Write(name + ".bsk", source);
            Result i = Run("-v-", src);
            Result c = Run("-v-", "-c", src);
            Xunit.Assert.Equal(0, c.Code);
            Result e = Mono(null, Path.Combine(Temp, name + ".exe"));
            Xunit.Assert.Equal(i, e);
            return i;
        }
    }
}
