// Stand-in for UpdateFPGA.exe, the instrument installation's FPGA programmer: a device tool that is not rebuilt here.
// A plain program that programs nothing, not the maker's code.
using System;
using System.IO;

namespace UpdateFPGA
{
    /// <summary>
    /// Takes what the launcher passes: -d &lt;FPGA folder&gt; -flagfile [-simulate -p].
    /// </summary>
    /// <remarks>
    /// There is no module hardware here, so it never writes the flag file (c:\Temp\UpdateFPGASuccess.log).
    /// </remarks>
    internal static class Program
    {
        /// <summary>Exit code 0 when simulating, else 1: a missing FPGA folder or no module hardware.</summary>
        private static int Main(string[] args)
        {
            int d = Array.IndexOf(args, "-d");
            string folder = d >= 0 && d + 1 < args.Length ? args[d + 1] : null;
            if (folder == null || !Directory.Exists(folder))
            {
                Console.Error.WriteLine("UpdateFPGA: FPGA folder not found: {0}", folder);
                return 1;
            }
            if (Array.IndexOf(args, "-simulate") >= 0)
            {
                return 0;
            }
            Console.Error.WriteLine("UpdateFPGA: no module hardware found");
            return 1;
        }
    }
}
