using System;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Rich Text value export mode
    /// </summary>
    public enum ExportRichTextMode
    {
        /// <summary>
        /// Convert Rich Text to Plain Text
        /// </summary>
        PlainText,
        /// <summary>
        /// Convert Rich Text to Word XML format
        /// </summary>
        WordXml,
        /// <summary>
        /// Convert Rich Text to Word format
        /// </summary>
        Word,
        /// <summary>
        /// Convert Rich Text to RTF format
        /// </summary>
        RTF,
        /// <summary>
        /// Convert Rich Text to HTML format
        /// </summary>
        HTML
    }
}
