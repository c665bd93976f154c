// Stand-in for Aspose.Words (a paid library, not served): the members AsposeUtils calls. The input is always
// the DOCX that WordMLGenerator wrote; saving to DOC, RTF or HTML is handed on to LibreOffice
// (soffice --headless --convert-to), and the embedded objects are read from the DOCX with DocumentFormat.OpenXml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Aspose.Words.Drawing;
using Aspose.Words.Saving;
using DocumentFormat.OpenXml.Packaging;

namespace Aspose.Words
{
    public enum LoadFormat { Auto, Docx, Rtf }

    public enum SaveFormat { Docx, Doc, Rtf, Html }

    public enum NodeType { Shape }

    public class LoadOptions
    {
        public LoadFormat LoadFormat { get; set; }
    }

    public abstract class Node
    {
    }

    public class NodeCollection : IEnumerable
    {
        private readonly List<Node> _nodes;

        /// <summary>
        /// This collection is a fixed snapshot of the list it was given. Aspose.Words'
        /// NodeCollection is live and follows later changes to the document.
        /// </summary>
        internal NodeCollection(List<Node> nodes) { _nodes = nodes; }

        public int Count => _nodes.Count;
        public IEnumerator GetEnumerator() { return _nodes.GetEnumerator(); }
    }

    public class Document
    {
        private readonly string _path;

        /// <summary>
        /// Aspose.Words parses the file here and throws on content it cannot load. This stub checks
        /// only that the file exists, so a damaged package fails later, when it is read.
        /// </summary>
        public Document(string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("The document does not exist.", fileName);
            _path = fileName;
        }

        /// <summary>The load options are ignored: the input is always a DOCX package.</summary>
        public Document(string fileName, LoadOptions loadOptions) : this(fileName)
        {
        }

        /// <summary>Runs with the same formatting are left as they are; returns the number of joins made.</summary>
        public int JoinRunsWithSameFormatting() { return 0; }

        public void Save(string fileName, Saving.SaveOptions saveOptions)
        {
            Save(fileName, saveOptions.SaveFormat);
        }

        public void Save(string fileName, SaveFormat saveFormat)
        {
            // Aspose.Words writes a DOCX anew from its document model. This stub copies the input
            // file byte for byte.
            if (saveFormat == SaveFormat.Docx)
            {
                File.Copy(_path, fileName, true);
                return;
            }
            string filter = saveFormat == SaveFormat.Doc ? "doc:MS Word 97" : saveFormat == SaveFormat.Rtf ? "rtf" : "html:XHTML Writer File:UTF8";
            string outDir = Path.Combine(Path.GetTempPath(), "aspose-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            try
            {
                // LibreOffice needs a writable profile; one per conversion keeps parallel runs apart.
                var start = new ProcessStartInfo("soffice",
                    string.Format("-env:UserInstallation=file://{0}/profile --headless --convert-to \"{1}\" --outdir \"{0}\" \"{2}\"", outDir, filter, Path.GetFullPath(_path)))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                string error;
                using (Process soffice = Process.Start(start))
                {
                    soffice.StandardOutput.ReadToEnd();
                    error = soffice.StandardError.ReadToEnd();
                    soffice.WaitForExit();
                }
                string converted = Directory.GetFiles(outDir).FirstOrDefault();
                if (converted == null) throw new InvalidOperationException("LibreOffice did not convert '" + _path + "': " + error);
                File.Copy(converted, fileName, true);
                if (saveFormat == SaveFormat.Html) SaveAsAsposeHtml(fileName);
            }
            finally
            {
                Directory.Delete(outDir, true);
            }
        }

        /// <summary>
        /// Writes the HTML as Aspose.Words does: no DOCTYPE or XHTML namespace, the images in files beside it
        /// ("name.001.png"), named in their src, and each picture's description (docPr descr, or a VML shape's alt) as its alt text.
        /// </summary>
        private void SaveAsAsposeHtml(string htmlFile)
        {
            int count = 0, picture = 0;
            string[] descriptions;
            using (WordprocessingDocument package = WordprocessingDocument.Open(_path, false))
            using (Stream stream = package.MainDocumentPart.GetStream())
                descriptions = XDocument.Load(stream).Descendants()
                    .Where(e => e.Name == XName.Get("docPr", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing") || e.Name == XName.Get("shape", "urn:schemas-microsoft-com:vml"))
                    .Select(e => (string)e.Attribute("descr") ?? (string)e.Attribute("alt") ?? "").ToArray();
            string html = File.ReadAllText(htmlFile);
            html = Regex.Replace(html, "(<img [^>]*?alt=)\"\"", img => picture < descriptions.Length
                ? img.Groups[1].Value + "\"" + System.Security.SecurityElement.Escape(descriptions[picture++]) + "\"" : img.Value);
            html = Regex.Replace(html, "<!DOCTYPE[^>]*>", "").Replace(" xmlns=\"http://www.w3.org/1999/xhtml\"", "");
            html = Regex.Replace(html, "src=\"data:(?:image/\\w+)?;base64,([^\"]+)\"", image =>
            {
                byte[] data = Convert.FromBase64String(image.Groups[1].Value);
                string extension = data[0] == 'G' ? "gif" : data[0] == 0x89 ? "png" : data[0] == 0xFF ? "jpeg" : "bmp";
                string name = string.Format("{0}.{1:000}.{2}", Path.GetFileNameWithoutExtension(htmlFile), ++count, extension);
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(htmlFile)), name), data);
                return "src=\"" + name + "\"";
            });
            File.WriteAllText(htmlFile, html);
        }

        /// <summary>The shapes of the document (VML shapes of embedded objects and pictures).</summary>
        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            // Both arguments are ignored, and every VML shape in the main document part is
            // returned. Aspose.Words, with isDeep false, returns only the document's direct
            // children, which are never shapes.
            var nodes = new List<Node>();
            using (WordprocessingDocument package = WordprocessingDocument.Open(_path, false))
            {
                MainDocumentPart main = package.MainDocumentPart;
                XDocument xml;
                using (Stream stream = main.GetStream()) xml = XDocument.Load(stream);
                XNamespace v = "urn:schemas-microsoft-com:vml", o = "urn:schemas-microsoft-com:office:office",
                    r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                foreach (XElement shape in xml.Descendants(v + "shape"))
                {
                    XElement oleObject = shape.Parent?.Element(o + "OLEObject");
                    OleFormat oleFormat = null;
                    string id = (string)oleObject?.Attribute(r + "id");
                    if (id != null)
                    {
                        OpenXmlPart part = main.GetPartById(id);
                        byte[] data;
                        using (Stream stream = part.GetStream())
                        using (var copy = new MemoryStream())
                        {
                            stream.CopyTo(copy);
                            data = copy.ToArray();
                        }
                        oleFormat = new OleFormat((string)oleObject.Attribute("ProgID"), part.Uri.OriginalString, data);
                    }
                    nodes.Add(new Shape((string)shape.Attribute("alt"), oleFormat));
                }
            }
            return new NodeCollection(nodes);
        }
    }

    public class License
    {
        /// <summary>No licence is valid for this stand-in: it always refuses.</summary>
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("The Aspose.Words stand-in accepts no licence: " + licenseName);
        }
    }
}

namespace Aspose.Words.Saving
{
    public class SaveOptions
    {
        protected SaveOptions(SaveFormat saveFormat) { SaveFormat = saveFormat; }

        public SaveFormat SaveFormat { get; }
    }

    /// <summary>LibreOffice's XHTML export has no such settings; they are kept and not applied.</summary>
    public class HtmlSaveOptions : SaveOptions
    {
        public HtmlSaveOptions(SaveFormat saveFormat) : base(saveFormat) { }

        public bool PrettyFormat { get; set; }
        public bool AllowNegativeLeftIndent { get; set; }
        public bool ExportHeadersFooters { get; set; }
    }
}

namespace Aspose.Words.Drawing
{
    public class Shape : Node
    {
        internal Shape(string alternativeText, OleFormat oleFormat)
        {
            AlternativeText = alternativeText ?? string.Empty;
            OleFormat = oleFormat;
        }

        public string AlternativeText { get; }
        public OleFormat OleFormat { get; }
    }

    public class OleFormat
    {
        private static readonly Dictionary<string, string> ExtensionsByProgId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Word.Document.8", ".doc" }, { "Word.Document.12", ".docx" }, { "Excel.Sheet.8", ".xls" },
            { "Excel.Sheet.12", ".xlsx" }, { "PowerPoint.Show.8", ".ppt" }, { "PowerPoint.Show.12", ".pptx" },
            { "AcroExch.Document", ".pdf" }, { "Package", ".bin" },
        };

        private readonly byte[] _data;

        internal OleFormat(string progId, string partName, byte[] data)
        {
            ProgId = progId;
            _data = data;
            string extension;
            SuggestedExtension = progId != null && ExtensionsByProgId.TryGetValue(progId, out extension) ? extension : Path.GetExtension(partName);
        }

        public string ProgId { get; }
        public string SuggestedExtension { get; }

        /// <summary>Writes the embedded object's data.</summary>
        public void Save(string fileName)
        {
            File.WriteAllBytes(fileName, _data);
        }
    }
}
