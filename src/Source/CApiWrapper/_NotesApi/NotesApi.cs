/*
 * Declares the constants and native entry points a wrapper needs to drive nnotes.dll from managed
 * code, plus two exports of nxrtf.dll and one msvcrt.dll import. Most functions return a ushort
 * status that equals NOERROR on success, and a failed status can be reduced with ERR_MASK and
 * compared with the ERR_ codes. Handles travel as IntPtr and come in pairs that must be balanced:
 * open and close, lock and unlock, alloc and free, start and stop, create and close or discard.
 * Flag constants are meant to be ORed into the flag parameters of these functions, and selectors
 * pick what an info or parse call reads.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Code analysis suppressions for the class below; CA1414 is silenced because the bool
    /// parameters keep the default P/Invoke marshalling as a 4-byte value in which any nonzero
    /// value reads as true.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Property")] // compatibility
    [SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] // yes, it is all about extern
    [SuppressMessage("Microsoft.Interoperability", "CA1414:MarkBooleanPInvokeArgumentsWithMarshalAs")] // bool is marshalled as int

    //CAVEAT:
    //because ushort is not CLS compliant, it is
    //recommended to use other types in public interfaces
    public static class NotesApi
    {
        /// <summary>
        /// Starts the runtime with no command-line arguments by passing argc 0 and a null argv to
        /// the private overload, and returns its status unchanged for the caller to compare with
        /// NOERROR.
        /// </summary>
        internal static ushort NotesInitExtended()
        {
            return NotesInitExtended(0, IntPtr.Zero);
        }

        #region Return Code Definitions

        /// <summary>
        /// Success value of every ushort status returned below; any other value is an error that
        /// should be masked with ERR_MASK before it is matched against a named ERR_ code.
        /// </summary>
        internal const ushort NOERROR = 0;

        #endregion

        #region Seek Origins

        /// <summary>
        /// Offset origin meaning a position is counted from the first byte, so offset 0 addresses
        /// the start.
        /// </summary>
        internal const int SEEK_SET = 0;  /* Seek from beginning of file.  */

        #endregion

        #region Search Flags

        /// <summary>
        /// Single-bit flags ORed into NSFSearch's SearchFlags; each constant has its own bit, so
        /// combining two never changes either, e.g. SEARCH_SUMMARY | SEARCH_NOTIFYDELETIONS =
        /// 0x0012.
        /// </summary>
        internal const ushort SEARCH_ALL_VERSIONS = 0x0001;
        internal const ushort SEARCH_SUMMARY = 0x0002;
        internal const ushort SEARCH_FILETYPE = 0x0004;
        internal const ushort SEARCH_NOTIFYDELETIONS = 0x0010;
        internal const ushort SEARCH_ALLPRIVS = 0x0040;
        internal const ushort SEARCH_SESSION_USERNAME = 0x0400;
        internal const ushort SEARCH_NOABSTRACTS = 0x1000;
        internal const ushort SEARCH_DATAONLY_FORMULA = 0x4000;
        #endregion

        #region File Types

        /// <summary>
        /// The low byte holds one file type as an enumerated value, not as bits, so FILE_MAILBOX
        /// (0x03) is not FILE_DBREPL | FILE_DBDESIGN; the modifiers in the high byte are ORed on
        /// top, e.g. FILE_DBANY | FILE_RECURSE = 0x2004, and 0x2004 &amp; FILE_TYPEMASK gives back
        /// 0x04.
        /// </summary>
        internal const ushort FILE_ANY     = 0;
        internal const ushort FILE_DBREPL  = 0x01;
        internal const ushort FILE_DBDESIGN= 0x02;
        internal const ushort FILE_MAILBOX = 0x03;
        internal const ushort FILE_DBANY   = 0x04;
        internal const ushort FILE_FTANY   = 0x05;
        internal const ushort FILE_MDMTYPE = 0x06;
        internal const ushort FILE_DIRSONLY= 0x07;
        internal const ushort FILE_VPCTYPE = 0x08;
        internal const ushort FILE_SCRTYPE = 0x09;
        internal const ushort FILE_ANYNOTEFILE = 0x0A;
        internal const ushort FILE_UNIQUETEMP  = 0x0B;
        internal const ushort FILE_MULTICLN    = 0x0C;
        internal const ushort FILE_SMARTI      = 0x0D;
        
        
        /* use this mask to extract file type */
        internal const ushort FILE_TYPEMASK= 0xff;
        
        /* these are ORed with types */
        internal const ushort FILE_DIRS    = 0x8000;
        /// <summary>
        /// Each modifier sits above 0xFF, so masking with FILE_TYPEMASK removes it without
        /// disturbing the type in the low byte.
        /// </summary>
        internal const ushort FILE_NOUPDIRS= 0x4000;
        internal const ushort FILE_RECURSE = 0x2000;
        internal const ushort FILE_LINKSONLY=0x1000;

        #endregion

        #region Search Results

        /// <summary>
        /// Bit flags describing a match; SE_FNOMATCH is the absence of every bit, so test a value
        /// with &amp; SE_FMATCH rather than comparing it to SE_FNOMATCH, e.g. 0x0011 &amp;
        /// SE_FMATCH is nonzero for a match that also carries SE_FSOFTDELETED.
        /// </summary>
        internal const ushort SE_FNOMATCH = 0x0000;
        internal const ushort SE_FMATCH = 0x0001;
        internal const ushort SE_FTRUNCATED = 0x0002;
        internal const ushort SE_FPURGED = 0x0004;
        internal const ushort SE_FNOPURGE = 0x0008;
        internal const ushort SE_FSOFTDELETED = 0x0010;

        #endregion

        #region Value Data Types

        // all possible data classes of a value
        public const ushort CLASS_NOCOMPUTE = 0x0000;
        /// <summary>
        /// Classes occupy the high byte of a data type, and CLASS_MASK recovers the class from any
        /// type, e.g. TYPE_TEXT_LIST 0x0501 &amp; 0xff00 = 0x0500 = CLASS_TEXT.
        /// </summary>
        public const ushort CLASS_ERROR = 0x0100;
        public const ushort CLASS_UNAVAILABLE = 0x0200;
        public const ushort CLASS_NUMBER = 0x0300;
        public const ushort CLASS_TIME = 0x0400;
        public const ushort CLASS_TEXT = 0x0500;
        public const ushort CLASS_FORMULA = 0x0600;
        public const ushort CLASS_USERID = 0x0700;
        public const ushort CLASS_MASK = 0xff00;

        // all possible data types of a value
        public const ushort TYPE_ERROR		    =CLASS_ERROR; /// Unknown error value 
        public const ushort TYPE_UNAVAILABLE       =CLASS_UNAVAILABLE; /// Unknown value 
        /// <summary>
        /// Each type below is its class plus a subtype in the low byte: subtype 0 is the single
        /// value and subtype 1 the list or range form, so TYPE_TIME_RANGE is 0x0400 + 1 = 0x0401.
        /// </summary>
        public const ushort TYPE_TEXT		        =CLASS_TEXT+0x0000;    /// Text value 
        public const ushort TYPE_TEXT_LIST         =CLASS_TEXT+0x0001;    /// List of text strings 
        public const ushort TYPE_NUMBER	        =CLASS_NUMBER+0x0000;    /// Number value 
        public const ushort TYPE_NUMBER_RANGE	    =CLASS_NUMBER+0x0001;    /// Range of numbers value 
        public const ushort TYPE_TIME		        =CLASS_TIME+0x0000;    /// Date-Time value 
        public const ushort TYPE_TIME_RANGE        =CLASS_TIME+0x0001;    /// Range of date-time value 
        public const ushort TYPE_FORMULA	        =CLASS_FORMULA+0x0000; /// Formula string 
        public const ushort TYPE_USERID	        =CLASS_USERID+0x0000;  /// Canonical username string 

        //All possible data types of a value
        //the following are GENUINE DATA TYPES
        public const ushort TYPE_INVALID_OR_UNKNOWN = 0x0000; /// Invalid or unknown type 
	    /// <summary>
	    /// These types all have a zero high byte, so masking any of them with CLASS_MASK gives
	    /// CLASS_NOCOMPUTE and tells them apart not at all; compare the whole value instead. The
	    /// values are not contiguous, since 0x0017 is not named here.
	    /// </summary>
	    public const ushort TYPE_COMPOSITE			= 0x0001; /// Composite summary value that will be interpreted 
        public const ushort TYPE_COLLATION			= 0x0002; /// sorting information 
        public const ushort TYPE_OBJECT				= 0x0003; /// an embdedded, linked or imported object 
        public const ushort TYPE_NOTEREF_LIST		= 0x0004; /// array of NoteID  
        public const ushort TYPE_VIEW_FORMAT		= 0x0005; /// design data of a view 
        public const ushort TYPE_ICON				= 0x0006; /// icon design data 
        public const ushort TYPE_NOTELINK_LIST		= 0x0007; /// array of NoteLinks 
        public const ushort TYPE_SIGNATURE			= 0x0008; /// Notes electronic signature 
        public const ushort TYPE_SEAL				= 0x0009; /// Notes electronic seal 
        public const ushort TYPE_SEALDATA			= 0x000A;
        public const ushort TYPE_SEAL_LIST			= 0x000B;
        public const ushort TYPE_HIGHLIGHTS		= 0x000C;
        public const ushort TYPE_WORKSHEET_DATA	= 0x000D; /// Lotus 123 Worksheet (compressed) 
        public const ushort TYPE_USERDATA			= 0x000E; /// data of a drawing in the draw program 
        public const ushort TYPE_QUERY				= 0x000F; /// query information used in queryview fields 
        public const ushort TYPE_ACTION			= 0x0010; /// notes agents 
        public const ushort TYPE_ASSISTANT_INFO	= 0x0011; /// agent definition 
        public const ushort TYPE_VIEWMAP_DATASET	= 0x0012;
        public const ushort TYPE_VIEWMAP_LAYOUT	= 0x0013;
        public const ushort TYPE_LSOBJECT			= 0x0014; /// LotusScript binary image 
        public const ushort TYPE_HTML				= 0x0015;
        public const ushort TYPE_SCHED_LIST		= 0x0016; /// array of begin- and stop times for agents 
        public const ushort TYPE_CALENDAR_FORMAT	= 0x0018; /// display format information for date fields 
        public const ushort TYPE_MIME_PART			= 0x0019; /// one part of a MIME-message 

        // the following is another type for convenience only (it really is something else, don't use this)
        public const ushort TYPE_RFC822_TEXT = 0x0502; /// internet messages 

        #endregion

        #region Other Constants

        /// <summary>
        /// Note classes are bits in a uint, while NSFSearch, NSFDbGetNoteInfo and NIFFindDesignNote
        /// take or return the class as ushort, so values are cast at those calls; every class value
        /// fits in 16 bits, so the cast loses nothing. DOCUMENT and DATA share 0x0001 and cannot be
        /// told apart by class.
        /// </summary>
        public const uint NOTE_CLASS_DOCUMENT		    =0x0001; /// Document
        public const uint NOTE_CLASS_DATA			    =0x0001; /// Doc w/o forms, but otherwise just like documents, except that data notes are not shown in the UI.
        public const uint NOTE_CLASS_INFO			    =0x0002; /// Info note (About database doc, etc.)    
        public const uint NOTE_CLASS_FORM			    =0x0004; /// Form (customizes display format of a doc) 
        public const uint NOTE_CLASS_VIEW			    =0x0008; /// View                                     
        public const uint NOTE_CLASS_ICON			    =0x0010; /// Icon for a database                      
        public const uint NOTE_CLASS_DESIGN		        =0x0020; /// Container for other Design Notes         
        public const uint NOTE_CLASS_ACL			    =0x0040; /// Will be upgraded to NOTE_CLASS_INFO       
        public const uint NOTE_CLASS_HELP_INDEX	        =0x0080; /// Will be upgraded to NOTE_CLASS_INFO       
        public const uint NOTE_CLASS_HELP			    =0x0100; /// Will be upgraded to NOTE_CLASS_DOCUMENT   
        public const uint NOTE_CLASS_FILTER		        =0x0200; /// Will be upgraded to NOTE_CLASS_DOCUMENT   
        public const uint NOTE_CLASS_FIELD			    =0x0400; /// Will be upgraded to NOTE_CLASS_INFO       
        public const uint NOTE_CLASS_REPLFORMULA       =0x0800; /// Will be upgraded to NOTE_CLASS_INFO       
        public const uint NOTE_CLASS_PRIVATE	        =0x1000; /// Private flags are nonreplicable notes    
        public const uint NOTE_CLASS_DEFAULT		    =0x8000; /// Return all design items unless other bits masked
        public const uint NOTE_CLASS_NOTIFYDELETION    =0x8000; /// tombstones are the same as the default class
        /// <summary>
        /// NOTE_CLASS_ALL sets every bit from 0x0001 to 0x4000 but not 0x8000, and
        /// NOTE_CLASS_ALLNONDATA is that value with the 0x0001 bit cleared (0x7fff &amp; ~0x0001 =
        /// 0x7ffe).
        /// </summary>
        public const uint NOTE_CLASS_ALL		        =0x7fff; /// Everything                    
        public const uint NOTE_CLASS_ALLNONDATA        =0x7ffe; /// Every class except NOTE_CLASS_DOCUMENT 
        public const uint NOTE_CLASS_NONE		        =0x0000; /// For use by other search functions     
        /// <summary>
        /// Built from named class bits: 0x00F2 = HELP_INDEX 0x80 | ACL 0x40 | DESIGN 0x20 | ICON
        /// 0x10 | INFO 0x02.
        /// </summary>
        public const uint NOTE_CLASS_SINGLE_INSTANCE   =0x00F2;

        #endregion

        #region Note ID Definitions

        public const ulong NOTE_ID_SPECIAL = 0xffff0000;

        #endregion

        #region Note Flag Definitions

        /// <summary>
        /// Note has been signed.
        /// </summary>
        public const ushort NOTE_FLAG_READONLY = 0x0001;

        /// <summary>
        /// Note has been abstracted.
        /// </summary>
        public const ushort NOTE_FLAG_ABSTRACTED = 0x0002;

        /// <summary>
        /// Incremental backup data available.
        /// </summary>
        public const ushort NOTE_FLAG_INCREMENTAL = 0x0004;

        /// <summary>
        /// This is one of arbitrarily many NOTE_CLASS_NOTELINK, NOTE_CLASS_REVISIONS, or
        /// NOTE_CLASS_HIGHLIGHTS notes.
        /// </summary>
        public const ushort NOTE_FLAG_LINKED = 0x0020;

        /// <summary>
        /// Indicates note has been backed up. Requires that NOTE_FLAG_INCREMENTAL be set.
        /// </summary>
        public const ushort NOTE_FLAG_INCREMENTAL_FULL = 0x0040;

        /// <summary>
        /// Identifies a note with its ``canonical'' format.
        /// </summary>
        public const ushort NOTE_FLAG_CANONICAL = 0x4000;

        #endregion

        #region Note Info Selections

        /// <summary>
        /// Selectors passed as note_member to NSFNoteGetInfo or NSFNoteSetInfo; the type named in
        /// each trailing comment decides which NSFNoteGetInfo overload, or what size of buffer for
        /// NSFNoteSetInfo, fits that selector. The numbers are not contiguous, as 6 and 9 are not
        /// named.
        /// </summary>
        public const ushort _NOTE_DB = 0;                /// Note's database handle. 
        public const ushort _NOTE_ID = 1;                /// Note ID. (NOTEID) 
        public const ushort _NOTE_OID = 2;               /// Note OID. (ORIGINATORID) 
        public const ushort _NOTE_CLASS = 3;             /// note class code. (WORD) 
        public const ushort _NOTE_MODIFIED = 4;          /// Last modification time. (TIMEDATE) 
        public const ushort _NOTE_PRIVILEGES = 5;        /// Privileged access(TRUE/FALSE) If TRUE, user has appropriate access to the note. (WORD) 
        /// <summary>
        /// Read through NSFNoteGetInfoFlags, which uses the ushort overload so only a 2-byte value
        /// is written, and the result is tested against the NOTE_FLAG_ bits.
        /// </summary>
        public const ushort _NOTE_FLAGS = 7;		        /// Note's flags. (WORD) 
        public const ushort _NOTE_ACCESSED = 8;          /// LastFileAccessTime in database. (TIMEDATE) 
        public const ushort _NOTE_PARENT_NOTEID = 10;    /// ID of parent note. MAIN ONLY. (NOTEID) 
        public const ushort _NOTE_RESPONSE_COUNT = 11;   /// Count of response notes. MAIN ONLY. (DWORD) 
        public const ushort _NOTE_RESPONSES = 12;        /// Response note-ids. MAIN ONLY. (NOTEID list) 
        public const ushort _NOTE_ADDED_TO_FILE = 13;    ///  note-added-to-file time, if any. (TIMEDATE) 
        public const ushort _NOTE_OBJSTORE_DB = 14;      /// handle to database in which to store objects, i.e., non-native data. (DBHANDLE) 

        #endregion
        
        #region Item Names

        /// <summary>
        /// Item names handed to the item functions, which also take the name length as a ushort,
        /// e.g. (ushort)FIELD_TITLE.Length is 6; FIELD_MODIFIEDBY contains a space, so its length
        /// is 11 and it must be passed exactly as written.
        /// </summary>
        public const string FIELD_TYPE       = "$TYPE";
        public const string FIELD_TYPE_DIRECTORY = "$DIR";
        public const string FIELD_TYPE_NSF_FILE  = "$NOTEFILE";
        public const string FIELD_TITLE      = "$TITLE";
        public const string FIELD_PATH       = "$PATH";
        public const string FIELD_FIELDS     = "$FIELDS";
        public const string FIELD_FILE       = "$FILE";
        public const string FIELD_FLAGS      = "$FLAGS";
        public const string FIELD_READERS    = "$READERS";
        public const string FIELD_UPDATERS   = "$UPDATERS";
        public const string FIELD_CREATEDDATE   = "$DBCREATED";
        public const string FIELD_MODIFIEDDATE   = "$MODIFIED";
        public const string FIELD_MODIFIEDBY = "Modified By";
        public const string FIELD_INFO       = "$INFO";
        public const string FIELD_LANGUAGE   = "$LANGUAGE";
        public const string FIELD_FONTS      = "$FONTS";
        public const string FIELD_IMAGE_DATA = "$IMAGEDATA";
        public const string FIELD_BODY       = "$BODY";
        public const string FIELD_EXPIRE     = "ExpireDate";
        public const string FIELD_FORM       = "Form";
        public const string FIELD_SUBFORMS   = "$SUBFORMS";
        public const string FORM_DESIGNERVERSION    = "$DESIGNERVERSION";
        public const string FIELD_LINKS      = "$LINKS";
        public const string FORM_LINKS       = "$FORMLINKS";
        public const string FIELD_REF        = "$REF";

        #endregion

        #region Tumbler Definitions
        /*
         * for backward compatibility 8 is defined as constant
         * if your app does not need to be compatible you may
         * use MAXTUMBLERLEVELS  instead
         */
        public const int MAXTUMBLERLEVELS_V2  = 8;
        /// <summary>
        /// Any buffer or structure sized by tumbler levels must use the count its layout was built
        /// for, since 8 and 32 entries give different sizes.
        /// </summary>
        public const int MAXTUMBLERLEVELS     = 32;
        #endregion

        #region Object Definitions
        
        /// <summary>
        /// These three bits sit in the high part of an object type and are ORed onto one of the
        /// type values below; OBJECT_UNKNOWN sets all 16 bits, so it is matched by equality, not by
        /// testing a bit.
        /// </summary>
        public const ushort OBJECT_NO_COPY      = 0x8000;
        public const ushort OBJECT_PRESERVE     = 0x4000;
	    public const ushort OBJECT_PUBLIC       = 0x2000 ;

        public const ushort OBJECT_FILE            = 0x0000; // just a file
        public const ushort OBJECT_FILTER_LEFTTODO = 0x0003; // leftover objects from filter conversion
        public const ushort OBJECT_ASSIST_RUNDATA  = 0x0008; // Domino Designer object
        public const ushort OBJECT_UNKNOWN = 0xFFFF; // Domino Designer object
        /// <summary>
        /// ODS type selectors passed as the type argument of ODSLength and ODSReadMemory, e.g.
        /// ODSReadMemory(ref p, _FILEOBJECT, ref fileObject, 1) fills one FILEOBJECT from the
        /// memory at p.
        /// </summary>
        public const ushort _OBJECT_DESCRIPTOR = 27;
        public const ushort _FILEOBJECT = 58;

        #endregion

        #region Note Open/Close Definitions

        /// <summary>
        /// The compression method is an enumerated value in the low nibble, not a set of bits, so
        /// RECOMPRESS_HUFF (3) is not COMPRESS_HUFF | COMPRESS_LZ1; read it with &amp;
        /// COMPRESS_MASK, e.g. 0x0012 &amp; 0x000f = 2 = COMPRESS_LZ1.
        /// </summary>
        public const ushort COMPRESS_MASK    = 0x000f;
        public const ushort COMPRESS_NONE    = 0x0000;
        public const ushort COMPRESS_HUFF    = 0x0001;
        public const ushort COMPRESS_LZ1     =0x0002;
        public const ushort RECOMPRESS_HUFF  = 0x0003;
    
        /// <summary>
        /// The ushort OPEN_ flags fit the open_flags of NSFNoteOpen and NSFNoteOpenByUNID; several
        /// can be ORed, e.g. OPEN_EXPAND | OPEN_NOOBJECTS = 0x000C.
        /// </summary>
        public const ushort OPEN_SUMMARY     =        0x0001; // decrypted summary data only                       =   0x0001; 
        public const ushort OPEN_NOVERIFYDEFAULT=    0x0002; // DO NOT verify default db instance if DBID same. =   0x0002; 
        public const ushort OPEN_EXPAND         =    0x0004; // Expand summary view items into summary buffer.   = 0x0004; 
        public const ushort OPEN_NOOBJECTS      =    0x0008; // DON'T open any attached objects.                 = 0x0008; 
        public const ushort OPEN_SHARE          =    0x0020; // open OBJECT_SHARED attached objects.              = 0x0020; 
        public const ushort OPEN_CANONICAL      =    0x0040; // Makes the canonical form of the note available   = 0x0040; 
        public const ushort OPEN_MARK_READ      =    0x0100; // Updates user's unread list and common note info. = 0x0100; 
        public const ushort OPEN_ABSTRACT       =    0x0200; // Only abstract of body will be available = 0x0200; 
        public const ushort OPEN_RESPONSE_ID_TABLE = 0x1000; // Fetch response_hierarchy from document. = 0x1000
        /// <summary>
        /// These are uint and lie above 0xFFFF, so they can only be passed through NSFNoteOpenExt's
        /// uint flags; e.g. OPEN_RAW_MIME | OPEN_EXPAND = 0x03000004 would not fit the ushort
        /// parameter of NSFNoteOpen.
        /// </summary>
        public const uint OPEN_WITH_FOLDERS     =    0x00020000; // Open note with folder references if any = 0x00020000
        public const uint OPEN_RAW_RFC822_TEXT  =    0x01000000; // Open the MIME note by concatenating all the RFC822 text
        public const uint OPEN_RAW_MIME_PART    =    0x02000000; // Open the MIME note by concatenating all the MIME part objects
        public const uint OPEN_RAW_MIME            =  0x03000000; // Open the MIME note (null) = OPEN_RAW_RFC822_TEXT + OPEN_RAW_MIME_PART
    
        #endregion

        #region NSFDbInfoParse Definitions

        /// <summary>
        /// Selectors passed as What to NSFDbInfoParse, which extracts one part from the info text
        /// that NSFDbInfoGet returned.
        /// </summary>
        public const ushort INFOPARSE_TITLE           = 0; // Database title
        public const ushort INFOPARSE_CATEGORIES      = 1; // Database categories
        public const ushort INFOPARSE_CLASS           = 2; // Database problem-oriented classification
        public const ushort INFOPARSE_DESIGN_CLASS    = 3; // Database design-oriented classification
        
        #endregion

        /// <summary>
        /// Capacity for the StringBuilders handed to NSFDbInfoGet and NSFDbInfoParse; an LPStr
        /// StringBuilder is marshalled as a buffer sized from its capacity, so create them as new
        /// StringBuilder(NSF_INFO_SIZE).
        /// </summary>
        public const int NSF_INFO_SIZE = 128;


        #region Item Definition Extension Codes

        /// <summary>
        /// Error codes as they appear after masking a status with ERR_MASK; an unmasked status can
        /// carry extra high bits and then matches none of them.
        /// </summary>
        internal const ushort ERR_INVALID_FORMULA_FORMAT = 529;
        internal const ushort ERR_ITEM_NOT_FOUND = 546;
        internal const ushort ERR_NOEXTRACT_ENCRYPTED = 612;
        internal const ushort ERR_ENTRY_NOT_FOUND_IN_INDEX = 1028;
        internal const ushort ERR_FORMULA_ERROR = 1281;
        internal const ushort ERR_INVALID_FORMULA_STRUCTURE = 1292;
        internal const ushort ERR_HIDDEN_FORMULA = 1315; 
        internal const ushort ERR_INVALID_DISK_STRUCTURE = 1537;
        internal const ushort ERR_UNSUPPORTED_DATATYPE = 1538;
            
        /// <summary>
        /// Keeps the low 14 bits of a status, e.g. 0x4222 &amp; 0x3FFF = 0x0222 = 546, which equals
        /// ERR_ITEM_NOT_FOUND.
        /// </summary>
        internal const ushort ERR_MASK = 0x3FFF; /* Mask to error code bits */

        #endregion

        #region NSFNoteUpdate Flags

        /* update options flags  */
        public const int UPDATE_FORCE              = 0x0001;  /* force NSFNoteUpdate to write existing id */
        /// <summary>
        /// UPDATE_ flags are int while NSFNoteUpdate takes a ushort, so a call casts the ORed
        /// value, e.g. (ushort)(UPDATE_FORCE | UPDATE_NOCOMMIT) = 0x0005.
        /// </summary>
        public const int UPDATE_NAME_KEY_WARNING   = 0x0002;  /* warning that other notes will get new     name key*/
        /// <summary>
        /// Distinct single bits, so combinations of these flags can be tested back with &amp;.
        /// </summary>
        public const int UPDATE_NOCOMMIT           = 0x0004;  /* don't commit to memory the new note     */
        //
        // UPDATE_NOREVISION is obsolete and discontinued.
        //
        public const int UPDATE_NOREVISION         = 0x0100;  /* DON'T rev the file write date.            */
        /*
        ** UPDATE_NOSTUB says do not make a stub for this modification.
        */
        public const int UPDATE_NOSTUB                = 0x0200;
        /*
        ** incremental update flag.  if set, notes should be NSFNoteUpdated in place rather
        ** than rewritten
        */
        public const int UPDATE_INCREMENTAL        = 0x4000;

        /* 
         * this flag is used only internally
         * causes the deleted flag to be set
         */
        public const int UPDATE_DELETED            = 0x8000;

        /* UPDATE_DUPLICATES is obsolete and discontinued */
        public const int UPDATE_DUPLICATES         = 0x0000;

        /* all notes being updated should be share_second */
        public const int UPDATE_SHARE_SECOND       = 0x00200000;
 
        /* all objects being updated should be share_second */
        public const int UPDATE_SHARE_OBJECTS      = 0x00400000;
 
        #endregion

        #region View and form pane layout constants

        // Layout Flags

        public const ushort LAYOUT_FLAG_SHOWBORDER = 0x0001;
        /// <summary>
        /// Layout flags are single bits ORed together in a ushort, e.g. SHOWBORDER | SNAPTOGRID =
        /// 0x0005.
        /// </summary>
        public const ushort LAYOUT_FLAG_SHOWGRID   = 0x0002;
        public const ushort LAYOUT_FLAG_SNAPTOGRID = 0x0004;
        public const ushort LAYOUT_FLAG_3DSTYLE    = 0x0008;
        public const ushort LAYOUT_FLAG_RTL        = 0x0010;
        public const ushort LAYOUT_FLAG_DONTWRAP   = 0x0020;        // Fixed Column/Row Sizing

        // Text flags

        public const uint LAYOUT_TEXT_FLAG_TRANS      = 0x10000000;
        /// <summary>
        /// Horizontal alignment is a two-bit field under LAYOUT_TEXT_FLAG_ALIGN_MASK and LEFT is
        /// zero, so test alignment by masking and comparing, not by testing a bit, e.g. 0x30000000
        /// &amp; 0x60000000 = 0x20000000 means centred with the transparent bit also set.
        /// </summary>
        public const uint LAYOUT_TEXT_FLAG_LEFT       = 0x00000000;
        public const uint LAYOUT_TEXT_FLAG_CENTER     = 0x20000000;
        public const uint LAYOUT_TEXT_FLAG_RIGHT      = 0x40000000;
        public const uint LAYOUT_TEXT_FLAG_ALIGN_MASK = 0x60000000;
        public const uint LAYOUT_TEXT_FLAG_VCENTER    = 0x80000000;
        public const uint LAYOUT_TEXT_FLAG_LTR        = 0x01000000;
        public const uint LAYOUT_TEXT_FLAG_RTL        = 0x02000000;
        /// <summary>
        /// Covers both direction bits, so (flags &amp; RO_MASK) compared with LTR or RTL gives the
        /// reading order, and zero means neither is set.
        /// </summary>
        public const uint LAYOUT_TEXT_FLAG_RO_MASK    = 0x03000000;
        /// <summary>
        /// Covers the transparent, alignment and vertical-centre bits (0x10, 0x20, 0x40, 0x80 in
        /// the top byte) but not the direction bits below them.
        /// </summary>
        public const uint LAYOUT_TEXT_FLAGS_MASK      = 0xF0000000;  // Text alignment, text boundary alignment

        // Layout Field Types

        public const ushort LAYOUT_FIELD_TYPE_TEXT   = 0;
        /// <summary>
        /// Field types are an enumeration of whole values, not bits, so a field has exactly one of
        /// them.
        /// </summary>
        public const ushort LAYOUT_FIELD_TYPE_CHECK  = 1;
        public const ushort LAYOUT_FIELD_TYPE_RADIO  = 2;
        public const ushort LAYOUT_FIELD_TYPE_LIST   = 3;
        public const ushort LAYOUT_FIELD_TYPE_COMBO  = 4;

        // Layout Field Flags

        public const ushort LAYOUT_FIELD_FLAG_SINGLELINE = 0x01;
        /// <summary>
        /// Field flags are separate bits in a ushort and can be ORed, e.g. SINGLELINE | NOBORDER =
        /// 0x11.
        /// </summary>
        public const ushort LAYOUT_FIELD_FLAG_VSCROLL    = 0x02; // only applies to single line edit mode (as opposed to listbox mode)
        public const ushort LAYOUT_FIELD_FLAG_MULTISEL   = 0x04; // only applies to Listbox fields
        public const ushort LAYOUT_FIELD_FLAG_STATIC     = 0x08;
        public const ushort LAYOUT_FIELD_FLAG_NOBORDER   = 0x10;
        public const ushort LAYOUT_FIELD_FLAG_IMAGE      = 0x20; // Button display style.

        /// <summary>
        /// These uint field flags use the same values as the matching LAYOUT_TEXT_FLAG_ constants,
        /// so the text masks above also apply to them, and they sit well above the ushort field
        /// flags, so both sets can share one 32-bit value.
        /// </summary>
        public const uint LAYOUT_FIELD_FLAG_LTR = 0x01000000;
        public const uint LAYOUT_FIELD_FLAG_RTL = 0x02000000;
        public const uint LAYOUT_FIELD_FLAG_TRANS = 0x10000000;
        public const uint LAYOUT_FIELD_FLAG_LEFT = 0x00000000;
        public const uint LAYOUT_FIELD_FLAG_CENTER = 0x20000000;
        public const uint LAYOUT_FIELD_FLAG_RIGHT = 0x40000000;
        public const uint LAYOUT_FIELD_FLAG_VCENTER = 0x80000000;

        #endregion

        /// <summary>
        /// Declared int while NLS_load_charset takes a uint csid, so the value is cast at that
        /// call.
        /// </summary>
        public const int NLS_CS_DEFAULT        = 0x0000FFFF;

        /// <summary>
        /// Modes passed as TranslateMode to OSTranslate; lengths there are ushort, so one call
        /// converts at most 65535 bytes of input into at most 65535 bytes of output.
        /// </summary>
        public const ushort OS_TRANSLATE_LMBCS_TO_UNICODE  = 0x0014;  // convert LMBCS to UNICODE 
        public const ushort OS_TRANSLATE_UNICODE_TO_LMBCS  = 0x0017;  // convert UNICODE to LMBCS 




        #region P/Invoke

        /// <summary>
        /// Kept private so callers go through the parameterless wrapper above, which always passes
        /// no arguments.
        /// </summary>
        [DllImport("nnotes.dll")]
        static extern ushort NotesInitExtended(int argc, IntPtr argv);

        /// <summary>
        /// Ends the runtime started by NotesInitExtended; no native call should follow it.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern void NotesTerm();

        /// <summary>
        /// Per-thread setup that returns a status; NotesTermThread is its counterpart on the same
        /// thread.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NotesInitThread();

        [DllImport("nnotes.dll")]
        internal static extern void NotesTermThread();

        /// <summary>
        /// Returns through the ref parameter a handle to a text list of servers, whose memory is
        /// reached by locking that handle and whose entries can be read with ListGetText.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSGetServerList(string portName, ref IntPtr retServerTextList);

        /// <summary>
        /// The buffer is passed as an in/out LPStr, and bufferLength should not exceed the
        /// StringBuilder's capacity, since the native side writes up to that many bytes.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort OSLoadString(IntPtr hModule, ushort stringCode,
                                                   [In, Out, MarshalAs(UnmanagedType.LPStr)]
                                               StringBuilder refBuffer, ushort bufferLength);

        /// <summary>
        /// Returns a raw pointer into the memory behind a handle; it is only usable until the
        /// matching OSUnlockObject.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern unsafe byte* OSLockObject(IntPtr handle);
        /// <summary>
        /// Locks the whole pool and adds the offset held in block.block.block to its base address,
        /// e.g. a base of 0x1000 with an offset of 0x40 gives 0x1040; release it with OSUnlockBlock
        /// on the same BLOCKID.
        /// </summary>
        internal static unsafe byte* OSLockBlock(BLOCKID block)
        {
            return OSLockObject(block.pool) + block.block.block;
        }

        [DllImport("nnotes.dll")]
        internal static extern bool OSUnlockObject(IntPtr handle);
        /// <summary>
        /// Unlocks the pool only, because the pool is what OSLockBlock locked; each OSLockBlock
        /// call needs one of these.
        /// </summary>
        internal static bool OSUnlockBlock(BLOCKID block)
        {
            return OSUnlockObject(block.pool);
        }

        /// <summary>
        /// Allocates native memory and returns a handle through retHandle, which is released with
        /// OSMemFree once no lock on it remains.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort OSMemAlloc(ushort BlkType, uint dwSize, out IntPtr retHandle);

        [DllImport("nnotes.dll")]
        internal static extern ushort OSMemFree(IntPtr handle);

        [DllImport("nnotes.dll")]
        internal static extern ushort OSMemRealloc(IntPtr Handle, uint NewSize);

        /// <summary>
        /// Builds a network path from port, server and file name into retPathName; no buffer length
        /// is passed, so the StringBuilder needs enough capacity before the call.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort OSPathNetConstruct(string portName, string serverName,
                                                         string fileName,
                                                         [MarshalAs(UnmanagedType.LPStr), In, Out]
                                                     StringBuilder retPathName);

        /// <summary>
        /// Opens a database and stores its handle in rethDB; every handle opened here needs a
        /// matching NSFDbClose.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbOpen(string PathName, ref IntPtr rethDB);

        /// <summary>
        /// ReplicaID is a pointer to the ID in native memory, and PathMaxLen should match the
        /// capacity of retPathName.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbLocateByReplicaID(IntPtr hDB, IntPtr ReplicaID,
                                                             StringBuilder retPathName, ushort PathMaxLen);

        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbClose(IntPtr hDB);

        /// <summary>
        /// Callback run for each search match; the delegate passed to NSFSearch stays reachable as
        /// an argument during the call, but anything that keeps the native pointer beyond it must
        /// keep the delegate alive.
        /// </summary>
        internal delegate ushort NsfSearchProc(IntPtr enumRoutineParameter,
                                               ref SEARCH_MATCH pSearchMatch,
                                               ref ITEM_TABLE summary_info);

        /// <summary>
        /// SearchFlags takes an OR of SEARCH_ constants and NoteClassMask takes NOTE_CLASS_ bits
        /// cast to ushort; EnumRoutineParameter is handed to every EnumRoutine call, giving the
        /// callback its context.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFSearch(IntPtr hDB, IntPtr hFormula, string ViewTitle, ushort SearchFlags,
                                                ushort NoteClassMask, IntPtr Since, NsfSearchProc EnumRoutine,
                                                IntPtr EnumRoutineParameter, IntPtr retUntil);

        /// <summary>
        /// Both lengths are ushort and must be the string lengths in bytes; on success rethFormula
        /// holds the compiled formula, which can be locked and passed as the byte* to
        /// NSFComputeStart, and on failure the retCompile outputs locate the error.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFFormulaCompile(string FormulaName, ushort FormulaNameLength,
                                                        string FormulaText, ushort FormulaTextLength,
                                                        out IntPtr rethFormula, out ushort retFormulaLength,
                                                        out ushort retCompileError, out ushort retCompileErrorLine,
                                                        out ushort retCompileErrorColumn,
                                                        out ushort retCompileErrorOffset,
                                                        out ushort retCompileErrorLength);

        /// <summary>
        /// Turns compiled formula bytes back into text through a handle in rethFormulaText with its
        /// length; fSelectionFormula uses the 4-byte bool marshalling.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFFormulaDecompile(IntPtr pFormulaBuffer, bool fSelectionFormula, out IntPtr rethFormulaText, out ushort retFormulaTextLength);

        /// <summary>
        /// Takes ushort open flags, so only the ushort OPEN_ values fit; each note handle obtained
        /// here or by the two calls below is released with NSFNoteClose.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteOpen(IntPtr hDatabase, NOTEID noteId, ushort open_flags, out IntPtr hNote);

        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteOpenExt(IntPtr hDatabase, NOTEID noteId, uint flags, out IntPtr hNote);

        /// <summary>
        /// The UNID goes by ref, so the native side reads the caller's structure in place.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteOpenByUNID(IntPtr hDB, ref UNID pUNID, ushort flags,
                                                        out IntPtr note_handle);

        /// <summary>
        /// The ref outputs must be initialised before the call because C# requires a ref argument
        /// to be definitely assigned, unlike retNoteID, which is an out.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbGetNoteInfoByUNID(IntPtr hDB, ref UNID pUNID, out NOTEID retNoteID,
                                                             ref ORIGINATORID retOID, ref TIMEDATE retModTime,
                                                             ref ushort flags);

        /// <summary>
        /// Index selects which special note to look up, and its ID comes back in retNoteID.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbGetSpecialNoteID(IntPtr hDB, ushort Index, out NOTEID retNoteID);
 
        //CAVEAT:
        //note flags is actually defined as a WORD not as DWORD
        [DllImport("nnotes.dll")]
        private static extern void NSFNoteGetInfo(IntPtr hNote, ushort note_member, out ushort value_ptr);
        
        /// <summary>
        /// Overload for selectors whose value is 32 bits, such as _NOTE_RESPONSE_COUNT (DWORD);
        /// 16-bit selectors use the ushort overload instead.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern void NSFNoteGetInfo(IntPtr hNote, ushort note_member, out uint value_ptr);
        
        /// <summary>
        /// Passes _NOTE_FLAGS through the ushort overload, so the result can be tested directly,
        /// e.g. (noteFlags &amp; NOTE_FLAG_ABSTRACTED) != 0.
        /// </summary>
        internal static void NSFNoteGetInfoFlags(IntPtr hNote, out ushort noteFlags )
        {
            NSFNoteGetInfo(hNote, _NOTE_FLAGS, out noteFlags);
        }

        /// <summary>
        /// Releases a note handle from any of the open calls; after it the handle must not be used.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteClose(IntPtr hNote);

        /// <summary>
        /// Fills retBuffer with the database info text; give the StringBuilder NSF_INFO_SIZE
        /// capacity, as no length is passed.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbInfoGet(IntPtr hDb,
                                                  [MarshalAs(UnmanagedType.LPStr)] StringBuilder retBuffer);
        
        /// <summary>
        /// Returns the database ID as a TIMEDATE through retDbID.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbIDGet(IntPtr hDb, out TIMEDATE retDbID);
        
        /// <summary>
        /// Reports two separate times, one for data changes and one for non-data changes.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbModifiedTime(IntPtr hDb, out TIMEDATE retDataModified,
                                                        out TIMEDATE retNonDataModified);
        
        /// <summary>
        /// Reads the info text from NSFDbInfoGet, and What takes an INFOPARSE_ selector; Length
        /// should not exceed the capacity of Buffer.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern void NSFDbInfoParse([MarshalAs(UnmanagedType.LPStr)] StringBuilder Info, ushort What,
                                                  [MarshalAs(UnmanagedType.LPStr)]
                                              StringBuilder Buffer, ushort Length);

        /// <summary>
        /// The class comes back as ushort and is compared with NOTE_CLASS_ values cast to ushort.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbGetNoteInfo(IntPtr hDb, NOTEID NoteID, out ORIGINATORID retNoteOID,
                                                       out TIMEDATE retModified, out ushort retNoteClass);

        /// <summary>
        /// Fills a DBREPLICAINFO structure through the out parameter.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbReplicaInfoGet(IntPtr hDB, out DBREPLICAINFO retReplicationInfo);

        /// <summary>
        /// Extracts an attachment using a key obtained from NSFNoteDecrypt, passed by ref.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteExtractFile(IntPtr hNote, BLOCKID itemBlockId, string fileName,
                                                         ref ENCRYPTION_KEY DecryptionKey);
        /// <summary>
        /// Same entry point with the key as a raw pointer, so IntPtr.Zero can be passed when no key
        /// is given.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteExtractFile(IntPtr hNote, BLOCKID itemBlockId, string fileName,
                                                         IntPtr DecryptionKey);

        /// <summary>
        /// Writes into retKeyForAttachments the key that the ref overload of NSFNoteExtractFile
        /// accepts.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteDecrypt(IntPtr hNote, ushort DecryptFlags,
                                                     out ENCRYPTION_KEY retKeyForAttachments);

        /// <summary>
        /// Both bools use 4-byte marshalling; hCC is a raw handle, so IntPtr.Zero can be passed
        /// where no handle is supplied.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort MIMEConvertCDParts(IntPtr hNote, bool bCanonical, bool bIsMime, IntPtr hCC);

        [DllImport("nnotes.dll")]
        internal static extern bool NSFNoteHasMIME(IntPtr hNote);

        /// <summary>
        /// Finds the first item with the given name and returns both its item BLOCKID and its value
        /// BLOCKID with type and length; the value can be read through OSLockBlock. A missing item
        /// gives a status that masks to ERR_ITEM_NOT_FOUND.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemInfo(IntPtr hNote, string itemName, ushort nameLen,
                                                  out BLOCKID item_blockid, out ushort value_datatype,
                                                  out BLOCKID value_blockid, out uint value_len);

        /// <summary>
        /// Continues after the item given in nextItem, so calling it repeatedly with the last
        /// item_blockid walks through further items of the same name.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemInfoNext(IntPtr hNote, BLOCKID nextItem, string item_name, ushort name_len,
                                                      out BLOCKID item_blockid_ptr, out ushort value_type_ptr,
                                                      out BLOCKID value_blockid_ptr, out uint value_len_ptr);

        /// <summary>
        /// Walks the records of a value given by its BLOCKID and length, such as those from
        /// NSFItemInfo, and calls actionRoutine for each one with userData as its context.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort EnumCompositeBuffer(BLOCKID itemValue, uint itemValueLength,
                                                          ActionRoutineProc actionRoutine, IntPtr userData);

        /// <summary>
        /// Record callback that receives the record as a byte* rather than the IntPtr of
        /// ActionRoutineProc.
        /// </summary>
        internal unsafe delegate ushort EnumCompositeRoutine(byte* RecordPtr, ushort RecordType, uint dwRecordLength,
                                                             IntPtr userData);

        /// <summary>
        /// Item callback for NSFItemScan that gets each item's name with its length and a raw
        /// pointer to its value with the value length.
        /// </summary>
        internal unsafe delegate ushort LNCALLBACKPTR(ushort Spare, ushort ItemFlags, String name,
                                                      ushort nameLength, byte* Value, uint ValueLength,
                                                      IntPtr routineParameter);

        /// <summary>
        /// Calls itemScanRoutine for the items of a note and passes funcParam through as
        /// routineParameter.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemScan(IntPtr hNote, LNCALLBACKPTR itemScanRoutine, IntPtr funcParam);

        /// <summary>
        /// Both results are ref bools marshalled as 4-byte values and should be set to false before
        /// the call.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteIsSignedOrSealed(IntPtr note_handle, ref bool signed_flag_ptr,
                                                              ref bool sealed_flag_ptr);

        /// <summary>
        /// The two format pointers can be IntPtr.Zero; TextBufferLength should match the
        /// StringBuilder's capacity, and retTextLength reports how much text was written.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort ConvertTIMEDATEToText(IntPtr IntlFormat, IntPtr TextFormat,
                                                            ref TIMEDATE InputTime,
                                                            [MarshalAs(UnmanagedType.LPStr), In, Out]
                                                        StringBuilder retTextBuffer, ushort TextBufferLength,
                                                            out ushort retTextLength);

        /// <summary>
        /// Converts the TIME structure in place, and the bool result uses 4-byte marshalling.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern bool TimeGMToLocal(ref TIME Time);

        /// <summary>
        /// Returns the zone and daylight-saving setting through the two ref ints.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern void OSCurrentTimeZone(ref int retZone, ref int retDST);

        /// <summary>
        /// Unsafe overload that reads InLength bytes from a raw pointer into a managed byte array
        /// of OutLength bytes.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern ushort OSTranslate(ushort TranslateMode, byte* In, ushort InLength, byte[] Out, ushort OutLength);

        /// <summary>
        /// Overload that takes managed text marshalled as LPStr and writes to an unmanaged buffer
        /// that the caller allocates and frees.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort OSTranslate(ushort TranslateMode, [In, MarshalAs(UnmanagedType.LPStr)]string In, ushort InLength, IntPtr Out, ushort OutLength);

        /// <summary>
        /// Returns a pointer into the list itself plus its length, so exactly retTextLength bytes
        /// should be read while the list memory stays locked; fPrefixDataType says whether the list
        /// memory begins with a data-type word.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern ushort ListGetText(void* pList, bool fPrefixDataType, ushort EntryNumber, out byte* retTextPointer, out ushort retTextLength);

        /// <summary>
        /// Gets an object's size before reading it; NSFDbReadObject then reads a range of it, e.g.
        /// a 100000-byte object read in 65536-byte parts uses offset 0 with length 65536, then
        /// offset 65536 with length 34464.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbGetObjectSize(IntPtr hDB, uint ObjectID, ushort ObjectType, out uint retSize,
                                                         out ushort retClass, out ushort retPrivileges);

        /// <summary>
        /// Each read returns a new buffer handle in rethBuffer, which is locked to get at the bytes
        /// and freed afterwards.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbReadObject(IntPtr hDB, uint ObjectID, uint Offset, uint Length,
                                                      out IntPtr rethBuffer);

        /// <summary>
        /// Gives the size in bytes of the on-disk form of an ODS type such as _FILEOBJECT, which is
        /// what a record of that type takes up in a buffer.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern unsafe ushort ODSLength(ushort type);

        /// <summary>
        /// Overloads of one entry point that differ in how source and destination are passed; those
        /// taking the source pointer by ref let the native side move it past what was read, while
        /// the by-value overloads leave the caller's pointer where it was.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern unsafe void ODSReadMemory(ref IntPtr ppSrc, ushort type, byte* pDest, ushort iterations);

        /// <summary>
        /// Source and destination are plain pointers passed by value, so the caller's copy of ppSrc
        /// does not change.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern void ODSReadMemory(IntPtr ppSrc, ushort type, IntPtr pDest, ushort iterations);

        /// <summary>
        /// Reads ushort values through a char* source, and iterations says how many values of the
        /// type are read.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern unsafe void ODSReadMemory(char* ppSrc, ushort type, ref ushort pDest, ushort iterations);
        /// <summary>
        /// Same as the previous overload but with a uint destination.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern unsafe void ODSReadMemory(char* ppSrc, ushort type, ref uint pDest, ushort iterations);

        /// <summary>
        /// Reads into a managed byte array, which must hold iterations times ODSLength(type) bytes.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern void ODSReadMemory(ref byte* ppSrc, ushort type, byte[] pDest, ushort iterations);

        /// <summary>
        /// Fills a FILEOBJECT from the source and moves the byte* forward past it.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern void ODSReadMemory(ref byte* ppSrc, ushort type, ref FILEOBJECT pDest,
                                                         ushort iterations);

        /// <summary>
        /// Fills an OBJECT_DESCRIPTOR from the source and moves the byte* forward past it.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern void ODSReadMemory(ref byte* ppSrc, ushort type,
                                                         ref OBJECT_DESCRIPTOR pDest, ushort iterations);

        /// <summary>
        /// Starts the item-definition sequence: get the table handle here, lock it to a byte*, call
        /// NSFItemDefExtLock, read NSFItemDefExtEntries and then NSFItemDefExtGetEntry for each
        /// entry, then call NSFItemDefExtUnlock and NSFItemDefExtFree in that order.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbItemDefTableExt(IntPtr hDB, out IntPtr retItemNameTable);

        /// <summary>
        /// Fills the lock structure that the entry calls below take by ref; it is valid only until
        /// NSFItemDefExtUnlock.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern ushort NSFItemDefExtLock(byte* ItemDefTable,
                                                               out ITEM_DEFINITION_TABLE_LOCK ItemDefTableLock);

        /// <summary>
        /// Writes the number of entries in the locked table to NumEntries.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemDefExtEntries(ref ITEM_DEFINITION_TABLE_LOCK ItemDefTableLock,
                                                           out uint NumEntries);

        /// <summary>
        /// ItemName receives a pointer to the name inside the table and ItemLength its length, so
        /// the name is read only while the table is locked.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern ushort NSFItemDefExtGetEntry(ref ITEM_DEFINITION_TABLE_LOCK ItemDefTableLock,
                                                                   uint ItemNum,
                                                                   out ushort ItemType, out ushort ItemLength,
                                                                   char** ItemName);

        /// <summary>
        /// Releases the lock taken by NSFItemDefExtLock on the same table pointer.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern ushort NSFItemDefExtUnlock(byte* ItemDefTable,
                                                                 ref ITEM_DEFINITION_TABLE_LOCK ItemDefTableLock);

        /// <summary>
        /// Frees the table once it is unlocked.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern ushort NSFItemDefExtFree(byte* ItemDeftable);

        /// <summary>
        /// SepChar uses the default ANSI char marshalling as a single byte; BufferLength should
        /// match the StringBuilder's capacity.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemConvertToText(IntPtr hNote, string ItemName,
                                                           [MarshalAs(UnmanagedType.LPStr), In, Out]
                                                       StringBuilder retBuffer, ushort BufferLength, char SepChar);

        /// <summary>
        /// Converts a value addressed by its BLOCKID, type and length from NSFItemInfo; textBufLen
        /// should match the capacity of textBufPtr.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemConvertValueToText(ushort valueType, BLOCKID valueBid, uint valueLen,
                                                               [MarshalAs(UnmanagedType.LPStr)] StringBuilder textBufPtr,
                                                               ushort textBufLen, char separator);

        /// <summary>
        /// Returns the entry count itself rather than a status.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemGetTextListEntries(IntPtr hNote, string itemName);

        /// <summary>
        /// Reads one entry by position, so a count of 3 from NSFItemGetTextListEntries gives
        /// positions 0, 1 and 2; bufferLen should match the capacity of textBuffer.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemGetTextListEntry(IntPtr hNote, string itemName, ushort entryPosition,
                                                             [MarshalAs(UnmanagedType.LPStr), In, Out]
                                                         StringBuilder textBuffer, ushort bufferLen);

        /// <summary>
        /// Returns an ACL handle in rethACL for the ACL calls that follow.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFDbReadACL(IntPtr hDB, out IntPtr rethACL);

        /// <summary>
        /// No length is passed, so privNameBuffer needs enough capacity before the call.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort ACLGetPrivName(IntPtr hACL, ushort PrivNum,
                                                     [MarshalAs(UnmanagedType.LPStr)]
                                                 StringBuilder privNameBuffer);

        /// <summary>
        /// Called for each ACL entry with its name, access level, role bits and flags; pParams
        /// carries the EnumFuncParam given to ACLEnumEntries.
        /// </summary>
        internal delegate void EnumACLCallback(IntPtr pParams, string Name, ushort wAccessLevel,
                                               ref ACL_PRIVILEGES pRoleBits, ushort wAccessFlags);

        /// <summary>
        /// Calls EnumFunc once for each entry in the ACL and passes EnumFuncParam through to it.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort ACLEnumEntries(IntPtr hACL, EnumACLCallback EnumFunc, IntPtr EnumFuncParam);

        /// <summary>
        /// Returns the access level, privileges and flags through out parameters, plus a handle in
        /// rethPrivNames.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort ACLLookupAccess(IntPtr hACL, out NAMES_LIST pNamesList,
                                                      out ushort retAccessLevel, out ACL_PRIVILEGES retPrivileges,
                                                      out ushort retAccessFlags, out IntPtr rethPrivNames);

        /// <summary>
        /// NoteItem plays the same part as fPrefixDataType in ListGetText and says whether the list
        /// begins with a data-type word.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static unsafe extern ushort ListGetNumEntries(byte* vList, bool NoteItem);
        
        /// <summary>
        /// Uses ANSI string marshalling through CharSet, so all three string arguments are passed
        /// as single-byte text.
        /// </summary>
        [DllImport("nxrtf.dll", CharSet = CharSet.Ansi)]
        public static extern ushort ExportRTF(string sTempFile, ushort flags, ushort hmod, string altlibrary, string sRTFFile);

        /// <summary>
        /// Converts length bytes from buffer into outBuffer, and outLength should not exceed
        /// outBuffer.Length.
        /// </summary>
        [DllImport("nxrtf.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe ushort CD2RTF(byte* buffer, ushort length, ushort flags, ushort hmod, string altlibrary, byte[] outBuffer, ushort outLength);

        /// <summary>
        /// Class takes a NOTE_CLASS_ value cast to ushort, and the found ID comes back in
        /// retNoteID.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NIFFindDesignNote(IntPtr dbHandle, string name, ushort Class, out NOTEID retNoteID);

        [DllImport("nnotes.dll")]
        internal static extern ushort NIFFindDesignNoteExt(IntPtr dbHandle, string name, ushort Class,
                                                          string designFlags, out NOTEID retNoteID);

        /// <summary>
        /// Many outputs are raw pointers, so IntPtr.Zero can be passed for those not wanted; the
        /// collection handle from rethCollection is closed with NIFCloseCollection.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NIFOpenCollection(IntPtr hViewDB, IntPtr hDataDB, NOTEID ViewNoteID,
                                                        ushort OpenFlags, IntPtr hUnreadList, out IntPtr rethCollection,
                                                        IntPtr rethViewNote, IntPtr retViewUNID, IntPtr rethCollapsedList,
                                                        IntPtr rethSelectedList);

        [DllImport("nnotes.dll")]
        internal static extern ushort NIFUpdateCollection(IntPtr hCollection);

        [DllImport("nnotes.dll")]
        internal static extern ushort NIFCloseCollection(IntPtr hCollection);

        /// <summary>
        /// IndexPos goes by ref so the native side can move the position, letting the next call
        /// continue where this one ended; the entries arrive in a buffer handle together with a
        /// count and signal flags.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NIFReadEntries(IntPtr hCollection, ref COLLECTIONPOSITION IndexPos,
                                                     ushort SkipNavigator, uint SkipCount, ushort ReturnNavigator,
                                                     uint ReturnCount, uint ReturnMask, out IntPtr rethBuffer,
                                                     IntPtr dummy1, IntPtr dummy2, out uint retNumEntriesReturned,
                                                     out ushort retSignalFlags);

        /// <summary>
        /// Opens a compound-text context for an item of the note; content is added with the
        /// CompoundTextAdd calls and CompoundTextAssimilateItem, then the context is ended with
        /// CompoundTextClose or dropped with CompoundTextDiscard.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort CompoundTextCreate(IntPtr hNote, string pszItemName, out IntPtr phCompound);

        /// <summary>
        /// Drops the context without producing output; use it instead of CompoundTextClose, not
        /// after it.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern void CompoundTextDiscard(IntPtr hCompound);

        /// <summary>
        /// Adds the rendering of a note to the context, with hFormNote as a second raw note handle.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort CompoundTextAddRenderedNote(IntPtr hCompound,IntPtr hNote,
            IntPtr hFormNote, uint dwFlags);

        /// <summary>
        /// Appends dwRecordLength bytes of records starting at pvRecord.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort CompoundTextAddCDRecords(IntPtr hCompound, IntPtr pvRecord, uint dwRecordLength);

        /// <summary>
        /// Passes TIMEDATE and both UNID structures by value.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort CompoundTextAddDocLink(IntPtr hCompound, TIMEDATE DBReplicaID, UNID ViewUNID,
            UNID NoteUNID, string pszComment, uint dwFlags);
        
        /// <summary>
        /// dwTextLen is the length of pchText, and FONTID is passed by value.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort CompoundTextAddTextExt(
                IntPtr hCompound,                   /* in: handle to compound context */
                uint    dwStyleID,         /* in: style ID */
                FONTID  FontID,            /* in: font table ID */
                string  pchText,    /* in: text buffer */
                uint    dwTextLen,       /* in: length of text buffer */
                string pszLineDelim,/* in: line delimiter */
                uint    dwFlags,          /* in: flags to control appending */
                IntPtr   pInfo               /* pointer to optional text attributes */
                );

        /// <summary>
        /// Copies the named item of hNote into the context.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort CompoundTextAssimilateItem(
            IntPtr hCompound, /* in: handle to compound context */
            IntPtr hNote,/* in: handle to non-compound note from which to get an item */
            string pszItemName,/* in: item name */
            uint dwFlags  /* in: AssimilateItem flags */);

        /// <summary>
        /// Loads a character set and returns a pointer in pInfo that must later go to
        /// NLS_unload_charset.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort NLS_load_charset(
            uint        csid,
            out IntPtr  pInfo
            );

        /// <summary>
        /// Releases the pointer obtained from NLS_load_charset.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort NLS_unload_charset(IntPtr  pInfo);

        /// <summary>
        /// Ends the context and returns its records either as a memory buffer with its size or as a
        /// temporary file named in pchReturnFile, whose capacity should match wReturnFileNameSize.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort CompoundTextClose(
                IntPtr hCompound,           /* in: handle to compound context */
                ref IntPtr phReturnBuffer,  /* returned: handle to memory buffer storing the CD record stream */
                ref uint pdwReturnBufferSize,  /* returned: the size of the memory buffer */
                StringBuilder pchReturnFile,   /* returned: name of the temporary file storing the CD record stream */
                ushort    wReturnFileNameSize  /* in: size of the buffer for storing the temporary file name */
                );

        /// <summary>
        /// Record callback shared by EnumCompositeBuffer and EnumCompositeFile, which pass their
        /// context pointer through as vContext.
        /// </summary>
        public delegate ushort ActionRoutineProc(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext);

        /// <summary>
        /// Enumerates the records stored in a file, such as the temporary file named by
        /// CompoundTextClose, calling ActionRoutine for each.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort EnumCompositeFile(string filename, ActionRoutineProc ActionRoutine, IntPtr vContext);

        /// <summary>
        /// Creates a conversion context held as a uint, not an IntPtr; the sequence is this read,
        /// then ConvertNotesBitmap, then ConvertNotesBitmapFree with the same context.
        /// </summary>
        [DllImport("nnotes.dll")]
        public extern static ushort ConvertNotesBitmapRead(ref uint phConvertContext, ushort cdSignature, IntPtr pCDRecord,
            uint recordLength);

        /// <summary>
        /// Receives converted image data chunk by chunk, and totalImageSizeInBytes gives the full
        /// size so a writer can size its storage once.
        /// </summary>
        public unsafe delegate ushort ConvertNBmpWriter(IntPtr pWriterCtx,
            byte* bytes, uint byteCount, uint totalImageSizeInBytes);

        /// <summary>
        /// Sends the converted image to pWriter in chunks of at most maxChunkSize bytes, passing
        /// pWriterCtx through to each call.
        /// </summary>
        [DllImport("nnotes.dll")]
        public extern static ushort ConvertNotesBitmap(uint hConvertContext, ushort convertTo, uint maxChunkSize, ConvertNBmpWriter pWriter,
            IntPtr pWriterCtx);

        /// <summary>
        /// Takes the context by ref, matching how ConvertNotesBitmapRead created it.
        /// </summary>
        [DllImport("nnotes.dll")]
        public extern static ushort ConvertNotesBitmapFree(ref uint hConvertContext);

        /// <summary>
        /// Takes the compiled formula as a byte*, so the handle from NSFFormulaCompile stays locked
        /// while the compute handle is in use; NSFComputeStop ends it.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal extern static unsafe ushort NSFComputeStart(ushort flags,
                      byte* lpCompiledFormula,
                      out IntPtr rethCompute);

        /// <summary>
        /// Evaluates the formula against one note and reports through three bool outs whether the
        /// note matched, should be deleted or was changed; rethResult holds the result with its
        /// length.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal extern static  ushort NSFComputeEvaluate(IntPtr hCompute,
                      IntPtr hNote,
                      out IntPtr rethResult,
                      out ushort retResultLength,
                      out bool retNoteMatchesFormula,
                      out bool retNoteShouldBeDeleted,
                      out bool retNoteModified);

        /// <summary>
        /// Ends the compute handle that NSFComputeStart created.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal extern static ushort NSFComputeStop(
                IntPtr hCompute);

        /// <summary>
        /// pEncryptionKey is a raw pointer and fOverwrite uses 4-byte bool marshalling.
        /// </summary>
        [DllImport("nnotes.dll")]
        public static extern ushort NSFNoteExtractOLE2Object(IntPtr hNote,
                string pszObjectName,
                string pszFileName,
                IntPtr pEncryptionKey,
                bool fOverwrite,
                ushort dwFlags);

        
        /// <summary>
        /// itemNameLength is the length of itemName, e.g. 6 for "$TITLE".
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemDelete(IntPtr hNote, string itemName, ushort itemNameLength);

        /// <summary>
        /// Deletes the single item identified by the item BLOCKID that NSFItemInfo returned.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemDeleteByBLOCKID(IntPtr hNote, BLOCKID blockID);

        /// <summary>
        /// Takes an OR of UPDATE_ flags cast to ushort.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteUpdate(IntPtr hNote, ushort updateFlags);

        /// <summary>
        /// Copies the source note and writes the new handle into hDestinationNote.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteCopy(IntPtr hSourceNote, ref IntPtr hDestinationNote);

        /// <summary>
        /// item_type takes a TYPE_ value and item_value points to value_len bytes of native memory;
        /// name_len is the length of item_name.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFItemAppend(IntPtr note_handle, ushort item_flags, string item_name, ushort name_len,
            ushort item_type, IntPtr item_value, uint value_len);

        /// <summary>
        /// Writes the generated OID through the raw pointer, which must point to storage of the
        /// OID's size.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern unsafe ushort NSFDbGenerateOID(IntPtr hDBHandle, void* OID);

        /// <summary>
        /// value must point to data of the type named for the _NOTE_ selector, e.g. a 2-byte WORD
        /// for _NOTE_CLASS.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern unsafe ushort NSFNoteSetInfo(IntPtr hNote,  ushort noteMember, void* value);

        //compute with form

        internal unsafe delegate ushort CWF_ERROR_PROC(IntPtr pCDField,
                             ushort phase,
                             ushort error,
                             IntPtr ErrorText,
                             ushort wErrorTextSize,
                             IntPtr ctx);

        /// <summary>
        /// ErrorRoutine is called for errors during the computation, with CallersContext passed
        /// through as ctx.
        /// </summary>
        [DllImport("nnotes.dll")]
        internal static extern ushort NSFNoteComputeWithForm(IntPtr hNote,
                             IntPtr hFormNote, 
                             uint dwFlags, 
                             CWF_ERROR_PROC ErrorRoutine, 
                             IntPtr CallersContext);
        
        //it is not an api but an importer
        [DllImport("msvcrt.dll")]
        public static extern unsafe uint fread(ref IntPtr Buffer, uint Size, uint Count, IntPtr Stream);

        #endregion
    }
}
