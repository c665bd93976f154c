// Stand-in for the host's framework (Talnelio.Common.Sys, .CabHandler, .Branding): process look-up, CAB
// packing (handed on to Debian's gcab) and the product's branding.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Talnelio.Common.Sys
{
    public static class Process
    {
        /// <summary>True when a process of that (executable) name runs.</summary>
        public static bool CheckProcesses(string processName)
        {
            return System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)).Length > 0;
        }
    }
}

namespace Talnelio.Common.CabHandler
{
    public class CabFileGenerator
    {
        /// <summary>Packs every file of the folder into one MS-CAB file (gcab).</summary>
        public bool Generate(string sourceFolder, string destinationCabFile)
        {
            var files = Directory.GetFiles(sourceFolder).Select(Path.GetFileName).ToArray();
            var start = new ProcessStartInfo("gcab", "-c -n \"" + Path.GetFullPath(destinationCabFile) + "\" " + string.Join(" ", files.Select(f => "\"" + f + "\"")))
            {
                WorkingDirectory = sourceFolder,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (var gcab = System.Diagnostics.Process.Start(start))
            {
                string error = gcab.StandardError.ReadToEnd();
                gcab.WaitForExit();
                if (gcab.ExitCode != 0) Log.WriteLine(LogLevel.Error, typeof(CabFileGenerator), "gcab failed: {0}", error);
                return gcab.ExitCode == 0;
            }
        }
    }
}

namespace Talnelio.Common.Branding
{
    public static class Branding
    {
        public const string CompanyName = "Talnelio";
    }
}
