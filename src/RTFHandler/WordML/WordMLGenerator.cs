/*
 * Turns an in-memory rich-text document model into a WordprocessingML package on disk, mapping
 * paragraphs, runs, tables, links, positioned layouts, images, embedded objects and checkbox or
 * radio keywords to their XML. Generate creates the package and writes the styles part first. It
 * then walks the body elements through a type switch that recurses into paragraphs, cells and
 * links, and afterwards writes the numbering, font table and settings parts. The order matters:
 * style writing records each style's left indent, which list numbering reads during the body. Body
 * writing collects the numbering instances and image relationships that the later parts and
 * repeated images reuse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Text;

using DocumentFormat.OpenXml.Packaging;

using System.Xml;

using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using Image = Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Image;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.WordML
{
    /// <summary>
    /// Holds numbering, indent, image, link and package state in instance fields that are shared by
    /// all the calls writing one document; Generate replaces or clears most of it before writing.
    /// </summary>
    public class WordMLGenerator : IDocumentGenerator
    {
       
        #region Internal Implementation

        /// <summary>
        /// Next numbering instance id to hand out. GetNumberingInstance post-increments it, so on a
        /// fresh instance ids start at 1 and each new list takes the next number; the same number
        /// later serves as both abstractNumId and numId in the numbering part.
        /// </summary>
        private int _numberingInstance = 1;
        /// <summary>
        /// Maps each issued numbering instance id to the list mode of the paragraph that opened it.
        /// It is filled while the body is written and read afterwards by AddNumberingDefinitions,
        /// which emits one definition per entry.
        /// </summary>
        private Dictionary<int, ParagraphDefinition.ListMode> _numberingInstances = new Dictionary<int, ParagraphDefinition.ListMode>();
        /// <summary>
        /// Maps a paragraph style id to the left indent in twips that AddStyleDefinition computed
        /// for it. GetNumberingInstance compares the entries of two consecutive list paragraphs to
        /// decide whether a list continues or opens a new instance.
        /// </summary>
        private Dictionary<int, int> _actualLeftAlign = new Dictionary<int, int>();
        /// <summary>
        /// Active numbering instances with the innermost on top. A list paragraph with the same
        /// indent as its predecessor reuses the top entry, and non-list paragraphs pop one entry.
        /// </summary>
        private Stack<int> _numberings = new Stack<int>();

        // Maps the file name (of the image from the RTF document) to its image part.
        private readonly Dictionary<string, PackageRelationship> _fileToImagePart = new Dictionary<string, PackageRelationship>();

        // If an image contains a URL the URL is stored here untill the relevant image is rendered.
        // In that case this URL's task will be to make the image itself a hyperlink. 
        string _linkWithImageURL = string.Empty;
        /// <summary>
        /// Writes the numbering part from the instances gathered while the body was written, so
        /// Generate must call it after AddMainDocumentContent. With no list paragraphs the part
        /// still gets an empty numbering root element.
        /// </summary>
        private void AddNumberingDefinitions(OpenXmlPartContainer part)
        {
            var numberingDefinitionsPart = part.AddNewPart<NumberingDefinitionsPart>();

            // Tab-indented output in the UTF8Encoding held by _encoding; every part writer in this
            // class builds the same settings.
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = _encoding };

            using (var partStream = numberingDefinitionsPart.GetStream())
                using (var writer = new NoteXmlWriter(partStream, settings))
                {
                    if (writer != null)
                    {
                        // Passing true writes standalone="yes" in the XML declaration.
                        writer.WriteStartDocument(true);
                        writer.WriteStartElement("w", "numbering", wordmlNamespace);

                        // Prefix declarations on the root, the same set AddMainDocumentContent
                        // writes on the document root.
                        writer.WriteAttributeString("xmlns", "ve", null, "http://schemas.openxmlformats.org/markup-compatibility/2006");
                        writer.WriteAttributeString("xmlns", "o", null, OfficeNamespace);
                        writer.WriteAttributeString("xmlns", "r", null, relationNamespace);
                        writer.WriteAttributeString("xmlns", "m", null, "http://schemas.openxmlformats.org/officeDocument/2006/math");
                        writer.WriteAttributeString("xmlns", "v", null, VmlNamespace);
                        writer.WriteAttributeString("xmlns", "wp", null, wordmlDrawingNamespace);
                        writer.WriteAttributeString("xmlns", "w10", null, W10Namespace);
                        writer.WriteAttributeString("xmlns", "wne", null, "http://schemas.microsoft.com/office/word/2006/wordml");

                        // Two separate passes, so every abstractNum is written before any num, as
                        // the numbering schema orders them. Both loops use the same keys, pairing
                        // num n with abstractNum n.
                        foreach (var numberingInstance in _numberingInstances)
                            AddNumberingDefinition(numberingInstance.Key, numberingInstance.Value, writer);

                        foreach (var numberingInstance in _numberingInstances)
                            AddNumberingInstance(numberingInstance.Key, writer);

                        writer.WriteEndElement(); //numbering
                        writer.Flush();
                    }
                    // Flushing and closing here, inside the using blocks, leaves the complete XML
                    // in the part stream before disposal runs.
                    partStream.Flush();
                    writer?.Close();
                    partStream.Close();
                }
        }
		        /// <summary>
		        /// Writes one abstract numbering definition whose id is the instance id; number
		        /// format, level text and bullet font come from the list mode. The loop runs
		        /// exactly once, for level 0, matching the ilvl 0 that AddParagraphContent gives
		        /// every list paragraph.
		        /// </summary>
		        private static void AddNumberingDefinition(int id, ParagraphDefinition.ListMode listMode, NoteXmlWriter writer)
        {
            writer.WriteStartElement("abstractNum", wordmlNamespace);
            
            writer.WriteAttributeString("abstractNumId", wordmlNamespace, id.ToString());

            writer.WriteStartElement("multiLevelType", wordmlNamespace);
            writer.WriteAttributeString("val", wordmlNamespace, "singleLevel");
            writer.WriteEndElement();


            for (int i = 0; i < 1; i++)
            {
                writer.WriteStartElement("lvl", wordmlNamespace);
                writer.WriteAttributeString("ilvl", wordmlNamespace, i.ToString());

                writer.WriteStartElement("start", wordmlNamespace);
                // Every list starts counting at 1; continuation across paragraphs comes from
                // several paragraphs sharing one numId, not from a start offset.
                writer.WriteAttributeString("val", wordmlNamespace, "1");
                writer.WriteEndElement();

                writer.WriteStartElement("numFmt", wordmlNamespace);
                // The numFmt value and, below, the lvlText value both come from Helper, keyed by
                // the list mode.
                writer.WriteAttributeString("val", wordmlNamespace, Helper.GetNumberFormat(listMode));
                writer.WriteEndElement();

                writer.WriteStartElement("lvlText", wordmlNamespace);

                var levelText = Helper.GetLevelText(listMode);

                // Written through WriteString so the level text is escaped as attribute content.
                writer.WriteStartAttribute("val", wordmlNamespace);
                writer.WriteString(levelText);
                writer.WriteEndAttribute();

                writer.WriteEndElement();

                writer.WriteStartElement("lvlJc", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, "left");
                writer.WriteEndElement();

                writer.WriteStartElement("pPr", wordmlNamespace);

                writer.WriteStartElement("ind", wordmlNamespace);
                // Every level hangs its number 360 twips; the paragraph's own left indent still
                // comes from its paragraph style.
                writer.WriteAttributeString("hanging", wordmlNamespace, "360");
                writer.WriteEndElement();

                writer.WriteEndElement();

                writer.WriteStartElement("rPr", wordmlNamespace);

                writer.WriteStartElement("rFonts", wordmlNamespace);
                // Disc uses Symbol, Circle uses Courier New (also for complex script), Square uses
                // Wingdings, and any other mode gets only the hint attribute. Disc is tested in
                // its own if, but a mode equals one value at most, so only one branch writes.
                if (listMode == ParagraphDefinition.ListMode.Disc)
                {
                    writer.WriteAttributeString("ascii", wordmlNamespace, "Symbol");
                    writer.WriteAttributeString("hAnsi", wordmlNamespace, "Symbol");
                }
                if (listMode == ParagraphDefinition.ListMode.Circle)
                {
                    writer.WriteAttributeString("ascii", wordmlNamespace, "Courier New");
                    writer.WriteAttributeString("hAnsi", wordmlNamespace, "Courier New");
                    writer.WriteAttributeString("cs", wordmlNamespace, "Courier New");
                }
                else if (listMode == ParagraphDefinition.ListMode.Square)
                {
                    writer.WriteAttributeString("ascii", wordmlNamespace, "Wingdings");
                    writer.WriteAttributeString("hAnsi", wordmlNamespace, "Wingdings");
                }
                writer.WriteAttributeString("hint", wordmlNamespace, "default");
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            writer.WriteEndElement();            
        }
        /// <summary>
        /// Binds numId n to the abstractNum with the same number; paragraphs reference the numId in
        /// their numPr.
        /// </summary>
        private static void AddNumberingInstance(int numberingId, NoteXmlWriter writer)
        {
            writer.WriteStartElement("num", wordmlNamespace);
            writer.WriteAttributeString("numId", wordmlNamespace, numberingId.ToString());

            writer.WriteStartElement("abstractNumId", wordmlNamespace);
            writer.WriteAttributeString("val", wordmlNamespace, numberingId.ToString()); 
            writer.WriteEndElement();
            
            writer.WriteEndElement();
        }
		        /// <summary>
		        /// Chooses the numId for a list paragraph by comparing it with the element written
		        /// just before it. A list after a non-list element, or after a list of a different
		        /// mode, starts a fresh instance and resets the stack. With the same mode and both
		        /// indents known, an equal indent continues the top instance, while a deeper or
		        /// shallower indent opens a new instance pushed on the stack. Example: bullets at
		        /// left 720, 720, then 1440 after plain text get n, n, n+1.
		        /// </summary>
		        private int GetNumberingInstance(ParagraphDefinition parDef, Element previousElement)
        {
            int numberingInstance;
            var paragraph = previousElement as Paragraph;
            // A null previous element, a non-paragraph, a paragraph without a definition and a
            // non-list paragraph all count as the start of a list.
            if (paragraph == null || paragraph.ParaDef == null || paragraph.ParaDef.ParListMode == ParagraphDefinition.ListMode.None)
            {
                numberingInstance = _numberingInstance++;
                _numberingInstances[numberingInstance] = parDef.ParListMode;
                _numberings.Clear();
                _numberings.Push(numberingInstance);
            }
            else
            {
                if (parDef.ParListMode != paragraph.ParaDef.ParListMode)
                {
                    numberingInstance = _numberingInstance++;
                    _numberingInstances[numberingInstance] = parDef.ParListMode;
                    _numberings.Clear();
                    _numberings.Push(numberingInstance);
                }
                else
                {
                    // Both style ids must have been recorded by AddStyleDefinition; if either is
                    // missing, the else branch below opens a new stacked instance.
                    if (_actualLeftAlign.TryGetValue(parDef.Id, out var curr) && _actualLeftAlign.TryGetValue(paragraph.ParaDef.Id, out var last))
                    {
                        if (curr > last)
                        {
                            // new stack
                            numberingInstance = _numberingInstance++;
                            _numberingInstances[numberingInstance] = parDef.ParListMode;
                            _numberings.Push(numberingInstance);
                        }
                        else if (curr == last)
                        {
                            // continue numbering
                            if (_numberings.Count > 0)
                            {
                                numberingInstance = _numberings.Peek();
                            }
                            else
                            {
                                // Returns id 1 when the stack is empty, without touching the
                                // counter or the mode map.
                                numberingInstance = 1;
                            }
                        }
                        else
                        {
                            // A shallower indent is handled like a deeper one: a new instance is
                            // pushed rather than an outer one reused.
                            numberingInstance = _numberingInstance++;
                            _numberingInstances[numberingInstance] = parDef.ParListMode;
                            _numberings.Push(numberingInstance);
                        }
                    }
                    else
                    {
                        numberingInstance = _numberingInstance++;
                        _numberingInstances[numberingInstance] = parDef.ParListMode;
                        _numberings.Push(numberingInstance);
                    }
                }
            }

            return numberingInstance;
        }

        /// <summary>
        /// Writes a font table with a single font entry, whose panose, charset, family, pitch and
        /// signature values are fixed strings. It is the same face AddRadioButton names for its
        /// state glyphs.
        /// </summary>
        private void AddFontTablePart(OpenXmlPartContainer part)
        {
            var fontTablePart = part.AddNewPart<FontTablePart>();
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = _encoding };

            using (var partStream = fontTablePart.GetStream())
                using (var writer = XmlWriter.Create(partStream, settings))
                {
                    if (writer != null)
                    {
                        // Standalone declaration, as in the other parts.
                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("w", "fonts", wordmlNamespace);
                        writer.WriteAttributeString("xmlns", "r", null, relationNamespace);
                        writer.WriteAttributeString("xmlns", "w", null, wordmlNamespace);

                        writer.WriteStartElement("font", wordmlNamespace);

                        writer.WriteAttributeString("name", wordmlNamespace, "Arial Unicode MS");

                        writer.WriteStartElement("panose1", wordmlNamespace);
                        writer.WriteAttributeString("val", wordmlNamespace, "020B0604020202020204");
                        writer.WriteEndElement();

                        writer.WriteStartElement("charset", wordmlNamespace);
                        writer.WriteAttributeString("val", wordmlNamespace, "80");
                        writer.WriteEndElement();

                        writer.WriteStartElement("family", wordmlNamespace);
                        writer.WriteAttributeString("val", wordmlNamespace, "swiss");
                        writer.WriteEndElement();

                        writer.WriteStartElement("pitch", wordmlNamespace);
                        writer.WriteAttributeString("val", wordmlNamespace, "varaible");
                        writer.WriteEndElement();

                        writer.WriteStartElement("sig", wordmlNamespace);

                        writer.WriteAttributeString("usb0", wordmlNamespace, "F7FFAFFF");
                        writer.WriteAttributeString("usb1", wordmlNamespace, "E9DFFFFF");
                        writer.WriteAttributeString("usb2", wordmlNamespace, "0000003F");
                        writer.WriteAttributeString("usb3", wordmlNamespace, "00000000");
                        writer.WriteAttributeString("csb0", wordmlNamespace, "003F01FF");
                        writer.WriteAttributeString("csb1", wordmlNamespace, "00000000");
                        
                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        writer.WriteEndElement();
                        writer.Flush();
                    }
                    partStream.Flush();
                    writer?.Close();
                    partStream.Close();
                }
        }
        /// <summary>
        /// Writes the styles part: document defaults, the shared default paragraph style, then one
        /// style per paragraph definition, keyed by the definition's Id. It must run before the
        /// body, because AddStyleDefinition fills _actualLeftAlign, which GetNumberingInstance
        /// reads.
        /// </summary>
        private void AddStyleDefinitions(Document doc, OpenXmlPartContainer part)
        {
            var styleDefinitionsPart = part.AddNewPart<StyleDefinitionsPart>();
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = _encoding };

            using (var partStream = styleDefinitionsPart.GetStream())
                using (var writer = XmlWriter.Create(partStream, settings))
                {
                    if (writer != null)
                    {
                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("w", "styles", wordmlNamespace);
                        writer.WriteAttributeString("xmlns", "r", null, relationNamespace);

                        writer.WriteStartElement("docDefaults", wordmlNamespace);

                        writer.WriteStartElement("rPrDefault", wordmlNamespace);

                        writer.WriteStartElement("rPr", wordmlNamespace);

                        writer.WriteStartElement("rFonts", wordmlNamespace);
                        // Default run fonts point to the theme's minor fonts. sz and szCs are in
                        // half-points, so 22 means 11-point text.
                        writer.WriteAttributeString("asciiTheme", wordmlNamespace, "minorHAnsi");
                        writer.WriteAttributeString("eastAsiaTheme", wordmlNamespace, "minorHAnsi");
                        writer.WriteAttributeString("hAnsiTheme", wordmlNamespace, "minorHAnsi");
                        writer.WriteAttributeString("cstheme", wordmlNamespace, "minorBidi");
                        writer.WriteEndElement(); //rFonts

                        writer.WriteStartElement("sz", wordmlNamespace);
                        writer.WriteAttributeString("val", wordmlNamespace, "22");
                        writer.WriteEndElement(); //sz

                        writer.WriteStartElement("szCs", wordmlNamespace);
                        writer.WriteAttributeString("val", wordmlNamespace, "22");
                        writer.WriteEndElement(); //szCs

                        // Default language attributes for regular, East Asian and bidirectional
                        // text.
                        writer.WriteStartElement("lang", wordmlNamespace);
                        writer.WriteAttributeString("val", wordmlNamespace, "en-US");
                        writer.WriteAttributeString("eastAsia", wordmlNamespace, "en-US");
                        writer.WriteAttributeString("bidi", wordmlNamespace, "he-IL");
                        writer.WriteEndElement(); //lang

                        writer.WriteEndElement(); //rPr

                        writer.WriteEndElement(); //rPrDefault

                        writer.WriteStartElement("pPrDefault", wordmlNamespace);

                        writer.WriteStartElement("pPr", wordmlNamespace);

                        writer.WriteStartElement("spacing", wordmlNamespace);
                        writer.WriteAttributeString("after", wordmlNamespace, "200");
                        writer.WriteAttributeString("line", wordmlNamespace, "276");
                        writer.WriteAttributeString("lineRule", wordmlNamespace, "auto");
                        writer.WriteEndElement(); //spacing

                        writer.WriteEndElement(); //pPr
                        
                        writer.WriteEndElement(); //pPrDefault
                        writer.WriteEndElement(); //docDefaults

                        // Written before the numbered styles so that DEFAULTPARASTYLEID exists for
                        // the blank paragraphs AddParagraphContent emits.
                        AddDefaultParagraphStyle(writer);

                        foreach (var parDef in doc.ParagraphDefinitions)
                            AddStyleDefinition(parDef, writer);

                        writer.WriteEndElement(); //styles
                        writer.Flush();
                    }
                    partStream.Flush();
                    writer?.Close();
                    partStream.Close();
                }
        }
		        /// <summary>
		        /// Writes the style that blank paragraphs use: left aligned, an empty ind element,
		        /// single line spacing (240 under auto) and no space after. Its display name equals
		        /// its id.
		        /// </summary>
		        private static void AddDefaultParagraphStyle(XmlWriter writer)
        {
            writer.WriteStartElement("style", wordmlNamespace);
            writer.WriteAttributeString("styleId", wordmlNamespace, DEFAULTPARASTYLEID);

            writer.WriteStartElement("name", wordmlNamespace);
            writer.WriteAttributeString("val", wordmlNamespace, DEFAULTPARASTYLEID);
            writer.WriteEndElement();

            writer.WriteStartElement("pPr", wordmlNamespace);

            writer.WriteStartElement("jc", wordmlNamespace);
            writer.WriteAttributeString("val", wordmlNamespace, "left");
            writer.WriteEndElement();

            writer.WriteStartElement("ind", wordmlNamespace);
            writer.WriteEndElement();

            writer.WriteStartElement("spacing", wordmlNamespace);
            writer.WriteAttributeString("line", wordmlNamespace, "240");
            writer.WriteAttributeString("lineRule", wordmlNamespace, "auto");
            writer.WriteAttributeString("after", wordmlNamespace, "0");
            writer.WriteEndElement();

            writer.WriteEndElement();
            
            writer.WriteEndElement();
        }
        /// <summary>
        /// Writes one paragraph style, named and identified by the definition's numeric Id. Indents
        /// are in twips: a percentage margin is converted against TOTALPAGEWIDTH, while 0 or above
        /// 100 percent falls back to the stored twip offset. In field rendering mode left and right
        /// are forced to 0 and no first-line values are written. The left value is remembered in
        /// _actualLeftAlign for list nesting.
        /// </summary>
        private void AddStyleDefinition(ParagraphDefinition parDef, XmlWriter writer)
        {
            writer.WriteStartElement("style", wordmlNamespace);
            writer.WriteAttributeString("styleId", wordmlNamespace, parDef.Id.ToString());

            writer.WriteStartElement("name", wordmlNamespace);
            writer.WriteAttributeString("val", wordmlNamespace, parDef.Id.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("pPr", wordmlNamespace);

            writer.WriteStartElement("jc", wordmlNamespace);
            // The justification enum member's name in lower case becomes the jc value.
            writer.WriteAttributeString("val", wordmlNamespace, parDef.ParJustification.ToString().ToLower());
            writer.WriteEndElement();

            writer.WriteStartElement("ind", wordmlNamespace);
            int left, right, first, hang;

            if (_isFieldRendering)
            {
                left = right = 0;
            }
            else
            {
                // Percent 90 gives (int)(11952 × 10 / 100.0) = 1195 twips. Percent 0 or 150 takes
                // OffsetTwips unchanged.
                if (parDef.MarginLeft.Percent == 0 || // 0 percent dosen't make any sense (but the rtf can contain this :-( )
                    parDef.MarginLeft.Percent > 100)
                    left = parDef.MarginLeft.OffsetTwips;
                else left = (int)(TOTALPAGEWIDTH * (100 - parDef.MarginLeft.Percent) / 100.0);

                if (parDef.MarginRight.Percent == 0 ||
                    parDef.MarginRight.Percent > 100)
                {
                    // A positive offset is subtracted from the page width, so an offset of 10000
                    // gives a right indent of 11952 − 10000 = 1952. Zero or negative offsets pass
                    // through as they are.
                    if (parDef.MarginRight.OffsetTwips > 0)
                    {
                        right = (int)TOTALPAGEWIDTH - parDef.MarginRight.OffsetTwips;
                    }
                    else
                    {
                        right = parDef.MarginRight.OffsetTwips;
                    }
                }
                else
                    right = (int)(TOTALPAGEWIDTH * (100 - parDef.MarginRight.Percent) / 100.0);

                if (parDef.MarginFirst.Percent == 0 || // 0 percent dosen't make any sense (but the rtf can contain this :-( )
                    parDef.MarginFirst.Percent > 100)
                {
                    // firstLine is written only when the offset differs from left. When the offset
                    // is smaller, hanging gets the gap as well, e.g. left 1440 with offset 720
                    // writes firstLine 720 and hanging 720.
                    first = parDef.MarginFirst.OffsetTwips;
                    if (parDef.MarginFirst.OffsetTwips != left)
                        writer.WriteAttributeString("firstLine", wordmlNamespace, first.ToString());
                    if (first < left)
                    {

                        hang = Math.Abs(first - left);
                        writer.WriteAttributeString("hanging", wordmlNamespace, hang.ToString());
                    }
                }
                else
                {
                    // Here the percentage itself is applied, not its complement, and firstLine is
                    // always written. For example, 10 percent gives (int)1195.2 = 1195, and with
                    // left 1440, hanging becomes 245.
                    first = (int)(TOTALPAGEWIDTH * parDef.MarginFirst.Percent / 100.0);
                    writer.WriteAttributeString("firstLine", wordmlNamespace, first.ToString());
                    if (first < left)
                    {
                        // this is relative to left
                        // Have to add - hanging sign
                        hang = Math.Abs(first - left);
                        writer.WriteAttributeString("hanging", wordmlNamespace, hang.ToString());
                    }
                }
            }
            // Recorded in every mode, so in field rendering the stored indent is 0 for every
            // style.
            _actualLeftAlign[parDef.Id] = left;

            writer.WriteAttributeString("left", wordmlNamespace, left.ToString());
            writer.WriteAttributeString("right", wordmlNamespace, right.ToString());
            writer.WriteEndElement(); //ind

            writer.WriteStartElement("spacing", wordmlNamespace);
            // Spacing multipliers: line and before use 240 per unit and after uses 120. So
            // LineSpacing 1.5 gives line "360" and ParAfter 2 gives after "240", written through
            // double.ToString.
            writer.WriteAttributeString("line", wordmlNamespace, (LINE_SPACING_CONVERTOR * parDef.LineSpacing).ToString());
            writer.WriteAttributeString("lineRule", wordmlNamespace, "auto");
            writer.WriteAttributeString("after", wordmlNamespace, (PARAGRAPH_SPACING_CONVERTOR * parDef.ParAfter).ToString());
            writer.WriteAttributeString("before", wordmlNamespace, (LINE_SPACING_CONVERTOR * parDef.ParBefore).ToString());
            writer.WriteEndElement();

            writer.WriteEndElement(); // end pPr

            writer.WriteEndElement();
        }
        /// <summary>
        /// Writes a settings part containing only displayBackgroundShape, which makes the page
        /// background color written by AddMainDocumentContent visible.
        /// </summary>
        private void AddSettingsDefinitions(OpenXmlPartContainer part)
        {
            var settingsDefinitionsPart = part.AddNewPart<DocumentSettingsPart>();
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = _encoding };

            using (var partStream = settingsDefinitionsPart.GetStream())
                using (var writer = XmlWriter.Create(partStream, settings))
                {
                    if (writer != null)
                    {
                        writer.WriteStartDocument(true);
                        writer.WriteStartElement("w", "settings", wordmlNamespace);
                        writer.WriteAttributeString("xmlns", "w", null, wordmlNamespace);

                        writer.WriteStartElement("displayBackgroundShape", wordmlNamespace);
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                        writer.Flush();
                    }
                    partStream.Flush();
                    writer?.Close();
                    partStream.Close();
                }
        }
        /// <summary>
        /// Opens the main part stream and delegates to the XmlWriter overload. Flushing and closing
        /// before the using blocks end leaves the whole body in the part.
        /// </summary>
        private void AddMainDocumentContent(Document doc, OpenXmlPart part)
        {
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = _encoding };
            using (var partStream = part.GetStream())
                using (var writer = XmlWriter.Create(partStream, settings))
                {
                    AddMainDocumentContent(doc, writer);
                    writer?.Flush();
                    partStream.Flush();
                    writer?.Close();
                    partStream.Close();
                }
        }	
		        /// <summary>
		        /// Writes the document root, an optional page background and the body. Each
		        /// top-level element is handed the element before it, which AddParagraphContent
		        /// uses to borrow a missing paragraph definition and to decide list continuation.
		        /// </summary>
		        private void AddMainDocumentContent(Document doc, XmlWriter writer)
        {
            writer.WriteStartDocument(true);
			
            writer.WriteStartElement("w", "document", wordmlNamespace);
            writer.WriteAttributeString("xmlns", "ve", null, "http://schemas.openxmlformats.org/markup-compatibility/2006");
            writer.WriteAttributeString("xmlns", "o", null, OfficeNamespace);
            writer.WriteAttributeString("xmlns", "r", null, relationNamespace);
            writer.WriteAttributeString("xmlns", "m", null, "http://schemas.openxmlformats.org/officeDocument/2006/math");
            writer.WriteAttributeString("xmlns", "v", null, VmlNamespace);
            writer.WriteAttributeString("xmlns", "wp", null, wordmlDrawingNamespace);
            writer.WriteAttributeString("xmlns", "w10", null, W10Namespace);
            writer.WriteAttributeString("xmlns", "wne", null, "http://schemas.microsoft.com/office/word/2006/wordml");

            // Only a color other than transparent or white produces w:background. The color is
            // written as six hex digits by dropping the alpha byte, e.g. ARGB FFFF0000 becomes
            // FF0000; every color in this class is formatted this way.
            if (doc.BackgroundColor != Color.Transparent && doc.BackgroundColor != Color.White)
            {
                writer.WriteStartElement("w", "background", wordmlNamespace);
                writer.WriteAttributeString("color", wordmlNamespace, doc.BackgroundColor.ToArgb().ToString("X8").Substring(2));
                writer.WriteEndElement();
            }

            writer.WriteStartElement("body", wordmlNamespace);

            // The chain of previous elements starts empty, so the first list in the body always
            // opens a new numbering instance.
            Element previousElement = null;
            foreach (var elem in doc.Elements)
            {
                AddElementContent(elem, writer, previousElement); previousElement = elem;
            }

            writer.WriteEndElement();
			
            writer.WriteEndElement();
            
            writer.WriteEndDocument();
        }
		        /// <summary>
		        /// Dispatches on the element's declared type, and the matching cast is expected to
		        /// succeed. Types outside the six listed write nothing. Only paragraphs and layouts
		        /// receive the previous element.
		        /// </summary>
		        private void AddElementContent(Element elem, XmlWriter writer, Element previousElement)
        {
            switch (elem.Type)
            {
                case Element.ElementType.Paragraph:
                    AddParagraphContent(elem as Paragraph, writer, previousElement);
                    break;
                case Element.ElementType.Run:
                    AddRunContent(elem as Run, writer);
                    break;
                case Element.ElementType.Layout:
                    AddLayout(elem as Layout, writer, previousElement);
                    break;
                case Element.ElementType.Table:
                    AddTable(elem as Table, writer);
                    break;
                case Element.ElementType.Link:
                    AddLinkContent(elem as Link, writer);
                    break;
                case Element.ElementType.Keyword:
                    AddKeyword(elem as Keyword, writer);
                    break;
                default:
                    break;
            }
        }
		        /// <summary>
		        /// Emits a layout as a single paragraph holding a VML group. InitLayout opens the
		        /// wrapper elements and a frame shape, each Paragraph child becomes a positioned
		        /// text box, and CloseLayout closes what InitLayout opened. Non-paragraph children
		        /// are dropped, and every child paragraph receives the same previousElement.
		        /// </summary>
		        private void AddLayout(Layout layout, XmlWriter writer, Element previousElement)
        {
            InitLayout(layout, writer);

            foreach (Element element in layout.Elements)
            {
                if (element is Paragraph)
                    AddLayoutParagraph((Paragraph)element, writer, previousElement);
            }

            CloseLayout(writer);
        }

        /// <summary>
        /// Writes one absolutely positioned VML text box for a paragraph that carries its own
        /// layout object, then writes the paragraph inside txbxContent. Top is shifted by
        /// PAGE_TOP_MARGIN to match the group origin set in InitLayout. Height is scaled by
        /// LINE_HEIGHT_CONVERTOR and rounded, e.g. 400 becomes 500.
        /// </summary>
        private void AddLayoutParagraph(Paragraph par, XmlWriter writer, Element previousElement)
        {
            if(par.LayoutObject == null)
            {
                return;
            }

            var layout = par.LayoutObject;

            var left = layout.Left;
            var top = layout.Top + PAGE_TOP_MARGIN;
            var width = layout.Width;
            var height = Convert.ToInt32(layout.Height * LINE_HEIGHT_CONVERTOR);
            
            writer.WriteStartElement("shape", VmlNamespace);
            writer.WriteAttributeString("type", "#_x0000_t75");//textbox
            writer.WriteAttributeString("style",
                string.Format("position:absolute;left:{0};top:{1};width:{2};height:{3}",
                    left, top, width, height));
            // The fill color is always written; stroke color and weight are written only when the
            // border color is not transparent.
            writer.WriteAttributeString("fillcolor", layout.BackgroundColor.ToArgb().ToString("X8").Substring(2));
            if (layout.BorderColor != Color.Transparent)
            {
                writer.WriteAttributeString("strokecolor", layout.BorderColor.ToArgb().ToString("X8").Substring(2));
                writer.WriteAttributeString("strokeweight", "1pt");
            }

            writer.WriteStartElement("textbox", VmlNamespace);
            // The VML inset list is left, top, right, bottom, and empty entries keep their
            // defaults, so only the top and bottom insets become zero. mso-fit-shape-to-text lets
            // the box grow to fit its text.
            writer.WriteAttributeString("inset", ",0,,0");
            writer.WriteAttributeString("style", "mso-fit-shape-to-text:t");

            writer.WriteStartElement("txbxContent", wordmlNamespace);

            AddParagraphContent(par, writer, previousElement);

            writer.WriteEndElement(); //txbxContent

            writer.WriteEndElement(); //textbox

            writer.WriteEndElement(); //shape

        }
        /// <summary>
        /// Opens p, r, pict and a VML group, and writes a frame shape covering the whole layout,
        /// leaving the group open for child text boxes; each call needs a matching CloseLayout. The
        /// group's display size treats the layout size as twips and divides by 20, e.g. width 2880
        /// gives 144pt. Its coordinate space uses raw layout units with origin (Left,
        /// PAGE_TOP_MARGIN), so the children share those coordinates.
        /// </summary>
        private static void InitLayout(Layout layout, XmlWriter writer)
        {
            
            writer.WriteStartElement("p", wordmlNamespace);
            writer.WriteStartElement("r", wordmlNamespace);
            writer.WriteStartElement("pict", wordmlNamespace);
            writer.WriteStartElement("group", VmlNamespace);
            writer.WriteAttributeString("editas", "canvas");
            writer.WriteAttributeString("style", string.Format("width:{0}pt;height:{1}pt;mso-position-horizontal-relative:char;mso-position-vertical-relative:line", layout.Width / 20, layout.Height / 20));
            writer.WriteAttributeString("coordorigin", string.Format("{0},{1}", layout.Left, PAGE_TOP_MARGIN));
            writer.WriteAttributeString("coordsize", string.Format("{0},{1}", layout.Width, layout.Height));
            writer.WriteStartElement("shape", VmlNamespace);
            writer.WriteAttributeString("type", "#_x0000_t75");//textbox
            writer.WriteAttributeString("style",
                string.Format("position:absolute;left:{0};top:{1};width:{2};height:{3}",
                    layout.Left, PAGE_TOP_MARGIN, layout.Width, layout.Height));
            writer.WriteAttributeString("preferrelative", OfficeNamespace, "f");

            // With a visible border color the frame is stroked 1pt in that color; otherwise no
            // stroke attributes are written.
            if (layout.BorderColor != Color.Transparent)
            {
                writer.WriteAttributeString("stroked", "t");
                writer.WriteAttributeString("strokecolor", layout.BorderColor.ToArgb().ToString("X8").Substring(2));
                writer.WriteAttributeString("strokeweight", "1pt");
            }

            writer.WriteStartElement("fill", VmlNamespace);
            writer.WriteAttributeString("connecttype", OfficeNamespace, "t");
            writer.WriteEndElement(); //fill

            writer.WriteStartElement("path", VmlNamespace);
            writer.WriteAttributeString("extrusionok", OfficeNamespace, "t");
            writer.WriteAttributeString("connecttype", OfficeNamespace, "none");
            writer.WriteEndElement(); //path

            // Locking properties for the frame shape inside the group.
            writer.WriteStartElement("lock", VmlNamespace);
            writer.WriteAttributeString("ext", VmlNamespace, "edit");
            writer.WriteAttributeString("text", "t");
            writer.WriteEndElement(); //lock

            writer.WriteEndElement(); //shape

			
        }
        /// <summary>
        /// Closes group, pict, r and p, in the reverse of InitLayout's opening order.
        /// </summary>
        private static void CloseLayout(XmlWriter writer)
        {
            writer.WriteEndElement(); //group
            writer.WriteEndElement(); //pict
            writer.WriteEndElement(); //r            
            writer.WriteEndElement(); //p
        }

        /// <summary>
        /// Writes a table unless DocumentUtils reports it hidden. Merge marks are computed first,
        /// because they swap cell contents and set the VMerge and GridSpan values AddCell reads.
        /// Table-level borders cover the outer edges, and AddCell writes the inner ones.
        /// </summary>
        private void AddTable(Table table, XmlWriter writer)
        {
            if (DocumentUtils.IsTableHidden(table))
                return;

            ProcessCellsMerging(table);

            writer.WriteStartElement("tbl", wordmlNamespace);

            // Table format definitions
            writer.WriteStartElement("tblPr", wordmlNamespace);

            // An auto-width table gets tblW 0 of type auto plus an optional layout type. Otherwise
            // tblW is 5000 in pct units, which WordprocessingML reads as fiftieths of a percent,
            // i.e. the full available width.
            if (table.AutoCellWidth)
            {
                writer.WriteStartElement("tblW", wordmlNamespace);
                writer.WriteAttributeString("w", wordmlNamespace, "0");
                writer.WriteAttributeString("type", wordmlNamespace, "auto");
                writer.WriteEndElement(); //tblW

                if (!string.IsNullOrEmpty(table.TableLayoutType))
                {
                    writer.WriteStartElement("tblLayout", wordmlNamespace);
                    writer.WriteAttributeString("type", wordmlNamespace, table.TableLayoutType);
                    writer.WriteEndElement(); //tblLayout
                }
            }
            else
            {
                writer.WriteStartElement("tblW", wordmlNamespace);
                writer.WriteAttributeString("w", wordmlNamespace, "5000");
                writer.WriteAttributeString("type", wordmlNamespace, "pct");
                writer.WriteEndElement();
            }

            // Alignment is written as the lowercased enum member name; None writes nothing.
            if (table.TableAlignment != Table.Alignment.None) // default value
            {
                writer.WriteStartElement("jc", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, table.TableAlignment.ToString().ToLower());
                writer.WriteEndElement();
            }

            // Outer borders use the mapped style and per-side widths, while the inside lines are
            // fixed at width 1, single. Both are skipped when the color is transparent or the
            // style is NONE; with NONE, AddCell writes every cell edge itself.
            if (table.BorderColor != Color.Transparent &&
                table.BorderStyle != Table.TableBorderStyle.NONE)
            {
                var borderStyle = GetBorderStyle(table.BorderStyle);

                writer.WriteStartElement("tblBorders", wordmlNamespace);
                WriteBorder(table.BorderWidthTop, "top", borderStyle, table.BorderColor, writer);
                WriteBorder(table.BorderWidthButtom, "bottom", borderStyle, table.BorderColor, writer);
                WriteBorder(table.BorderWidthLeft, "left", borderStyle, table.BorderColor, writer);
                WriteBorder(table.BorderWidthRight, "right", borderStyle, table.BorderColor, writer);
                WriteBorder(1, "insideH", table.BorderColor, writer);
                WriteBorder(1, "insideV", table.BorderColor, writer);
                writer.WriteEndElement(); //tblBorders
            }

            if (table.BackgroundColor != Color.Transparent)
            {
                writer.WriteStartElement("shd", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, "clear");
                writer.WriteAttributeString("color", wordmlNamespace, "auto");
                writer.WriteAttributeString("fill", wordmlNamespace, table.BackgroundColor.ToArgb().ToString("X8").Substring(2));
                writer.WriteEndElement();
            }

            writer.WriteEndElement(); // tblPr

            // Writing table columns reflections
            writer.WriteStartElement("tblGrid", wordmlNamespace);
            // Grid column widths come from the first row, which must have a cell at every column
            // index. A zero or negative width becomes 1, so each gridCol still carries a value.
            for (int i = 0; i < table.ColumnsCount; i++)
            {
                writer.WriteStartElement("gridCol", wordmlNamespace);
                writer.WriteAttributeString("w", wordmlNamespace,
                                            table.Rows[0][i].Width > 0 ? table.Rows[0][i].Width.ToString() : "1");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // Writing rows
            var rowIndex = 0;
            // The row index also counts rows that AddRow later skips as hidden, so it stays
            // comparable with RowsCount in AddCell's edge tests.
            foreach (var row in table.Rows)
                AddRow(table, row, rowIndex++, writer);

            writer.WriteEndElement();
        }
		
        /// <summary>
        /// Rewrites span information in place. A cell with RowSpan or ColumnSpan above 1 is treated
        /// as the bottom-right corner of its merged block, and its contents are swapped into the
        /// top-left cell. A vertical span marks each column's first row restart and the later rows
        /// continue. A horizontal span gives the first column GridSpan and the rest -1, so AddCell
        /// skips them. Example: a cell at (2,3) with RowSpan 2 and ColumnSpan 2 covers rows 1–2 and
        /// columns 2–3.
        /// </summary>
        private static void ProcessCellsMerging(Table table)
        {
            for (int i = 0; i < table.RowsCount; i++)
            {
                for (int j = 0; j < table.ColumnsCount; j++)
                {
                    var cell = table[i][j];
                    // Null cells are left as they are.
                    if (cell == null)
                        continue;
                    if (cell.RowSpan > 1 || cell.ColumnSpan > 1)
                    {
                        // move current cell content to the column spaned start cell
                        var startRow = i;
                        if (cell.RowSpan > 1) startRow = i - (cell.RowSpan - 1);

                        var startCol = j;
                        if (cell.ColumnSpan > 1) startCol = j - (cell.ColumnSpan - 1);

                        // After the swap, the top-left cell holds the spanning cell's elements and
                        // the spanning cell holds what the top-left cell had.
                        var tempElements = table[startRow][startCol].Elements; // sawp content
                        table[startRow][startCol].Elements = cell.Elements;
                        cell.Elements = tempElements;

                        if (cell.RowSpan > 1)
                        {
                            // mark cells to merge - vertical merging                            
                            for (var col = startCol; col <= j; col++)
                            {
                                var bIsFirstCell = false;
                                for (var row = startRow; row <= i; row++)
                                {
                                    if (!bIsFirstCell)
                                    {
                                        // Within each column of the block, the topmost row starts
                                        // the merge and every row below it continues the merge.
                                        table[row][col].VMerge = "restart";
                                        bIsFirstCell = true;
                                    }
                                    else
                                    {
                                        table[row][col].VMerge = "continue";
                                    }
                                }
                            }
                        }

                        if (cell.ColumnSpan > 1)
                        {
                            // mark cells to merge - horizontal merging
                            for (var row = startRow; row <= i; row++)
                            {
                                for (var col = startCol; col <= j; col++)
                                {
                                    // The span-start column carries the full span width; the other
                                    // columns are marked -1 to be skipped.
                                    if (col == startCol)
                                        table[row][col].GridSpan = cell.ColumnSpan;
                                    else
                                        table[row][col].GridSpan = -1;
                                }
                            }
                        }
                    }
                }
            }
        }
		
        /// <summary>
        /// Writes one table row; hidden rows produce nothing. A non-zero MinRowHeight becomes an
        /// atLeast row height. Each cell gets a column index that also counts null and skipped
        /// cells, so it lines up with ColumnsCount.
        /// </summary>
        private void AddRow(Table parentTable, Row r, int rowIndex, XmlWriter writer)
        {

            if (DocumentUtils.IsTableRowHidden(r))
                return;

            writer.WriteStartElement("tr", wordmlNamespace);

            // Row format definitions
            writer.WriteStartElement("trPr", wordmlNamespace);
            if (parentTable.MinRowHeight != 0)
            {
                writer.WriteStartElement("trHeight", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, parentTable.MinRowHeight.ToString());
                writer.WriteAttributeString("hRule", wordmlNamespace, "atLeast");
                writer.WriteEndElement();
            }
            writer.WriteEndElement(); // trPr

            var colIndex = 0;
            foreach (var cell in r.Cells)
                AddCell(parentTable, cell, rowIndex, colIndex++, writer);

            writer.WriteEndElement();
        }
        
        /// <summary>
        /// Writes one tc. A null cell, or a cell absorbed by a horizontal span (GridSpan -1), is
        /// skipped entirely, so the start cell's gridSpan covers its grid columns. Vertically
        /// continued cells are still written, carrying vMerge continue.
        /// </summary>
        private void AddCell(Table parentTable, Cell c, int rowIndex, int colIndex, XmlWriter writer)
        {
            // Non rendered cell (that spanned due to merging)
            if (c == null || c.GridSpan == -1)
                return;

            writer.WriteStartElement("tc", wordmlNamespace);
            writer.WriteStartElement("tcPr", wordmlNamespace);
            // A non-zero width is written in dxa, twentieths of a point; a zero width becomes
            // auto.
            if (c.Width != 0)
            {
                writer.WriteStartElement("tcW", wordmlNamespace);
                writer.WriteAttributeString("w", wordmlNamespace, c.Width.ToString());
                writer.WriteAttributeString("type", wordmlNamespace, "dxa");
                writer.WriteEndElement();
            }
            else
            {
                writer.WriteStartElement("tcW", wordmlNamespace);
                writer.WriteAttributeString("w", wordmlNamespace, "0");
                writer.WriteAttributeString("type", wordmlNamespace, "auto");
                writer.WriteEndElement();
            }
            if (c.VAlignment != Table.VAlignment.None)
            {
                writer.WriteStartElement("vAlign", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, c.VAlignment.ToString().ToLower());
                writer.WriteEndElement();
            }

            string borderStyle = "";
            // The emboss flag maps to threeDEngrave and the extrude flag to threeDEmboss, with
            // emboss tested first. When neither is set, WriteBorder's single style applies.
            if (parentTable.BorderEmboss)
            {
                borderStyle = "threeDEngrave";
            }
            else if (parentTable.BorderExtrude)
            {
                borderStyle = "threeDEmboss";
            }

            writer.WriteStartElement("tcBorders", wordmlNamespace);
            if (string.IsNullOrEmpty(borderStyle))
            {
                // Outer edges are left to tblBorders: the top is written only below the first row,
                // the bottom only above the last row, the left only after the first column and the
                // right only before the last column. With table style NONE there is no tblBorders,
                // so every edge is written here. A zero width writes nothing in WriteBorder.
                if (rowIndex != 0 || parentTable.BorderStyle == Table.TableBorderStyle.NONE)
                    WriteBorder(c.TopBorderWidth, "top", parentTable.BorderColor, writer);
                if (rowIndex != parentTable.RowsCount - 1 || parentTable.BorderStyle == Table.TableBorderStyle.NONE)
                    WriteBorder(c.BottomBorderWidth, "bottom", parentTable.BorderColor, writer);
                if (colIndex != 0 || parentTable.BorderStyle == Table.TableBorderStyle.NONE)
                    WriteBorder(c.LeftBorderWidth, "left", parentTable.BorderColor, writer);
                if (colIndex != parentTable.ColumnsCount - 1 || parentTable.BorderStyle == Table.TableBorderStyle.NONE)
                    WriteBorder(c.RightBorderWidth, "right", parentTable.BorderColor, writer);
            }
            else
            {
                if (rowIndex != 0 || parentTable.BorderStyle == Table.TableBorderStyle.NONE)
                    WriteBorder(c.TopBorderWidth, "top", borderStyle, parentTable.BorderColor, writer);
                if (rowIndex != parentTable.RowsCount - 1 || parentTable.BorderStyle == Table.TableBorderStyle.NONE)
                    WriteBorder(c.BottomBorderWidth, "bottom", borderStyle, parentTable.BorderColor, writer);
                if (colIndex != 0 || parentTable.BorderStyle == Table.TableBorderStyle.NONE)
                    WriteBorder(c.LeftBorderWidth, "left", borderStyle, parentTable.BorderColor, writer);
                if (colIndex != parentTable.ColumnsCount - 1 || parentTable.BorderStyle == Table.TableBorderStyle.NONE)
                    WriteBorder(c.RightBorderWidth, "right", borderStyle, parentTable.BorderColor, writer);
            }
            writer.WriteEndElement(); //tcBorders

            if (c.Background != Color.Transparent)
            {
                writer.WriteStartElement("shd", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, "clear");
                writer.WriteAttributeString("color", wordmlNamespace, "auto");
                writer.WriteAttributeString("fill", wordmlNamespace, c.Background.ToArgb().ToString("X8").Substring(2));
                writer.WriteEndElement();
            }

            writer.WriteStartElement("tcMar", wordmlNamespace);
            // Each margin is half the table spacing, e.g. VSpacing 100 gives 50 at the top and 50
            // at the bottom.
            WriteCellMargin("top", (parentTable.VSpacing / 2).ToString(), "dxa", writer);
            WriteCellMargin("left", (parentTable.HSpacing / 2).ToString(), "dxa", writer);
            WriteCellMargin("bottom", (parentTable.VSpacing / 2).ToString(), "dxa", writer);
            WriteCellMargin("right", (parentTable.HSpacing / 2).ToString(), "dxa", writer);
            writer.WriteEndElement();

            if (!string.IsNullOrEmpty(c.VMerge))
            {
                writer.WriteStartElement("vMerge", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, c.VMerge);
                writer.WriteEndElement(); //vMerge    
            }
            // Only the span-start cell carries gridSpan; the -1 cells never reach this point.
            if (c.GridSpan > 1)
            {
                writer.WriteStartElement("gridSpan", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, c.GridSpan.ToString());
                writer.WriteEndElement(); //gridSpan    
            }

            writer.WriteEndElement(); //tcPr

            // Must run after tcPr and before the content loop, so that a filler paragraph it
            // appends is written inside this cell.
            ValidateTableCell(c);

            // Cell contents start their own previous-element chain from null, so the first list
            // paragraph in a cell opens a new numbering instance.
            Element previousElement = null;
            foreach (Element element in c.Elements)
            {
                AddElementContent(element, writer, previousElement); previousElement = element;
            }

            writer.WriteEndElement(); //tc
        }
        /// <summary>
        /// Appends a blank paragraph when the cell is empty, ends with a non-paragraph, or ends
        /// with a hidden or contentless paragraph. The filler takes ParagraphDefinition.Default
        /// with IsBlankMandatory set, and AddParagraphContent writes it as an empty paragraph in
        /// the default style.
        /// </summary>
        private static void ValidateTableCell(Cell cell)
        {
            if (cell.Elements.Count == 0 ||
                !(cell.Elements[cell.Elements.Count - 1] is Paragraph) ||
                (cell.Elements[cell.Elements.Count - 1] is Paragraph && ((Paragraph)cell.Elements[cell.Elements.Count - 1]).ParaDef != null
                 && ((Paragraph)cell.Elements[cell.Elements.Count - 1]).ParaDef.Hidden) ||
                 (cell.Elements[cell.Elements.Count - 1] is Paragraph && !cell.Elements[cell.Elements.Count - 1].HasContent()))
            {
                // workaround: 
                // if the table cell dosen't have at least 1 none table paragraph at the end
                // the cell will disappear in the rendered view, so adding one extra pragraph with dummy content 
                var lastParagraph = new Paragraph();
                lastParagraph.ParaDef = ParagraphDefinition.Default;
                lastParagraph.ParaDef.IsBlankMandatory = true;
                cell.Elements.Add(lastParagraph);
            }
        }

        /// <summary>
        /// Writes one cell margin element, such as top, with its width and unit type.
        /// </summary>
        private static void WriteCellMargin(string margin, string val, string valType, XmlWriter writer)
        {
            writer.WriteStartElement(margin, wordmlNamespace);
            writer.WriteAttributeString("w", wordmlNamespace, val);
            writer.WriteAttributeString("type", wordmlNamespace, valType);
            writer.WriteEndElement();
        }
        /// <summary>
        /// Shorthand for a border with the single style and no space attribute.
        /// </summary>
        private static void WriteBorder(int width, string name, Color color, XmlWriter writer)
        {
            WriteBorder(width, name, "single", color, writer);
        }
        /// <summary>
        /// Shorthand with an explicit style and no space attribute.
        /// </summary>
        private static void WriteBorder(int width, string name, string style, Color color, XmlWriter writer)
        {
            WriteBorder(width, name, style, color, string.Empty, writer);
        }
		        /// <summary>
		        /// Writes one border side unless the width is 0. For widths below 41, sz is the
		        /// width times 6.25, rounded by Convert.ToInt16, which rounds halves to even: width
		        /// 2 gives 12.5 → 12, and width 3 gives 18.75 → 19. A width of 41 or more is capped
		        /// at 255. The space attribute is written only when given.
		        /// </summary>
		        private static void WriteBorder(int width, string name, string style, Color color, string space, XmlWriter writer)
        {
            if (width != 0)
            {
                writer.WriteStartElement(name, wordmlNamespace);

                writer.WriteAttributeString("val", wordmlNamespace, style);
                writer.WriteAttributeString("sz", wordmlNamespace, width < 41 ? Convert.ToInt16(BORER_CONVERTOR * width).ToString() : "255");
                if (!string.IsNullOrEmpty(space))
                {
                    writer.WriteAttributeString("space", wordmlNamespace, space);
                }
                writer.WriteAttributeString("color", wordmlNamespace, color.ToArgb().ToString("X8").Substring(2));

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns true when any direct child is a Run with an image; nested elements such as links
        /// are not searched. A null paragraph gives false.
        /// </summary>
        private static bool DoesParagraphContainImage(Paragraph paragraph)
        {
            if (paragraph == null) return false;

            foreach (var element in paragraph.Elements)
            {
                if (element is Run && (element as Run).Image != null)
                    return true;
            }

            return false;
        }
		        /// <summary>
		        /// Writes one paragraph; a missing definition is borrowed from the previous element
		        /// when that is a paragraph. Layout paragraphs go to AddLayout. Visible paragraphs
		        /// are filtered: an empty list item right after a paragraph containing an image is
		        /// dropped, an empty keep-with-next paragraph is dropped, and a blank-mandatory one
		        /// becomes an empty default-style paragraph. The rest get pPr with style, mark run
		        /// properties, numbering and borders before their children, and non-list paragraphs
		        /// pop the numbering stack.
		        /// </summary>
		        private void AddParagraphContent(Paragraph paragraph, XmlWriter writer, Element previousElement)
        {
            ParagraphDefinition parDef = paragraph.ParaDef;

            if (parDef == null && previousElement != null)
            {
                var prevPara = previousElement as Paragraph;
                if (prevPara != null)
                    parDef = prevPara.ParaDef;
            }

            if (paragraph.HasLayoutObject)
            {
                AddLayout(paragraph.LayoutObject, writer, previousElement);
                return;
            }

            // A paragraph with no definition at all is treated as visible.
            if (parDef == null || !(parDef.Hidden))
            {
                bool hasPargraphContent = paragraph.HasContent();

                // An empty list item that follows a paragraph holding an image writes nothing and
                // leaves the numbering stack untouched.
                if (parDef != null && !hasPargraphContent &&
                    parDef.ParListMode != ParagraphDefinition.ListMode.None &&
                    DoesParagraphContainImage(previousElement as Paragraph))
                {
                    // do nothing
                    return;
                }

                if (parDef != null && !hasPargraphContent
                                   && !parDef.IsBlankMandatory && parDef.KeepWithNext)
                {
                    // Even when skipped, a non-list paragraph still closes the innermost active
                    // list.
                    if (parDef.ParListMode == ParagraphDefinition.ListMode.None &&
                        _numberings.Count > 0)
                    {
                        _numberings.Pop();
                    }

                    // keep-with-next paragraph that dosen't have
                    // pargraph content should be ignored
                    return;
                }

                // Blank-mandatory paragraphs are written with the default style and no runs, which
                // keeps, for example, a table cell's trailing paragraph present.
                if (parDef != null && parDef.IsBlankMandatory)
                {
                    writer.WriteStartElement("p", wordmlNamespace);

                    writer.WriteStartElement("pPr", wordmlNamespace);
                    writer.WriteStartElement("pStyle", wordmlNamespace);
                    writer.WriteAttributeString("val", wordmlNamespace, DEFAULTPARASTYLEID);
                    writer.WriteEndElement(); // pStyle
                    writer.WriteEndElement(); // pPr

                    writer.WriteEndElement(); // p
                    return;
                }

                writer.WriteStartElement("p", wordmlNamespace);

                // Blank-mandatory definitions have already returned above, so this only tests that
                // a definition exists; without one the paragraph gets no pPr.
                if (parDef != null && !parDef.IsBlankMandatory)
                {
                    writer.WriteStartElement("pPr", wordmlNamespace);
                    {
                        writer.WriteStartElement("pStyle", wordmlNamespace);
                        writer.WriteAttributeString("val", wordmlNamespace, parDef.Id.ToString());
                        writer.WriteEndElement(); // pStyle

                        writer.WriteStartElement("rPr", wordmlNamespace);
                        writer.WriteElementString("noProof", wordmlNamespace, null);

                        // For list paragraphs with a numbering symbol, the mark run properties
                        // carry the symbol's size, doubled into half-points, and its color, which
                        // style the list number.
                        if (parDef.ParListMode != ParagraphDefinition.ListMode.None &&
                            parDef.ParNumberingSymbol != null)
                        {
                            writer.WriteStartElement("sz", wordmlNamespace);
                            writer.WriteAttributeString("val", wordmlNamespace, (parDef.ParNumberingSymbol.FontSize * 2).ToString()); // double for some reason
                            writer.WriteEndElement(); //font size

                            writer.WriteStartElement("color", wordmlNamespace);
                            writer.WriteAttributeString("val", wordmlNamespace, parDef.ParNumberingSymbol.color.ToArgb().ToString("X8").Substring(2));
                            writer.WriteEndElement(); //color
                        }
                        writer.WriteEndElement(); //rPr
                    }
                    if (parDef.ParListMode != ParagraphDefinition.ListMode.None)
                    {
                        // GetNumberingInstance updates the stack itself: new instances are pushed,
                        // and equal indents reuse the top entry.
                        int numbering = GetNumberingInstance(parDef, previousElement);
                        writer.WriteStartElement("numPr", wordmlNamespace); //numbering configurations
                        writer.WriteStartElement("ilvl", wordmlNamespace); //numbering level. all of our numbering is level 0
                        writer.WriteAttributeString("val", wordmlNamespace, "0");
                        writer.WriteEndElement(); //ilvl
                        writer.WriteStartElement("numId", wordmlNamespace); //numbering instance
                        writer.WriteAttributeString("val", wordmlNamespace, numbering.ToString());
                        writer.WriteEndElement(); //numId
                        writer.WriteEndElement(); //num_pr
                    }
                    else
                    {
                        // A non-list paragraph closes the innermost active list.
                        if (_numberings.Count > 0)
                        {
                            _numberings.Pop();
                        }
                    }
                    
                    // paragraph borders.
                    if (paragraph.Border != null && paragraph.Border.StyleType > 0)
                    {
                        // Border sides use the mapped style and the color Color.Red. Top and
                        // bottom get space 1 and left and right get space 4, and sides with width
                        // 0 are omitted.
                        var borderStyle = GetBorderStyle(paragraph.Border.StyleType);
                        writer.WriteStartElement("pBdr", wordmlNamespace);

                        WriteBorder(paragraph.Border.TopBorderWidth, "top", borderStyle, Color.Red, "1", writer);
                        WriteBorder(paragraph.Border.LeftBorderWidth, "left", borderStyle, Color.Red, "4", writer);
                        WriteBorder(paragraph.Border.BottomBorderWidth, "bottom", borderStyle, Color.Red, "1", writer);
                        WriteBorder(paragraph.Border.RightBorderWidth, "right", borderStyle, Color.Red, "4", writer);

                        writer.WriteEndElement(); // pBdr
                    }
                    writer.WriteEndElement(); // pPr
                }

                // Each child receives its previous sibling; a paragraph without content gets a p
                // holding only pPr.
                if (hasPargraphContent)
                {
                    Element lastElement = null;
                    foreach (Element element in paragraph.Elements)
                    {
                        AddElementContent(element, writer, lastElement); lastElement = element;
                    }
                }
                writer.WriteEndElement(); // p
                return;
            }
            else if (!(parDef.Hidden))
            {
                writer.WriteStartElement("p", wordmlNamespace);

                writer.WriteStartElement("pPr", wordmlNamespace);
                writer.WriteStartElement("pStyle", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, DEFAULTPARASTYLEID);                
                writer.WriteEndElement(); // pStyle
                writer.WriteEndElement(); // pPr

                writer.WriteEndElement(); // p
            }
            // Only hidden paragraphs arrive here, since the visible path always returns; they also
            // pop one numbering instance.
            if(_numberings.Count > 0)
            {
                _numberings.Pop();
            }
        }
        /// <summary>
        /// Writes a run with its formatting, text and optional image, plus a separate break run
        /// when it ends in a line feed. Runs without content write nothing. Font size is doubled
        /// into half-points, e.g. 11 points gives 22.
        /// </summary>
        private void AddRunContent(Run run, XmlWriter writer)
        {
            if (!run.HasContent())
                return;
			
            writer.WriteStartElement("r", wordmlNamespace);

            // font formatting
            if (run.Font != null)
            {
                writer.WriteStartElement("rPr", wordmlNamespace);
                if (run.Font.Face != null)
                {
                    // The same face name is used for the ascii, hAnsi and complex-script slots.
                    writer.WriteStartElement("rFonts", wordmlNamespace);
                    writer.WriteAttributeString("ascii", wordmlNamespace, run.Font.Face.Name);
                    writer.WriteAttributeString("hAnsi", wordmlNamespace, run.Font.Face.Name);
                    writer.WriteAttributeString("cs", wordmlNamespace, run.Font.Face.Name);
                    writer.WriteEndElement();
                }

                writer.WriteElementString("noProof", wordmlNamespace, null);

                writer.WriteStartElement("sz", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, (run.Font.Points * 2).ToString()); // double for some reason
                writer.WriteEndElement(); //font size

                if (run.Font.Bold)
                    writer.WriteElementString("b", wordmlNamespace, "");

                // Embossed maps to emboss and Extruded maps to imprint.
                if (run.Font.Embossed)
                    writer.WriteElementString("emboss", wordmlNamespace, "");

                if (run.Font.Extruded)
                    writer.WriteElementString("imprint", wordmlNamespace, "");

                if (run.Font.Italic)
                    writer.WriteElementString("i", wordmlNamespace, "");

                if (run.Font.Shadowed)
                    writer.WriteElementString("shadow", wordmlNamespace, "");

                if (run.Font.Strikeout)
                    writer.WriteElementString("strike", wordmlNamespace, "");

                if (run.Font.SubScript)
                {
                    writer.WriteStartElement("vertAlign", wordmlNamespace);
                    writer.WriteAttributeString("val", wordmlNamespace, "subscript");
                    writer.WriteEndElement();
                }

                if (run.Font.SuperScript)
                {
                    writer.WriteStartElement("vertAlign", wordmlNamespace);
                    writer.WriteAttributeString("val", wordmlNamespace, "superscript");
                    writer.WriteEndElement();
                }

                if (run.Font.Underline)
                {
                    writer.WriteStartElement("u", wordmlNamespace);
                    writer.WriteAttributeString("val", wordmlNamespace, "single");
                    writer.WriteEndElement();
                }

                if (run.Font.Color != Color.Transparent)
                {
                    writer.WriteStartElement("color", wordmlNamespace);
                    writer.WriteAttributeString("val", wordmlNamespace, run.Font.Color.ToArgb().ToString("X8").Substring(2));
                    writer.WriteEndElement();
                }
                if (run.Font.BackColor != Color.Transparent)
                {
                    // A background color becomes shading, with the color as fill and the other
                    // shading attributes fixed.
                    writer.WriteStartElement("shd", wordmlNamespace);
                    writer.WriteAttributeString("val", wordmlNamespace, "pct0");
                    writer.WriteAttributeString("color", wordmlNamespace, "7F7F7F");
                    writer.WriteAttributeString("themeColor", wordmlNamespace, "accent1");
                    writer.WriteAttributeString("themeTint", wordmlNamespace, "33");
                    writer.WriteAttributeString("fill", wordmlNamespace, run.Font.BackColor.ToArgb().ToString("X8").Substring(2));
                    writer.WriteEndElement();
                }

                writer.WriteEndElement(); // rPr
            }

            if (run.Text != null)
            {
                // xml:space preserve keeps leading and trailing spaces; the text first passes
                // through XmlUtils.GetValidXmlString with a single space as its second argument.
                writer.WriteStartElement("t", wordmlNamespace);
                writer.WriteAttributeString("xml", "space", null, "preserve");
                writer.WriteValue(XmlUtils.GetValidXmlString(run.Text, " "));
                writer.WriteEndElement(); // t
            }

            if (run.Image != null)
            {
                // The image drawing goes inside the same r element, after any text.
                AddImageToRun(run, writer);
            }
            writer.WriteEndElement(); // r

            if (run.HasLineFeed)
            {
                // Adding another new run as a workaround for the 
                // the "linebreak is ignored when it appears on the end of paragraph" Word problem
                writer.WriteStartElement("r", wordmlNamespace);
                // The break run is written after the closing r, so it follows the run's text or
                // image.
                writer.WriteStartElement("br", wordmlNamespace);
                writer.WriteEndElement(); // br
                writer.WriteEndElement(); // r
            }
        }
        /// <summary>
        /// Writes a hyperlink around its child elements. Notes intra-document links keep their raw
        /// URL, and others go through Link.GetValidUri; an empty result means the children are
        /// written without a link. Text links get an external hyperlink relationship on the main
        /// part and a w:hyperlink wrapper. When the first child is an image run, the URL is parked
        /// in _linkWithImageURL for AddImageToRun instead.
        /// </summary>
        private void AddLinkContent(Link link, XmlWriter writer)
        {
            if (!link.HasContent())
                return;

            string url = link.Url;

            if (!NotesRTFHandler.IsNotesIntraDocLink(link.Url))
            {
                url = Link.GetValidUri(link.Url);
            }
            if (string.IsNullOrEmpty(url))
            {
                // We should render the content, witout the link. 
                // (We have to go one more level deeper).
                foreach (var linkedElement in link.Elements)
                {
                    AddElementContent(linkedElement, writer, link);
                }
                return;
            }

            // Only the first child is checked; when it is an image, no w:hyperlink wraps any of
            // the children.
            var isImage = link.Elements[0] is Run && (link.Elements[0] as Run).Image != null;
            if (isImage)
            {
                // If there is an image in the link we add store the URL and wait for the image to render.
                _linkWithImageURL = url;
            }
            else
            {
                // Otherwise, just a link.
                var linkRelation =
                    _mainPart.AddHyperlinkRelationship(new Uri(url), true);
                // new Uri(url) parses the URL as an absolute URI; the relationship id then links
                // the wrapper to it.
                writer.WriteStartElement("hyperlink", wordmlNamespace);
                writer.WriteAttributeString("id", relationNamespace, linkRelation.Id);
            }

            foreach (var linkedElement in link.Elements)
            {
                // Each child receives the link itself as its previous element.
                AddElementContent(linkedElement, writer, link);
            }

            if (!isImage)
            {
                writer.WriteEndElement(); // hyperlink
            }
        }
                /// <summary>
                /// Writes an inline DrawingML picture for the run's image. The first time a file
                /// path is seen, the file is loaded with System.Drawing, saved into a new package
                /// part under /word/media named after the file, and related from the main part;
                /// later runs with the same path reuse that relationship. If the file fails to
                /// load, the new part is deleted, an error is logged and nothing is written for the
                /// image. Embedded-object images return after AddEmbedObject instead of writing a
                /// drawing.
                /// </summary>
                private void AddImageToRun(Run run, XmlWriter writer)
        {
            var width = run.Image.Width;
            var height = run.Image.Height;
            var filepath = run.Image.FilePath;

            string imageDescription = string.Empty;

            string id;

            if (!_fileToImagePart.ContainsKey(filepath))
            {
                string fileName = Path.GetFileName(run.Image.FilePath);

                var uri = new Uri("/word/media/" + fileName, UriKind.Relative);

                // The part's content type comes from the image type.
                var imagePart = _package.CreatePart(uri, Image.GetContentType(run.Image.ImageType));

                try
                {
                    using (System.Drawing.Image img = System.Drawing.Image.FromFile(filepath))
                    {
                        // Saving through System.Drawing re-encodes the image in the format mapped
                        // from ImageType rather than copying the file's bytes.
                        img.Save(imagePart.GetStream(), Image.GetImageFormatFromImageType(run.Image.ImageType));
                    }
                }
                catch (Exception ex)
                {
                    _package.DeletePart(uri);
                    Log.WriteLine(LogLevel.ERROR, this, "Failed extracting image in the document. The image seems to be corrupted.", ex);
                    return;
                }

                var imageRelationship =
                    _package.GetPart(
                        _mainPart.Uri).CreateRelationship(new Uri("/word/media/" + fileName, UriKind.Relative),
                                                          TargetMode.Internal,
                                                          "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image");

                // Make sure to write these before the image - as there are problems in Word 2003 if we don't follow this order.
                _fileToImagePart[filepath] = imageRelationship;

                // This check sits inside the first-seen block, so only the first run with a given
                // path becomes an embedded object. Later runs with that path go to the plain
                // drawing below, with an empty description.
                if (run.Image.HasEmbeddedObject)
                {
                    AddEmbedObject(run.Image, writer);
                    return;
                }
                if (!string.IsNullOrEmpty(run.Image.EmbeddedObjectDisplayName))
                {
                    imageDescription = run.Image.EmbeddedObjectDisplayName;
                }
            }

            // The relationship id is what blip r:embed points to below.
            id = _fileToImagePart[filepath].Id;

            writer.WriteStartElement("drawing", wordmlNamespace);

            writer.WriteStartElement("inline", wordmlDrawingNamespace);
            writer.WriteAttributeString("distT", "0");
            writer.WriteAttributeString("distB", "0");
            writer.WriteAttributeString("distL", "0");
            writer.WriteAttributeString("distR", "0");

            writer.WriteStartElement("extent", wordmlDrawingNamespace);
            // Width and height are written unchanged as cx and cy, which DrawingML reads as EMUs;
            // AddEmbedObject converts the same values from EMUs.
            writer.WriteAttributeString("cx", width.ToString());
            writer.WriteAttributeString("cy", height.ToString());
            writer.WriteEndElement(); //extent

            writer.WriteStartElement("effectExtent", wordmlDrawingNamespace);
            writer.WriteAttributeString("l", "0");
            writer.WriteAttributeString("t", "0");
            writer.WriteAttributeString("r", "0");
            writer.WriteAttributeString("b", "0");
            writer.WriteEndElement(); //effectExtent

            writer.WriteStartElement("docPr", wordmlDrawingNamespace);
            writer.WriteAttributeString("id", "0");
            writer.WriteAttributeString("name", "Picture 1");
            writer.WriteAttributeString("descr", imageDescription);
            // A URL parked by AddLinkContent turns this picture into a link through hlinkClick,
            // and is then cleared so the next image is not linked.
            if (!String.IsNullOrEmpty(_linkWithImageURL))
            {
                // An image in a link: apply the URL.
                var linkRelation = _mainPart.AddHyperlinkRelationship(new Uri(_linkWithImageURL), true);
                
                writer.WriteStartElement("a", "hlinkClick", drawingmlNamespace);
                writer.WriteAttributeString("xmlns", "a", null, drawingmlNamespace);
                writer.WriteAttributeString("id", relationNamespace, linkRelation.Id);
                writer.WriteEndElement(); // a:hlinkClick

                _linkWithImageURL = string.Empty; // Erase link.
            }
            writer.WriteEndElement(); //docPr

            writer.WriteStartElement("a", "graphic", drawingmlNamespace);
            writer.WriteAttributeString("xmlns", "a", null, drawingmlNamespace);
            writer.WriteAttributeString("noChangeAspect", "1");
            writer.WriteStartElement("graphicData", drawingmlNamespace);
            writer.WriteAttributeString("uri", pictureNamespace);

            writer.WriteStartElement("pic", "pic", pictureNamespace);
            writer.WriteAttributeString("xmlns", "pic", null, pictureNamespace);

            writer.WriteStartElement("nvPicPr", pictureNamespace);
            writer.WriteStartElement("cNvPr", pictureNamespace);
            writer.WriteAttributeString("id", "0");
            writer.WriteAttributeString("name", "Untitled.bmp");
            writer.WriteEndElement(); //cNvPr

            writer.WriteElementString("cNvPicPr", pictureNamespace, null);
            writer.WriteEndElement(); //nvPicPr

            writer.WriteStartElement("blipFill", pictureNamespace);

            writer.WriteStartElement("blip", drawingmlNamespace);
            // Links the picture fill to the image part through the relationship id looked up
            // above.
            writer.WriteAttributeString("r", "embed", null, id);
            writer.WriteEndElement(); //blip

            // stretch with fillRect scales the image to fill the extent.
            writer.WriteStartElement("stretch", drawingmlNamespace);
            writer.WriteElementString("fillRect", drawingmlNamespace, null);
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("spPr", pictureNamespace);
            writer.WriteStartElement("xfrm", drawingmlNamespace);
            writer.WriteStartElement("off", drawingmlNamespace);
            writer.WriteAttributeString("x", "0");
            writer.WriteAttributeString("y", "0");
            writer.WriteEndElement(); //off

            writer.WriteStartElement("ext", drawingmlNamespace);
            writer.WriteAttributeString("cx", width.ToString());
            writer.WriteAttributeString("cy", height.ToString());
            writer.WriteEndElement(); //ext

            writer.WriteEndElement(); //xfrm

            writer.WriteStartElement("prstGeom", drawingmlNamespace);
            writer.WriteAttributeString("prst", "rect");
            writer.WriteElementString("avLst", drawingmlNamespace, null);
            writer.WriteEndElement(); //prstGeom

            writer.WriteEndElement(); //spPr

            writer.WriteEndElement(); //pic

            writer.WriteEndElement(); //graphicData
            writer.WriteEndElement(); //graphic

            writer.WriteEndElement(); //inline
            
            writer.WriteEndElement(); //drawing
        }
        /// <summary>
        /// Writes a w:object for an OLE object. It copies the object file into a new
        /// embedded-object part, then writes a VML shape showing the image through its existing
        /// image relationship, and an o:OLEObject linking the shape to the part and drawn as an
        /// icon. The image's relationship must already be in _fileToImagePart, which AddImageToRun
        /// stores before calling. An empty file name returns without writing anything.
        /// </summary>
        private void AddEmbedObject(Image image, XmlWriter writer)
        {
            if (writer == null)
                return;
            var filename = Path.GetFileName(image.EmbeddedObjectPath);
            if (string.IsNullOrEmpty(filename))
                return;
            var objectName = Path.GetFileNameWithoutExtension(filename);
            // The shape id is the file name without extension plus a counter incremented before
            // use, e.g. "report" with counter 3 gives "report3"; it serves as both ShapeID and
            // ObjectID.
            var shapeId = objectName + (++_embededObjectInstance);

            var emedObjPart = _mainPart.AddEmbeddedObjectPart(CTEmbeddedObjectPart);
            // copy ole-object data to the new part
            using (FileStream sr = File.Open(image.EmbeddedObjectPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                emedObjPart.FeedData(sr);

            writer.WriteStartElement("object", wordmlNamespace);

            // The original size is written in twips, while the shape style below uses points with
            // two decimals.
            writer.WriteAttributeString("dxaOrig", wordmlNamespace, ImageSizeConvertor.EmuToTwips(image.Width).ToString());
            writer.WriteAttributeString("dyaOrig", wordmlNamespace, ImageSizeConvertor.EmuToTwips(image.Height).ToString());
            
            writer.WriteStartElement("shape", VmlNamespace);

            writer.WriteAttributeString("id", shapeId);
            writer.WriteAttributeString("style", "width:" + ImageSizeConvertor.EmuToPoint(image.Width).ToString(".00") +
                                                "pt;height:" + ImageSizeConvertor.EmuToPoint(image.Height).ToString(".00") + "pt");
            writer.WriteAttributeString("ole", OfficeNamespace, "");
            writer.WriteAttributeString("alt", image.EmbeddedObjectDisplayName);
            
            writer.WriteStartElement("imagedata", VmlNamespace);
            writer.WriteAttributeString("id", relationNamespace, _fileToImagePart[image.FilePath].Id);
            writer.WriteAttributeString("title", OfficeNamespace, "");
            writer.WriteEndElement(); // imagedata
            
            // OLE Attachment
            if (image.IsOLEAttachment)
            {
                // OLE attachments get a single-line frame, 8 wide on top and 4 on the other sides.
                writer.WriteStartElement("bordertop", W10Namespace);
                writer.WriteAttributeString("type", "single");
                writer.WriteAttributeString("width", "8");
                writer.WriteEndElement(); // bordertop
                writer.WriteStartElement("borderleft", W10Namespace);
                writer.WriteAttributeString("type", "single");
                writer.WriteAttributeString("width", "4");
                writer.WriteEndElement(); // borderleft
                writer.WriteStartElement("borderbottom", W10Namespace);
                writer.WriteAttributeString("type", "single");
                writer.WriteAttributeString("width", "4");
                writer.WriteEndElement(); // borderbottom
                writer.WriteStartElement("borderright", W10Namespace);
                writer.WriteAttributeString("type", "single");
                writer.WriteAttributeString("width", "4");
                writer.WriteEndElement(); // borderright
            }
            
            writer.WriteEndElement(); // shape
            
            writer.WriteStartElement("OLEObject", OfficeNamespace);
            writer.WriteAttributeString("Type", "Embed");
            writer.WriteAttributeString("ProgID", image.EmbeddedObjectProgId);
            writer.WriteAttributeString("ShapeID", shapeId);
            writer.WriteAttributeString("ObjectID", shapeId);
            writer.WriteAttributeString("DrawAspect", "Icon");
            writer.WriteAttributeString("id", relationNamespace, this._mainPart.GetIdOfPart(emedObjPart));
            writer.WriteEndElement(); // OLEObject
            
            writer.WriteEndElement(); // object
        }
        
        /// <summary>
        /// Only checkbox and radio keyword types produce output; other types, and keywords without
        /// content, write nothing.
        /// </summary>
        private void AddKeyword(Keyword keyword, XmlWriter writer)
        {
            if (!keyword.HasContent())
                return;
            switch (keyword.KeywordType)
            {
                case KeywordType.CheckBox:
                    AddCheckBox(keyword.ItemsToStates, writer);
                    break;
                case KeywordType.RadioButton:
                    AddRadioButton(keyword.ItemsToStates, writer);
                    break;
            }
        }
		        /// <summary>
		        /// For each item, writes a legacy checkbox form field: a begin fldChar with ffData,
		        /// an instrText of FORMCHECKBOX, and an end fldChar. The label run follows through
		        /// AddRunContent, then a run of two spaces separates the items. The boolean sets
		        /// the default to checked 1 or unchecked 0, and the box size is 16 half-points.
		        /// </summary>
		        private void AddCheckBox(IEnumerable<KeyValuePair<Run, bool>> itemsToState, XmlWriter writer)
        {
            foreach (var itemToState in itemsToState)
            {
                writer.WriteStartElement("r", wordmlNamespace);

                writer.WriteStartElement("fldChar", wordmlNamespace);
                writer.WriteAttributeString("fldCharType", wordmlNamespace, "begin");

                writer.WriteStartElement("ffData", wordmlNamespace);

                writer.WriteStartElement("name", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, "");
                writer.WriteEndElement(); // name

                writer.WriteElementString("enabled", wordmlNamespace, "");

                writer.WriteStartElement("calcOnExit", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, "0");
                writer.WriteEndElement(); //calcOnExit

                writer.WriteStartElement("checkBox", wordmlNamespace);

                writer.WriteStartElement("size", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, "16");
                writer.WriteEndElement(); //size

                writer.WriteStartElement("default", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace,itemToState.Value ? "1" : "0");
                writer.WriteEndElement(); //default

                writer.WriteEndElement(); //checkBox

                writer.WriteEndElement(); //ffData

                writer.WriteEndElement(); //fldChar

                writer.WriteEndElement(); //r

                writer.WriteStartElement("r", wordmlNamespace);

                writer.WriteStartElement("instrText", wordmlNamespace);
                writer.WriteAttributeString("xml", "space", null, "preserve");
                writer.WriteValue(" FORMCHECKBOX ");
                writer.WriteEndElement(); //instrText

                writer.WriteEndElement(); //r

                writer.WriteStartElement("r", wordmlNamespace);

                writer.WriteStartElement("fldChar", wordmlNamespace);
                writer.WriteAttributeString("fldCharType", wordmlNamespace, "end");
                writer.WriteEndElement(); //fldChar

                writer.WriteEndElement(); //r

                AddRunContent(itemToState.Key, writer);

                writer.WriteStartElement("r", wordmlNamespace);
                writer.WriteStartElement("t", wordmlNamespace);
                writer.WriteAttributeString("xml", "space", null, "preserve");
                writer.WriteValue("  ");
                writer.WriteEndElement(); // t

                writer.WriteEndElement(); //r
            }
        }
        /// <summary>
        /// Radio buttons are plain text glyphs rather than form fields: ⊙ at 25 half-points when
        /// selected, 〇 at 20 when not, in Arial Unicode MS. Each is followed by its label run and
        /// two spaces.
        /// </summary>
        private void AddRadioButton(IEnumerable<KeyValuePair<Run, bool>> itemsToState, XmlWriter writer)
        {
            foreach (var itemToState in itemsToState)
            {
                writer.WriteStartElement("r", wordmlNamespace);

                writer.WriteStartElement("rPr", wordmlNamespace);

                writer.WriteStartElement("rFonts", wordmlNamespace);
                writer.WriteAttributeString("ascii", wordmlNamespace, "Arial Unicode MS");
                writer.WriteAttributeString("eastAsia", wordmlNamespace, "Arial Unicode MS");
                writer.WriteAttributeString("cs", wordmlNamespace, "Arial Unicode MS");
                writer.WriteAttributeString("hint", wordmlNamespace, "eastAsia");
                writer.WriteEndElement(); //rfonts

                writer.WriteStartElement("sz", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, itemToState.Value ? "25" : "20");
                writer.WriteEndElement(); //sz

                writer.WriteStartElement("szCs", wordmlNamespace);
                writer.WriteAttributeString("val", wordmlNamespace, itemToState.Value ? "25" : "20");
                writer.WriteEndElement(); //szCs

                writer.WriteEndElement(); //rpr

                writer.WriteStartElement("t", wordmlNamespace); // radio button state
                writer.WriteAttributeString("xml", "space", null, "preserve");
                writer.WriteValue(new string((itemToState.Value ? '⊙' : '〇'), 1) + " ");
                writer.WriteEndElement(); // t

                writer.WriteEndElement(); // r

                AddRunContent(itemToState.Key, writer); 

                writer.WriteStartElement("r", wordmlNamespace);
                writer.WriteStartElement("t", wordmlNamespace);
                writer.WriteAttributeString("xml", "space", null, "preserve");
                writer.WriteValue("  ");
                writer.WriteEndElement(); // t

                writer.WriteEndElement(); //r
            }
        }
		
        /// <summary>
        /// Maps numeric border style codes to WordprocessingML values: 0 gives none, 1 to 8 give
        /// named styles, and 9, 10 and any other value give single.
        /// </summary>
        private static string GetBorderStyle(int style)
        {
            if (style == 0)
                return "none";
            switch (style)
            {
                case 1:
                    return "single";
                case 2:
                    return "double";
                case 3:
                    return "inset";
                case 4:
                    return "outset";
                case 5:
                    return "threeDEmboss";
                case 6:
                    return "threeDEngrave";
                case 7:
                    return "dotted";
                case 8:
                    return "dashed";
                case 9:
                    return "single";
                case 10:
                    return "single";
                default:
                    return "single";
            }
        }
        #endregion

        #region Internal Constants

        private const string wordmlNamespace
            = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// Id and display name of the style written by AddDefaultParagraphStyle, referenced by
        /// every blank paragraph.
        /// </summary>
        private const string DEFAULTPARASTYLEID = "DefaultParagraphStyleID";
        private const string relationNamespace
            = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string wordmlDrawingNamespace
            = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        private const string drawingmlNamespace
            = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string pictureNamespace
            = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        private const string OfficeNamespace = "urn:schemas-microsoft-com:office:office";
        private const string VmlNamespace = "urn:schemas-microsoft-com:vml";
        /// <summary>
        /// Content type given to the parts created for embedded OLE objects.
        /// </summary>
        public const string CTEmbeddedObjectPart = "application/vnd.openxmlformats-officedocument.oleObject";

        private const string W10Namespace = "urn:schemas-microsoft-com:office:word";
        
        /// <summary>
        /// Added to layout tops and used as the group origin, so the text boxes share InitLayout's
        /// coordinate space.
        /// </summary>
        private const int PAGE_TOP_MARGIN = 2458; //header offset from top of the page (whole page height is 15840)

        /// <summary>
        /// Page width used to turn percentage margins into twips; casting it to int drops the tiny
        /// fraction, giving 11952.
        /// </summary>
        private const double TOTALPAGEWIDTH = 11952.000000000002; // page width in twips
        /// <summary>
        /// Multiplier turning line spacing and space-before units into the twips-based values
        /// written.
        /// </summary>
        private const double LINE_SPACING_CONVERTOR = 240.0;
        /// <summary>
        /// Multiplier for space-after, half the line spacing one.
        /// </summary>
        private const double PARAGRAPH_SPACING_CONVERTOR = 120.0;
        /// <summary>
        /// Scales a layout paragraph's height before it is written into the shape style.
        /// </summary>
        private const double LINE_HEIGHT_CONVERTOR = 1.25;
        /// <summary>
        /// Scales a border width into the sz value, for widths below 41.
        /// </summary>
        private const double BORER_CONVERTOR = 6.25;

        /// <summary>
        /// Created with the parameterless constructor, so no byte order mark is emitted.
        /// </summary>
        private readonly UTF8Encoding _encoding = new UTF8Encoding();
        #endregion
		
        #region IDocumentGenerator Members

        /// <summary>
        /// Created by each Generate call; used for hyperlink, image and embedded-object
        /// relationships.
        /// </summary>
        MainDocumentPart _mainPart;
        /// <summary>
        /// Underlying package of the current document; image parts are created and deleted directly
        /// through it.
        /// </summary>
        Package _package;
        /// <summary>
        /// Set by each Generate call; when true, AddStyleDefinition writes zero left and right
        /// indents.
        /// </summary>
        bool _isFieldRendering;
        /// <summary>
        /// Running count used in embedded-object shape ids, incremented before each use.
        /// </summary>
        private int _embededObjectInstance;		
        /// <summary>
        /// Writes the document model to filename, first removing a file or directory already at
        /// that path. It resets the per-document state, then writes the parts in dependency order
        /// inside one package, and clears the collected state when done.
        /// </summary>
        public void Generate(Document doc, string filename, bool isFieldRendering)
        {
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            if (Directory.Exists(filename))
            {
                Directory.Delete(filename);
            }
            // Fresh maps and stack for this document. The image cache is cleared as well, because
            // its relationships belong to the previous package.
            _numberingInstances = new Dictionary<int, ParagraphDefinition.ListMode>();
            _actualLeftAlign = new Dictionary<int, int>();
            _numberings = new Stack<int>();
            _fileToImagePart.Clear();
            _isFieldRendering = isFieldRendering;
            using (var wordprocessingDocument =
                DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(filename, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                                _package = wordprocessingDocument.Package;

                _mainPart = wordprocessingDocument.AddMainDocumentPart();
                // Styles come first to fill _actualLeftAlign. The body then fills the numbering
                // map that AddNumberingDefinitions writes out afterwards.
                AddStyleDefinitions(doc, _mainPart);
                AddMainDocumentContent(doc, _mainPart);
                AddNumberingDefinitions(_mainPart);
                AddFontTablePart(_mainPart);
                AddSettingsDefinitions(_mainPart);                
                _package.Close();
                
                wordprocessingDocument.Close();
            }
            
            // Clears the collected numbering, indent and stack state once the file has been
            // written.
            _numberingInstances.Clear();
            _actualLeftAlign.Clear();
            _numberings.Clear();
        }

        #endregion
    }
}
