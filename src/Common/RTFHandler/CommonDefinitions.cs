using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// InfoPath common constant values
    /// </summary>
    public class CommonDefinitions
    {
        /// <summary>
        /// InfoPath XML Schema Definition namespace uri
        /// </summary>
        public const string XSDURI = "http://www.w3.org/2001/XMLSchema";
        /// <summary>
        /// InfoPath XML namespace uri
        /// </summary>
        public const string XMLNSURI = "http://www.w3.org/2000/xmlns";
        /// <summary>
        /// InfoPath solution definition namespace uri 
        /// </summary>
        public const string XSFSOLUTIONDEFINITIONURI = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";
        /// <summary>
        /// InfoPath extensions namespace uri 
        /// </summary>
        public const string XSF2EXTENSIONSURI = "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions";
        /// <summary>
        /// Microsoft solution XML namespace uri 
        /// </summary>
        public const string MSXSLURI = "urn:schemas-microsoft-com:xslt";
        /// <summary>
        /// InfoPath solution definition namespace uri 
        /// </summary>
        public const string XSFURI = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";
        /// <summary>
        /// InfoPath Utils namespace uri 
        /// </summary>
        public const string XDUTILURI = "http://schemas.microsoft.com/office/infopath/2003/xslt/Util";
        /// <summary>
        /// InfoPath XDocument namespace uri 
        /// </summary>
        public const string XDOCUMENTURI = "http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument";
        /// <summary>
        /// InfoPath Math namespace uri 
        /// </summary>
        public const string XDMATHURI = "http://schemas.microsoft.com/office/infopath/2003/xslt/Math";
        /// <summary>
        /// InfoPath Date namespace uri 
        /// </summary>
        public const string XDDATEURI = "http://schemas.microsoft.com/office/infopath/2003/xslt/Date";
        /// <summary>
        /// InfoPath Extension namespace uri 
        /// </summary>
        public const string XDEXTENSIONURI = "http://schemas.microsoft.com/office/infopath/2003/xslt/extension";
        /// <summary>
        /// InfoPath environment namespace uri
        /// </summary>
        public const string XDENVIRONMENTURI = "http://schemas.microsoft.com/office/infopath/2006/xslt/environment";
        /// <summary>
        /// InfoPath user namespace uri 
        /// </summary>
        public const string XDUSERURI = "http://schemas.microsoft.com/office/infopath/2006/xslt/User";
        /// <summary>
        /// InfoPath MyXsd schema uri 
        /// </summary>
        public const string MyXsdSchemaUri = "http://schemas.microsoft.com/office/infopath/2003/myXSD";
        /// <summary>
        /// InfoPath  namespace uri
        /// </summary>
        public const string INFOPATH2003URI = "http://schemas.microsoft.com/office/infopath/2003";
        /// <summary>
        /// InfoPath xhtml namespace uri
        /// </summary>
        public const string XHTMLURI = "http://www.w3.org/1999/xhtml";
        /// <summary>
        /// InfoPath infopath urn
        /// </summary>
        public const string INFOPATHURN = "urn:schemas-microsoft-com:office:infopath";
        /// <summary>
        /// Later versions of InfoPath XML Schema Instance namespace uri
        /// </summary>
        public const string XSIURI = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// InfoPath XSL transform namespace uri
        /// </summary>
        public const string XSLTRANSFORMURI = "http://www.w3.org/1999/XSL/Transform";
        /// <summary>
        /// InfoPath Excel uri 
        /// </summary>
        public const string EXCELURI = "urn:schemas-microsoft-com:office:excel";
        /// <summary>
        /// InfoPath solution uri 
        /// </summary>
        public const string XDSOLUTIONURI = "http://schemas.microsoft.com/office/infopath/2003/xslt/solution";
        /// <summary>
        /// InfoPath formatting uri 
        /// </summary>
        public const string XDFORMATTINGURI = "http://schemas.microsoft.com/office/infopath/2003/xslt/formatting";
        /// <summary>
        /// InfoPath xImage uri
        /// </summary>
        public const string XDIMAGEURI = "http://schemas.microsoft.com/office/infopath/2003/xslt/xImage";
        /// <summary>
        /// InfoPath signature uri 
        /// </summary>
        public const string SIGURI = "http://www.w3.org/2000/09/xmldsig#";
        /// <summary>
        /// InfoPath signature properties uri
        /// </summary>
        public const string XDSIGNATUREPROPERTIESURI = "http://schemas.microsoft.com/office/infopath/2003/SignatureProperties";
        /// <summary>
        /// InfoPath ipApp uri 
        /// </summary>
        public const string IPAPPURI = "http://schemas.microsoft.com/office/infopath/2006/XPathExtension/ipApp";
        /// <summary>
        /// InfoPath PartnerControls uri
        /// </summary>
        public const string PARTNERCONTROLURI = "http://schemas.microsoft.com/office/infopath/2007/PartnerControls";

        /// <summary>
        /// InfoPath prefix my uri
        /// </summary>
        public const string PREFIXMY = "my";
        /// <summary>
        /// InfoPath prefix xd uri 
        /// </summary>
        public const string PREFIXXD = "xd";
        /// <summary>
        /// InfoPath xsi uri
        /// </summary>
        public const string PREFIXXSI = "xsi";
        /// <summary>
        /// InfoPath xhtml uri
        /// </summary>
        public const string PREFIXXHTML = "xhtml";
        /// <summary>
        /// InfoPath xsd uri
        /// </summary>
        public const string PREFIXXSD = "xsd";
        /// <summary>
        /// InfoPath xsf uri 
        /// </summary>
        public const string PREFIXXSF = "xsf";
        /// <summary>
        /// InfoPath xsf2 uri 
        /// </summary>
        public const string PREFIXXSF2 = "xsf2";
        /// <summary>
        /// InfoPath msxsl uri 
        /// </summary>
        public const string PREFIXMSXSL = "msxsl";
        /// <summary>
        /// InfoPath xdUtil uri
        /// </summary>
        public const string PREFIXXDUTIL = "xdUtil";
        /// <summary>
        /// InfoPath xdocument uri 
        /// </summary>
        public const string PREFIXXDOCUMENT = "xdXDocument";
        /// <summary>
        /// InfoPath xdmath uri
        /// </summary>
        public const string PREFIXXDMATH = "xdMath";
        /// <summary>
        /// InfoPath xddate uri 
        /// </summary>
        public const string PREFIXXDDATE = "xdDate";
        /// <summary>
        /// InfoPath xdextension uri 
        /// </summary>
        public const string PREFIXXDEXTENSION = "xdExtension";
        /// <summary>
        /// InfoPath xdenvironment uri 
        /// </summary>
        public const string PREFIXXDENVIRONMENT = "xdEnvironment";
        /// <summary>
        /// InfoPath user uri 
        /// </summary>
        public const string PREFIXXDUSER = "xdUser";
        /// <summary>
        /// InfoPath lang uri 
        /// </summary>
        public const string PREFIXLANG = "lang";
        /// <summary>
        /// InfoPath pc uri 
        /// </summary>
        public const string PREFIXPC = "pc";
        /// <summary>
        /// InfoPath xs uri 
        /// </summary>
        public const string PREFIXXS = "xs";
        /// <summary>
        /// InfoPath root element
        /// </summary>
        public const string ROOTELEMENT = "myFields";
        /// <summary>
        /// InfoPath template xml file name
        /// </summary>
        public const string TEMPLATEFILENAME = "template.xml";
        /// <summary>
        /// InfoPath XML schema file name
        /// </summary>
        public const string MYSCHEMAFILENAME = "myschema.xsd";
        /// <summary>
        /// InfoPath manifest file name 
        /// </summary>
        public const string MANIFESTFILENAME = "manifest.xsf";
        /// <summary>
        /// InfoPath sample data file name 
        /// </summary>
        public const string SAMPLEDATAFILENAME = "sampledata.xml";
        /// <summary>
        /// InfoPath view1 xsl file name
        /// </summary>
        public const string VIEW1FILENAME = "view1.xsl";
        /// <summary>
        /// InfoPath active x control XML schema file name
        /// </summary>
        public const string ACTIVEXCONTROLFILENAME = "BuiltInActiveXControls.xsd";

        /// <summary>
        /// Characters invalid for an InfoPath urn
        /// </summary>
        public static string[] INVALIDINFOPATHURNCHARS = new string[] {" ", "/", @"\", "#", @"%", "^", "&", "[", "]", "\"", "?", "<", ">", "`", "{", "}", "~", "+", "*", ":"};

        /// <summary>
        /// XML characters invalid for XML name
        /// </summary>
        private static readonly char[] INVALIDXMLNAMECHARS = new[]
                                                           {
                                                               '|', // pipe char
                                                               ' ',
                                                               '$',
                                                               ':',
                                                               '(',
                                                               ')',
                                                               '`',
                                                               '=',
                                                               '/',
                                                               '[',
                                                               '\\',
                                                               ']',
                                                               ';',
                                                               ',',
                                                               '~',
                                                               '!',
                                                               '@',
                                                               '#',
                                                               '%',
                                                               '^',
                                                               '&',
                                                               '*',
                                                               '+',
                                                               '}',
                                                               '{',
                                                               '\"',
                                                               '?',
                                                               '>',
                                                               '<',
                                                               '\'',
                                                               '\xAD',
                                                               '\xAE',
                                                               '\xAF',
                                                               '\xB0',
                                                               '\xB1',
                                                               '\xB2',
                                                               '\xBE',
                                                               '\x167',
                                                               '\x2534',
                                                               '\xA7',
                                                               '\x2580'
                                                           };

        /// <summary>
        /// Invalid XML names Char Exceptions
        /// </summary>
        private static char[] _invalidXmlNameCharsExt;
        /// <summary>
        /// Gets the invalid XML name chars ext.
        /// </summary>
        /// <value>
        /// The invalid XML name chars ext.
        /// </value>
        public static char[] InvalidXmlNameCharsExt
        {
            // Built on first read and cached in a static field. Every later call returns that same
            // array instance, so a change a caller makes to its elements shows up for every other
            // caller.
            get
            {
                // The field stays null until the list is built, so if building throws, the next
                // read tries again from scratch.
                if (_invalidXmlNameCharsExt == null)
                {
                    // The characters from XmlUtils.InvalidXmlChar come first, copied into a new
                    // list. The result reflects that set only as it was at first access, because
                    // later reads return the cached copy.
                    var invalidXmlChars = new List<char>(XmlUtils.InvalidXmlChar);
                    // INVALIDXMLNAMECHARS adds the characters that are legal in XML text but not
                    // in a name, such as space, colon, brackets and punctuation.
                    foreach (char c in INVALIDXMLNAMECHARS)
                    {
                        // Duplicates are skipped, so the merged array holds each character once.
                        // Callers replace every entry with the same "_", so neither order nor
                        // duplicates would change their result; the check only keeps the array
                        // short.
                        if (!invalidXmlChars.Contains(c))
                        {
                            invalidXmlChars.Add(c);
                        }
                    }
                    // The array is the only state kept. The list is dropped once it is copied.
                    _invalidXmlNameCharsExt = invalidXmlChars.ToArray();
                }
                // Example: if InvalidXmlChar held only '\x01' and '|', the result is '\x01', '|',
                // then ' ', '$', ':' and the rest of INVALIDXMLNAMECHARS without the second '|'.
                return _invalidXmlNameCharsExt;
            }
        }

        /// <summary>
        /// InfoPath column default width
        /// </summary>
        public const float CDFIELDDEFAULTWIDTH = 1f;
        /// <summary>
        /// Inofpath richtextbox field width
        /// </summary>
        public const double RICHTEXTBOXWIDTH = 6.7812;
        /// <summary>
        /// InfoPath richtextbox field height
        /// </summary>
        public const double RICHTEXTBOXHEIGHT = 1.0417;
        /// <summary>
        /// Invalid InfoPath form template chars
        /// </summary>
        public static char[] InvalidFormTemplateChars = new[]
                                                        {
                                                            ' ',
                                                            '/',
                                                            '\u2534', // 2534,
                                                            '\xA7', // 167,
                                                            '\xbe', // 190,
                                                            '\xc7',
                                                            '\xcd',
                                                            '\xf3',
                                                            '\xba',
                                                            '\xf5',
                                                            '\xfa',
                                                            '\xed',
                                                            '\xe7',
                                                            '\xe3',                                                        };


    }
}
