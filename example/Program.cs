// The start: does the export wizard's part with the plug-in's real classes. Console: reads a job's options
// XML and exports the database to a folder. --gui: shows the options page as the wizard's page, then exports.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmExporterWizard;
using Talnelio.Common.EcmNotesExporter;
using Talnelio.Common.ExecutionReport;

namespace NotesExportExample
{
    /// <summary>
    /// Main picks the options source from the arguments and hands them to Export. Exit codes: 2 for
    /// bad usage, 1 for a cancelled dialog or any exception, and 0 after the export.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // "--gui" only counts as the first argument. After it, an output folder may follow as
            // args[1].
            bool gui = args.Length > 0 && args[0] == "--gui";
            // Console mode needs both the job file and the output folder; GUI mode needs neither.
            if (!gui && args.Length < 2)
            {
                Console.Error.WriteLine("usage: NotesExportExample.exe <job.xml> <output folder> | --gui [<output folder>]");
                return 2;
            }
            try
            {
                // Both paths give the plug-in's options object. A null from either path is handled
                // as a cancel, so no export starts.
                object options = gui ? ShowOptionsPage() : ReadJob(args[0]);
                if (options == null)
                {
                    Console.WriteLine("Cancelled.");
                    return 1;
                }
                // Only "--gui" with no folder reaches the default. In that case the export goes to
                // "export" under the working directory.
                return Export(options, args.Length > 1 ? args[1] : "export") ? 0 : 1;
            }
            catch (Exception ex)
            {
                // Only the message is printed. If the exception came from Export, its finally
                // block has already printed the execution report and closed the exporter.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// XmlDocument.Load throws on a missing file or malformed XML, and Main catches and reports
        /// it. The parser gets only the root element of the job.
        /// </summary>
        private static object ReadJob(string jobFile)
        {
            var job = new XmlDocument();
            job.Load(jobFile);
            return new CustomOptionsParser().GetCustomOptions(job.DocumentElement);
        }

        /// <summary>The wizard's options page: the plug-in's panel with OK and Cancel.</summary>
        private static object ShowOptionsPage()
        {
            // Only the first of the plug-in's panels is shown.
            CustomOptionsWizardPanel panel = new LotusNotesExporter().GetCustomOptionsPanels(null)[0];
            // The client area is the panel plus a 10-pixel margin on each side and 60 pixels below
            // it for the buttons. For a 400×300 panel the client area is 420×360, so both buttons
            // sit at y = 325, with OK at x = 250 and Cancel at x = 335.
            using (var form = new Form { Text = "Lotus Notes Exporter options", ClientSize = new Size(panel.Width + 20, panel.Height + 60) })
            {
                var ok = new Button { Text = "OK", Location = new Point(form.ClientSize.Width - 170, form.ClientSize.Height - 35) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(form.ClientSize.Width - 85, form.ClientSize.Height - 35) };
                // OK has no DialogResult of its own, so the dialog stays open until the panel
                // validates. Only then does setting the form's DialogResult close it.
                ok.Click += (sender, e) => { if (panel.IsValid()) form.DialogResult = DialogResult.OK; };
                panel.Location = new Point(10, 10);
                form.Controls.AddRange(new Control[] { panel, ok, cancel });
                // Enter clicks OK and so goes through the same validation; Escape cancels.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // The options are read from the panel only after OK. Closing the window by its
                // title bar returns Cancel and so gives null.
                return form.ShowDialog() == DialogResult.OK ? panel.GetExportParams() : null;
            }
        }

        /// <summary>
        /// The options must be set before Connect, and Init must come after a successful Connect.
        /// The finally block prints the report and closes the exporter even when a step throws.
        /// </summary>
        private static bool Export(object options, string outputFolder)
        {
            var exporter = new LotusNotesExporter();
            try
            {
                exporter.CustomOptions = options;
                if (!exporter.Connect(null, null, null, true))
                    throw new InvalidOperationException("Lotus Notes could not be found on this machine.");
                exporter.Init();
                // The root folders first: they read the forms, and the documents are written against the templates.
                var roots = new List<Folder>(exporter.GetRootFolders());
                // The Templates folder is created inside the loop, so it exists only if there is
                // at least one template.
                string templates = Path.Combine(outputFolder, "Templates");
                foreach (Template template in exporter.GetTemplates())
                {
                    Directory.CreateDirectory(templates);
                    // The file name is Title + "." + Extension; a template titled "Memo" with
                    // extension "docx" becomes Templates/Memo.docx.
                    exporter.DownloadItem(template, templates, template.Title + "." + template.Extension);
                }
                foreach (Folder root in roots)
                    ExportFolder(exporter, root, outputFolder);
                return true;
            }
            finally
            {
                foreach (ExecutionReportEntry entry in exporter.ExecutionReport.Entries)
                    Console.WriteLine(entry);
                exporter.Close();
            }
        }

        /// <summary>
        /// This is a depth-first walk: the folder's directory and ACL count first, then its items,
        /// then each subfolder recursively. A null ACL prints as 0 entries.
        /// </summary>
        private static void ExportFolder(LotusNotesExporter exporter, Folder folder, string outputFolder)
        {
            Directory.CreateDirectory(Path.Combine(outputFolder, folder.Path));
            Console.WriteLine("{0} ({1} ACL entries)", folder.Path, exporter.GetFolderACL(folder)?.Count ?? 0);
            foreach (Item item in exporter.GetFolderItems(folder, null, false, -1))
            {
                // An item goes into its parent's folder; a version whose name is taken, into a folder named by its Href.
                string error, path = Path.Combine(outputFolder, item.Parent.Path);
                // For example, if export/Mail/Report.doc already exists, the next item named
                // Report.doc goes into export/Mail/<its Href>/Report.doc. Only the item's own name
                // is checked, not the Href folder.
                if (File.Exists(Path.Combine(path, item.Name)))
                    path = Path.Combine(path, item.Href);
                Directory.CreateDirectory(path);
                // Data items are saved as their attachments. Every other item goes through
                // DownloadItem, whose failure is printed without stopping the loop.
                if (item is DataItem)
                    exporter.DownloadAttachments(item, path, item.Name, true);
                else if (!exporter.DownloadItem(folder, item, path, item.Name, out error))
                    Console.WriteLine("  {0}: {1}", item.Name, error);
                // The ACL line is printed for every item, including those whose download failed.
                Console.WriteLine("  {0} ({1} ACL entries)", item.Name, exporter.GetItemACL(item)?.Count ?? 0);
            }
            foreach (Folder child in exporter.GetSubFolders(folder))
                ExportFolder(exporter, child, outputFolder);
        }
    }
}
