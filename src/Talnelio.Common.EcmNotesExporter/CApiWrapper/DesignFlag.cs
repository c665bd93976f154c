using System;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Hotspot record type codes; numbers not listed here, such as 5, 6 or 9, have no named
    /// constant in this class.
    /// </summary>
    internal class HotSpotRecType
    {
        public static ushort HOTSPOTREC_TYPE_POPUP = 1; /* Popup HotSpot */
        public static ushort HOTSPOTREC_TYPE_HOTREGION = 2; /* HotRegion HotSpot */
        public static ushort HOTSPOTREC_TYPE_BUTTON = 3; /* Button HotSpot */
        public static ushort HOTSPOTREC_TYPE_FILE = 4; /* File Resource */
        public static ushort HOTSPOTREC_TYPE_SECTION = 7; /* Small Section */
        public static ushort HOTSPOTREC_TYPE_ANY = 8; /* Wildcard for searches */
        public static ushort HOTSPOTREC_TYPE_Type10 = 10;
        public static ushort HOTSPOTREC_TYPE_HOTLINK = 11; /* Hotspot LinkEntry */
        public static ushort HOTSPOTREC_TYPE_BUNDLE = 12; /* Bundle - Field Level Format */
        public static ushort HOTSPOTREC_TYPE_V4_SECTION = 13; /* Section with Title other than
 ** plain text */
        public static ushort HOTSPOTREC_TYPE_SUBFORM = 14; /* $ObjectStore Content */
        /// <summary>
        /// Codes 15 and 18 carry the same trailing description; only the numbers distinguish them
        /// when matching a record type.
        /// </summary>
        public static ushort HOTSPOTREC_TYPE_ACTIVEOBJECT = 15;/* DAOS resource object */
        public static ushort HOTSPOTREC_TYPE_OLERICHTEXT = 18;/* DAOS resource object */
        public static ushort HOTSPOTREC_TYPE_EMBEDDEDVIEW = 19;/* Embedded Dominova View */
        public static ushort HOTSPOTREC_TYPE_EMBEDDEDFPANE = 20;/* Embedded Dominova FolderPane */
        public static ushort HOTSPOTREC_TYPE_EMBEDDEDNAV = 21;/* Embedded NavPane */
        public static ushort HOTSPOTREC_TYPE_MOUSEOVER = 22; /* Hotspot Rectangle: MouseOver */
        public static ushort HOTSPOTREC_TYPE_FILEUPLOAD = 24; /* UE-Resource */
        public static ushort HOTSPOTREC_TYPE_EMBEDDEDOUTLINE = 27;/* Embedded Dominova Outline */
        public static ushort HOTSPOTREC_TYPE_EMBEDDEDCTL = 28; /* Embedded Dominova Control */
        public static ushort HOTSPOTREC_TYPE_EMBEDDEDCALENDARCTL = 30;/* Embedded Dominova Calendar Control */
        public static ushort HOTSPOTREC_TYPE_EMBEDDEDSCHEDCTL = 31;/* Embedded Dominova Scheduling Control */
        public static ushort HOTSPOTREC_TYPE_RCLINK = 32;		/* Resource Control Hotspot */
        public static ushort HOTSPOTREC_TYPE_EMBEDDEDEDITCTL = 34;	/* Embedded Dominova Editor Control */
        public static ushort HOTSPOTREC_TYPE_CONTACTLISTCTL = 36;	/* In-Line Contact List Control */
    }

    /// <summary>
    /// Each flag is one character in a design flags string, and case matters: 'A' and 'a' are
    /// different flags, since ContainsFlag matches characters exactly.
    /// </summary>
    internal static class DESIGN_FLAG //Backing Store Flags
    {
        //begin defined flags
        public static char DESIGN_FLAG_ADD = 'A'; //Domino version 3 font + pass thru.
        public static char DESIGN_FLAG_ANTIFOLDER = 'a'; //Notes 4.1: anti-folder
        public static char DESIGN_FLAG_BACKGROUND_FILTER = 'B'; //Inbox rule before rules
        public static char DESIGN_FLAG_INITBYDESIGNONLY = 'b'; //initialize this agent when design changes
        public static char DESIGN_FLAG_NO_COMPOSE = 'C'; //No new actions allowed
        public static char DESIGN_FLAG_CALENDAR_VIEW = 'c'; //Nots 4.1: calendar view
        public static char DESIGN_FLAG_NO_QUERY = 'D'; //No query actions allowed
        public static char DESIGN_FLAG_DEFAULT_DESIGN = 'd'; //Notes 4.1: default design element
        public static char DESIGN_FLAG_MAIL_FILTER = 'E'; //This agent is a mail rule.
        public static char DESIGN_FLAG_PUBLICANTIFOLDER = 'e'; //Notes 4.1: public anti-folder
        public static char DESIGN_FLAG_FOLDER_VIEW = 'F'; //Filter out all read documents
        public static char DESIGN_FLAG_V4AGENT = 'f'; //Design agent contains V4 agent items
        /// <summary>
        /// 'G' and 'g' differ only in case and are separate flags; a case-insensitive comparison
        /// would merge them.
        /// </summary>
        public static char DESIGN_FLAG_VIEWMAP = 'G'; //This is a GIF file.
        public static char DESIGN_FLAG_FILE = 'g'; //This design item is "file" in R4
        public static char DESIGN_FLAG_OTHER_DLG = 'H'; //OtherDialog allowed in editor at runtime
        public static char DESIGN_FLAG_JAVASCRIPT_LIBRARY = 'h'; //Javascript library resource
        public static char DESIGN_FLAG_V4PASTE_AGENT = 'I'; //This agent is a paste rule (V4)
        public static char DESIGN_FLAG_IMAGE_RESOURCE = 'i'; //Image resource
        public static char DESIGN_FLAG_JAVA_AGENT = 'J'; //This agent has some java code
        public static char DESIGN_FLAG_JAVA_AGENT_WITH_SOURCE = 'j'; //This agent has some java source code
        public static char DESIGN_FLAG_MOBILE_DIGEST = 'K'; //notes 6.0: agent run as mobile digest
        public static char DESIGN_FLAG_CONNECTION_RESOURCE = 'k'; //Connection Resource
        public static char DESIGN_FLAG_LOTUSSCRIPT_AGENT = 'L'; //This agent has some lotusscript code
        public static char DESIGN_FLAG_DELETED_DOCS = 'l'; //matching deleted documents should be deleted
        public static char DESIGN_FLAG_QUERY_MACRO_FILTER = 'M'; //Filter out read & unmatched docs
        public static char DESIGN_FLAG_SITEMAP = 'm'; //a sitemap (web site)
        public static char DESIGN_FLAG_NEW = 'N'; //this is a new design element
        public static char DESIGN_FLAG_HIDE_FROM_NOTES = 'n'; //Hide this design element from Notes
        public static char DESIGN_FLAG_QUERY_V4_OBJECT = 'O'; //Contains V4 query objects (fields)
        public static char DESIGN_FLAG_PRIVATE_STOREDESK = 'o'; //Prv storedesk element, private db location. (folder)
        public static char DESIGN_FLAG_PRESERVE = 'P'; //Preserve on replication
        public static char DESIGN_FLAG_PRIVATE_1STUSE = 'p'; //Private by first use
        public static char DESIGN_FLAG_QUERY_FILTER = 'Q'; //This is a query filter
        public static char DESIGN_FLAG_AGENT_SHOWINSEARCH = 'q'; //agent set to show in search list
        public static char DESIGN_FLAG_REPLACE_SPECIAL = 'R'; //Replace Master Element
        public static char DESIGN_FLAG_PROPAGATE_NOCHANGE = 'r'; //Don't update replica icon
        public static char DESIGN_FLAG_V4BACKGROUND_MACRO = 'S'; //This is a background Macro
        public static char DESIGN_FLAG_SCRIPTLIB = 's'; //design item is a simple script library
        public static char DESIGN_FLAG_VIEW_CATEGORIZED = 'T'; //Note: on anotes file size > 100K
        public static char DESIGN_FLAG_DATABASESCRIPT = 't'; //Note: new in r4.1: database script
        public static char DESIGN_FLAG_SUBFORM = 'U'; //Pure Subform
        public static char DESIGN_FLAG_AGENT_RUNASWEBUSER = 'u'; //agent runs as web user
        /// <summary>
        /// Same character as DESIGN_FLAG_AGENT_RUNASWEBUSER, so ContainsFlag returns the same
        /// result for both; they cannot be told apart from the flags string.
        /// </summary>
        public static char DESIGN_FLAG_AGENT_RUNASINVOKER = 'u'; // agent runs as invoker
        public static char DESIGN_FLAG_PRIVATE_IN_DB = 'V'; //Private in a db.
        public static char DESIGN_FLAG_IMAGE_WELL = 'v'; //ImageWell resource
        public static char DESIGN_FLAG_WEBPAGE = 'W'; //a web page
        public static char DESIGN_FLAG_HIDE_FROM_WEB = 'w'; //hide design element from web
        public static char DESIGN_FLAG_V4AGENT_DATA = 'X'; //agent V4 object data
        public static char DESIGN_FLAG_SUBFORM_NORENDER = 'x'; //subform that doesn't render
        public static char DESIGN_FLAG_NO_MENU = 'Y'; //No menu access allowed
        public static char DESIGN_FLAG_SACTIONS = 'y'; //SimpleActions allowed to refer to this design element
        public static char DESIGN_FLAG_MULTILINGUAL_PRESERVE_HIDDEN = 'Z'; //Pres replicated items, hide locally
        public static char DESIGN_FLAG_SERVLET = 'z'; //a servlet to configure
        public static char DESIGN_FLAG_FRAMESET = '#'; //A frameset for an html page in a browser
        public static char DESIGN_FLAG_MULTILINGUAL_ELEMENT = '!'; //Language specific design element
        public static char DESIGN_FLAG_JAVA_RESOURCE = '@'; //Java resource
        public static char DESIGN_FLAG_STYLESHEET_RESOURCE = '='; //Stylesheet resource
        /// <summary>
        /// Digits here are flag characters, not counts; '1' and '3' to '9' each stand alone, and
        /// '2' has no constant in this class.
        /// </summary>
        public static char DESIGN_FLAG_HIDE_FROM_MOBILE = '1'; //hide db design element from mobile
        public static char DESIGN_FLAG_HIDE_FROM_V3 = '3'; //Hide this design element from R3
        public static char DESIGN_FLAG_HIDE_FROM_V4 = '4'; //Hide this design element from R4
        public static char DESIGN_FLAG_HIDE_FROM_V5 = '5'; //Hide this design element from R5
        public static char DESIGN_FLAG_HIDE_FROM_V6 = '6'; //Hide this design element from R6
        public static char DESIGN_FLAG_HIDE_FROM_V7 = '7'; //Hide this design element from R7
        public static char DESIGN_FLAG_HIDE_FROM_V8 = '8'; //Hide this design element from R8
        public static char DESIGN_FLAG_HIDE_FROM_V9 = '9'; //Hide this design element from R9
        public static char DESIGN_FLAG_MUTILINGUAL_HIDE = '0'; //Multiligual hide-when preserve with language
        /// <summary>
        /// Punctuation characters are flags too; any new constant must use a character not already
        /// taken above, or checks for it will match an existing flag.
        /// </summary>
        public static char DESIGN_FLAG_WEBHYBRIDDB = '%'; //set for database if it is a web2 hybrid daos
        /// <summary>
        /// '&amp;', '$', '&gt;', '&lt;', '/' and '?' are literal characters in the flags string,
        /// not operators or path separators.
        /// </summary>
        public static char DESIGN_FLAG_READONLY = '&'; //mark item read only
        public static char DESIGN_FLAG_NEEDSREFRESH = '$'; //mark db/template as needing design refresh
        public static char DESIGN_FLAG_HTMLFILE = '>'; //a domino url HTML file
        public static char DESIGN_FLAG_JSP = '<'; //a domino servlet JSP file
        public static char DESIGN_FLAG_DIRECTORY = '/'; //a directory (folder)
        public static char DESIGN_FLAG_PRINTFORM = '?'; //a print form
        public static char DESIGN_FLAG_HIDEFROMDESIGNLIST = '~'; //never ever list in design panel, even with advanced settings
        //Backing Store Composite Application
        public static char DESIGN_FLAG_COMPOSITE_APP = '|';//composite app expander
        public static char DESIGN_FLAG_COMPOSITE_DEF = ':';//composite servicedef..
        //end defined flags

        public static bool ContainsFlag(string flags, char flag)
        {
            // A null flags string counts as having no flags; an empty string also returns false
            // through IndexOf.
            if (flags == null)
                return false;

            // Exact character search: position in the string does not matter and a repeated
            // character still gives true, e.g. "Pn" contains 'n'.
            return (flags.IndexOf(flag) >= 0);
        }
        /// <summary>
        /// A two-character pattern, not a single flag, so it cannot be passed to ContainsFlag; its
        /// 'n' is the same character as DESIGN_FLAG_HIDE_FROM_NOTES.
        /// </summary>
        public static string DFLAGPAT_NOHIDDENNOTES = "-n";      //not hidden resource and not notes
    }
}
