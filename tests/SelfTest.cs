using System;
using System.IO;
using System.Linq;

namespace StarDlc
{
    /// <summary>
    /// Runs the self-test under Mono, where LoaderApp.Main cannot start because it needs WPF.
    /// </summary>
    internal static class SelfTest
    {
        private static int Main(string[] args)
        {
            int code = Tests.Run(args[0]);
            string[] lines = File.ReadAllLines(Path.Combine(args[0], "test-results.txt"));
            foreach (string line in lines) Console.WriteLine(line);
            Console.WriteLine("{0} passed, {1} failed", lines.Count(l => l.StartsWith("PASS: ")), code == 0 ? 0 : 1);
            return code;
        }
    }
}
