using System;
using System.IO;
using PriraTo;

namespace EngineExample
{
    /// <summary>
    /// Creates an Engine with this program's own folder as installDir, prints its Feedback events
    /// and passes the command line, joined with spaces, to Execute.
    /// Usage: EngineExample.exe &lt;Command&gt; [args], e.g. EngineExample.exe Select_Device 2 true
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string installDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            using (Engine engine = new Engine(installDir))
            {
                engine.Feedback += (sender, e) => Console.WriteLine(e.MessageType + ": " + e.Message);
                engine.Execute(string.Join(" ", args));
            }
        }
    }
}
