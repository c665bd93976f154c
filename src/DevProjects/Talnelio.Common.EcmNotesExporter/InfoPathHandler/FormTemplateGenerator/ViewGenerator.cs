#region Usings

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;
using Talnelio.Common.EcmNotesExporter.RTFHandler;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using Talnelio.Common.EcmNotesExporter.RTFHandler.WordML;
using System.Xml;
using System.Text.RegularExpressions;
using Font = Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Font;
using Image = Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Image;

#endregion

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormTemplateGenerator
{
  #region Class
  /// <summary>
  /// Generate the view part (xsl file) of the InfoPath form. it uses IDocumentGenerator
  /// come from WordMLLibray and RTFLibrary in a custom way for our specific needs.
  /// </summary>
  internal class ViewGenerator : IInfoPathDocGenerator, IDocumentGenerator
  {
    #region Fields
    private const string _LogName = "ViewGenerator";
    /// <summary>
    /// Namespace of the xsl elements.
    /// </summary>
    private const string XslSchemaUri = "http://www.w3.org/1999/XSL/Transform";
    /// <summary>
    /// The Document that keeps all the necessary information
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// ScheamUri of the myXSD view.
    /// </summary>
    private readonly string MyXsdSchemaUri;
    /// <summary>
    /// Counter for the xctname
    /// </summary>
    private int _ctrlIndex;
    /// <summary>
    /// This variable will explan whether we are in the midle of Bullet or Numbering list
    /// </summary>
    private bool _bulletNumberingRunning = false;
    /// <summary>
    /// Counter for the Groups that are defined in the form.
    /// </summary>
    private int _groupIndex;
    /// <summary>
    /// Holds the path for view to which the output is written.
    /// </summary>
    private string _xslFilePath = string.Empty;
    /// <summary>
    /// The path of the temporary folder
    /// </summary>
    private string _tempPath;
    /// <summary>
    /// Maping between paragraph definition Id and css format style
    /// </summary>
    private readonly Dictionary<int, string> _styleToCss = new Dictionary<int, string>();
    /// <summary>
    /// Hold the current list type - Bullet, number, sub and super
    /// </summary>
    private ParagraphDefinition.ListMode _currentBulletNumbering = 
                            ParagraphDefinition.ListMode.None;
    /// <summary>
    /// -1 means no list has been opened yet.
    /// </summary>
    private int _currentParDefId = -1;
    /// <summary>
    /// HoldOnly the field wich has been changed to support multi-value
    /// </summary>
    private readonly List<InfoPathField> _fieldsWithMultiValues = 
                       new List<InfoPathField>(0);
    /// <summary>
    /// Hold all the information about the infopath fields
    /// </summary>
    private readonly InfoPathFormTemplate _infoPathFormTemplate;
    /// <summary>
    /// Hold all infpath field that have the useHidenSection option
    /// </summary>
    private readonly List<InfoPathField> _fieldsWithSection = new List<InfoPathField>(0);
    /// <summary>
    /// Numbers to tell the progress indicator to stop.
    /// </summary>
    private readonly ProgressStatusIndicator _psi;
    /// <summary>
    /// The controlStyle definition
    /// </summary>
    private const string CONTROLSTYLE = "@media screen \t\t\t{ \t\t\tBODY{margin-left:21px;background-position:21px 0px;} \t\t\t} \t\tBODY{color:windowtext;background-color:window;layout-grid:none;} \t\t.xdListItem {display:inline-block;width:100%;vertical-align:text-top;} \t\t.xdListBox,.xdComboBox{margin:1px;} \t\t.xdInlinePicture{margin:1px; BEHAVIOR: url(#default#urn::xdPicture) } \t\t.xdLinkedPicture{margin:1px; BEHAVIOR: url(#default#urn::xdPicture) url(#default#urn::controls/Binder) } \t\t.xdSection{border:1pt solid #FFFFFF;margin:6px 0px 6px 0px;padding:1px 1px 1px 5px;} \t\t.xdRepeatingSection{border:1pt solid #FFFFFF;margin:6px 0px 6px 0px;padding:1px 1px 1px 5px;} \t\t.xdMultiSelectList{margin:1px;display:inline-block; border:1pt solid #dcdcdc; padding:1px 1px 1px 5px; text-indent:0; color:windowtext; background-color:window; overflow:auto; behavior: url(#default#DataBindingUI) url(#default#urn::controls/Binder) url(#default#MultiSelectHelper) url(#default#ScrollableRegion);} \t\t.xdMultiSelectListItem{display:block;white-space:nowrap}\t\t.xdMultiSelectFillIn{display:inline-block;white-space:nowrap;text-overflow:ellipsis;;padding:1px;margin:1px;border: 1pt solid #dcdcdc;overflow:hidden;text-align:left;}\t\t.xdBehavior_Formatting {BEHAVIOR: url(#default#urn::controls/Binder) url(#default#Formatting);} \t .xdBehavior_FormattingNoBUI{BEHAVIOR: url(#default#CalPopup) url(#default#urn::controls/Binder) url(#default#Formatting);} \t.xdExpressionBox{margin: 1px;padding:1px;word-wrap: break-word;text-overflow: ellipsis;overflow-x:hidden;}.xdBehavior_GhostedText,.xdBehavior_GhostedTextNoBUI{BEHAVIOR: url(#default#urn::controls/Binder) url(#default#TextField) url(#default#GhostedText);}\t.xdBehavior_GTFormatting{BEHAVIOR: url(#default#urn::controls/Binder) url(#default#Formatting) url(#default#GhostedText);}\t.xdBehavior_GTFormattingNoBUI{BEHAVIOR: url(#default#CalPopup) url(#default#urn::controls/Binder) url(#default#Formatting) url(#default#GhostedText);}\t.xdBehavior_Boolean{BEHAVIOR: url(#default#urn::controls/Binder) url(#default#BooleanHelper);}\t.xdBehavior_Select{BEHAVIOR: url(#default#urn::controls/Binder) url(#default#SelectHelper);}\t.xdBehavior_ComboBox{BEHAVIOR: url(#default#ComboBox)} \t.xdBehavior_ComboBoxTextField{BEHAVIOR: url(#default#ComboBoxTextField);} \t.xdRepeatingTable{BORDER-TOP-STYLE: none; BORDER-RIGHT-STYLE: none; BORDER-LEFT-STYLE: none; BORDER-BOTTOM-STYLE: none; BORDER-COLLAPSE: collapse; WORD-WRAP: break-word;}.xdScrollableRegion{BEHAVIOR: url(#default#ScrollableRegion);} \t\t.xdLayoutRegion{display:inline-block;} \t\t.xdMaster{BEHAVIOR: url(#default#MasterHelper);} \t\t.xdActiveX{margin:1px; BEHAVIOR: url(#default#ActiveX);} \t\t.xdFileAttachment{display:inline-block;margin:1px;BEHAVIOR:url(#default#urn::xdFileAttachment);} \t\t.xdPageBreak{display: none;}BODY{margin-right:21px;} \t\t.xdTextBoxRTL{display:inline-block;white-space:nowrap;text-overflow:ellipsis;;padding:1px;margin:1px;border: 1pt solid #dcdcdc;color:windowtext;background-color:window;overflow:hidden;text-align:right;word-wrap:normal;} \t\t.xdRichTextBoxRTL{display:inline-block;;padding:1px;margin:1px;border: 1pt solid #dcdcdc;color:windowtext;background-color:window;overflow-x:hidden;word-wrap:break-word;text-overflow:ellipsis;text-align:right;font-weight:normal;font-style:normal;text-decoration:none;vertical-align:baseline;} \t\t.xdDTTextRTL{height:100%;width:100%;margin-left:22px;overflow:hidden;padding:0px;white-space:nowrap;} \t\t.xdDTButtonRTL{margin-right:-21px;height:18px;width:20px;behavior: url(#default#DTPicker);} \t\t.xdMultiSelectFillinRTL{display:inline-block;white-space:nowrap;text-overflow:ellipsis;;padding:1px;margin:1px;border: 1pt solid #dcdcdc;overflow:hidden;text-align:right;}.xdTextBox{display:inline-block;white-space:nowrap;text-overflow:ellipsis;;padding:1px;margin:1px;border: 1pt solid #dcdcdc;color:windowtext;background-color:window;overflow:hidden;text-align:left;word-wrap:normal;} \t\t.xdRichTextBox{display:inline-block;;padding:1px;margin:1px;border: 1pt solid #dcdcdc;color:windowtext;background-color:window;overflow-x:hidden;word-wrap:break-word;text-overflow:ellipsis;text-align:left;font-weight:normal;font-style:normal;text-decoration:none;vertical-align:baseline;} \t\t.xdDTPicker{;display:inline;margin:1px;margin-bottom: 2px;border: 1pt solid #dcdcdc;color:windowtext;background-color:window;overflow:hidden;text-indent:0} \t\t.xdDTText{height:100%;width:100%;margin-right:22px;overflow:hidden;padding:0px;white-space:nowrap;} \t\t.xdDTButton{margin-left:-21px;height:18px;width:20px;behavior: url(#default#DTPicker);} \t\t.xdRepeatingTable TD {VERTICAL-ALIGN: top;}";
    /// <summary>
    /// Left position of the current element.
    /// </summary>
    private uint _layoutLeftPosition;
    /// <summary>
    /// The background color of computed fields
    /// </summary>
    private readonly string _computedFieldBackground = string.Empty;
    #endregion
    #region Ctor
    
    /// <summary>
    /// Creates a new intance of <see cref="ViewGenerator"/>
    /// </summary>
    /// <param name="doc">The document thas has all the information</param>
    /// <param name="ipFormTemplate">The form template object</param>
    /// <param name="psi">Used to stop the generation if the progress bar is close</param>
    public ViewGenerator(Document doc, InfoPathFormTemplate ipFormTemplate, 
                         ProgressStatusIndicator psi)
    {
      _doc = doc;
      MyXsdSchemaUri = "http://schemas.microsoft.com/office/infopath/2003/myXSD";
      _infoPathFormTemplate = ipFormTemplate;
      // ToArgb of (245,245,245) with full alpha is 0xFFF5F5F5. "X8" gives "FFF5F5F5" and
      // Substring(2) drops the alpha byte, leaving "F5F5F5".
      _computedFieldBackground=Color.FromArgb(245, 245, 245).ToArgb().ToString("X8").Substring(2);
      // Each generator starts a new DesignPictures list on the template, dropping pictures
      // recorded earlier on the same template.
      _infoPathFormTemplate.DesignPictures = new List<string>(0);
      _psi = psi;
    }
    #endregion
    #region IInfoPathDocGenerator members

    /// <summary>
    /// Generate the view part of the formTemplate
    /// </summary>
    /// <param name="path">The path for the output file</param>
    /// <param name="filename">The name of the output file</param>
    /// <returns>If succeeed to generate or not</returns>
    public bool Generate(string path, string filename)
    {
      // Set before generation because pictures are copied into this folder.
      _tempPath = path;
      try
      {
        Generate(_doc, Path.Combine(path, filename), true);
        return true;
      }
      catch
      {
        // Any failure, already logged by the inner Generate, becomes false.
        return false;
      }
    }
    #endregion
    #region IDocumentsGenerator members(Implicit Class)
    /// <summary>
    /// This function implement the declaration of the IDocumentGenerator.
    /// generate the view part of the xsl and copy all the images to the
    /// temp dir.
    /// </summary>
    /// <param name="doc">The Document that we need to generate</param>
    /// <param name="fileName">the output file</param>
    /// <param name="isFieldRendering"></param>
    public void Generate(Document doc, string fileName, bool isFieldRendering)
    {
      // The view is always written with ".xsl", whatever extension fileName has.
      _xslFilePath = Path.ChangeExtension(fileName, ".xsl");
      //Write Style definition for the paragraphs.
      AddStyleDefinitions(doc);
      XmlWriterSettings settings = new XmlWriterSettings();
      settings.Indent = true;
      settings.IndentChars = "\t";
      settings.Encoding = Encoding.UTF8;
      
      // The writer is disposed at the end of the block, also when an exception is rethrown.
      using (NoteXmlWriter writer = new NoteXmlWriter(_xslFilePath, settings))
      {
        if (writer != null)
        {
          //write the start as defined in the InfoPath XSL.
          writer.WriteStartDocument();
          writer.WriteStartElement("xsl", "stylesheet", XslSchemaUri);
          writer.WriteAttributeString("version", "1.0");
          writer.WriteAttributeString("xmlns", "my", null, MyXsdSchemaUri);
          
          // The pc prefix is declared only when a people picker exists; the picker's parameters
          // refer to pc: element names.
          if (_infoPathFormTemplate.HasPeoplePickerControlField)
          {
            writer.WriteAttributeString("xmlns", "pc", null, "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
            writer.WriteAttributeString("xmlns", "xdServerInfo", null, "http://schemas.microsoft.com/office/infopath/2009/xslt/ServerInfo");
          }
          
          writer.WriteAttributeString("xmlns", "xhtml", null, "http://www.w3.org/1999/xhtml");
          writer.WriteAttributeString("xmlns", "xsl", null, XslSchemaUri);
          writer.WriteAttributeString("xmlns", "msxsl", null, "urn:schemas-microsoft-com:xslt");
          writer.WriteAttributeString("xmlns", "xd", null, "http://schemas.microsoft.com/office/infopath/2003");
          writer.WriteAttributeString("xmlns", "x", null, "urn:schemas-microsoft-com:office:excel");
          writer.WriteAttributeString("xmlns", "xdExtension", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/xslt/extension");
          writer.WriteAttributeString("xmlns", "xdXDocument", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument");
          writer.WriteAttributeString("xmlns", "xdSolution", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/xslt/solution");
          writer.WriteAttributeString("xmlns", "xdFormatting", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/xslt/formatting");
          writer.WriteAttributeString("xmlns", "xdImage", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/xslt/xImage");
          writer.WriteAttributeString("xmlns", "xdUtil", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/xslt/Util");
          writer.WriteAttributeString("xmlns", "xdMath", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/xslt/Math");
          writer.WriteAttributeString("xmlns", "xdDate", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/xslt/Date");
          writer.WriteAttributeString("xmlns", "sig", null, 
                                      "http://www.w3.org/2000/09/xmldsig#");
          writer.WriteAttributeString("xmlns", "xdSignatureProperties", null, 
                                      "http://schemas.microsoft.com/office/infopath/2003/SignatureProperties");
          writer.WriteAttributeString("xmlns", "ipApp", null, 
                                      "http://schemas.microsoft.com/office/infopath/2006/XPathExtension/ipApp");
          writer.WriteAttributeString("xmlns", "xdEnvironment", null, 
                                      "http://schemas.microsoft.com/office/infopath/2006/xslt/environment");
          writer.WriteAttributeString("xmlns", "xdUser", null,
                                      "http://schemas.microsoft.com/office/infopath/2006/xslt/User");
          
          writer.WriteStartElement("xsl", "output", XslSchemaUri);
          writer.WriteAttributeString("method", "html");
          writer.WriteAttributeString("indent", "no");
          writer.WriteEndElement();//end of output element
          writer.WriteStartElement("xsl", "template", XslSchemaUri);
          // The main template matches the root myFields element; everything until its end tag is
          // the form body.
          writer.WriteAttributeString("match", "my:myFields");
          //write the html tags.
          writer.WriteStartElement("html");
          writer.WriteStartElement("head");
          //Write the style definitions.
          CreateControlStyle(writer);//needed for elements on the page.
          writer.WriteEndElement();//end of head
          writer.WriteStartElement("body");
          //there is style attributes in the body tag
          if ((doc.BackgroundColor != Color.Transparent)
            && (doc.BackgroundColor != Color.White))
          {
            // Substring(2) drops the alpha byte from the eight hex digits.
            writer.WriteAttributeString("style", "background-color:" +
              doc.BackgroundColor.ToArgb().ToString("X8").Substring(2));
          }
          Element previousElement = null;
          try
          {
            //Core of the writing part.
            foreach (Element element in doc.Elements)
            {
              // Cancelling stops the element loop, but the closing tags below are still written so
              // the file stays well-formed.
              if (_psi.StopSignaled)
                break; //Break if the user choose to cancel
              AddElementContent(element, writer, previousElement);
              previousElement = element;
            }
            // A list opened by the last paragraph is still open in the writer. It is closed here
            // so body, html and template end in the right places.
            ParagraphDefinition parDefLastElement = null;
            if (previousElement != null)
            {
              Paragraph paragraph = previousElement as Paragraph;
              if (paragraph != null)
                parDefLastElement = paragraph.ParaDef;
            }
            if (parDefLastElement != null && parDefLastElement.ParListMode!=
                ParagraphDefinition.ListMode.None)
            {
              writer.WriteEndElement();
            }
            // The attachment control goes after all document content, still inside body.
            CreateAttachment(writer,doc.HasAttachment);
            writer.WriteEndElement();//end of body
            writer.WriteEndElement();//end of html
            writer.WriteEndElement();//end of template element
            //Sections repeating or not are defined outside the main template element.
            HandleSections(writer);
            HandleRepeatingSections(writer);
            writer.WriteEndElement();//end of stylesheet
            return;
          }
          catch (Exception ex)
          {
            Log.WriteLine(LogLevel.ERROR, _LogName, 
              String.Format(@"Failed to generate view for form Id '{0}' form name '{1}' ",
                            _infoPathFormTemplate.FormID, _infoPathFormTemplate.FormName, ex));
            // Rethrown after logging; Generate(path, filename) turns it into false.
            throw;
          }
        }
        Log.WriteLine(LogLevel.INFO, _LogName,
                      "Cannot initialize XmlWriter. Template will not be exported");
      }
    }
    #endregion
    #region private Functions
    /// <summary>
    /// Method to Generate a infopath field.
    /// </summary>
    /// <param name="element">The element that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void HandleInfoPathField(InfoPathField element, NoteXmlWriter writer)
    {
      try
      {
        // Field types not listed write nothing.
        switch (element.IPFieldType)
        {
            
          case InfoPathFieldType.TextBox:
            AddTextBox(element, writer, false);
            break;
          case InfoPathFieldType.RichTextBox:
            AddTextBox(element, writer, true);
            break;
          case InfoPathFieldType.Calendar:
            AddCalendar(element, writer);
            break;
          case InfoPathFieldType.CheckBox:
            AddCheckBox(element, writer);
            break;
          case InfoPathFieldType.RadioButton:
            AddRadioButton(element, writer);
            break;
          case InfoPathFieldType.DropDownListBox:
            AddDropDownListOrListBox(element, writer, true);
            break;
          case InfoPathFieldType.DialogListBox:
            AddDropDownListOrListBox(element, writer, false);
            break;
          case InfoPathFieldType.Button:
            AddButton(element, writer);
            break;
          case InfoPathFieldType.TimeZone:
            AddTimeZone(element, writer);
            break;
          case InfoPathFieldType.Attachment:
            AddAttachment(element, writer);
            break;
          case InfoPathFieldType.PeoplePicker:
            AddPeoplePickerControl(element, writer);
            break;
        }
      }
      catch (Exception ex)
      {
        Log.WriteLine(LogLevel.ERROR, _LogName, 
          String.Format(@"Failed to handle infopathfield form Id '{0}' form name '{1}' ",
                        _infoPathFormTemplate.FormID, _infoPathFormTemplate.FormName, ex));
      }
    }
    /// <summary>
    /// Define all the style of the paragraphs. we need those definitions
    /// that use the css style.
    /// </summary>
    /// <param name="doc">The document with all the information</param>
    private void AddStyleDefinitions(Document doc)
    {
      foreach (ParagraphDefinition paragraphDefinition in doc.ParagraphDefinitions)
      {
        AddStyleDefinition(paragraphDefinition);
      }
    }
    /// <summary>
    /// Generate the content of a given Element
    /// </summary>
    /// <param name="element">The element that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    /// <param name="previousElement">The previous element</param>
    private void AddElementContent(Element element, NoteXmlWriter writer, Element previousElement )
    {
      try
      {
        // Element types not listed write nothing. Failures are logged and not rethrown, so the
        // rest of the document still renders.
        switch (element.Type)
        {
          case Element.ElementType.Paragraph:
            AddParagraphContent(element as Paragraph, writer, previousElement);
            break;
          case Element.ElementType.Run:
            AddRunContent(element as Run, writer);
            break;
          case Element.ElementType.Table:
            AddTable(element as Table, writer);
            break;
          case Element.ElementType.Link:
            AddLinkContent(element as Link, writer);
            break;
          case Element.ElementType.InfoPathField:
            AddInfoPathField(element as InfoPathField, writer);
            break;
          case Element.ElementType.Layout:
            AddLayout(element as Layout, writer, previousElement);
            break;
        }
      }
      catch (Exception ex)
      {
        Log.WriteLine(LogLevel.ERROR, _LogName, 
          String.Format(@"Failed to handle Element Field form Id '{0}' form name '{1}' ",
                        _infoPathFormTemplate.FormID, _infoPathFormTemplate.FormName, ex));
      }
    }
    /// <summary>
    /// Add Infopath field
    /// </summary>
    /// <param name="element">The element that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddInfoPathField(InfoPathField element,NoteXmlWriter writer)
    {
      // Multi-value takes priority over a hidden section. People pickers and attachments are never
      // wrapped and are always rendered directly.
      if (element.AllowMultiValue && element.IPFieldType!=InfoPathFieldType.PeoplePicker &&
          element.IPFieldType!=InfoPathFieldType.Attachment)
      {
        AddRepeatingSectionInitialization(element,writer);
        return;
      }
      if (element.UseHiddenSection && element.IPFieldType != InfoPathFieldType.PeoplePicker &&
          element.IPFieldType!=InfoPathFieldType.Attachment)
      {
        AddSectionInitialization(element,writer);
        return;
      }
      HandleInfoPathField(element,writer);
    }
    /// <summary>
    /// Generate textbox header and setting that use all the RichText related options
    /// as described in the InfoPathItems.InfoPathField.IPTextBox
    /// </summary>
    /// <param name="textBox">The textBox to render</param>
    /// <param name="writer">Used to generate the content</param>
    /// <param name="isRichText">Is this a RichText control?</param>
    private void AddTextBox(InfoPathField textBox,NoteXmlWriter writer,bool isRichText)
    {
      bool addFormatting;
      if (!isRichText)
      {
        // && binds tighter than ||, so any multi-line box gets formatting. A single-line box gets
        // it only when its type is not Password, None or User.
        addFormatting = textBox.IPTextBoxType != InfoPathFieldTextType.Password &&
                  textBox.IPTextBoxType != InfoPathFieldTextType.None &&
                  textBox.IPTextBoxType != InfoPathFieldTextType.User || textBox.IsMultiLine;

      }else
      {
        // Rich text boxes take formatting only when multi-line.
        addFormatting = textBox.IsMultiLine;
      }
      
      string format = textBox.Format;
      if (textBox.IPTextBoxType == InfoPathFieldTextType.Currency)
      {
        string currency=string.Empty;
        // Splits at the last ':'. With "abc:X" the format becomes "abc" and "(X)" is written
        // before the box. A colon at index 0, or no colon, leaves the format whole and writes
        // "()".
        int pos = format.LastIndexOf(':');
        if (pos > 0)
        {
          currency = format.Substring(pos+1);
          format = format.Substring(0, pos);
        }
        writer.WriteString("(" + currency + ")");
      }
      
      writer.WriteStartElement("span");
      writer.WriteAttributeString("hideFocus", "1");
      // The formatting behavior class goes only on single-line boxes; multi-line boxes render
      // their value through the xsl:choose below.
      writer.WriteAttributeString("class", (isRichText?
        "xdRichTextBox":"xdTextBox")+ (addFormatting&&!textBox.IsMultiLine?" xdBehavior_Formatting":string.Empty));
      writer.WriteAttributeString("binding", "http://schemas.microsoft.com/office/infopath/2003", "my:" + textBox.Name);
      writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003",isRichText?"RichText":"PlainText");
      AddControlId(writer);
      string style =
        "width:" + textBox.Width + (textBox.FitToWindow ? "%" : "")+

        "; height:" + textBox.Height + "; ";
      if (textBox.IsMultiLine)
        style += "OVERFLOW-Y: auto; OVERFLOW-X: auto; WHITE-SPACE: normal; WORD-WRAP: break-word;";
      style += GetDefaultFormulaInformation(textBox, writer);
      if (!isRichText)
      {
        style += DefineBorder(1, "TOP", Color.FromArgb(127, 157, 185));
        style += DefineBorder(1, "LEFT", Color.FromArgb(127, 157, 185));
        style += DefineBorder(1, "RIGHT", Color.FromArgb(127, 157, 185));
        style += DefineBorder(1, "BOTTOM", Color.FromArgb(127, 157, 185));
      }
      writer.WriteAttributeString("Style", style);

      if (addFormatting)
      {
        if(!textBox.IsMultiLine)
          writer.WriteAttributeString("boundProp", "http://schemas.microsoft.com/office/infopath/2003", "xd:num");
        writer.WriteAttributeString("datafmt", "http://schemas.microsoft.com/office/infopath/2003",format);

        if (!textBox.IsMultiLine)
        {
          writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
          writer.WriteAttributeString("name", "xd:num");
        }

      }
      //My field
      if (!textBox.IsMultiLine)
      {
        // copy-of with "/node()" copies the rich-text child nodes instead of their flattened text.
        writer.WriteStartElement("xsl", isRichText ? "copy-of" : "value-of", XslSchemaUri);
        writer.WriteAttributeString("select", "my:" + textBox.Name + (isRichText ? "/node()" : string.Empty));
        writer.WriteEndElement();
      }
      //write format
      if (addFormatting)
      {
        if (!textBox.IsMultiLine)
        {
          writer.WriteEndElement();
        }
        // formatString is used only where the host provides it; elsewhere the raw value is shown
        // unformatted.
        writer.WriteStartElement("xsl", "choose", XslSchemaUri);
        writer.WriteStartElement("xsl", "when", XslSchemaUri);
        writer.WriteAttributeString("test", "function-available('xdFormatting:formatString')");
        writer.WriteStartElement("xsl", "value-of", XslSchemaUri);

        writer.WriteAttributeString("select", "xdFormatting:formatString(my:" + textBox.Name +
                                              "," + format + ")");
        if (textBox.IsMultiLine)
          writer.WriteAttributeString("disable-output-escaping", "yes");
        writer.WriteEndElement();//end of value-of tag
        writer.WriteEndElement();
        writer.WriteStartElement("xsl", "otherwise", XslSchemaUri);

        writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
        writer.WriteAttributeString("select", "my:" + textBox.Name);
        if (textBox.IsMultiLine)
          writer.WriteAttributeString("disable-output-escaping", "yes");
        writer.WriteEndElement();//end of value-of tag


        writer.WriteEndElement();//end of otherwise
        writer.WriteEndElement();//end of choose
      }
      writer.WriteEndElement();//end of span
    }
    /// <summary>
    /// Genrate DropDownList or ListBox
    /// </summary>
    /// <param name="keyword">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    /// <param name="isDropDownList">Is this a DropDownList Control</param>
    private void AddDropDownListOrListBox(InfoPathField keyword,NoteXmlWriter writer,bool isDropDownList)
    {
      writer.WriteStartElement("select");
      writer.WriteAttributeString("class", (isDropDownList?"xdComboBox":"xdListBox") + " xdBehavior_Select");
      writer.WriteAttributeString("size", "1");
      writer.WriteAttributeString("binding", "http://schemas.microsoft.com/office/infopath/2003", "my:" + keyword.Name);
      writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", isDropDownList?"dropdown":"ListBox");
      AddControlId(writer);
      
      writer.WriteAttributeString("boundProp", "http://schemas.microsoft.com/office/infopath/2003", "value");
      string style = string.Empty;
      style += GetDefaultFormulaInformation(keyword, writer);
      writer.WriteAttributeString("style", style);
      if (keyword.IsReadOnlyField)
      {
        DisableKeyword(keyword, writer);
      }
      // The value attribute comes from xsl:attribute, which must precede the option children. It
      // is written after the literal attributes and the optional disable block.
      writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
      writer.WriteAttributeString("name", "value");
      writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
      writer.WriteAttributeString("select", "my:" + keyword.Name);
      writer.WriteEndElement();
      writer.WriteEndElement();
      GetFontStyleInformation(keyword.Font);
      foreach (KeyValuePair<string, bool> itemToState in keyword.ItemsToStates)
      {
        // Keywords split at the last '|': "Red | R" gives display "Red" and value "R". With no '|'
        // the whole keyword serves as both.
        string[] splitslist = SplitKeyword(itemToState.Key);
        string value = string.IsNullOrEmpty(splitslist[1])?splitslist[0]:splitslist[1];
        //Add options
        writer.WriteStartElement("option");
        value = value.Replace("\"", "&quot;");
        writer.WriteAttributeString("value",value);
        writer.WriteStartElement("xsl", "if", XslSchemaUri);
        // Each option carries its own xsl:if, so the stored value marks the matching option as
        // selected when the form renders.
        writer.WriteAttributeString("test", "my:" + keyword.Name + "=\"" + value + "\"");
        writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
        writer.WriteAttributeString("name","selected");
        writer.WriteValue("selected");
        writer.WriteEndElement();
        writer.WriteEndElement();
        // If the display part still contains '|', only the text before its last '|' is shown.
        // "a|b|c" splits into display "a|b" and value "c", and "a" is displayed.
        string valueToDisplay = (splitslist[0].Contains("|")
                               ? splitslist[0].Substring(0, splitslist[0].LastIndexOf('|'))
                               : splitslist[0]).Trim(new[] {' '});
        writer.WriteValue(valueToDisplay);
        writer.WriteEndElement();//end option 
      }
      writer.WriteEndElement();//end select
     
    }
    /// <summary>
    /// Generate PeoplePicker control
    /// </summary>
    /// <param name="keyword">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddPeoplePickerControl(InfoPathField keyword, NoteXmlWriter writer)
    {
      writer.WriteStartElement("object");
      writer.WriteAttributeString("class", "xdActiveX");
      writer.WriteAttributeString("binding", "http://schemas.microsoft.com/office/infopath/2003", "my:" + keyword.Name);
      // Inside an attribute value template the doubled braces come out as single literal braces
      // around the identifier.
      writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "{{61e40d31-993d-4777-8fa0-19ca59b6d0bb}}");
      AddControlId(writer);
      writer.WriteAttributeString("boundProp", "http://schemas.microsoft.com/office/infopath/2003", "xd:inline");
      string style = string.Empty;
      style += GetDefaultFormulaInformation(keyword, writer);
      writer.WriteAttributeString("style", style);
      writer.WriteAttributeString("hideFocus", "1");
      
      writer.WriteAttributeString("classid", "clsid:61e40d31-993d-4777-8fa0-19ca59b6d0bb");
      writer.WriteAttributeString("tabIndex", "0");
      writer.WriteAttributeString("tabStop", "true");
      writer.WriteAttributeString("server", "http://schemas.microsoft.com/office/infopath/2003", "http://");
      
      writer.WriteAttributeString("bindingType", "http://schemas.microsoft.com/office/infopath/2003", "xmlNode");
      writer.WriteAttributeString("bindingProperty", "http://schemas.microsoft.com/office/infopath/2003", "Value");
      // bool.ToString gives "True" or "False".
      writer.WriteAttributeString("AllowMultiple", "http://schemas.microsoft.com/office/infopath/2003", keyword.AllowMultiValue.ToString());
      writer.WriteAttributeString("SearchPeopleOnly", "http://schemas.microsoft.com/office/infopath/2003", "false");
      writer.WriteAttributeString("SharePointGroup", "http://schemas.microsoft.com/office/infopath/2003", "0");

      writer.WriteStartElement("xsl", "if", XslSchemaUri);
      writer.WriteAttributeString("test", "function-available('xdImage:getImageUrl')");
      writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
      writer.WriteAttributeString("name", "src");
      writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
      writer.WriteAttributeString("select", "xdImage:getImageUrl(my:" + keyword.Name + ")");
      writer.WriteEndElement();
      writer.WriteEndElement();//end of if cluase
      writer.WriteEndElement();
      
      GetFontStyleInformation(keyword.Font);
      Dictionary<string,string> arguments = new Dictionary<string, string>
                              {
                                {"ButtonFont", "Calibri,10,0,400,0,0,0"},
                                {"ButtonText", ""},
                                {"DisplayNameXPath", "pc:DisplayName"},
                                {"ObjectIdXPath", "pc:AccountId"},
                                {"ObjectTypeXPath", "pc:AccountType"},
                                {"SiteUrlXPath", "/Context/@siteUrl"},
                                {"SiteUrlDataSource", "Context"}
                              };
      // The new-node template declares the pc namespace itself because it is passed as a text
      // value.
      string pcPersonStr = @"<pc:Person xmlns:pc=""http://schemas.microsoft.com/office/infopath/2007/PartnerControls"">
                            <pc:DisplayName></pc:DisplayName>
                            <pc:AccountId></pc:AccountId>
                            <pc:AccountType></pc:AccountType>
                            </pc:Person>";
      arguments.Add("NewNodeTemplate", pcPersonStr);
      arguments.Add("BackgroundColor", "2147483653");
      arguments.Add("MaxLines", "4");
      arguments.Add("Direction", "0");
      foreach (KeyValuePair<string,string> parameter in arguments)
      {
        writer.WriteStartElement("param");
        writer.WriteAttributeString("NAME",parameter.Key);
        writer.WriteAttributeString("VALUE",parameter.Value);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }
    /// <summary>
    /// Generate a Calendae Control
    /// </summary>
    /// <param name="calendar">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddCalendar(InfoPathField calendar, NoteXmlWriter writer)
    {
      writer.WriteStartElement("div");
      // Calendar sizes carry px units, unlike text boxes.
      string style="width: " + calendar.Width + "px; height: " + calendar.Height + "px;";
      writer.WriteAttributeString("style", style);
      writer.WriteAttributeString("noWrap", "1");
      writer.WriteAttributeString("class", "xdDTPicker");
      writer.WriteAttributeString("xd","xctname", "http://schemas.microsoft.com/office/infopath/2003", "DTPicker");
      AddControlId(writer);
      writer.WriteStartElement("span");
      writer.WriteAttributeString("hideFocus", "1");
      writer.WriteAttributeString("class", "xdDTText xdBehavior_FormattingNoBUI");
      writer.WriteAttributeString("binding", "http://schemas.microsoft.com/office/infopath/2003", "my:" + calendar.Name);
      writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "DTPicker_DTText");
      writer.WriteAttributeString("boundProp", "http://schemas.microsoft.com/office/infopath/2003", "xd:num");
      writer.WriteAttributeString("xd","datafmt", "http://schemas.microsoft.com/office/infopath/2003",calendar.Format);
      writer.WriteAttributeString("innerCtrl", "http://schemas.microsoft.com/office/infopath/2003", "_DTText");
      GetDefaultFormulaInformation(calendar, writer);
      //xsl section
      writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
      writer.WriteAttributeString("name", "xd:num");
      writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
      writer.WriteAttributeString("select", "my:" + calendar.Name);
      writer.WriteEndElement();
      writer.WriteEndElement();
      writer.WriteStartElement("xsl", "choose", XslSchemaUri);
      writer.WriteStartElement("xsl", "when", XslSchemaUri);
      writer.WriteAttributeString("test", "function-available('xdFormatting:formatString')");
      writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
      writer.WriteAttributeString("select", "xdFormatting:formatString(my:" + calendar.Name +
       "," + calendar.Format + ")");
      writer.WriteEndElement();//end of value-of
      writer.WriteEndElement();
      writer.WriteStartElement("xsl", "otherwise", XslSchemaUri);
      writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
      writer.WriteAttributeString("select", "my:" + calendar.Name);
      writer.WriteEndElement();//end of value-of
      writer.WriteEndElement();
      writer.WriteEndElement();
      writer.WriteEndElement();//end of span
      writer.WriteStartElement("button");
      writer.WriteAttributeString("class","xdDTButton");
      writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "DTPicker_DTButton");
      writer.WriteAttributeString("innerCtrl", "http://schemas.microsoft.com/office/infopath/2003", "_DTButton");
      writer.WriteStartElement("img");
      writer.WriteAttributeString("src","res://infopath.exe/calendar.gif");
      writer.WriteEndElement();//end of img
      writer.WriteEndElement();//end of button
      writer.WriteEndElement();//end of div
    }
    /// <summary>
    /// Generate a checkbox 
    /// </summary>
    /// <param name="keyword">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddCheckBox(InfoPathField keyword, NoteXmlWriter writer)
    {
      
      foreach (KeyValuePair<string, bool> itemToState in keyword.ItemsToStates)
      {

        string[] splitslist = SplitKeyword(itemToState.Key);
        string value = string.IsNullOrEmpty(splitslist[1]) ? splitslist[0] : splitslist[1];
        string valueToDisplay = splitslist[0];
        // The display text goes into a field name bound as "my:" plus that name, so characters
        // listed in InvalidXmlNameCharsExt are removed first.
        foreach (char c in CommonDefinitions.InvalidXmlNameCharsExt)
        {
          valueToDisplay = valueToDisplay.Replace(c.ToString(), "");
        }
        // Each checkbox item becomes its own boolean field named "<field>-<display>", e.g.
        // "Color-Red" for item "Red" of field "Color". GetUniqueFieldName resolves clashes with
        // existing field names.
        string actField = string.Format("{0}-{1}",keyword.Name,valueToDisplay);
        actField = _infoPathFormTemplate.GetUniqueFieldName(actField);
        InfoPathField checkBoxItem = new InfoPathField(actField,InfoPathFieldType.CheckBox,keyword.Font,value);
        // The item field inherits the formulas of the keyword it replaces.
        if(keyword.HasDefaultFormula )
          checkBoxItem.DefaultFormula =  keyword.DefaultFormula;
        if (keyword.HasHideIfFormula)
          checkBoxItem.HideIfFormula = keyword.HideIfFormula;
        value = value.Replace("{","");
        value = value.Replace("}","");
        writer.WriteStartElement("input"); //input is a low case always
        writer.WriteAttributeString("class", "xdBehavior_Boolean");
        writer.WriteAttributeString("type", "checkbox");
        writer.WriteAttributeString("binding", "http://schemas.microsoft.com/office/infopath/2003", "my:" + actField);
        writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "CheckBox");
        AddControlId(writer);
        writer.WriteAttributeString("boundProp", "http://schemas.microsoft.com/office/infopath/2003", "xd:value");
        // The item node stores "true" or "false"; CHECKED is added below when it holds "true".
        writer.WriteAttributeString("offValue", "http://schemas.microsoft.com/office/infopath/2003", "false");
        writer.WriteAttributeString("onValue", "http://schemas.microsoft.com/office/infopath/2003", "true");
        
        string formula = GetDefaultFormulaInformation(keyword,writer);
        if (keyword.IsReadOnlyField)
        {
          // The item field is passed so the disable test refers to the item's own node, while the
          // title above still names the original keyword.
          DisableKeyword(checkBoxItem, writer);
        }
        writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
        writer.WriteAttributeString("name","xd:value");
        writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
        writer.WriteAttributeString("select", "my:" + actField);
        writer.WriteEndElement();
        writer.WriteEndElement();//end of attribute
        writer.WriteStartElement("xsl", "if", XslSchemaUri);

        writer.WriteAttributeString("test", "my:" + actField + "=\"true\"");
        writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
        writer.WriteAttributeString("name", "CHECKED");
        writer.WriteValue("CHECKED");
        writer.WriteEndElement();//end of attribute
        writer.WriteEndElement();
        writer.WriteEndElement();//end of input
        writer.WriteStartElement("font");
        writer.WriteAttributeString("style",formula);
        string displayedValue =
          (splitslist[0].Contains("|")
           ? splitslist[0].Substring(0, splitslist[0].LastIndexOf('|'))
           : splitslist[0]).Trim(new[] { ' ' });
        writer.WriteValue(displayedValue);
        writer.WriteEndElement();

        // The indexer adds the item field, or replaces one already stored under that name.
        _infoPathFormTemplate.InfoPathFields[actField] = checkBoxItem;
      }
      // Once all items exist as separate fields the original multi-choice field is dropped. It is
      // looked up through GetFieldKey in case it was renamed.
      _infoPathFormTemplate.InfoPathFields.Remove(GetFieldKey(keyword.Name));
    }
    /// <summary>
    /// Generate a radio button.
    /// </summary>
    /// <param name="keyword">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddRadioButton(InfoPathField keyword, NoteXmlWriter writer)
    {
      string value;
      foreach (KeyValuePair<string, bool> itemToState in keyword.ItemsToStates)
      {
        string[] splitslist = SplitKeyword(itemToState.Key);
        value = string.IsNullOrEmpty(splitslist[1]) ? splitslist[0] : splitslist[1];
         
        writer.WriteStartElement("input");//input is a low case always
        writer.WriteAttributeString("class", "xdBehavior_Boolean");
        writer.WriteAttributeString("type", "radio");
        // The braces make this an attribute value template. Every radio button bound to the same
        // node gets the same generated name at run time, so the buttons act as one group.
        writer.WriteAttributeString("name", "{generate-id(my:" + keyword.Name + ")}");
        writer.WriteAttributeString("binding", "http://schemas.microsoft.com/office/infopath/2003", "my:" + keyword.Name);
        writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "OptionButton");
        AddControlId(writer);
        
        writer.WriteAttributeString("boundProp", "http://schemas.microsoft.com/office/infopath/2003", "xd:value");
        // All buttons bind to the same node; each writes its own option value there when selected.
        writer.WriteAttributeString("onValue", "http://schemas.microsoft.com/office/infopath/2003", value);
        string fomula = GetDefaultFormulaInformation(keyword,writer);
        if (keyword.IsReadOnlyField)
        {
          DisableKeyword(keyword, writer);
        }
        writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
        writer.WriteAttributeString("name", "xd:value");
        writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
        writer.WriteAttributeString("select", "my:" + keyword.Name);
        writer.WriteEndElement();
        writer.WriteEndElement();//end of attribute
        writer.WriteStartElement("xsl", "if", XslSchemaUri);
        // When the value contains a double quote, the XPath literal is delimited with single
        // quotes so that quote does not end it. Value say "hi" gives the test my:F='say "hi"'.
        string quote = value.Contains("\"") ? "'" : "\"";
        writer.WriteAttributeString("test", "my:" + keyword.Name + "=" + quote + value + quote);
        writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
        writer.WriteAttributeString("name", "CHECKED");
        writer.WriteValue("CHECKED");
        writer.WriteEndElement();//end of attribute
        writer.WriteEndElement();
        writer.WriteEndElement();//end of input
        writer.WriteStartElement("font");
        writer.WriteAttributeString("style",fomula);
        string valueToDisplay =
          (splitslist[0].Contains("|")
           ? splitslist[0].Substring(0, splitslist[0].LastIndexOf('|'))
           : splitslist[0]).Trim(new[] { ' ' });
        writer.WriteValue(valueToDisplay);
        writer.WriteEndElement();
      }
    }
    /// <summary>
    /// Generate Attachment Control
    /// </summary>
    /// <param name="attachment">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddAttachment(InfoPathField attachment, NoteXmlWriter writer)
    {
      writer.WriteStartElement("span");
      writer.WriteAttributeString("hideFocus", "1");
      string style= "width: " + attachment.Width + "; height: " + attachment.Height + "; ";
      writer.WriteAttributeString("style", style);
      writer.WriteAttributeString("class", "xdFileAttachment");
      AddControlId(writer);
      writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "FileAttachment");
      writer.WriteAttributeString("binding", "http://schemas.microsoft.com/office/infopath/2003", "my:" + attachment.Name);
      writer.WriteAttributeString("boundProp", "http://schemas.microsoft.com/office/infopath/2003", "xd:inline");
      writer.WriteStartElement("xsl", "if", XslSchemaUri);
      writer.WriteAttributeString("test", "function-available('xdImage:getImageUrl')");
      writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
      writer.WriteAttributeString("name", "src");
      writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
      writer.WriteAttributeString("select", "xdImage:getImageUrl(my:" + attachment.Name + ")");
      writer.WriteEndElement();//end of value of
      writer.WriteEndElement();//end of attribute
      writer.WriteEndElement();//end of if
      writer.WriteEndElement();//end of span
    }
    /// <summary>
    /// Add a paragraph to the output xml
    /// </summary>
    /// <param name="paragraph">The paragraph to add</param>
    /// <param name="writer">Used to generate the content</param>
    /// <param name="previousElement">The previous element to the paragraph</param>
    private void AddParagraphContent(Paragraph paragraph, NoteXmlWriter writer,Element previousElement)
    {
      try
      {
        ParagraphDefinition parDef = paragraph.ParaDef;
        //To keep the styled inharetence from previous paragraph.
        if (parDef == null && previousElement != null)
        {
          Paragraph prePa = previousElement as Paragraph;
          if (prePa != null)
          {
            parDef = prePa.ParaDef;
          }
        }
        // Layout paragraphs are rendered as positioned blocks and skip list handling entirely.
        if (paragraph.HasLayoutObject)
        {
          AddLayout(paragraph.LayoutObject, writer, previousElement);
          return;
        }
        if (parDef == null || !parDef.Hidden)
        {
          // An empty paragraph ends any open list and writes nothing else.
          if (!paragraph.HasContent())
          {
            //close bullet
            _bulletNumberingRunning = false;
            if (_currentBulletNumbering != ParagraphDefinition.ListMode.None)
            {
              _currentBulletNumbering = ParagraphDefinition.ListMode.None;
              writer.WriteEndElement();
            }
            return;
          }
          //no need to write table at the end of the empty lines.
          if (parDef != null && parDef.IsBlankMandatory)
          {
            // A blank mandatory paragraph also closes an open list and is written as an empty p.
            _bulletNumberingRunning = false;
            if (_currentBulletNumbering != ParagraphDefinition.ListMode.None)
            {
              _currentBulletNumbering = ParagraphDefinition.ListMode.None;
              writer.WriteEndElement();
            }
            writer.WriteStartElement("p");
            writer.WriteEndElement();
            return;
          }
          bool parInsideList = parDef != null && (parDef.ParListMode != ParagraphDefinition.ListMode.None);
          // The first list paragraph after non-list content gets a line break before the list
          // starts.
          if (parInsideList && !_bulletNumberingRunning)
          {
            writer.WriteElementString("br", "");
          }
          else if (!parInsideList)
          {
            _bulletNumberingRunning = false;
            //We need to close list if has to
            if (_currentBulletNumbering != ParagraphDefinition.ListMode.None)
            {
              _currentBulletNumbering = ParagraphDefinition.ListMode.None;
              writer.WriteEndElement();
            }
            // A non-list paragraph is wrapped in p, which is closed at the end of this method.
            writer.WriteStartElement("p");
          }

          if (parDef != null && !parDef.IsBlankMandatory)
          {
            //Enter new List:
            if (parDef.ParListMode != ParagraphDefinition.ListMode.None)
            {
              // _currentBulletNumbering tracks the list element open in the writer; None means no
              // ol or ul is open.
              if (_currentBulletNumbering == ParagraphDefinition.ListMode.None)
              {
                //Start new list
                _currentBulletNumbering = parDef.ParListMode;
                _bulletNumberingRunning = true;
                _currentParDefId = parDef.Id;
                bool isNumbering;
                // GetNumberFormatHTML reports whether the mode is numbered, choosing ol over ul,
                // and returns the value for the type attribute.
                string htmlNumerting = Helper.GetNumberFormatHTML(parDef.ParListMode, out isNumbering);
                if (isNumbering)
                {
                  writer.WriteStartElement("ol");
                }
                else
                {
                  writer.WriteStartElement("ul");
                }
                writer.WriteAttributeString("type",htmlNumerting);
                // Throws when parDef.Id was not among doc.ParagraphDefinitions; the exception is
                // caught and logged by this method's handler.
                writer.WriteAttributeString("style", _styleToCss[parDef.Id]);
              }
              else if (parDef.ParListMode != _currentBulletNumbering ||
                       parDef.Id != _currentParDefId)
              {
                writer.WriteEndElement();
                //Start new list
                _currentBulletNumbering = parDef.ParListMode;
                _bulletNumberingRunning = true;
                _currentParDefId = parDef.Id;
                bool isNumbering;
                string htmlNumerting = Helper.GetNumberFormatHTML(parDef.ParListMode, out isNumbering);
                if (isNumbering)
                {
                  writer.WriteStartElement("ol");
                }
                else
                {
                  writer.WriteStartElement("ul");
                }
                writer.WriteAttributeString("type",htmlNumerting);
                writer.WriteAttributeString("style", _styleToCss[parDef.Id]);
              }
            }
            else //Exit the list
            {
              _bulletNumberingRunning = false;
              if (_currentBulletNumbering != ParagraphDefinition.ListMode.None)
              {
                _currentBulletNumbering = ParagraphDefinition.ListMode.None;
                writer.WriteEndElement();
              }
            }

            if (!parInsideList)
            {
              string paragraphBorderStyle=string.Empty;
              if (paragraph.Border!=null && paragraph.Border.StyleType>0)
              {
                string borderStyle = GetBorderStyle(paragraph.Border.StyleType);
                paragraphBorderStyle += DefineBorder(paragraph.Border.TopBorderWidth, "top",
                                           borderStyle, Color.Red, "1");
                paragraphBorderStyle += DefineBorder(paragraph.Border.LeftBorderWidth, "left",
                                           borderStyle, Color.Red, "4");
                paragraphBorderStyle += DefineBorder(paragraph.Border.BottomBorderWidth, "bottom",
                                           borderStyle, Color.Red, "1");
                paragraphBorderStyle += DefineBorder(paragraph.Border.RightBorderWidth, "right",
                                           borderStyle, Color.Red, "4");
              }
              // The style lookup is guarded here, so a paragraph whose definition has no entry
              // simply gets no style attribute.
              if (_styleToCss.ContainsKey(parDef.Id))
              {
                writer.WriteAttributeString("style", _styleToCss[parDef.Id]+paragraphBorderStyle);
              }
            }
          }//end of if(paragraph isblankmandatory)
          // Each paragraph in a running list becomes one li.
          if (_bulletNumberingRunning)
          {
            writer.WriteStartElement("li");
          }
          //AddElementContent for paragraph elements
          Element prevElement1 = null;
          // Child elements get their own previous-element chain starting at null, separate from
          // the document-level one.
          foreach (Element element in paragraph.Elements)
          {
            AddElementContent(element, writer, prevElement1);
            prevElement1 = element;
          }
          if (_bulletNumberingRunning)
          {
            writer.WriteEndElement();//end of <li>
          }
          if (!parInsideList)
          {
            writer.WriteEndElement();//end of <p>
          }
        }
        else if (parDef.Hidden)
        {
          // Nothing is rendered for a hidden paragraph, and its fields are removed from the
          // template's field list.
          RemoveInfoPathFields(paragraph);
        }
      }
      catch (Exception ex)
      {
        Log.WriteLine(LogLevel.ERROR, _LogName, 
          String.Format(@"Failed to write xml AddParagraph form Id '{0}' form name '{1}' ",
                        _infoPathFormTemplate.FormID, _infoPathFormTemplate.FormName, ex));
      }
    }
    /// <summary>
    /// Add a run to the output xml. a run is a field with a font. the font
    /// has been broken into different css information.
    /// </summary>
    /// <param name="run">An element to add</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddRunContent(Run run, NoteXmlWriter writer)
    {
      if (!run.HasContent())
        return;
      writer.WriteStartElement("font");
      if (run.Font != null)
      {
        if (run.Font.Face != null)
        {
          writer.WriteAttributeString("face", run.Font.Face.Name);
        }else
        {
          writer.WriteAttributeString("face", "Calibri");
        }
        string style = string.Empty;
        // Points to pixels at 4/3, e.g. 12 points gives 16px.
        style += "font-size:" + (run.Font.Points * 4 / 3).ToString() + "px;";
        if (run.Font.Embossed)
        {
          style += "text-shadow:gray 3px 3px 1px; ";
        }
        if (run.Font.Shadowed)
        {
          style += "text-shadow:#505050 2px 2px 1px; ";
        }
        if (run.Font.Strikeout)
        {
          style += "text-decoration:line-through; ";
        }
        if (run.Font.SubScript)
        {
          style += "vertical-align:sub; ";
        }
        if (run.Font.SuperScript)
        {
          style += "vertical-align:super; ";
        }
        if (run.Font.Color != Color.Transparent)
        {
          style += "color: " + run.Font.Color.ToArgb().ToString("X8").Substring(2) + "; ";
        }
        if (run.Font.BackColor != Color.Transparent)
        {
          style += "background-color:" + run.Font.BackColor.ToArgb().ToString("X8").Substring(2) + "; ";
        }
        writer.WriteAttributeString("style", style);

        // b, u and i open in this order and each closes with one end tag below, so the number
        // closed matches the number opened.
        if (run.Font.Bold)
        {
          writer.WriteStartElement("b");
        }

        if (run.Font.Underline)
        {
          writer.WriteStartElement("u");
        }
        if (run.Font.Italic)
        {
          writer.WriteStartElement("i");
        }
      }
      else
      {
        // With no font only the face is set and no style attribute is written.
        writer.WriteAttributeString("face", "Calibri");
      }
      //now write the string.
      if (run.Text != null)
      {
        string txt = Regex.Replace(run.Text, @"((?<=^\s*)\s)|(\s(?=\s*$))", "&nbsp;");
        writer.WriteValue(XmlUtils.GetValidXmlString(run.Text, " "));
      }
      //if the run has an image - write the image reference to it. 
      if (run.Image != null)
      {
        AddImage(run.Image, writer);
      }
      //close the format tags
      if (run.Font != null)
      {
        // Tested on the same flags as above, so exactly the opened elements are closed.
        if (run.Font.Bold)
        {
          writer.WriteEndElement();
        }

        if (run.Font.Underline)
        {
          writer.WriteEndElement();
        }
        if (run.Font.Italic)
        {
          writer.WriteEndElement();
        }
      }
      writer.WriteEndElement();//end of font element.
      // The line break goes after the font element, so it carries no styling.
      if (run.HasLineFeed)
      {
        writer.WriteStartElement("br");
        writer.WriteEndElement();
      }
    }
    /// <summary>
    /// Generate a Hyperlink
    /// </summary>
    /// <param name="link">The link object that has the reference for the open/na disk file</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddLinkContent(Link link, NoteXmlWriter writer)
    {
      if (!link.HasContent())
      {
        return;
      }
      string uri = Link.GetValidUri(link.Url);
      // A URL that yields no valid URI renders the link's content without an anchor.
      if (string.IsNullOrEmpty(uri))
      {
        foreach (Element element in link.Elements)
        {
          // The link itself is passed as the previous element to each child.
          AddElementContent(element, writer,link);
        }
      }else
      {
        writer.WriteStartElement("a");
        writer.WriteAttributeString("href", uri);
        foreach (Element element in link.Elements)
        {
          AddElementContent(element, writer, link);
        }
        writer.WriteEndElement();
      }
    }
    /// <summary>
    /// Generate Table
    /// </summary>
    /// <param name="table">An element to add</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddTable(Table table, NoteXmlWriter writer)
    {
      //Table is hidden if its first row is hidden.
      if (DocumentUtils.IsTableHidden(table))
      {
        // A hidden table writes nothing, and the fields inside it are removed from the template.
        RemoveInfoPathFields(table);
        return;
      }
      //need to process cells merging before add content to the document
      DocumentUtils.ProcessCellsMerging(table);

      writer.WriteStartElement("table");
      if (table.TableAlignment != Table.Alignment.None)
      {
        writer.WriteAttributeString("align", table.TableAlignment.ToString().ToLower());
      }

      string style = string.Empty;
      // A table border is drawn only when the color is not transparent and the style is nonzero.
      if ((table.BorderColor != Color.Transparent) && (table.BorderStyle != 0))
      {
        string border = GetBorderStyle(table.BorderStyle);
        style += DefineBorder(table.BorderWidthTop, "top", border, table.BorderColor);
        style += DefineBorder(table.BorderWidthButtom, "bottom", border, table.BorderColor);
        style += DefineBorder(table.BorderWidthLeft, "left", border, table.BorderColor);
        style += DefineBorder(table.BorderWidthRight, "right", border, table.BorderColor);
      }
      if (table.BackgroundColor != Color.Transparent)
      {
        style += "background-color:" + table.BackgroundColor.ToArgb().ToString("X8").Substring(2) + "; ";
      }
      writer.WriteAttributeString("style", style);
      int rowIndex = 0;
      foreach (Row row in table.Rows)
      {
        AddRow(table, row, rowIndex++, writer);
      }
      writer.WriteEndElement();//end of table
    }
    /// <summary>
    /// Generate Table row
    /// </summary>
    /// <param name="parentTable">The parent table</param>
    /// <param name="row">The row that need to be generate</param>
    /// <param name="rowIndex">The row index</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddRow(Table parentTable, Row row, int rowIndex, NoteXmlWriter writer)
    {
      if (DocumentUtils.IsTableRowHidden(row))
      {
        RemoveInfoPathFields(row);
        return;
      }
      writer.WriteStartElement("tr");
      if (parentTable.MinRowHeight != 0)
      {
        writer.WriteAttributeString("height", ImageSizeConvertor.TwipsToPixel(parentTable.MinRowHeight).ToString());
      }

      int colIndex = 0;
      foreach (Cell cell in row.Cells)
      {
        AddCell(parentTable, cell, rowIndex, colIndex++, writer);
      }
      writer.WriteEndElement();//end of tr tag.
    }
    /// <summary>
    /// Generate Table Cell
    /// </summary>
    /// <param name="parentTable">The parent table</param>
    /// <param name="cell">The cell to add</param>
    /// <param name="rowIndex">The row idex of the cell</param>
    /// <param name="colIndex">the colomn idex of the cell</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddCell(Table parentTable, Cell cell, int rowIndex, int colIndex, NoteXmlWriter writer)
    {
      // A null cell or a GridSpan of -1 writes no td.
      if (cell == null || cell.GridSpan == -1)
      {
        return;
      }
      writer.WriteStartElement("td");
      if (cell.Width != 0)
      {
        // Width may be negative; its magnitude in twips is converted to pixels.
        writer.WriteAttributeString("width", ImageSizeConvertor.TwipsToPixel(Math.Abs(cell.Width)).ToString());
      }
      if (cell.VAlignment != Table.VAlignment.None)
      {
        writer.WriteAttributeString("valign", cell.VAlignment.ToString().ToLower());
      }
      string embossExtrude = "";
      // Emboss wins over extrude when both are set.
      if (parentTable.BorderEmboss)
      {
        embossExtrude = "ridge";
      }
      else if (parentTable.BorderExtrude)
      {
        embossExtrude = "groove";
      }
      string style = string.Empty;
      if (string.IsNullOrEmpty(embossExtrude))
      {
        // With a table border style set, outer cell edges are left to the table border: top of the
        // first row, bottom of the last, left of the first column, right of the last. With style 0
        // every cell edge is drawn.
        if ((rowIndex != 0) || (parentTable.BorderStyle == 0))
        {
          style += DefineBorder(cell.TopBorderWidth, "top", parentTable.BorderColor);
        }
        if ((rowIndex != (parentTable.RowsCount - 1)) || (parentTable.BorderStyle == 0))
        {
          style += DefineBorder(cell.BottomBorderWidth, "bottom", parentTable.BorderColor);
        }
        if ((colIndex != 0) || (parentTable.BorderStyle == 0))
        {
          style += DefineBorder(cell.LeftBorderWidth, "left", parentTable.BorderColor);
        }
        if ((colIndex != (parentTable.ColumnsCount - 1)) || (parentTable.BorderStyle == 0))
        {
          style += DefineBorder(cell.RightBorderWidth, "right", parentTable.BorderColor);
        }
      }
      else
      {
        if ((rowIndex != 0) || (parentTable.BorderStyle == 0))
        {
          style += DefineBorder(cell.TopBorderWidth, "top", embossExtrude, parentTable.BorderColor);
        }
        if ((rowIndex != (parentTable.RowsCount - 1)) || (parentTable.BorderStyle == 0))
        {
          style += DefineBorder(cell.BottomBorderWidth, "bottom", embossExtrude, parentTable.BorderColor);
        }
        if ((colIndex != 0) || (parentTable.BorderStyle == 0))
        {
          style += DefineBorder(cell.LeftBorderWidth, "left", embossExtrude, parentTable.BorderColor);
        }
        if ((colIndex != (parentTable.ColumnsCount - 1)) || (parentTable.BorderStyle == 0))
        {
          style += DefineBorder(cell.RightBorderWidth, "right", embossExtrude, parentTable.BorderColor);
        }
      }
      if (cell.Background != Color.Transparent)
      {
        style += "background-color:" + cell.Background.ToArgb().ToString("X8").Substring(2) + "; ";
      }
      // Half of the table spacing goes on each side. VSpacing 100 gives 50 twips top and bottom
      // before pixel conversion; odd values round down.
      style += DefineCellMargin("top", parentTable.VSpacing / 2, "dxa");
      style += DefineCellMargin("left", parentTable.HSpacing / 2, "dxa");
      style += DefineCellMargin("bottom", parentTable.VSpacing / 2, "dxa");
      style += DefineCellMargin("right", parentTable.HSpacing / 2, "dxa");
      writer.WriteAttributeString("style", style);
      // VMerge text is written unchanged as rowspan.
      if (!String.IsNullOrEmpty(cell.VMerge))
      {
        writer.WriteAttributeString("rowspan", cell.VMerge);
      }
      if (cell.GridSpan > 1)
      {
        writer.WriteAttributeString("colspan", cell.GridSpan.ToString());
      }
      DocumentUtils.ValidateTableCell(cell);
      Element prevElement = null;
      foreach (Element element in cell.Elements)
      {
        AddElementContent(element, writer,prevElement);
        prevElement = element;
      }
      writer.WriteEndElement();//end of the td tag.
    }
    /// <summary>
    /// Generate a button.
    /// </summary>
    /// <param name="button">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddButton(InfoPathField button, NoteXmlWriter writer)
    {
      string style = GetFontStyleInformation(button.Font);
      // Width and height are written without a unit, and only when Width is nonzero.
      if (button.Width != 0)
      {
        style += string.Format("width:{0};height:{1};", button.Width, button.Height);
      }
      writer.WriteStartElement("input");
      writer.WriteAttributeString("class", "langFont");

      // The button caption is the field name.
      writer.WriteAttributeString("value", button.Name);
      writer.WriteAttributeString("type", "button");
      writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "Button");
      AddControlId(writer);
      writer.WriteAttributeString("style", style);
      writer.WriteEndElement();//end of input tag
    }
    /// <summary>
    /// Add image to the output
    /// </summary>
    /// <param name="image">The image element</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddImage(Image image, NoteXmlWriter writer)
    {
      writer.WriteStartElement("img");
      writer.WriteAttributeString("style", string.Format("width:{0};height:{1}",
              ImageSizeConvertor.EmuToPixel((int)image.Width),
              ImageSizeConvertor.EmuToPixel((int)image.Height)));
      string src = Path.GetFileName(image.FilePath);
      string sourcePath = image.FilePath;
      string extension = Path.GetExtension(src).ToLower();
      if (extension != ".jpeg" && extension != ".jpg" &&
          extension != ".gif" && extension != ".png")
      {
        // Only formats other than JPEG, GIF and PNG are converted. The file is loaded before the
        // try, so a file that cannot be read as an image throws to the caller's handler.
        System.Drawing.Image bitmap = System.Drawing.Image.FromFile(image.FilePath);
        bool convertionSucceed = false;
        try
        {
          Log.WriteLine(LogLevel.INFO, _LogName,
                        "Converting image format to support in form service.");
          string newFilePath = Path.Combine(Path.GetDirectoryName(image.FilePath),
                                            string.Format("{0}.jpeg",
                                                          Path.
                                                              GetFileNameWithoutExtension(
                                                              image.FilePath)));
          // Converting "scan.bmp" writes "scan.jpeg" beside it, or "scan1.jpeg" if that name is
          // taken.
          newFilePath = GetUniqueFileName(newFilePath);
          bitmap.Save(newFilePath, ImageFormat.Jpeg);
          src = Path.GetFileName(newFilePath);
          sourcePath = newFilePath;
          extension = ".jpeg";
          convertionSucceed = true;
        }
        catch
        {
          Log.WriteLine(LogLevel.INFO, _LogName, "Fail to convert image format.");
        }
        finally
        {
          // The bitmap keeps the source file open, so it is disposed whether or not the save
          // succeeded.
          bitmap.Dispose();
        }
        if (convertionSucceed)
        {
          Log.WriteLine(LogLevel.INFO, _LogName, "Succeed to convert image format.");
        }
        else
        {
          Log.WriteLine(LogLevel.INFO, _LogName,
                        "Form server cannot display such type of images.");
        }
      }
      //Form Server support JPEG (the file ext is JPG) and GIF (. GIF).
      if (extension == ".jpeg")
      {
        // The src uses ".jpg" while sourcePath keeps the ".jpeg" name. The copy below stores the
        // file in the temp folder under the src name, so reference and file agree there.
        src = Path.ChangeExtension(src, ".jpg");
      }
      writer.WriteAttributeString("src", src);

      writer.WriteEndElement();//end of img tag

      try
      {
        // The name is recorded before the copy, so it stays in DesignPictures even if the copy
        // throws. File.Copy does not overwrite: when two images share a name the first copy stays
        // and the later error is ignored.
        _infoPathFormTemplate.DesignPictures.Add(src);
        // _tempPath is the folder the view file is written to, set by Generate(path, filename).
        File.Copy(sourcePath,Path.Combine(_tempPath,src));
      }
      catch(FileNotFoundException)
      {}
      catch (Exception)
      {}
    }
    /// <summary>
    /// Generate a timezone
    /// </summary>
    /// <param name="timeZone">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddTimeZone(InfoPathField timeZone,NoteXmlWriter writer)
    {
      Dictionary<string, string> timeZones = InfoPathField.GetAllTimeZones();
      // Without a time zone list nothing is written for the field.
      if (timeZones == null)
      {
        return;
      }
      writer.WriteStartElement("select");
      writer.WriteAttributeString("class", "xdComboBox xdBehavior_Select");
      writer.WriteAttributeString("size", "1");
      writer.WriteAttributeString("binding", "http://schemas.microsoft.com/office/infopath/2003", "my:" + timeZone.Name);
      writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "dropdown");
      AddControlId(writer);
      writer.WriteAttributeString("boundProp", "http://schemas.microsoft.com/office/infopath/2003", "value");
      string style = string.Empty;
      style += GetDefaultFormulaInformation(timeZone, writer);
      writer.WriteAttributeString("style", style);
      if (timeZone.IsReadOnlyField)
      {
        DisableKeyword(timeZone, writer);
      }
      writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
      writer.WriteAttributeString("name", "value");
      writer.WriteStartElement("xsl", "value-of", XslSchemaUri);
      writer.WriteAttributeString("select", "my:" + timeZone.Name);
      writer.WriteEndElement();//end of value-of
      writer.WriteEndElement();//end of attribute
      foreach (KeyValuePair<string, string> element in timeZones)
      {
        //Add options
        writer.WriteStartElement("option");
        // Keys are the stored values; the dictionary values are the texts shown.
        writer.WriteAttributeString("value", element.Key);
        writer.WriteStartElement("xsl", "if", XslSchemaUri);
        writer.WriteAttributeString("test", "my:" + timeZone.Name + "=\"" + element.Key + "\"");
        writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
        writer.WriteAttributeString("name", "selected");
        writer.WriteValue("selected");
        writer.WriteEndElement();//end of attribute
        writer.WriteEndElement();//end of if
        writer.WriteValue(element.Value);
        writer.WriteEndElement();//end option 
      }
      writer.WriteEndElement();//end select
    }
    /// <summary>
    /// Generate layout. all the information on the layout is definited by the
    /// layout object that is stored as part from the Paragraph that reference to
    /// the layout.
    /// </summary>
    /// <param name="layout">The layout to render</param>
    /// <param name="writer">Used to generate the content</param>
    /// <param name="previousElement">The previosElement</param>
    private void AddLayout(Layout layout,NoteXmlWriter writer,Element previousElement)
    {
      InitLayout(layout,writer);
      // Kept in pixels so paragraphs inside the layout can subtract it and sit relative to the
      // layout div.
      _layoutLeftPosition = ImageSizeConvertor.TwipsToPixel(layout.Left);
      foreach (Element element in layout.Elements)
      {
        if (element is Paragraph)
        {
          AddLayoutParagraph((Paragraph)element,writer,previousElement);
        }
      }
      // Closes the div opened by InitLayout.
      writer.WriteEndElement();
      //Here we need to add div that is not Infopath related.
      //That moves the controls why are staticly positioned.
      string style = string.Format("position:static;height:{0};",ImageSizeConvertor.TwipsToPixel(Convert.ToInt32(layout.Height*1.25)));
      writer.WriteStartElement("div");
      writer.WriteAttributeString("style",style);
      writer.WriteEndElement();
      writer.WriteStartElement("div");
      writer.WriteAttributeString("clear","both");
      writer.WriteEndElement();
    }
    /// <summary>
    /// Add Paragraph to the layout element.
    /// </summary>
    /// <param name="par">The paragraph to add</param>
    /// <param name="writer">Used to generate the content</param>
    /// <param name="previousElement">The previous element</param>
    private void AddLayoutParagraph(Paragraph par, NoteXmlWriter writer, Element previousElement)
    {
      // Only paragraphs carrying their own layout object are placed; others in the layout are
      // skipped.
      if (par.LayoutObject==null)
        return;
      Layout layout = par.LayoutObject;
      uint left = ImageSizeConvertor.TwipsToPixel(layout.Left);
      uint top = ImageSizeConvertor.TwipsToPixel(layout.Top);
      uint width = ImageSizeConvertor.TwipsToPixel(layout.Width);
      uint height = ImageSizeConvertor.TwipsToPixel(Convert.ToInt32(layout.Height*1.25));
      // Turns the absolute left into an offset from the enclosing layout's left edge; both values
      // are pixels.
      left = left - _layoutLeftPosition;
      writer.WriteStartElement("div");
      string style = string.Format("position:absolute;left:{0};top:{1};width:{2};height:{3};", left, top, width, height);
      style += string.Format("background-color:{0};", layout.BackgroundColor.ToArgb().ToString("X8").Substring(2));
      if (layout.BorderColor != Color.Transparent)
      {
        style += string.Format("border-color:{0};border-width:{1};", layout.BorderColor.ToArgb().ToString("X8").Substring(2), "1px");
      }
      writer.WriteAttributeString("style", style);
      AddParagraphContent(par, writer, previousElement);
      writer.WriteEndElement();//end of div
    }
    /// <summary>
    /// Translate a paragraph definition into a css style and keep it
    /// by the paragraph definition Id.
    /// </summary>
    /// <param name="parDef">The paragraph definition</param>
    private void AddStyleDefinition(ParagraphDefinition parDef)
    {
      const double pageWidth = 11952.000000000002;
      int left;
      // A Percent of 0 or above 100 means the twips offset is used; otherwise the margin is a
      // share of pageWidth.
      if (parDef.MarginLeft.Percent == 0 || parDef.MarginLeft.Percent > 100)
      {
        left = parDef.MarginLeft.OffsetTwips;
      }
      else
      {
        // Percent 25 gives 11952 * 75 / 100 = 8964 twips.
        left = (int)(pageWidth * (100 - parDef.MarginLeft.Percent) / 100d);
      }
      int right;
      if (parDef.MarginRight.Percent == 0 || parDef.MarginRight.Percent > 100)
      {
        if (parDef.MarginRight.OffsetTwips > 0)
        {
          // A positive right offset is measured from the far edge: offset 1000 gives 11952 - 1000
          // = 10952.
          right = 11952 - parDef.MarginRight.OffsetTwips;
        }
        else
        {
          right = parDef.MarginRight.OffsetTwips;
        }
      }
      else
      {
        right = (int)(pageWidth * (100 - parDef.MarginRight.Percent) / 100d);
      }
      int indent;
      if (parDef.MarginFirst.Percent == 0 || parDef.MarginFirst.Percent > 100)
      {
        indent = parDef.MarginFirst.OffsetTwips;
      }
      else
      {
        // Unlike the margins, the indent uses the percent directly: 10 gives 1195 twips after
        // truncating 1195.2.
        indent = (int)(pageWidth * parDef.MarginFirst.Percent / 100d);
      }
      left = (int)ImageSizeConvertor.TwipsToPixel(left);
      right = (int)ImageSizeConvertor.TwipsToPixel(right);
      indent = (int)ImageSizeConvertor.TwipsToPixel(indent);
      // Plain assignment, so a later definition with the same Id replaces the earlier style
      // instead of adding to it.
      _styleToCss[parDef.Id] = "position:static; left:" + left + ";";
      _styleToCss[parDef.Id] += "right: " + right + ";";
      _styleToCss[parDef.Id] += "text-indent:" + indent + ";";
      if (parDef.ParListMode != ParagraphDefinition.ListMode.None && parDef.ParNumberingSymbol != null)
      {
        // The numbering symbol size is doubled, e.g. 10 becomes 20.
        _styleToCss[parDef.Id] += "font-size:" + (parDef.ParNumberingSymbol.FontSize * 2) + ";";
        _styleToCss[parDef.Id] += "font-color:" +
          parDef.ParNumberingSymbol.color.ToArgb().ToString("X8").Substring(2) + ";";
      }
      // text-align takes the lowercase enum name, so enum names must match CSS keywords to take
      // effect.
      _styleToCss[parDef.Id] += "text-align:" + parDef.ParJustification.ToString().ToLower() + ";";
    }
    /// <summary>
    /// Write a unique control id for the current control.
    /// </summary>
    /// <param name="writer">Used to generate the content</param>
    private void AddControlId(NoteXmlWriter writer)
    {
      // The counter is incremented before use, so the first id is "CTRL1". Ids are unique only
      // within one generator.
      writer.WriteAttributeString("CtrlId", "http://schemas.microsoft.com/office/infopath/2003",
                                  "CTRL" + (++_ctrlIndex));
    }
    /// <summary>
    /// Character positions are relative to the layout boundary.
    /// when adding paragraph to a Layout(div element) we need to know
    /// what is the start position this is done here
    /// </summary>
    /// <param name="layout">Layout Element</param>
    /// <param name="writer">used to write the element</param>
    private static void InitLayout(Layout layout,NoteXmlWriter writer)
    {
      uint left = ImageSizeConvertor.TwipsToPixel(0);
      // Opens a relatively positioned div that AddLayout must close; the absolutely positioned
      // paragraphs are placed relative to it.
      writer.WriteStartElement("div");
      string style = string.Format(
        "width:{0}pt;height:{1}pt;",
        ImageSizeConvertor.TwipsToPixel(layout.Width)/20,
        ImageSizeConvertor.TwipsToPixel(layout.Height)/20);
      style += string.Format("position:relative;left:{0};top:{1};", 0, left);
      if (layout.BorderColor != Color.Transparent)
      {
        style += string.Format("border-color:{0};border-width:{1};", layout.BorderColor.ToArgb().ToString("X8").Substring(2), "1pt");
      }
      writer.WriteAttributeString("style", style);
      
    }
    /// <summary>
    /// Process repeating sections.
    /// </summary>
    /// <param name="writer">Used to generate the content</param>
    private void HandleRepeatingSections(NoteXmlWriter writer)
    {
      if (_fieldsWithMultiValues.Count == 0)
        return;
      foreach (InfoPathField ipField in _fieldsWithMultiValues)
      {
        // A failure in one section is logged and the loop moves on to the next field.
        try
        {
          if (ipField.IPFieldType==InfoPathFieldType.PeoplePicker)
            return;
          writer.WriteStartElement("xsl", "template", XslSchemaUri);
          writer.WriteAttributeString("match", "my:" + ipField.Group.RptSectionName);
          // The mode is the part of GroupName from its last '_', e.g. "_4" for "Group4_4". It
          // matches the mode given to xsl:apply-templates when the repeating section was
          // initialized, so changing either naming scheme breaks the pairing.
          writer.WriteAttributeString("mode", ipField.Group.GroupName.Substring(ipField.Group.GroupName.LastIndexOf('_')));
          if (ipField.UseHiddenSection)
          {
            // The xsl:if is closed after the section div under the same UseHiddenSection check, so
            // the tags stay balanced.
            writer.WriteStartElement("xsl","if",XslSchemaUri);
            writer.WriteAttributeString("test","not((.))");
          }
          writer.WriteStartElement("div");
          writer.WriteAttributeString("class", "xdRepeatingSection xdRepeating");
          writer.WriteAttributeString("style", "width: " + ipField.Width + "; margin: 1px;");
          writer.WriteAttributeString("align", "left");
          AddControlId(writer);
          writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "RepeatingSection");
          writer.WriteStartElement("div");
          // The field is rendered with HandleInfoPathField, not AddInfoPathField, so it does not
          // open another section inside its own.
          HandleInfoPathField(ipField, writer);
          writer.WriteEndElement();//end of div
          writer.WriteEndElement();//end of class div
          if(ipField.UseHiddenSection)
          {
            writer.WriteEndElement();
          }
          writer.WriteEndElement();//end of xsl:template tag
        }
        catch (Exception ex)
        {
          Log.WriteLine(LogLevel.ERROR, _LogName, 
            String.Format(@"Failed to handle repeating section Form Id '{0}' Form Name '{1}' ", 
            _infoPathFormTemplate.FormID, _infoPathFormTemplate.FormName, ex));
        }
      }
    }
    /// <summary>
    /// Add repeatingSection metadata into the formTemplate. This is done in the following way:
    /// 1. Create a new group object and add it to the field object if needed.
    /// 2. Create a variable and initial it with the field object.
    /// 3. Create a div tag with a style section tag inside. this is the way
    ///    to make the repeating section.
    /// </summary>
    /// <param name="element">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddRepeatingSectionInitialization(InfoPathField element,NoteXmlWriter writer)
    {
      try
      {
        string fieldName = GetFieldKey(element.Name);
        InfoPathField field;
        // The field is looked up by its name first and, failing that, through the ModifiedFields
        // mapping.
        _infoPathFormTemplate.InfoPathFields.TryGetValue(element.Name, out field);
        string key = element.Name;
        if (field == null)
        {
          _infoPathFormTemplate.ModifiedFields.TryGetValue(element.Name, out key);
          if (!string.IsNullOrEmpty(key))
          {
            _infoPathFormTemplate.InfoPathFields.TryGetValue(key, out field);
          }    
        }
        if (field != null)
        {
          // The increment happens before the second read of _groupIndex in the same expression.
          // With the counter at 3 this gives "Group4_4". The mode "_4" written below and the mode
          // later taken from the text after the last '_' must agree.
          _infoPathFormTemplate.InfoPathFields[fieldName].Group.GroupName = "Group" + (++_groupIndex)+"_"+_groupIndex;
          _infoPathFormTemplate.InfoPathFields[fieldName].Group.GroupSchemaName = "Group" + _groupIndex;
          _infoPathFormTemplate.InfoPathFields[fieldName].Group.RptSectionName = "Repeat" + element.Name;
          _infoPathFormTemplate.InfoPathFields[fieldName].AllowMultiValue = true;
          writer.WriteStartElement("div");
          writer.WriteStartElement("xsl", "apply-templates", XslSchemaUri);
          // For example "my:Group4/my:RepeatAmount" with mode "_4".
          writer.WriteAttributeString("select", string.Format("my:{0}/my:{1}", 
            _infoPathFormTemplate.InfoPathFields[fieldName].Group.GroupSchemaName,
            _infoPathFormTemplate.InfoPathFields[fieldName].Group.RptSectionName));
          writer.WriteAttributeString("mode", string.Format("_{0}",_groupIndex));
          writer.WriteEndElement();
          writer.WriteStartElement("div");
          // The placeholder carries the xCollection::insert action for the group and shows "Insert
          // Item".
          writer.WriteAttributeString("class", "optionalPlaceholder");
          writer.WriteAttributeString("xmlToEdit", "http://schemas.microsoft.com/office/infopath/2003",
                                      _infoPathFormTemplate.InfoPathFields[fieldName].Group.GroupName);
          writer.WriteAttributeString("action", "http://schemas.microsoft.com/office/infopath/2003", "xCollection::insert");
          writer.WriteAttributeString("align", "left");
          writer.WriteAttributeString("style", "width:" + element.Width);
          writer.WriteValue("Insert Item");
          writer.WriteEndElement();//end of div
          writer.WriteEndElement();//end of div
          // Collected so HandleRepeatingSections writes the matching template after the main
          // template.
          _fieldsWithMultiValues.Add(_infoPathFormTemplate.InfoPathFields[fieldName]);
        }
        else
        {
          // When no field is found nothing is written for the element.
          Log.WriteLine(LogLevel.ERROR, typeof (ViewGenerator),
                        "Failed to add repeating section with the elementName {0}",
                        new object[]{element.Name});
        }
      }
      catch (Exception ex)
      {
        Log.WriteLine(LogLevel.ERROR, _LogName, 
          String.Format(@"Failed to add repeating section initialization Element Name {0} FormName {1} Form Id {2}",
                        element.Name, _infoPathFormTemplate.FormName,
                        _infoPathFormTemplate.FormID, ex));
      }
    }
    /// <summary>
    /// Add section metadata into the FormTemplate.xsl
    /// </summary>
    /// <param name="element">The field that needs to be rendered</param>
    /// <param name="writer">Used to generate the content</param>
    private void AddSectionInitialization(InfoPathField element,NoteXmlWriter writer)
    {
      try
      {
        InfoPathField field;
        string fieldKey = GetFieldKey(element.Name);
        _infoPathFormTemplate.InfoPathFields.TryGetValue(fieldKey, out field);
        if (field == null)
        {
          _infoPathFormTemplate.ModifiedFields.TryGetValue(element.Name, out fieldKey);
          if (!string.IsNullOrEmpty(fieldKey))
          {
            _infoPathFormTemplate.InfoPathFields.TryGetValue(fieldKey, out field);    
          }    
        }
        if (field != null)
        {
          // Sections and repeating sections share _groupIndex, so every group name and mode in the
          // stylesheet is distinct across both kinds.
          string groupName = "Group_" + (++_groupIndex);
          _infoPathFormTemplate.InfoPathFields[fieldKey].Group.GroupName = groupName;
          writer.WriteStartElement("div");
          writer.WriteStartElement("xsl", "apply-templates", XslSchemaUri);
          writer.WriteAttributeString("select", string.Format("my:{0}", groupName));
          writer.WriteAttributeString("mode", string.Format("_{0}", _groupIndex));
          writer.WriteEndElement();
          writer.WriteEndElement();
          // Collected so HandleSections writes the matching template after the main template.
          _fieldsWithSection.Add(_infoPathFormTemplate.InfoPathFields[fieldKey]);
        }
        else
        {
          Log.WriteLine(LogLevel.ERROR,typeof (ViewGenerator),
                        "Failed to add section with the elementName {0}",element.Name);
        }
      }
      catch (Exception ex)
      {
        Log.WriteLine(LogLevel.ERROR, _LogName, 
          String.Format(@"Failed to add section initialization. Element Name {0} FormName {1} Form ID {2}",
                        element.Name, _infoPathFormTemplate.FormName,
                        _infoPathFormTemplate.FormID, ex));
      }
    }
    /// <summary>
    /// Handle Sections. we need to add all the xsl template element.
    /// </summary>
    /// <param name="writer">Used to generate the content</param>
    private void HandleSections(NoteXmlWriter writer)
    {
      if (_fieldsWithSection.Count == 0)
        return;
      foreach (InfoPathField ipField in _fieldsWithSection)
      {
        try
        {
          // A cancel ends the remaining sections; Generate still closes the stylesheet.
          if(_psi.StopSignaled)
            return;
          writer.WriteStartElement("xsl", "template", XslSchemaUri);
          writer.WriteAttributeString("match", "my:" + ipField.Group.GroupName);
          // For "Group_5" this gives "_5", the same mode the section's xsl:apply-templates uses.
          writer.WriteAttributeString("mode", ipField.Group.GroupName.Substring(ipField.Group.GroupName.LastIndexOf('_')));
          if (ipField.UseHiddenSection)
          {
            // Closed after the section div under the same UseHiddenSection check.
            writer.WriteStartElement("xsl","if",XslSchemaUri);
            writer.WriteAttributeString("test","not((.))");
          }
          writer.WriteStartElement("div");
          writer.WriteAttributeString("class", "xdSection xdRepeating");
          writer.WriteAttributeString("style", "width: " + ipField.Width + "; margin: 1px;");
          writer.WriteAttributeString("align", "left");
          AddControlId(writer);
          writer.WriteAttributeString("xctname", "http://schemas.microsoft.com/office/infopath/2003", "Section");
          writer.WriteStartElement("div");
          // Rendered directly so the field does not start another section.
          HandleInfoPathField(ipField, writer);
          writer.WriteEndElement();//end of div
          writer.WriteEndElement();//end of class div
          if (ipField.UseHiddenSection)
          {
            writer.WriteEndElement();
          }
          writer.WriteEndElement();//end of xsl:template tag
        }
        catch (Exception ex)
        {
          Log.WriteLine(LogLevel.ERROR, _LogName, 
            String.Format(@"Failed to handle sections for the field. FieldName {0} FormName {1} Form Id {2}",
                            ipField.Name, _infoPathFormTemplate.FormName,
                            _infoPathFormTemplate.FormID, ex));
        }
      }
    }
    /// <summary>
    /// Define a border of a table, row, paragraph, etc.
    /// </summary>
    /// <param name="width">Width of the border</param>
    /// <param name="name">Name of the border(in Css style: TOP, BOTTOMP, LEFT, RIGHT)</param>
    /// <param name="color">Color of the border</param>
    /// <returns>the borderStyle as a string</returns>
    private static string DefineBorder(int width, string name, Color color)
    {
      // Defaults the style to "solid".
      return DefineBorder(width, name, "solid", color);
    }
    /// <summary>
    /// Define a border of a table, row, paragraph, etc.
    /// </summary>
    /// <param name="width">Width of the border</param>
    /// <param name="name">Name of the border(in Css style: TOP, BOTTOMP, LEFT, RIGHT)</param>
    /// <param name="borderStyle">Border style</param>
    /// <param name="color">Color of the border</param>
    /// <returns>the borderStyle as a string</returns>
    private static string DefineBorder(int width, string name, string borderStyle, Color color)
    {
      return DefineBorder(width, name, borderStyle, color, string.Empty);
    }
    /// <summary>
    /// Define a border of a table, row, paragraph, etc.
    /// </summary>
    /// <param name="width">Width of the border</param>
    /// <param name="name">Name of the border(in Css style: TOP, BOTTOMP, LEFT, RIGHT)</param>
    /// <param name="style">Border style</param>
    /// <param name="color">Color of the border</param>
    /// <param name="space">space</param>
    /// <returns><strong>the borderStyle as a string</strong></returns>
    private static string DefineBorder(int width, string name, string style, Color color, string space)
    {
      // Zero width yields an empty string, so no property is emitted for that edge.
      if (width != 0)
      {
        return string.Format("border-{0}: #{1} {2}pt {3};",
                                        name,
                                        color.ToArgb().ToString("X6").Substring(2),
                                        width,
                                        style);
      }
      return string.Empty;
    }
    /// <summary>
    /// Define cell margin property
    /// </summary>
    /// <param name="margin">margin type</param>
    /// <param name="val">margin size</param>
    /// <param name="valType">value type</param>
    /// <returns><strong>the cell margin as a string</strong></returns>
    private static string DefineCellMargin(string margin, int val, string valType)
    {
      // val is in twips; the pixel value is written without a unit.
      return "margin-" + margin + ":" + ImageSizeConvertor.TwipsToPixel(val).ToString() + "; ";
    }
    /// <summary>
    /// Add the attachment field to the end of form
    /// </summary>
    /// <param name="writer">Used to generate the content</param>
    /// <param name="hasAttachment">indicates whether the form has attachment files</param>
    private void CreateAttachment(NoteXmlWriter writer, bool hasAttachment)
    {      
      if (hasAttachment)
      {
        // One attachment field named "tzattachment", 651 by 30, added at the end of the body.
        InfoPathField attachmentField = new InfoPathField("tzattachment", InfoPathFieldType.Attachment, (Font)null);
        attachmentField.Width = 651;
        attachmentField.Height = 30;
        attachmentField.AllowMultiValue = true;

        try
        {
          _infoPathFormTemplate.InfoPathFields[attachmentField.Name] = attachmentField;
        }
        catch (Exception ex)
        {
          
          Log.WriteLine(LogLevel.ERROR, "Field with same name already exist FormName {0} Form ID {1} Attachment Name '{2}'",
            _infoPathFormTemplate.FormName, _infoPathFormTemplate.FormID, attachmentField.Name, ex);
        }
        // AddInfoPathField keeps attachments off the repeating-section path, so this renders one
        // attachment control directly even though AllowMultiValue is set.
        AddInfoPathField(attachmentField, writer);
      }
    }
    /// <summary>
    /// Return the border style, in css format
    /// </summary>
    /// <param name="style">Style, in rtf format</param>
    /// <returns>Style, in html format</returns>
    private static string GetBorderStyle(int style)
    {
      switch (style)
      {
        case 0:
          {
            return "none";
          }
        case 1:
          {
            return "single";
          }
        case 2:
          {
            return "double";
          }
        case 3:
          {
            return "inset";
          }
        case 4:
          {
            return "outset";
          }
        case 5:
          {
            return "ridge";
          }
        case 6:
          {
            return "groove";
          }
        case 7:
          {
            return "dotted";
          }
        case 8:
          {
            return "dashed";
          }
        // Codes 1, 9, 10 and any unknown code all map to "single".
        case 9:
          {
            return "single";
          }
        case 10:
          {
            return "single";
          }
        default:
          {
            return "single";
          }
      }
    }
    /// <summary>
    ///Create all the default styles for the view. we need too new a controlStyle 
    ///element for the extrenal css that contain all the "xd" related style.
    ///In addition we need the languageStyle that define the fonts for the form.
    ///Lastly the themeStyle element (same as from InfoPath default file)
    /// </summary>
    /// <param name="writer">used to write the element</param>
    private static void CreateControlStyle(NoteXmlWriter writer)
    {
      // Each style block is tagged by a marker attribute naming its role: table rules, control
      // styles, language fonts and theme.
      StringBuilder cssData = new StringBuilder();
      writer.WriteStartElement("style");
      writer.WriteAttributeString("tableEditor", "TableStyleRulesID");
      cssData.Append(@"TABLE.xdLayout TD { 
BORDER-BOTTOM: medium none; BORDER-LEFT: medium none; BORDER-TOP: medium none; BORDER-RIGHT: medium none
}
TABLE {
BEHAVIOR: url (#default#urn::tables/NDTable)
}
TABLE.msoUcTable TD {
BORDER-BOTTOM: 1pt solid; BORDER-LEFT: 1pt solid; BORDER-TOP: 1pt solid; BORDER-RIGHT: 1pt solid
}");
      writer.WriteString(cssData.ToString());

      writer.WriteEndElement();

      writer.WriteStartElement("meta");
      writer.WriteAttributeString("content", "text/html");
      writer.WriteAttributeString("http-equiv", "Content-Type");
      writer.WriteEndElement();
      //Write controleStyle
      writer.WriteStartElement("style");
      writer.WriteAttributeString("controlStyle", "controlStyle");
      writer.WriteString(CONTROLSTYLE);
      writer.WriteEndElement();


      cssData = new StringBuilder();
      writer.WriteStartElement("style");
      writer.WriteAttributeString("languageStyle", "languageStyle");
      cssData.Append(@"BODY {
FONT-SIZE: 10pt; FONT-FAMILY: Verdana}
TABLE {
FONT-SIZE: 10pt; FONT-FAMILY: Verdana
}
SELECT {
FONT-SIZE: 10pt; FONT-FAMILY: Verdana
}
.optionalPlaceholder {PADDING-LEFT: 20px; FONT-WEIGHT: normal; FONT-SIZE: xx-small; BEHAVIOR: url(#default#xOptional); COLOR: #333333; FONT-STYLE: normal; FONT-FAMILY: Verdana; TEXT-DECORATION: none}
.langFont {FONT-FAMILY: Verdana
}
.defaultInDocUI {FONT-SIZE: xx-small; FONT-FAMILY: Verdana
}
.optionalPlaceholder {PADDING-RIGHT: 20px
}");
      writer.WriteString(cssData.ToString());

      writer.WriteEndElement();

      cssData = new StringBuilder();
      writer.WriteStartElement("style");
      writer.WriteAttributeString("themeStyle", "urn:office.microsoft.com:themeBlue");
      cssData.Append(@"BODY {
BACKGROUND-COLOR: white; COLOR: black
}
TABLE {
BORDER-BOTTOM: medium none; BORDER-LEFT: medium none; BORDER-COLLAPSE: collapse; BORDER-TOP: medium none; BORDER-RIGHT: medium none
}
TD {
BORDER-BOTTOM-COLOR: #517dbf; BORDER-TOP-COLOR: #517dbf; BORDER-RIGHT-COLOR: #517dbf; BORDER-LEFT-COLOR: #517dbf
}
TH {
BORDER-BOTTOM-COLOR: #517dbf; BACKGROUND-COLOR: #cbd8eb; BORDER-TOP-COLOR: #517dbf; COLOR: black; BORDER-RIGHT-COLOR: #517dbf; BORDER-LEFT-COLOR: #517dbf
}
.xdTableHeader {
BACKGROUND-COLOR: #ebf0f9; COLOR: black
}
P {
MARGIN-TOP: 0px
}
H1 {
MARGIN-TOP: 0px; MARGIN-BOTTOM: 0px; COLOR: #1e3c7b
}
H2 {
MARGIN-TOP: 0px; MARGIN-BOTTOM: 0px; COLOR: #1e3c7b
}
H3 {
MARGIN-TOP: 0px; MARGIN-BOTTOM: 0px; COLOR: #1e3c7b
}
H4 {
MARGIN-TOP: 0px; MARGIN-BOTTOM: 0px; COLOR: #1e3c7b
}
H5 {
MARGIN-TOP: 0px; MARGIN-BOTTOM: 0px; COLOR: #517dbf
}
H6 {
MARGIN-TOP: 0px; MARGIN-BOTTOM: 0px; COLOR: #ebf0f9
}
.primaryVeryDark {
BACKGROUND-COLOR: #1e3c7b; COLOR: #ebf0f9
}
.primaryDark {
BACKGROUND-COLOR: #517dbf; COLOR: white
}
.primaryMedium {
BACKGROUND-COLOR: #cbd8eb; COLOR: black
}
.primaryLight {
BACKGROUND-COLOR: #ebf0f9; COLOR: black
}
.accentDark {
	BACKGROUND-COLOR: #517dbf; COLOR: white
}
.accentLight {
BACKGROUND-COLOR: #ebf0f9; COLOR: black
}");
      writer.WriteString(cssData.ToString());

      writer.WriteEndElement();
    }
    /// <summary>
    /// Remove keywords from list
    /// </summary>
    /// <param name="e">the Element to process</param>
    private void RemoveInfoPathFields(Element e)
    {
      Paragraph par = e as Paragraph;
      Table tab = e as Table;
      Row row = e as Row;
      Cell cell = e as Cell;
      InfoPathField field = e as InfoPathField;
      // Recurses table to rows to cells to elements, and paragraph to elements. Fields are removed
      // by key; runs, links and other element kinds are not searched.
      if (tab != null)
      {
        foreach (Row r in tab.Rows)
        {
          RemoveInfoPathFields(r);
        }
      }
      else if (row != null)
      {
        foreach (Cell c in row.Cells)
        {
          RemoveInfoPathFields(c);
        }
      }
      else if (cell != null)
      {
        // Cell elements may be null; paragraph elements are iterated without that check.
        if (cell.Elements != null)
        {
          foreach (Element el in cell.Elements)
          {
            RemoveInfoPathFields(el);
          }
        }
      }
      else if (par != null)
      {
        foreach (Element el in par.Elements)
        {
          RemoveInfoPathFields(el);
        }
      }else if (field != null)
      {
        _infoPathFormTemplate.InfoPathFields.Remove(GetFieldKey(field.Name));
      }
    }
    /// <summary>
    /// extridct font information
    /// </summary>
    /// <param name="font">The font to resolve</param>
    /// <returns>The font information in css format</returns>
    private static string GetFontStyleInformation(Font font)
    {
      if(font==null)
        return string.Empty;
      // 9 points gives 12px.
      string style = string.Format("font-size:{0}px;", font.Points * 4 / 3);
      if(font.Bold)
      {
        style += string.Format("font-weight:{0};", "bold");
      }
      if(font.Italic)
      {
        style += string.Format("font-style:{0};", "italic");
      }
      if (font.Color != Color.Transparent)
      {
        style += string.Format("color:#{0};", font.Color.ToArgb().ToString("X8").Substring(2));
      }
      if(font.Underline)
      {
        style += string.Format("text-decoration:{0}", "underline");
      }
      if (font.BackColor != Color.Transparent)
      {
        style += string.Format("background-color:#{0};",
                               font.BackColor.ToArgb().ToString("X8").Substring(2));
      }
      if(font.Face!=null)
      {
        style += string.Format("font-family:{0};", font.Face.Name);
      }
      return style;
    }
    /// <summary>
    /// Handle the defaultFormula/HideIf. A default on will be used if no formula is inculuded
    /// in the control.
    /// Use disable editing for all types where an empty text is false or no boolean field
    /// Use readOnly for all the rest
    /// </summary>
    /// <param name="field">The filed object</param>
    /// <param name="writer">Used to generate the content</param>
    /// <returns>default formulas in css format</returns>
    private string GetDefaultFormulaInformation(InfoPathField field,NoteXmlWriter writer)
    {
      // Writes title and editing attributes onto the element whose start tag is open. Callers must
      // call it after opening the control and before any child node. The returned CSS still has to
      // be written by the caller.
      string style=string.Empty;
      if(field.HasDefaultFormula || field.HasHideIfFormula)
      {
        string title = string.Empty;
        if(field.HasDefaultFormula)
        {
          // Field "Total" with formula "A+B" gives "[Total] <Computed field>", "Formula used:" and
          // "A+B" on separate lines, ending with a line break so a HideIf part can follow.
          title = string.Format(@"[{0}] <Computed field>
Formula used:
{1}
", field.Name, field.DefaultFormula);
        }
        if (field.HasHideIfFormula)
        {
          // When there is only a HideIf formula, the name prefix is added here so the title still
          // starts with "[name] ".
          if (string.IsNullOrEmpty(title))
          {
            title += string.Format("[{0}] ", field.Name);
          }
          title += string.Format(@"<HideIf field>
Formula used:
{0}",field.HideIfFormula);

        }
        // XSLT treats attributes of literal result elements as attribute value templates, so a
        // single brace in the title would start an expression. Doubling each brace keeps it
        // literal: "a{b}" becomes "a{{b}}" here and shows as "a{b}" in the form.
        title = title.Replace("{", "{{");
        title = title.Replace("}", "}}");

        writer.WriteAttributeString("title", title);
        if (field.IsReadOnlyField)
        {
          // For these choice controls read-only is enforced through DisableKeyword, so editing is
          // left enabled here. All other read-only types get disableEditing "yes".
          if (field.IPFieldType == InfoPathFieldType.DropDownListBox ||
              field.IPFieldType == InfoPathFieldType.CheckBox ||
              field.IPFieldType == InfoPathFieldType.RadioButton ||
              field.IPFieldType == InfoPathFieldType.PeoplePicker)
          {
            writer.WriteAttributeString("xd", "disableEditing",
                                        "http://schemas.microsoft.com/office/infopath/2003", "no");
          }
          else
          {
            writer.WriteAttributeString("xd", "disableEditing",
                                        "http://schemas.microsoft.com/office/infopath/2003", "yes");
          }
          // _computedFieldBackground holds bare hex digits such as "F5F5F5", so the '#' is added
          // here.
          style += string.Format("background-color:#{0};", _computedFieldBackground);
        }
        else
        {
          writer.WriteAttributeString("contentEditable", true.ToString());
          style += GetFontStyleInformation(field.Font);
        }
      }
      else
      {
        writer.WriteAttributeString("title", field.Name);
        writer.WriteAttributeString("contentEditable", true.ToString());
        style += GetFontStyleInformation(field.Font);
      }
      return style;
    }
    /// <summary>
    /// disable a Text field
    /// </summary>
    /// <param name="field">the Field to disable</param>
    /// <param name="writer">Used to genrate text</param>
    private static void DisableKeyword(InfoPathField field,NoteXmlWriter writer)
    {
      // Emits an xsl:choose that adds disabled="true" when the test holds. It produces an
      // attribute, so it must run while the control's start tag is open and before any option or
      // other child content.
      writer.WriteStartElement("xsl", "choose", XslSchemaUri);
      writer.WriteStartElement("xsl", "when", XslSchemaUri);
      
      if (field.IPFieldType == InfoPathFieldType.DropDownListBox ||
          field.IPFieldType == InfoPathFieldType.DialogListBox ||
          field.IPFieldType == InfoPathFieldType.TimeZone ||
          field.IPFieldType == InfoPathFieldType.CheckBox)
      {
        // The comparison is against a sentinel value, so the control is disabled whenever the node
        // holds anything else. Radio buttons compare against "1" instead.
        writer.WriteAttributeString("test", string.Format("my:{0} != {1}", field.Name,
                                                          "\"DUMMYVALUE\""));
      }else if(field.IPFieldType ==  InfoPathFieldType.RadioButton)
      {
        writer.WriteAttributeString("test", string.Format("my:{0} != {1}", field.Name,
                                                          "\"1\""));
      }
      writer.WriteStartElement("xsl", "attribute", XslSchemaUri);
      writer.WriteAttributeString("name", "disabled");
      writer.WriteValue("true");
      writer.WriteEndElement();//end of attribute
      writer.WriteEndElement();//end of when conditin
      writer.WriteEndElement();//end of choose
    }
    /// <summary>
    /// Strip the $ sign off the field Name(if exists)
    /// otherwise - it will effect the Xpath
    /// </summary>
    /// <param name="fieldName">The field name to check</param>
    /// <returns>Modified field name(without the $ if exists)</returns>
    private string GetFieldKey(string fieldName)
    {
      // Returns the renamed key from ModifiedFields when one exists, otherwise the name unchanged.
      return _infoPathFormTemplate.ModifiedFields.ContainsKey(fieldName)
        ? _infoPathFormTemplate.ModifiedFields[fieldName] : fieldName;
    }
    /// <summary>
    /// Split DropDownList/ListBox Or checkbox/radioButton keywords
    /// </summary>
    /// <param name="keyword">The keyword string that need to be splitted</param>
    /// <returns>array when [0] is the display value and [1] is the value</returns>
    private static string[] SplitKeyword(string keyword)
    {
      string[] ret = new string[2];
      // Splits at the last '|': "a|b|c" gives ["a|b", "c"].
      if (keyword.Contains("|"))
      {
        int pos = keyword.LastIndexOf('|');
        ret[0] = keyword.Substring(0, pos).Trim(new[] { ' ' });
        ret[1] = keyword.Substring(pos + 1).Trim(new[] { ' ' });
      }
      else
      {
        // ret[1] stays null, which callers treat as "use the display text as the value".
        ret[0] = keyword;
      }
      return ret;
    }
    /// <summary>
    /// Generate a unique file name in dir
    /// </summary>
    /// <param name="fileName">The original file name</param>
    /// <returns>The unique file name</returns>
    private static string GetUniqueFileName(string fileName)
    {
      string dirPath = Path.GetDirectoryName(fileName);
      string extension = Path.GetExtension(fileName);
      // The directory is listed once. After each rename the whole list is checked again: with
      // "scan.jpeg" and "scan1.jpeg" present the result is "scan2.jpeg". Names compare
      // case-insensitively.
      string[] files = Directory.GetFiles(dirPath);
      int counter = 0;
      string titleWithoutExt = Path.GetFileNameWithoutExtension(fileName);
      string title = Path.GetFileName(fileName);
      bool noSimilarity;
      do
      {
        noSimilarity = false;
        foreach (string file in files)
        {
          if (string.Compare(Path.GetFileName(file), Path.GetFileName(title), true) == 0)
          {
            title = titleWithoutExt + (++counter) + extension;
            noSimilarity = true;
            break; //similar file found
          }
          noSimilarity = false;
        }
      } while (noSimilarity);
      return Path.Combine(dirPath, title);
    }
    #endregion
  }
  #endregion Class
}
