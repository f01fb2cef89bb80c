// Stand-in for the X-Series instrument program Agilent.SA.xSA.exe, a host program that is not rebuilt here.
// A plain program without a window, not the maker's code.
using System.Diagnostics;
using System.IO;
using System.Threading;
using Agilent.SA.Utils;

namespace Agilent.SA.xSA
{
    /// <summary>
    /// Runs for the configuration named by its argument until it is closed.
    /// </summary>
    /// <remarks>
    /// While it runs it keeps its note, SingleApplication.NoteFile("Agilent.SA.xSA.exe", configuration), holding its
    /// process id. It is closed by deleting that note (it checks every 200 ms and exits with 0), or by killing it;
    /// a killed program leaves its note behind, which IsAlreadyRunning sees as not running.
    /// </remarks>
    internal static class Program
    {
        /// <summary>Writes the note, then waits until it is deleted. Exit code 1 without a configuration.</summary>
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                return 1;
            }
            string note = SingleApplication.NoteFile(Path.GetFileName(typeof(Program).Assembly.Location), args[0]);
            Directory.CreateDirectory(Path.GetDirectoryName(note));
            File.WriteAllText(note, Process.GetCurrentProcess().Id.ToString());
            while (File.Exists(note))
            {
                Thread.Sleep(200);
            }
            return 0;
        }
    }
}
