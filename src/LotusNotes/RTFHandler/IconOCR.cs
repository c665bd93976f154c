using System;
using System.Diagnostics;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// Reads the caption under an OLE object's icon (its file name) by optical character recognition (tesseract).
    /// </summary>
    internal static class IconOCR
    {
        /// <summary>
        /// Returns the text of the icon image, or null when none could be read.
        /// </summary>
        public static string GetIconText(string imagePath)
        {
            // Any failure, including tesseract missing from the path, is logged as a warning and
            // reported as null instead of thrown.
            try
            {
                // The path is quoted so spaces survive, and the "stdout" output base makes
                // tesseract print the text rather than write a file.
                ProcessStartInfo startInfo = new ProcessStartInfo("tesseract", "\"" + imagePath + "\" stdout")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process tesseract = Process.Start(startInfo))
                {
                    // Stderr is drained asynchronously so a full error pipe cannot stall the
                    // process while stdout is read to the end.
                    tesseract.BeginErrorReadLine();
                    string text = tesseract.StandardOutput.ReadToEnd();
                    tesseract.WaitForExit();
                    text = text.Trim();
                    // A nonzero exit code or whitespace-only output both give null.
                    return tesseract.ExitCode == 0 && text.Length > 0 ? text : null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.WARN, "LotusNotes", "Failed to read the icon text of '{0}'", imagePath, ex);
                return null;
            }
        }
    }
}
