/*
 * Static helpers around the Notes C API: they turn raw item values and native text into .NET
 * objects, compile and evaluate formulas against notes, read ACL entries, find the installed Notes
 * client or Domino server in the registry, and rewrite exported HTML so images and attachments
 * point at placeholder URLs. Item values start with a two-byte type word that BufferToObject
 * switches on. ParseItemTable walks an item table, decodes each value that way and merges repeated
 * names with AddLabelData. Formula runners compile, lock, start and evaluate in that order,
 * releasing compiled formulas and result buffers in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security.Cryptography;


namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// All members are static, so the collections and properties below are process-wide and shared
    /// by every caller; nothing in this class guards them with a lock.
    /// </summary>
    internal static class NotesUtils
    {
        /// <summary>
        /// Capacity of the StringBuilder that GetAPIError fills; the same value is passed to
        /// OSLoadString as the buffer length, so the call is told no more than 256 characters fit.
        /// </summary>
        private const int MAXMESSAGETEXT = 256;
        /// <summary>
        /// Mask used by ERR to keep the low 14 bits of a status word, so 0x8123 becomes 0x0123 and
        /// the bits above bit 13 are dropped before the message is looked up.
        /// </summary>
        private const ushort ERR_MASK = 0x3FFF;

        /// <summary>
        /// Data-type codes read from the first two bytes of an item value; BufferToObject,
        /// GetTimeDateBuffer and CDRunFormula switch on them. ITEM_TYPE_NOTEREF_LIST and
        /// ITEM_TYPE_SECURITY_PARENT_REF share the value 4, so one switch can hold a case label for
        /// only one of them.
        /// </summary>
        private const ushort ITEM_TYPE_RICH_TEXT = 1;
        private const ushort ITEM_TYPE_NOTEREF_LIST = 4;
        private const ushort ITEM_TYPE_SECURITY_PARENT_REF = 4;
        private const ushort ITEM_TYPE_MIME_PART = 25;
        private const ushort ITEM_TYPE_NUMBER = 768;
        private const ushort ITEM_TYPE_NUMBER_RANGE = 769;
        private const ushort ITEM_TYPE_TIME_DATE = 1024;
        private const ushort ITEM_TYPE_TIME_DATE_RANGE = 1025;
        private const ushort ITEM_TYPE_TEXT = 1280;
        private const ushort ITEM_TYPE_TEXT_LIST = 1281;
        private const ushort ITEM_TYPE_RFC822_TEXT = 1282;
        private const ushort ITEM_TYPE_FORMULA = 1536;
        private const ushort ITEM_TYPE_USERID = 1792;

        private const ushort ERROR_UNSUPPORTED_LOTUS_FUNCTION = 1292;

        /// <summary>
        /// Masks the status with ERR first, then has OSLoadString fill a StringBuilder of
        /// MAXMESSAGETEXT capacity, passing IntPtr.Zero as the first argument.
        /// </summary>
        internal static string GetAPIError(ushort status)
        {
            StringBuilder sb = new StringBuilder(MAXMESSAGETEXT);
            NotesApi.OSLoadString(IntPtr.Zero, ERR(status), sb, (ushort)sb.Capacity);
            return sb.ToString();
        }

        internal static ushort ERR(ushort status)
        {
            return (ushort)((uint)status & ERR_MASK);
        }

        public const int MAX_TEXT_LEN = 1000;
        /// <summary>
        /// Size of the type word in front of every item value; the decoders step past it before
        /// reading data and subtract it from the value length to get the data length.
        /// </summary>
        private const int DATATYPE_SIZE = 2;

        /// <summary>
        /// Keys used in the item dictionaries; ParseItemTable writes FORM, ALL_MODIFIERS and
        /// MODIFIED_BY in place of the raw Form and $UPDATEDBY item names.
        /// </summary>
        public const string MODIFIED_DATE = "modified";
        public const string MODIFIED_BY = "modifiedBy";
        public const string ALL_MODIFIERS = "LotusNotes.All Modifiers";
        public const string CREATED_DATE = "created";
        public const string CREATED_BY = "createdBy";
        public const string EXPIRE_DATE = "LotusNotes.ExpireDate";
        public const string EXPIRED = "LotusNotes.Expired";
        public const string FORM = "LotusNotes.Form";
        public const string MAINFORMID = "LotusNotes.MainFormID";
        public const string LOTUSNOTES_ID = "Id";

        public const string TITLE = "Title";

        /// <summary>
        /// Characters that GetValidSPFileName deletes from a name, one after another.
        /// </summary>
        public const string INVALID_CHARACTERS_IN_SP_FILENAME = "/\\<>?*:#&|\"%{}~";

        /// <summary>
        /// Folder segment placed in the name attribute that the field-based FixHtmlForAttachments
        /// adds to each image.
        /// </summary>
        public const string INFOPATHIMAGEFOLDER = "_infoPathImageFolder";

        /// <summary>
        /// Holds the ten fixed keys defined above; the list is public and mutable, so a change by
        /// any caller affects the whole process.
        /// </summary>
        public static List<string> HardCodedPropertyNames = new List<string>(new string[] { LOTUSNOTES_ID,
																							CREATED_DATE,
																							CREATED_BY,
																							MODIFIED_DATE,
																							MODIFIED_BY,
																							ALL_MODIFIERS,
																							FORM,
																							EXPIRE_DATE,
                                                                                            EXPIRED,
																							TITLE});

        /// <summary>
        /// Process-wide mutable collections shared with other code. In this class only
        /// OleObjectsToNewName is read, by the field-based FixHtmlForAttachments, which maps an
        /// image alt text to a replacement name.
        /// </summary>
        public static Dictionary<string, bool> FormHideFlagDict = new Dictionary<string, bool>();

        public static List<RTFHandler.OLEObject> OleObjects = new List<RTFHandler.OLEObject>();

        public static Dictionary<string, string> OleObjectsToNewName = new Dictionary<string, string>();

        public static Dictionary<string, string> OriginalFieldValues = new Dictionary<string, string>();

        /// <summary>
        /// Read by StripLotusNotesUserHeaders: null, empty or "User/Domain" select the domain-first
        /// output, and any other value the user-first output.
        /// </summary>
        public static string UserFormat { get; set; }

        #region ReadIMAGERs
        /// <summary>
        /// Uses the same OSTranslate mode as the string helpers but returns the raw output array;
        /// the buffer and the size the call is told are both InLength bytes, and the translated
        /// length returned by the call is not used.
        /// </summary>
        internal static unsafe byte[] ReadBuffer(byte* In, ushort InLength)
        {
            byte[] Out = new byte[InLength];

            NotesApi.OSTranslate(0x14, In, InLength, Out, (ushort)Out.Length);

            return Out;
        }
        #endregion

        #region String Helper Functions
        /// <summary>
        /// Sizes the output at twice the input plus 512 bytes, then decodes only the returned byte
        /// count as UTF-16. Example: 100 input bytes give a 712-byte buffer. The size is cast to
        /// ushort, so from 32512 input bytes on it wraps: 32512 gives 65536, which is passed as 0.
        /// </summary>
        internal static unsafe string OSTranslate(byte* In, ushort InLength)
        {
            byte[] Out = new byte[InLength * 2 + 512];

            ushort retTextLength = NotesApi.OSTranslate(0x14, In, InLength, Out, (ushort)Out.Length);

            {
                return Encoding.Unicode.GetString(Out, 0, retTextLength);
            }

        }

        /// <summary>
        /// Pins the array so its address stays fixed while the native call reads it; startIndex
        /// must be a valid index into In, and length is cast to ushort, so values above 65535 wrap.
        /// </summary>
        internal static unsafe string OSTranslate(byte[] In, int startIndex, int length)
        {
            fixed (byte* pBuf = &In[startIndex])
            {
                return OSTranslate(pBuf,
                    (ushort)length);
            }
        }

        /// <summary>
        /// Pointer form: offsets the pointer by startIndex without pinning anything, so the caller
        /// must keep the memory valid during the call.
        /// </summary>
        internal static unsafe string OSTranslate(byte* In, int startIndex, int length)
        {
            return OSTranslate(&In[startIndex], (ushort)length);
        }



        /// <summary>
        /// Locks the block's pool, copies valueLength bytes starting at the block's offset within
        /// that pool, then unlocks; the returned array is a managed copy, so it stays usable after
        /// the unlock.
        /// </summary>
        internal static unsafe byte[] GetBufferFromBlock(BLOCKID valueBlockId, uint valueLength)
        {
            byte* ItemData = (byte*)NotesApi.OSLockObject((IntPtr)valueBlockId.pool);
            byte[] Buffer = new byte[valueLength];
            for (int j = 0; j < Buffer.Length; j++)
            {
                Buffer[j] = ItemData[valueBlockId.block.block + j];
            }
            NotesApi.OSUnlockObject((IntPtr)valueBlockId.pool);
            return Buffer;


        }



        /// <summary>
        /// Reads the RANGE header, then ListEntries 8-byte doubles packed right after it;
        /// RangeEntries is never read, so only the list part comes back. Example: ListEntries 3
        /// reads doubles at header end +0, +8 and +16.
        /// </summary>
        private static List<double> ProcessNumberRangeItem(byte[] data, int startIndex)
        {
            int Pos = startIndex;
            RANGE numberRange = UnsafeBitConverter.ToRange(data, Pos);
            Pos += RANGE.GetSize();

            List<double> l = new List<double>(numberRange.ListEntries);

            for (int j = 0; j < numberRange.ListEntries; j++)
            {
                double num = UnsafeBitConverter.ToDouble(data, Pos);
                l.Add(num);
                Pos += 8;
            }

            return l;
        }

        /// <summary>
        /// Same walk as the array overload, reading straight from unmanaged memory that the caller
        /// keeps alive.
        /// </summary>
        private static unsafe List<double> ProcessNumberRangeItem(byte* data, int startIndex)
        {
            int Pos = startIndex;
            RANGE numberRange = UnsafeBitConverter.ToRange(data, Pos);
            Pos += RANGE.GetSize();

            List<double> l = new List<double>(numberRange.ListEntries);

            for (int j = 0; j < numberRange.ListEntries; j++)
            {
                double num = UnsafeBitConverter.ToDouble(data, Pos);
                l.Add(num);
                Pos += 8;
            }

            return l;
        }

        /// <summary>
        /// Reads ListEntries single TIMEDATE values first and then RangeEntries TIMEDATE_PAIR
        /// values, the order in which they follow the RANGE header. Singles are stored as whatever
        /// ToDateTime returns, while both bounds of each pair are cast to DateTime, so a bound that
        /// converts to another type throws.
        /// </summary>
        private static NotesTimeDateRange ProcessTimeRangeItem(byte[] data, int startIndex)
        {
            int Pos = startIndex;
            NotesTimeDateRange numberRange = new NotesTimeDateRange();
            RANGE rang = UnsafeBitConverter.ToRange(data, Pos);
            Pos += RANGE.GetSize();
            for (ushort j = 0; j < rang.ListEntries; j++)
            {
                TIMEDATE td = UnsafeBitConverter.ToTimeDate(data, Pos);
                Pos += TIMEDATE.GetSize();
                object t = td.ToDateTime();
                numberRange.AddDate(t);
            }
            for (ushort j = 0; j < rang.RangeEntries; j++)
            {
                TIMEDATE_PAIR pairs = UnsafeBitConverter.ToTimeDatePair(data, Pos);
                Pos += TIMEDATE_PAIR.GetSize();
                numberRange.AddDatePair(new DateTimePair((DateTime)pairs.Lower.ToDateTime(),
                                                            (DateTime)pairs.Upper.ToDateTime()));
            }

            return numberRange;
        }

        /// <summary>
        /// Returns the singles as undecoded TIMEDATE values and ignores any pairs after them;
        /// GetTimeDateBuffer and CDRunFormula use it when the raw value or its exact string form is
        /// wanted.
        /// </summary>
        public static List<TIMEDATE> GetTimeDateRange(byte[] data, int startIndex)
        {
            int Pos = startIndex;
            RANGE rang = UnsafeBitConverter.ToRange(data, Pos);
            Pos += RANGE.GetSize();
            List<TIMEDATE> timedatetlist = new List<TIMEDATE>(0);
            for (ushort j = 0; j < rang.ListEntries; j++)
            {
                TIMEDATE td = UnsafeBitConverter.ToTimeDate(data, Pos);
                timedatetlist.Add(td);
                Pos += TIMEDATE.GetSize();
            }
            return timedatetlist;
        }

        /// <summary>
        /// Pointer twin of the array overload above, with the same order: singles first, then
        /// pairs.
        /// </summary>
        private static unsafe NotesTimeDateRange ProcessTimeRangeItem(byte* data, int startIndex)
        {
            int Pos = startIndex;
            NotesTimeDateRange numberRange = new NotesTimeDateRange();
            RANGE rang = UnsafeBitConverter.ToRange(data, Pos);
            Pos += RANGE.GetSize();
            for (ushort j = 0; j < rang.ListEntries; j++)
            {
                TIMEDATE td = UnsafeBitConverter.ToTimeDate(data, Pos);
                Pos += TIMEDATE.GetSize();
                object t = td.ToDateTime();
                numberRange.AddDate(t);
            }
            for (ushort j = 0; j < rang.RangeEntries; j++)
            {
                TIMEDATE_PAIR pairs = UnsafeBitConverter.ToTimeDatePair(data, Pos);
                Pos += TIMEDATE_PAIR.GetSize();
                numberRange.AddDatePair(new DateTimePair((DateTime)pairs.Lower.ToDateTime(),
                                                            (DateTime)pairs.Upper.ToDateTime()));
            }

            return numberRange;
        }

        /// <summary>
        /// Encodes the string as UTF-16, copies it into unmanaged memory and runs OSTranslate with
        /// a different mode than the decoding helpers, then reads the output with the system
        /// default code page. Any exception returns the input unchanged: an empty string fails at
        /// indata[0] and comes back empty, and null fails in GetBytes and comes back null. The
        /// unmanaged copy is freed in finally on every path.
        /// </summary>
        public static unsafe String ConvertToLMBCS(String inputString)
        {
            String ReturnValue;
            IntPtr pString = IntPtr.Zero;
            try
            {
                byte[] unicodebytes = Encoding.Unicode.GetBytes(inputString);
                byte[] indata = Encoding.Unicode.GetBytes(inputString);
                int size = Marshal.SizeOf(indata[0]) * indata.Length;
                pString = Marshal.AllocHGlobal(size);
                Marshal.Copy(indata, 0, pString, indata.Length);
                // The ushort cast applies to the byte count before doubling, so for strings longer
                // than 32767 characters the count wraps first; the same cast is used for the input
                // length passed below.
                byte[] outdata = new byte[(ushort)unicodebytes.Length * 2 + 256];
                ushort Length = NotesApi
                    .OSTranslate(0x17, (byte*)(void*)pString, (ushort)unicodebytes.Length, outdata, (ushort)outdata.Length);

                ReturnValue = Encoding.Default.GetString(outdata, 0, Length);
            }
            catch (Exception)
            {
                ReturnValue = inputString;
            }
            finally
            {
                if (pString != IntPtr.Zero)
                    Marshal.FreeHGlobal(pString);
            }

            return ReturnValue;
        }

        /// <summary>
        /// startIndex points at the LIST header just past the type word, and its first ushort is
        /// the entry count. ListGetText is called with its prototype flag false because the type
        /// word is not part of what start points to, and the entries are translated in order.
        /// </summary>
        private static unsafe List<string> ProcessStringListItem(byte[] data, int startIndex)
        {

            ushort count = UnsafeBitConverter.ToUInt16(data, startIndex);
            List<string> stringList = new List<string>(count);

            // Pinned so the pointer handed to ListGetText stays valid for every entry read in the
            // loop.
            fixed (void* start = &data[startIndex])
            {
                for (ushort i = 0; i < count; i++)
                {
                    ushort len;
                    byte* text;
                    NotesApi.ListGetText(start, false, i, out text, out len);
                    string temp = OSTranslate(text, len);
                    stringList.Add(temp);
                }
            }

            return stringList;
        }

        /// <summary>
        /// Unmanaged twin of the overload above; nothing is pinned, so the caller keeps data valid.
        /// </summary>
        private static unsafe List<string> ProcessStringListItem(byte* data, int startIndex)
        {

            ushort count = UnsafeBitConverter.ToUInt16(data, startIndex);
            List<string> stringList = new List<string>(count);

            void* start = (void*)(&data[startIndex]);
            for (ushort i = 0; i < count; i++)
            {
                ushort len;
                byte* text;
                NotesApi.ListGetText(start, false, i, out text, out len);
                string temp = OSTranslate(text, len);
                stringList.Add(temp);
            }

            return stringList;
        }



        /// <summary>
        /// Reads a LIST header, then one WORD length per entry, then the entry texts back to back;
        /// ODSReadMemory moves ptr past each piece it reads, and the texts are stepped over by hand
        /// using the stored lengths. Empty entries are dropped and the rest pass through
        /// ConvertToLMBCS. Example: lengths 3 and 0 yield one string from 3 bytes. ptr is a copy,
        /// so the caller's pointer does not move.
        /// </summary>
        internal static unsafe List<string> ReadListStrings(IntPtr ptr)
        {
            LIST allowedStrings = new LIST();
            NotesApi.ODSReadMemory(ref ptr, SIG_TYPE._LIST, (byte*)&allowedStrings, 1);
            ushort[] lengths = new ushort[allowedStrings.ListEntries];
            for (int i = 0; i < allowedStrings.ListEntries; i++)
            {
                // Each length is read into its own array slot, which has to be pinned before its
                // address can be cast to a byte pointer.
                fixed (ushort* len = &lengths[i])
                {
                    NotesApi.ODSReadMemory(ref ptr, SIG_TYPE._WORD, (byte*)len, 1);
                }
            }

            List<string> l = new List<string>(allowedStrings.ListEntries);
            for (int i = 0; i < allowedStrings.ListEntries; i++)
            {
                string value = OSTranslate((byte*)ptr.ToPointer(), lengths[i]);
                // Advances by the stored byte length, not the decoded string length, since the two
                // differ for multibyte text.
                ptr = new IntPtr(ptr.ToInt64() + lengths[i]);
                if (!string.IsNullOrEmpty(value))
                {
                    l.Add(ConvertToLMBCS(value));
                }
            }

            return l;
        }

        internal static unsafe List<string> ReadListStrings(IntPtr ptr, IntPtr hDb, IntPtr hNote)
        {
            LIST allowedStrings = new LIST();
            NotesApi.ODSReadMemory(ref ptr, SIG_TYPE._LIST, (byte*)&allowedStrings, 1);

            try
            {
                object ob = RunFormula(DecompileFormula(ptr), hDb, hNote);


                if (ob is List<string>)
                {
                    List<string> l = new List<string>();

                    foreach (string value in ob as List<string>)
                    {
                        if (!String.IsNullOrEmpty(value))
                        {
                            l.Add(ConvertToLMBCS(value));
                        }
                    }
                    return l;
                }
                else if (ob is string)
                {
                    return new List<string>(new string[] { ConvertToLMBCS(ob.ToString()) });
                }
                else
                {
                    return new List<string>(0);
                }
            }
            catch
            {
                return new List<string>(0);
            }

        }

        #endregion

        #region NoteBuffer
        /// <summary>
        /// Reads the type word at startPos and decodes the value after it; length includes that
        /// word, hence the DATATYPE_SIZE subtraction for text. Rich text and MIME parts give an
        /// empty NotesRichText marker without content, while formulas and unknown types give null,
        /// which ParseItemTable treats as no value.
        /// </summary>
        internal static unsafe object BufferToObject(IntPtr dbHandle, byte[] buffer, int startPos, int length)
        {
            object retVal = null;
            ushort sDataType = UnsafeBitConverter.ToUInt16(buffer, startPos);
            startPos += DATATYPE_SIZE;
            switch (sDataType)
            {
                case ITEM_TYPE_TEXT:
                case ITEM_TYPE_RFC822_TEXT:
                    retVal = OSTranslate(buffer, startPos, length - DATATYPE_SIZE);
                    break;
                case ITEM_TYPE_TIME_DATE:
                    retVal = UnsafeBitConverter.ToTimeDate(buffer, startPos).ToDateTime();
                    break;
                case ITEM_TYPE_TIME_DATE_RANGE:
                    retVal = ProcessTimeRangeItem(buffer, startPos);
                    break;
                case ITEM_TYPE_TEXT_LIST:
                    retVal = ProcessStringListItem(buffer, startPos);
                    break;
                case ITEM_TYPE_USERID:
                    // User IDs read length minus 10 bytes starting right after the type word.
                    // Example: length 30 reads 20 bytes.
                    retVal = OSTranslate(buffer, startPos, length - DATATYPE_SIZE - 8);
                    break;
                case ITEM_TYPE_FORMULA:
                    break;
                case ITEM_TYPE_NUMBER:
                    retVal = UnsafeBitConverter.ToDouble(buffer, startPos);
                    break;
                case ITEM_TYPE_NUMBER_RANGE:
                    retVal = ProcessNumberRangeItem(buffer, startPos);
                    break;
                case ITEM_TYPE_RICH_TEXT:
                case ITEM_TYPE_MIME_PART:
                    retVal = new NotesRichText();
                    break;
                default:
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Unmanaged twin used by ParseItemTable; it differs in that a time/date that fails to
        /// convert yields null instead of throwing, and that type 4 has a case here.
        /// </summary>
        internal static unsafe object BufferToObject(IntPtr dbHandle, byte* buffer, int startPos, int length)
        {
            object retVal = null;
            ushort sDataType = UnsafeBitConverter.ToUInt16(buffer, startPos);
            startPos += DATATYPE_SIZE;
            switch (sDataType)
            {
                case ITEM_TYPE_TEXT:
                case ITEM_TYPE_RFC822_TEXT:
                    retVal = OSTranslate(buffer, startPos, length - DATATYPE_SIZE);
                    break;
                case ITEM_TYPE_TIME_DATE:
                    // The failure is swallowed so that retVal stays null and ParseItemTable skips
                    // just this item without logging it.
                    try
                    {
                        retVal = UnsafeBitConverter.ToTimeDate(buffer, startPos).ToDateTime();
                    }
                    catch { }
                    break;
                case ITEM_TYPE_TIME_DATE_RANGE:
                    retVal = ProcessTimeRangeItem(buffer, startPos);
                    break;
                case ITEM_TYPE_TEXT_LIST:
                    retVal = ProcessStringListItem(buffer, startPos);
                    break;
                case ITEM_TYPE_USERID:
                    retVal = OSTranslate(buffer, startPos, length - DATATYPE_SIZE - 8);
                    break;
                case ITEM_TYPE_FORMULA:
                    break;
                case ITEM_TYPE_NUMBER:
                    retVal = UnsafeBitConverter.ToDouble(buffer, startPos);
                    break;
                case ITEM_TYPE_NUMBER_RANGE:
                    retVal = ProcessNumberRangeItem(buffer, startPos);
                    break;
                case ITEM_TYPE_RICH_TEXT:
                case ITEM_TYPE_MIME_PART:
                    retVal = new NotesRichText();
                    break;
                case ITEM_TYPE_NOTEREF_LIST:
                    UNID* pNoteUnid = (UNID*)(buffer + sDataType);
                    retVal = *pNoteUnid;
                    break;
                default:
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// summaryInfo must be the head of one contiguous buffer: the ITEM_TABLE header, then Items
        /// ITEM descriptors, then each item's name bytes followed by its value bytes, in descriptor
        /// order. The first loop copies the descriptors out and leaves pbItemData at the start of
        /// the data; the second walks names and values using each descriptor's lengths.
        /// </summary>
        internal unsafe static Dictionary<string, object> ParseItemTable(IntPtr dbHandle, ref ITEM_TABLE summaryInfo)
        {
            ushort nItems = summaryInfo.Items;
            // Taking the address of the ref parameter lets the code reach the bytes that follow
            // the struct, which works only because the caller's struct sits at the start of that
            // larger buffer.
            fixed (void* table = &summaryInfo)
            {
                byte* pbItemData = (byte*)table;
                List<ITEM> itemsList = new List<ITEM>((int)nItems);
                pbItemData += ITEM_TABLE.Size;


                // pack the ITEM descriptor table into a List<ITEM>
                IntPtr itemPtr = new IntPtr(pbItemData);
                for (int i = 0; i < nItems; i++)
                {
                    ITEM* item = (ITEM*)(itemPtr.ToPointer());
                    ITEM val = *item;
                    itemsList.Add(val);
                    pbItemData += ITEM.Size;
                    itemPtr = new IntPtr(pbItemData);
                }


                //now we have the data portion, so look in this buffer for the real data, using
                // the value length and name length information from the ITEM struct above
                Dictionary<string, object> itemData = new Dictionary<string, object>((int)nItems);
                foreach (ITEM i in itemsList)
                {
                    string itemName = string.Empty;
                    try
                    {
                        byte* pItem = pbItemData;
                        // The data pointer is advanced before decoding, so an exception on this
                        // item still leaves it aligned at the next item's name.
                        pbItemData += i.NameLength + i.ValueLength;
                        itemName = OSTranslate(pItem, 0, i.NameLength);
                        object itemData1 = BufferToObject(dbHandle, pItem + i.NameLength, 0, i.ValueLength);
                        if (itemData1 != null)
                        {
                            // Names starting with $ are upper-cased, so the $UPDATEDBY check below
                            // also matches other casings; Form in any casing is stored under the
                            // FORM key.
                            if (itemName.StartsWith("$"))
                            {
                                itemName = itemName.ToUpper();
                            }
                            if (string.Compare(itemName, "Form", true) == 0)
                            {
                                itemName = FORM;
                            }
                            // $UPDATEDBY feeds two keys: ALL_MODIFIERS gets every entry and
                            // MODIFIED_BY only the last. Example: ["a","b"] gives ALL_MODIFIERS a
                            // and b, MODIFIED_BY b. A scalar goes to both keys, once wrapped in a
                            // list; an empty list adds an empty list to ALL_MODIFIERS and nothing
                            // to MODIFIED_BY.
                            if (itemName == "$UPDATEDBY")
                            {
                                List<string> l = itemData1 as List<string>;
                                if (l == null)
                                {
                                    AddLabelData(itemData, ALL_MODIFIERS, new List<string>(new string[] { itemData1.ToString() }));
                                }
                                else
                                {
                                    AddLabelData(itemData, ALL_MODIFIERS, l);
                                }

                                if (l == null)
                                {
                                    AddLabelData(itemData, MODIFIED_BY, itemData1);
                                }
                                else
                                {
                                    if (l.Count > 0)
                                    {
                                        AddLabelData(itemData, MODIFIED_BY, l[l.Count - 1]);
                                    }
                                }
                            }
                            else
                            {
                                // Repeated names are merged by AddLabelData rather than
                                // overwritten.
                                AddLabelData(itemData, itemName, itemData1);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing item is logged and skipped; the items decoded so far and after
                        // it are still returned.
                        Log.WriteLine(LogLevel.WARN, "NoteUtils", "Failed to retrieve value for the item name {0} DBHandle {1} ", itemName, dbHandle, ex);
                    }

                }


                return itemData;
            }
        }

        /// <summary>
        /// Adds the pair of label name and data to the dictionary. 
        /// </summary>
        /// <param name="labelsToData">The Dictionary to be having label and Data.</param>
        /// <param name="itemName">The label name.</param>
        /// <param name="itemValue">The label Value</param>
        public static void AddLabelData(IDictionary<string, object> labelsToData, string itemName, object itemValue)
        {
            // New keys are added as given. For an existing key, a null value is replaced, a string
            // grows into a list, a NotesRichText becomes a list of two, and existing lists are
            // appended to. Strings from an incoming list are added only when non-empty, while a
            // single incoming string is added even if empty. For any other stored type, such as a
            // double or DateTime, the new value is dropped and the first kept.
            if (labelsToData.ContainsKey(itemName))
            {
                object data = labelsToData[itemName];
                if (data == null)
                {
                    labelsToData[itemName] = itemValue;
                    return;
                }

                if (data is string)
                {
                    if (itemValue is List<string>)
                    {
                        // Example: stored "x" with incoming ["", "y"] becomes ["x", "y"].
                        List<string> l = new List<string>() { (string)labelsToData[itemName] };
                        foreach (string s in (List<string>)itemValue)
                        {
                            if (!String.IsNullOrEmpty(s))
                            {
                                l.Add(s);
                            }
                        }
                        labelsToData[itemName] = l;
                      
                    }
                    else
                    {
                        // This branch casts itemValue to string, so a value of another type throws
                        // InvalidCastException here.
                        List<string> l = new List<string>() { (string)labelsToData[itemName], (string)itemValue };
                        labelsToData[itemName] = l;
                    }
                    return;
                }
                else if (data is NotesRichText)
                {
                    List<NotesRichText> l = new List<NotesRichText>() { (NotesRichText)labelsToData[itemName], 
                                                                    (NotesRichText)itemValue };
                    labelsToData[itemName] = l;
                    return;
                }
                else if (data is List<string>)
                {
                    // The stored list is changed in place, so any other holder of the same list
                    // instance sees the added entries too.
                    List<string> l = (List<string>)labelsToData[itemName];
                    if (itemValue is List<string>)
                    {
                        foreach (string str in (List<string>)itemValue)
                        {
                            if (!String.IsNullOrEmpty(str))
                            {
                                l.Add(str);
                            }
                        }

                    }
                    else
                    {
                        l.Add((string)itemValue);
                    }
                }
                else if (data is List<NotesRichText>)
                {
                    List<NotesRichText> l = (List<NotesRichText>)labelsToData[itemName];
                    l.Add((NotesRichText)itemValue);
                    return;
                }
            }
            else
            {
                labelsToData.Add(itemName, itemValue);
            }
        }

        /// <summary>
        /// Accepts only a name of exactly the form CN=x/O=y, since the match must cover the whole
        /// input. Example: "CN=user1/O=org1" gives group 1 "user1/" and group 2 "org1", returning
        /// "org1/user1" for the default format and "user1/org1" otherwise. A name with another
        /// part, such as OU, does not match in full and is returned unchanged.
        /// </summary>
        public static string StripLotusNotesUserHeaders(string lotusNotesUser)
        {
            Regex r = new Regex(@"CN=([^/]*/)O=(.*)");
            Match m = r.Match(lotusNotesUser);
            if (m.Success && m.Groups[0].Value == lotusNotesUser)
            {
                if (UserFormat == "User/Domain" || string.IsNullOrEmpty(UserFormat))
                {
                    return m.Groups[2].Value + "/" + m.Groups[1].Value.Replace(@"/", "");
                }
                else
                {
                    return m.Groups[1].Value + m.Groups[2].Value;
                }
            }
            return lotusNotesUser;
        }

        /// <summary>
        /// A list is returned as the same instance, not copied; a string becomes a one-element
        /// list; anything else, null included, gives an empty list.
        /// </summary>
        public static List<string> GetListString(object o)
        {
            if (o is List<string>)
            {
                return (List<string>)o;
            }
            else if (o is string)
            {
                return new List<string>(new string[] { o.ToString() });
            }
            else
            {
                return new List<string>(0);
            }
        }

        /// <summary>
        /// Reads TargetDomainName from the application settings; a missing or empty value falls
        /// back to the fixed default below.
        /// </summary>
        public static string GetDomainName()
        {
            string Name = System.Configuration.ConfigurationManager.AppSettings["TargetDomainName"];

            if (string.IsNullOrEmpty(Name))
            {
                return "TestDomain";
            }
            else
            {
                return Name;
            }
        }
        /// <summary>
        /// Hashes the whole file with MD5 and returns 32 hexadecimal characters, two per byte of
        /// the 16-byte hash; X2 already prints upper case. A null name throws ArgumentNullException
        /// and a missing file ArgumentException.
        /// </summary>
        public static string GetMd5ChecksumForFile(string filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException("filename");
            }

            if (!File.Exists(filename))
            {
                throw new ArgumentException(string.Format("Filename '{0}' does not exist.", filename));
            }
            // FileMode.Open with no access argument opens the file for reading and writing, so a
            // file that allows only reading fails to open here.
            using (FileStream fileStream = new FileStream(filename, FileMode.Open))
            {
                byte[] md5 = new MD5CryptoServiceProvider().ComputeHash(fileStream);

                StringBuilder checksum = new StringBuilder(32);

                foreach (byte b in md5)
                {
                    checksum.Append(b.ToString("X2"));
                }

                return checksum.ToString().ToUpper();
            }
        }

        /// <summary>
        /// Encodes the file, preceded by an attachment header, as a Base64 string.
        /// </summary>
        /// <param name="path">The full path of the file to be encoded.</param>
        /// <returns>The the Base64 encoded string.</returns>
        public static string ToBase64String(string path)
        {
            // Builds an attachment header plus the file bytes in memory, then Base64-encodes the
            // whole stream and returns it as ASCII text. Errors in either step are logged, not
            // thrown: a file that cannot be opened gives an empty string, and a read failure
            // partway gives the encoding of what was written before it.
            MemoryStream attachmentFile = new MemoryStream();

            try
            {
                using (BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    string fileName = Path.GetFileName(path);
                    // Character count plus one, matching the two zero bytes written after the
                    // name. Example: "a.txt" gives 6, then 10 name bytes and 2 zero bytes, for a
                    // 36-byte header in all.
                    UInt32 fileInfoBlockLength = (UInt32)(fileName.Length + 1);
                    byte[] fileNameLengths = Encoding.Unicode.GetBytes(fileName);
                    using (BinaryWriter writer = new BinaryWriter(attachmentFile))
                    {

                        // These header bytes are the equivalent to the Lotus notes 
                        // notes header bytes with the exception of the last 4 filename length bytes.
                        writer.Write(new byte[] { 0xC7, 0x49, 0x46, 0x41 });                                                                   // 1 - lotusNotes header bytes

                        // BinaryWriter writes each UInt32 in little-endian byte order.
                        writer.Write((UInt32)0x14);                                                                                             // 2 - VL attach header length (fixed 0x14) in 4 bytes.
                        writer.Write((UInt32)0x01);                                                                                             // 3 - Filler (fixed 0x01) in 4 bytes
                        writer.Write((UInt32)0x00);                                                                                             // 4 - Filler (fixed 0x00) in 4 bytes.
                        // The stream length is cast to UInt32, so a file of 4 GB or more has its
                        // length wrap.
                        writer.Write((UInt32)reader.BaseStream.Length);                                                                         // 5 - Length of attachment file contents being read by stream in 4 bytes.
                        writer.Write((UInt32)fileInfoBlockLength);                                                                              // 6 - File name length in characters plus one, in 4 bytes
                        writer.Write(fileNameLengths);                                                                                          // 7 - File name in Unicode (text) format as bytes.
                        writer.Write(new byte[] { 0x00, 0x00 });                                                                                // 8 - suffix fill byte (fixed 0x00) 2 bytes

                        // end header creation

                        byte[] inArray = new byte[65536];
                        // Copies in 64 KB pieces until Read returns 0; the final write of 0 bytes
                        // writes nothing.
                        int number = 1;
                        while (number > 0)
                        {
                            number = reader.Read(inArray, 0, inArray.Length);
                            writer.Write(inArray, 0, number);
                        }
                    } // end using
                } // end using 
            }
            catch (Exception fe)
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", @"ToBase64String() Exception occured while processing File. Path : '{0}'", path, fe);
            }

            MemoryStream attachmentString = new MemoryStream();

            try // to convert the Base64 stream in chunks of 48.
            {
                using (BinaryReader textReader = new BinaryReader(new MemoryStream(attachmentFile.ToArray())))
                {
                    // ToBase64Transform takes 3-byte blocks and emits 4 characters for each. Full
                    // reads go through TransformBlock and a short read through
                    // TransformFinalBlock, which pads the tail; the next read then returns 0, and
                    // a final transform of 0 bytes gives an empty array that ends the loop.
                    // Example: 36 header bytes plus a 10-byte file make 46 bytes, 15 full blocks
                    // and a 1-byte tail, 64 characters.
                    ToBase64Transform function = new ToBase64Transform();
                    byte[] input = new byte[function.InputBlockSize];
                    byte[] output = new byte[function.OutputBlockSize];
                    int length = 1;

                    while (length > 0)
                    {
                        length = textReader.Read(input, 0, input.Length);
                        if (length == input.Length)
                        {
                            function.TransformBlock(input, 0, length, output, 0);
                        }
                        else
                        {
                            output = function.TransformFinalBlock(input, 0, length);
                        }

                        attachmentString.Write(output, 0, output.Length);
                    }
                }
            }
            catch (Exception fe)
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", @"Base64 encoded. ToBase64String() Exception occured while processing File. Path : '{0}'", path, fe);
            }
            finally
            {
                // MemoryStream.ToArray still works after Close, which the return statement depends
                // on.
                attachmentString.Close();
                attachmentFile.Close();
            }

            return Encoding.ASCII.GetString(attachmentString.ToArray());
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names, plus the extra symbols and
        /// accented letters listed, with an underscore. Example: "a#b:c" becomes "a_b_c". Since /
        /// and \ are in the platform set, a full path passed in is flattened into a single name.
        /// </summary>
        public static string GetValidFileName(string path)
        {
            // build invalid char collection
            List<Char> invalidchars = new List<char>(Path.GetInvalidFileNameChars());
            invalidchars.AddRange(new char[] { '#', '{', '}', '~', '%', '&' });
            invalidchars.AddRange(new char[] { 'ç', 'ã', 'Ç', 'Í', 'ó', 'º', 'õ', 'ú', 'í' });

            // loop through the invalid chars to replace from path
            foreach (char c in invalidchars)
            {
                path = path.Replace(c, '_');
            }

            return path;
        }

        /// <summary>
        /// Deletes, rather than replaces, each character of INVALID_CHARACTERS_IN_SP_FILENAME.
        /// Example: "Q&amp;A: v1?" becomes "QA v1".
        /// </summary>
        public static string GetValidSPFileName(string fullName)
        {
            string allowedChars = INVALID_CHARACTERS_IN_SP_FILENAME;
            for (int i = 0; i < allowedChars.Length; i++)
            {
                char curItem = allowedChars[i];
                fullName = fullName.Replace(curItem.ToString(), "");
            }

            return fullName;
        }

        #endregion

        #region Image Methods


        public static bool IsMODIComException { get; set; }

        /// <summary>
        /// FileMode.Create overwrites an existing file of the same name.
        /// </summary>
        internal static void WriteFile(string fileName, byte[] buffer, int startIndex, int length)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                stream.Write(buffer, startIndex, length);
                stream.Close();
            }
        }

        /// <summary>
        /// Copies the unmanaged bytes into a managed array first, then writes through the array
        /// overload.
        /// </summary>
        internal static unsafe void WriteFile(string fileName, byte* pBuffer, int startIndex, int length)
        {
            byte[] buffer = new byte[length];
            for (int i = 0; i < length; i++)
            {
                buffer[i] = *(byte*)(pBuffer + i + startIndex);
            }
            WriteFile(fileName, buffer, 0, buffer.Length);

        }
        #endregion ReadImages -- End.

        #region Script Library Methods

        /// <summary>
        /// Scans the subkey names under SOFTWARE\Lotus\Notes and returns the largest that parses as
        /// a number, trying the current culture first and en-US second; names that parse in neither
        /// are skipped. Returns 0 when none parses, and -1.0 when the key is missing, because
        /// GetSubKeyNames on the null key throws into the outer catch.
        /// </summary>
        internal static double GetLotusNotesVersion()
        {
            try
            {
                double maxNotesVersion = 0;
                using (RegistryKey notes = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lotus\Notes"))
                {
                    foreach (string s in notes.GetSubKeyNames())
                    {
                        try
                        {
                            double version = Double.Parse(s);
                            if (version > maxNotesVersion)
                            {
                                maxNotesVersion = version;
                            }
                        }
                        catch
                        {
                            try
                            {
                                IFormatProvider provider = new System.Globalization.CultureInfo("en-US");
                                double version = Double.Parse(s, provider);
                                if (version > maxNotesVersion)
                                {
                                    maxNotesVersion = version;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                return maxNotesVersion;
            }
            catch
            {
                return -1.0;
            }
        }

        /// <summary>
        /// Here maxNotesVersion is never raised and notes is set to the base key itself, so once
        /// any subkey parses to a number above zero the Path value is read from
        /// SOFTWARE\Lotus\Notes, not from a version subkey. If nothing parses, or the key or the
        /// Path value is missing, an empty string is returned.
        /// </summary>
        internal static string GetLotusNotesPath()
        {
            string notesPath = string.Empty;
            try
            {
                double maxNotesVersion = 0.0;
                RegistryKey notes = null;
                using (RegistryKey baseNotes = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lotus\Notes"))
                {
                    foreach (string s in baseNotes.GetSubKeyNames())
                    {
                        try
                        {
                            double version = Double.Parse(s);
                            if (version > maxNotesVersion)
                            {
                                notes = baseNotes;
                            }
                        }
                        catch
                        {
                            try
                            {
                                IFormatProvider provider = new System.Globalization.CultureInfo("en-US");
                                double version = Double.Parse(s, provider);
                                if (version > maxNotesVersion)
                                {
                                    notes = baseNotes;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (notes != null)
                    {
                        notesPath = notes.GetValue("Path").ToString();
                    }
                }
            }
            catch
            {
                return "";
            }

            return notesPath;
        }

        /// <summary>
        /// Finds the highest numeric subkey under the Domino key and under the Notes key, reads
        /// Path and DataPath for each, and returns the Domino values only when the Domino version
        /// is strictly higher. Both versions start at -1.0, so with neither key present the result
        /// has empty paths, version -1.0 and IsDomino false. All failures are swallowed.
        /// </summary>
        internal static NotesInstallationEnvironment GetLotusNotesInfo()
        {
            NotesInstallationEnvironment targetEnv = new NotesInstallationEnvironment();

            RegistryKey fieldsKey = null;
            try
            {
                string path = @"SOFTWARE\Lotus\Domino";
                double dominoVersion = -1.0;
                string dominoPath = string.Empty;
                string dominoDataDirectory = string.Empty;
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    try
                    {
                        double maxDominoVersion = 0.0;
                        // Starts as 0.0 printed by the current culture, so when no subkey parses
                        // the lookup goes to a subkey with that name; if it is absent the reads
                        // below throw and the Domino version stays -1.0.
                        string maxDominoKey = maxDominoVersion.ToString();
                        if (regKey != null)
                        {
                            foreach (string s in regKey.GetSubKeyNames())
                            {
                                try
                                {
                                    double version = Double.Parse(s);
                                    if (version > maxDominoVersion)
                                    {
                                        maxDominoKey = s;
                                        maxDominoVersion = version;
                                    }
                                }
                                catch
                                {
                                    try
                                    {
                                        IFormatProvider provider = new System.Globalization.CultureInfo("en-US");
                                        double version = Double.Parse(s, provider);
                                        if (version > maxDominoVersion)
                                        {
                                            maxDominoKey = s;
                                            maxDominoVersion = version;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            object result = -1;
                            path = Path.Combine(path, maxDominoKey);
                            fieldsKey = Registry.LocalMachine.OpenSubKey(path);
                            // Path and DataPath are read before Version; the catch retries only
                            // the Version conversion with en-US, and if an earlier read threw,
                            // result is still -1 so the version ends at -1.0.
                            try
                            {
                                dominoPath = fieldsKey.GetValue("Path").ToString();
                                dominoDataDirectory = fieldsKey.GetValue("DataPath").ToString();
                                result = fieldsKey.GetValue("Version");
                                dominoVersion = Convert.ToDouble(result);
                            }
                            catch
                            {
                                try
                                {
                                    IFormatProvider provider = new System.Globalization.CultureInfo("en-US");
                                    dominoVersion = Convert.ToDouble(result, provider);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Starting at -1.0 lets a subkey named 0 still be chosen, and with no Notes key
                // the comparison below falls to the Domino values only if one was found.
                double maxNotesVersion = -1.0;
                string notesPath = string.Empty;
                string notesDataDirectory = string.Empty;
                path = @"SOFTWARE\Lotus\Notes";
                fieldsKey = null;
                using (RegistryKey baseNotes = Registry.LocalMachine.OpenSubKey(path))
                {
                    try
                    {
                        string notesDataPath = string.Empty;
                        foreach (string s in baseNotes.GetSubKeyNames())
                        {
                            try
                            {
                                double version = Double.Parse(s);
                                if (version > maxNotesVersion)
                                {
                                    notesDataPath = s;
                                    maxNotesVersion = version;
                                }
                            }
                            catch
                            {
                                try
                                {
                                    IFormatProvider provider = new System.Globalization.CultureInfo("en-US");
                                    double version = Double.Parse(s, provider);
                                    if (version > maxNotesVersion)
                                    {
                                        notesDataPath = s;
                                        maxNotesVersion = version;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }

                        // If no subkey parsed, notesDataPath is empty and Path.Combine returns the
                        // base key path, whose Path and DataPath values are then read.
                        path = Path.Combine(path, notesDataPath.ToString());
                        fieldsKey = Registry.LocalMachine.OpenSubKey(path);

                        if (fieldsKey != null)
                        {
                            notesPath = fieldsKey.GetValue("Path").ToString();
                            notesDataDirectory = fieldsKey.GetValue("DataPath").ToString();
                        }
                    }
                    catch
                    {
                    }

                }

                // Strictly greater, so equal versions pick the Notes values.
                if (dominoVersion > maxNotesVersion)
                {
                    targetEnv.Path = dominoPath;
                    targetEnv.DataPath = dominoDataDirectory;
                    targetEnv.Version = dominoVersion;
                    targetEnv.IsDomino = true;
                }
                else
                {
                    targetEnv.Path = notesPath;
                    targetEnv.DataPath = notesDataDirectory;
                    targetEnv.Version = maxNotesVersion;
                    targetEnv.IsDomino = false;
                }
            }
            catch
            {
            }
            finally
            {
                if (fieldsKey != null)
                {
                    fieldsKey.Close();
                }
            }

            return targetEnv;
        }

        /// <summary>
        /// Starts the executable from the detected installation with the database path as its only
        /// argument and does not wait for it; Domino installs use nlnotes.exe, others notes.exe.
        /// With no installation found, env.Path is empty and only the bare executable name is
        /// tried; any start failure is swallowed.
        /// </summary>
        internal static void ViewDatabase(string filePath)
        {
            NotesInstallationEnvironment env = GetLotusNotesInfo();
            string notesFile = string.Empty;
            if (env.IsDomino)
            {
                notesFile = Path.Combine(env.Path, "nlnotes.exe");
            }
            else
            {
                notesFile = Path.Combine(env.Path, "notes.exe");
            }

            try
            {
                ProcessStartInfo psInfo = new ProcessStartInfo(notesFile, filePath);
                psInfo.CreateNoWindow = false;
                psInfo.UseShellExecute = false;

                Process p = new Process();
                p.StartInfo = psInfo;
                p.Start();
            }
            catch
            {
                // The process may becomes an orphan. Just mask all exception if it happened.
            }
        }

        /// <summary>
        /// Returns true when notesPath already occurs, case-insensitively, anywhere in the machine
        /// PATH, or in the process PATH when the machine value is null. Otherwise it appends it
        /// after a semicolon, writes the machine-level PATH and returns false. The substring test
        /// also succeeds when notesPath is only part of a longer entry, and a failed write is not
        /// caught here.
        /// </summary>
        internal static bool SetNotesEnvironmentVariable(string notesPath)
        {
            string existingPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(existingPath))
            {
                if (existingPath.ToLower().Contains(notesPath.ToLower()))
                {
                    return true;
                }
            }
            string newPath = string.Format("{0};{1}", existingPath, notesPath);
            Environment.SetEnvironmentVariable("PATH", newPath, EnvironmentVariableTarget.Machine);
            return false;
        }

        internal static unsafe string DecompileFormula(IntPtr pFormulaBuffer)
        {
            IntPtr hResult = IntPtr.Zero;
            try
            {
                ushort retLen;
                ushort error = NotesApi.NSFFormulaDecompile(pFormulaBuffer, false, out hResult, out retLen);

                if (error != 0)
                {
                    return string.Empty;
                }

                // The text is translated while the handle is still locked; the finally runs only
                // after the string has been built.
                return OSTranslate(NotesApi.OSLockObject(hResult), 0, retLen);
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.WARN, typeof(NotesUtils), "Failed to decompile formula", ex);
            }
            finally
            {
                if (hResult != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(hResult);
                    NotesApi.OSMemFree(hResult);
                }
            }
            return null;
        }

        /// <summary>
        /// Also reports the status through retCode and does not catch exceptions; the result handle
        /// is released the same way in finally.
        /// </summary>
        internal static unsafe string DecompileFormula(IntPtr pFormulaBuffer, out ushort retCode)
        {
            IntPtr hResult;
            ushort retLen;
            ushort error = NotesApi.NSFFormulaDecompile(pFormulaBuffer, false, out hResult, out retLen);

            try
            {
                if (error != 0)
                {
                    retCode = error;
                    return string.Empty;
                }

                retCode = 0;
                return OSTranslate(NotesApi.OSLockObject(hResult), 0, retLen);
            }
            finally
            {
                if (hResult != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(hResult);
                    NotesApi.OSMemFree(hResult);
                }
            }
        }

        internal static ushort CheckFormula(IntPtr pFormulaBuffer)
        {
            IntPtr hResult;
            ushort retLen;
            return NotesApi.NSFFormulaDecompile(pFormulaBuffer, false, out hResult, out retLen);
        }

        /// <summary>
        /// Loads the file as XML, so it must be well-formed, and every img must carry a src
        /// attribute, which is read without a null check. Each src gets the list and item
        /// placeholders plus noteId and an underscore in front. When alt is non-empty and not
        /// Document Link in any casing, the img is wrapped in a link to the attachment with a div
        /// caption and target _blank. The file is saved only if it had an img.
        /// </summary>
        public static void FixHtmlForAttachments(string filename,
                                                    string noteId,
                                                    Dictionary<string, DuplicateNotesAttachmentQueue> duplicateAttachments,
                                                    IDictionary<string, string> attachments)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filename);
            XmlNodeList nodeList = doc.SelectNodes(@"//img");
            if (nodeList != null && nodeList.Count > 0)
            {
                foreach (XmlNode node in nodeList)
                {
                    // Example: noteId "N1" and src "img.gif" give
                    // "{#LIST:URL}/Attachments/{#ITEM:ID}/N1_img.gif".
                    node.Attributes["src"].Value = @"{#LIST:URL}/Attachments/{#ITEM:ID}/" + noteId + "_" + node.Attributes["src"].Value;
                    XmlAttribute alt = node.Attributes["alt"];
                    if (alt != null && !string.IsNullOrEmpty(alt.Value) && string.Compare(alt.Value, "Document Link", true) != 0)
                    {
                        //Create a link node that would have the attachment
                        XmlElement elt = doc.CreateNode(XmlNodeType.Element, "a", "") as XmlElement;
                        if (elt != null)
                        {
                            string fileValue = alt.Value;
                            //append the note ID
                            string imageFileName = noteId + "_" + alt.Value;

                            // Duplicates sharing a name are queued under noteId_alt, and each
                            // matching img takes the next one, so repeated names map to successive
                            // stored files in document order.
                            if (duplicateAttachments != null && duplicateAttachments.ContainsKey(imageFileName))
                            {
                                DuplicateNotesAttachmentQueue queue = duplicateAttachments[imageFileName];
                                if (queue != null && queue.Count > 0)
                                {
                                    NotesAttachment attach = queue.Dequeue();
                                    if (attach != null)
                                    {
                                        //update the path
                                        fileValue = new FileInfo(attach.Path).Name;
                                    }
                                }
                            }

                            string fileNameWithPath;
                            string modifiedFileValue;
                            // attachments maps the displayed name to a saved full path, and only
                            // its file-name part goes into the link; names without an entry are
                            // linked as they are.
                            if (attachments.TryGetValue(fileValue, out fileNameWithPath))
                            {
                                modifiedFileValue = Path.GetFileName(fileNameWithPath);
                            }
                            else
                            {
                                modifiedFileValue = fileValue;
                            }

                            elt.SetAttribute(@"href", @"{#LIST:URL}/Attachments/{#ITEM:ID}/" + modifiedFileValue);
                            // The img is swapped out for the link first and then appended inside
                            // it; appending first would move the img out of its parent, and
                            // ReplaceChild would no longer find it there.
                            node.ParentNode.ReplaceChild(elt, node);
                            elt.AppendChild(node);

                            XmlElement div = doc.CreateNode(XmlNodeType.Element, @"div", "") as XmlElement;
                            div.InnerText = modifiedFileValue;
                            elt.AppendChild(div);

                            XmlAttribute target = doc.CreateAttribute("target");
                            target.Value = "_blank";
                            elt.Attributes.SetNamedItem(target);
                        }
                    }
                }
                doc.Save(filename);
            }
        }

        /// <summary>
        /// Returns the src of the first img whose alt equals OleFileName exactly, with case
        /// counted, or null when none matches or the file cannot be loaded.
        /// </summary>
        public static string GetIconImageNameFormOleFileName(string filename, string OleFileName)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(filename);
                XmlNodeList nodeList = document.SelectNodes(@"//img");
                if (nodeList != null && nodeList.Count > 0)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        string nodeSrcName = node.Attributes["src"].Value;
                        XmlAttribute att_alt = node.Attributes["alt"];
                        if (att_alt != null && string.Compare(OleFileName, att_alt.Value) == 0)
                        {
                            return nodeSrcName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "GetIconFileFormOleFile()  get image of Ole file. File Name : '{0}'", OleFileName, ex);
            }
            return null;
        }

        /// <summary>
        /// Renames the alt of each img whose src equals imageName and whose alt equals OleFileName,
        /// saving the file after each change. An empty imageName returns before the file is opened,
        /// and errors are logged, not thrown.
        /// </summary>
        public static void UpdateOleFileName(string filename, string imageName, string OleFileName, string newOleFileName)
        {
            try
            {
                if (string.IsNullOrEmpty(imageName))
                {
                    return;
                }
                XmlDocument document = new XmlDocument();
                document.Load(filename);
                XmlNodeList nodeList = document.SelectNodes("//img");
                if (nodeList != null && nodeList.Count > 0)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        XmlAttribute att_src = node.Attributes["src"];
                        if (att_src == null || att_src.Value != imageName)
                        {
                            continue;
                        }
                        XmlAttribute att_alt = node.Attributes["alt"];
                        if (att_alt != null && string.Compare(OleFileName, att_alt.Value) == 0)
                        {
                            att_alt.Value = newOleFileName;
                            document.Save(filename);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "UpdateOleFileName()  update name of Ole file. Old File Name : '{0}', New File Name: '{1}'", OleFileName, newOleFileName, ex);
            }
        }

        /// <summary>
        /// Gives every img a unique src, adds a name attribute with the image-folder URL, applies
        /// OleObjectsToNewName to alt texts, and returns each new name mapped to the original image
        /// path beside filename, for the caller to copy. Example: noteId "N1", field "Body" and
        /// first image "a.gif" give "N1_0_Body_a.gif"; the counter keeps names unique even when two
        /// img share a src.
        /// </summary>
        public static IDictionary<string, string> FixHtmlForAttachments(string filename, string fieldName, string noteId)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filename);

            IDictionary<string, string> retList = new Dictionary<string, string>(0);
            bool needsUpdate = false;

            XmlNodeList nodeList = doc.SelectNodes(@"//img");
            if (nodeList != null && nodeList.Count > 0)
            {
                needsUpdate = true;
                int imageCount = 0;
                const string imageName = "name";
                foreach (XmlNode node in nodeList)
                {
                    //get the id and generate and update the id and set it 
                    string imgSrcName = node.Attributes["src"].Value;
                    string srcValue = string.Format(@"{0}_{1}_{2}_{3}", noteId, imageCount++, fieldName, imgSrcName);
                    node.Attributes["src"].Value = srcValue;
                    // Appending an attribute with a name already present replaces the old one, so
                    // an existing name attribute is overwritten.
                    node.Attributes.Append(doc.CreateAttribute(imageName));
                    node.Attributes[imageName].Value = string.Format(@"{0}/{1}/{2}/{3}", @"{#LIST:URL}", INFOPATHIMAGEFOLDER, @"{#foldername}", srcValue);

                    XmlAttribute att_alt = node.Attributes["alt"];
                    if (att_alt != null && OleObjectsToNewName.ContainsKey(att_alt.Value))
                    {
                        node.Attributes["alt"].Value = OleObjectsToNewName[att_alt.Value];
                    }
                    try
                    {
                        string filePath = Path.Combine(Path.GetDirectoryName(filename), imgSrcName);
                        //just add it to the dictionary, that would get copied later
                        retList[srcValue] = filePath;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine(LogLevel.ERROR, "LotusNotes", "FixHtmlForAttachments() Failed to copy image. File Name : '{0}' Field Name : '{1}' Original Image Name : '{2}'", filename, fieldName, imgSrcName, ex);
                    }
                }
            }

            //images inside links are replaced by a plain notes link text
            nodeList = doc.SelectNodes(@"//a/img");
            // This pass runs after the renaming, so images dropped here stay in the returned map.
            // Setting InnerText replaces all remaining children of the link with the single text.
            if (nodeList != null && nodeList.Count > 0)
            {
                needsUpdate = true;
                foreach (XmlNode node in nodeList)
                {
                    XmlNode n = node.ParentNode;
                    n.RemoveChild(node);
                    n.InnerText = "NotesLink";
                }
            }


            // Saved only when either pass found an img.
            if (needsUpdate)
            {
                doc.Save(filename);
            }

            return retList;
        }

        /// <summary>
        /// Treats processes in afterSnapShot whose Id is absent from beforeSnapShot as new, and
        /// kills each new one still running whose parent, read through WMI, is named svchost in any
        /// casing. Matched entries are removed from beforeSnapShot, which changes the caller's list
        /// and lets each earlier process match at most once. A failure for one process is logged
        /// with a fixed message and the loop goes on.
        /// </summary>
        public static void FindAndKillAddedProcess(IList<Process> afterSnapShot, IList<Process> beforeSnapShot)
        {
            List<Process> distinctProcesses = new List<Process>(0);
            foreach (Process afterProcess in afterSnapShot)
            {
                int afterProcessId = afterProcess.Id;
                bool isInList = false;
                foreach (Process beforeProcess in beforeSnapShot)
                {
                    if (afterProcessId == beforeProcess.Id)
                    {
                        isInList = true;
                        // Removing during the foreach works only because break leaves the loop at
                        // once; for a List, moving on would make the enumerator throw.
                        beforeSnapShot.Remove(beforeProcess);
                        break;
                    }
                }

                if (!isInList)
                {
                    distinctProcesses.Add(afterProcess);
                }
            }

            foreach (Process distinctProcess in distinctProcesses)
            {
                try
                {
                    if (distinctProcess.HasExited)
                    {
                        continue;
                    }
                    int parentId;
                    // Process offers no parent process id, so it is read from the Win32_Process
                    // record with this id.
                    using (ManagementObject Mo = new ManagementObject("win32_process.handle='" + distinctProcess.Id.ToString() + "'"))
                    {
                        Mo.Get();

                        parentId = Convert.ToInt32(Mo["ParentProcessId"]);
                    }
                    if (string.Compare(Process.GetProcessById(parentId).ProcessName, "svchost", true) == 0)
                    {
                        distinctProcess.Kill();
                    }
                }
                catch
                {
                    //The user may not have sufficient rights to kill the process.
                    Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Unable to terminate added process. The user might not have sufficient right on the machine.");
                }

            }
        }

        /// <summary>
        /// Counts running processes whose name starts with the prefix below, ignoring case; the
        /// current process counts as well, so true means at least one other. Processes whose name
        /// cannot be read are skipped.
        /// </summary>
        public static bool IsAnotherExporterRunning()
        {
            int numberOfExporters = 0;
            foreach (Process prc in Process.GetProcesses())
            {
                try
                {
                    if (prc.ProcessName.StartsWith("TalnelioExporter", StringComparison.InvariantCultureIgnoreCase))
                        numberOfExporters++;
                }
                catch
                {
                }
            }

            return numberOfExporters > 1;
        }

        /// <summary>
        /// Looks up one user's access in the ACL and returns null for any nonzero status. Roles
        /// come from a list handle that is locked and read entry by entry, and a failed entry read
        /// also returns null. The role list is unlocked and freed in finally on both the normal and
        /// the early-return path.
        /// </summary>
        internal static unsafe NotesAce ACLLookup(IntPtr hACL, string userName)
        {
            ACL_LOOKUP aclLookup = new ACL_LOOKUP();
            aclLookup.NamesLookupList.NumNames = 1;
            aclLookup.UserName = userName;

            ushort accessLevel;
            ACL_PRIVILEGES privileges;
            ushort userType;
            IntPtr roleList;
            ushort retVal = NotesApi.ACLLookupAccess(hACL,
                                                        out aclLookup.NamesLookupList,
                                                        out accessLevel,
                                                        out privileges,
                                                        out userType,
                                                        out roleList);
            if (retVal != 0)
            {
                return null;
            }

            try
            {
                List<string> roles = new List<string>(0);
                if (roleList != IntPtr.Zero)
                {
                    byte* pList = NotesApi.OSLockObject(roleList);
                    ushort numFolders = NotesApi.ListGetNumEntries(pList, false);
                    for (ushort i = 0; i < numFolders; i++)
                    {
                        byte* folder;
                        ushort textLen;
                        retVal = NotesApi.ListGetText(pList, false, i, out folder, out textLen);
                        if (retVal != 0)
                        {
                            return null;
                        }
                        string temp1 = NotesUtils.OSTranslate(folder, textLen);
                        roles.Add(temp1);
                    }
                }
                // The raw access level is cast straight to AclAccessLevel without a range check.
                AclAccessLevel aclAccessLevel = (AclAccessLevel)accessLevel;
                return new NotesAce(userName, aclAccessLevel, roles, userType);
            }
            finally
            {
                if (roleList != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(roleList);
                    NotesApi.OSMemFree(roleList);
                }
            }
        }

        /// <summary>
        /// Builds a reader entry without reading any ACL: the reader flags are combined with a
        /// group or a user bit. Example: a group gives 0x0605 | 0x0040 = 0x0645, a user 0x0625. The
        /// role list starts empty.
        /// </summary>
        internal static NotesAce GetReaderACE(string roleName, bool isGroup)
        {
            const ushort READER_FLAGS = 0x0605;
            const ushort GROUP_FLAG = 0x0040;
            const ushort USER_FLAG = 0x0020;
            ushort type = READER_FLAGS;
            if (isGroup)
            {
                type |= GROUP_FLAG;
            }
            else
            {
                type |= USER_FLAG;
            }
            System.Collections.Generic.List<string> roles = new System.Collections.Generic.List<string>();
            NotesAce retVal = new NotesAce(roleName, AclAccessLevel.Reader, roles, type);
            return retVal;
        }

        #region RunFormula -- Start
        /// <summary>
        /// Evaluates an already started compute handle against hNote, copies the result out of
        /// Notes memory and decodes it with BufferToObject; any error gives null. The result buffer
        /// is freed here, but hCompute is not stopped, since the caller owns it.
        /// </summary>
        public static unsafe object RunFormula(IntPtr hCompute, IntPtr hDb, IntPtr hNote)
        {
            IntPtr pRetBuf = IntPtr.Zero;
            try
            {
                ushort retBufLen;
                bool retSummary;
                bool retProcessed;
                bool retRefreshed;
                ushort error = NotesApi.NSFComputeEvaluate(hCompute,
                    hNote,
                    out pRetBuf,
                    out retBufLen,
                    out retSummary,
                    out retProcessed,
                    out retRefreshed);
                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }
                byte* pTemp = NotesApi.OSLockObject(pRetBuf);
                byte[] buffer = new byte[(int)retBufLen];
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = *(byte*)(pTemp + i);
                }
                return BufferToObject(hDb, buffer, 0, retBufLen);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (pRetBuf != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(pRetBuf);
                    NotesApi.OSMemFree(pRetBuf);
                }
            }
        }

        /// <summary>
        /// Compiles and starts the formula through GetFormulaHandle and hands the handle back, so
        /// the caller must stop it with NSFComputeStop. Empty or null text returns null with a zero
        /// handle; a failed compile also yields a zero handle, which is still passed on to
        /// RunFormula.
        /// </summary>
        public static object RunFormula(string formulaText, IntPtr hDb, IntPtr hNote, out IntPtr hCompute)
        {
            if (string.IsNullOrEmpty(formulaText))
            {
                hCompute = IntPtr.Zero;
                return null;
            }
            hCompute = GetFormulaHandle(formulaText);
            return RunFormula(hCompute, hDb, hNote);
        }

        /// <summary>
        /// Owns the compute handle itself and stops it in finally; every error gives null.
        /// </summary>
        public static object RunFormula(string formulaText, IntPtr hDb, IntPtr hNote)
        {
            IntPtr hCompute = IntPtr.Zero;
            try
            {
                return RunFormula(formulaText, hDb, hNote, out hCompute);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (hCompute != IntPtr.Zero)
                {
                    NotesApi.NSFComputeStop(hCompute);
                }
            }
        }

        /// <summary>
        /// Compiles formulaText, starts a compute, evaluates it against hNote and returns the
        /// result unconverted: a TIMEDATE for a single date, a List&lt;TIMEDATE&gt; of the singles
        /// for a range, and null for other types or any failure. Null formulaText fails at .Length
        /// inside the first try and also gives null. The compiled formula is freed before
        /// evaluation; the compute and the result buffer are released in the second finally.
        /// </summary>
        public static unsafe object GetTimeDateBuffer(string formulaText, IntPtr hDb, IntPtr hNote)
        {
            // Get a compiled formula full of magic
            IntPtr hFormula = IntPtr.Zero;
            IntPtr hCompute = IntPtr.Zero;
            ushort error;
            try
            {
                ushort formulaLength, returnLength, urt, lgop, rflags;
                ushort bComputeWithForm;

                error = NotesApi.NSFFormulaCompile(null,
                                                    0,
                                                    formulaText,
                                                    (ushort)formulaText.Length,
                                                    out hFormula,
                                                    out formulaLength,
                                                    out returnLength,
                                                    out urt,
                                                    out lgop,
                                                    out rflags,
                                                    out bComputeWithForm);

                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }

                byte* pNoteFormula = NotesApi.OSLockObject(hFormula);

                // Create a compute extension class for the formula
                error = NotesApi.NSFComputeStart(0, pNoteFormula, out hCompute);

                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }
            }
            catch
            {
                if (hCompute != IntPtr.Zero)
                {
                    NotesApi.NSFComputeStop(hCompute);
                }
                return null;
            }
            finally
            {
                if (hFormula != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(hFormula);
                    NotesApi.OSMemFree(hFormula);
                }
            }

            //Now call to evaluate the formula, call the note plus the formula we just compiled, and get the result

            IntPtr retBuf = IntPtr.Zero;
            try
            {
                ushort retBufLen;
                bool retSummary;
                bool retProcessed;
                bool retRefreshed;

                error = NotesApi.NSFComputeEvaluate(hCompute,
                                                        hNote,
                                                        out retBuf,
                                                        out retBufLen,
                                                        out retSummary,
                                                        out retProcessed,
                                                        out retRefreshed);
                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }
                byte* pTemp = NotesApi.OSLockObject(retBuf);
                byte[] buffer = new byte[(int)retBufLen];
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = *(byte*)(pTemp + i);
                }
                int startPos = 0;
                ushort dataType = UnsafeBitConverter.ToUInt16(buffer, startPos);
                startPos += 2;
                switch (dataType)
                {
                    case ITEM_TYPE_TIME_DATE:
                        return UnsafeBitConverter.ToTimeDate(buffer, startPos);
                    case ITEM_TYPE_TIME_DATE_RANGE:
                        return GetTimeDateRange(buffer, startPos);
                }


                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (retBuf != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(retBuf);
                    NotesApi.OSMemFree(retBuf);
                }

                if (hCompute != IntPtr.Zero)
                {
                    NotesApi.NSFComputeStop(hCompute);
                }
            }
        }

        /// <summary>
        /// Like GetTimeDateBuffer, but decodes every type and adapts dates to itemType: when the
        /// result is a date or date range and the target item is text or a text list, dates become
        /// exact strings instead of DateTime values. Compile and start failures return null, while
        /// an evaluation failure throws NotesException because the second try has no catch.
        /// </summary>
        public static unsafe object CDRunFormula(string formulaText, IntPtr hDb, IntPtr hNote, ushort itemType)
        {
            // Get a compiled formula full of magic
            IntPtr hFormula = IntPtr.Zero;
            IntPtr hCompute = IntPtr.Zero;
            ushort error;
            try
            {
                ushort formulaLength, returnLength, urt, lgop, rflags;
                ushort bComputeWithForm;

                error = NotesApi.NSFFormulaCompile(null,
                                                    0,
                                                    formulaText,
                                                    (ushort)formulaText.Length,
                                                    out hFormula,
                                                    out formulaLength,
                                                    out returnLength,
                                                    out urt,
                                                    out lgop,
                                                    out rflags,
                                                    out bComputeWithForm);

                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }

                byte* pNoteFormula = NotesApi.OSLockObject(hFormula);

                // Create a compute extension class for the formula
                error = NotesApi.NSFComputeStart(0, pNoteFormula, out hCompute);

                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }
            }
            catch
            {
                if (hCompute != IntPtr.Zero)
                {
                    NotesApi.NSFComputeStop(hCompute);
                }

                return null;
            }
            finally
            {
                if (hFormula != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(hFormula);
                    NotesApi.OSMemFree(hFormula);
                }
            }

            //Now call to evaluate the formula, call the note plus the formula we just compiled, and get the result

            IntPtr retBuf = IntPtr.Zero;
            try
            {
                ushort retBufLen;
                bool retSummary;
                bool retProcessed;
                bool retRefreshed;

                error = NotesApi.NSFComputeEvaluate(hCompute,
                                                        hNote,
                                                        out retBuf,
                                                        out retBufLen,
                                                        out retSummary,
                                                        out retProcessed,
                                                        out retRefreshed);
                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }
                byte* pTemp = NotesApi.OSLockObject(retBuf);
                byte[] buffer = new byte[(int)retBufLen];
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = *(byte*)(pTemp + i);
                }
                int startPos = 0;
                ushort dataType = UnsafeBitConverter.ToUInt16(buffer, startPos);
                startPos += 2;


                // Example: itemType ITEM_TYPE_TEXT with a TIME_DATE result gives
                // ToDateTimeExactString; itemType ITEM_TYPE_NUMBER keeps the DateTime.
                bool IsConvertDateToDateTime = true;
                if (dataType == ITEM_TYPE_TIME_DATE || dataType == ITEM_TYPE_TIME_DATE_RANGE)
                {
                    if (itemType == ITEM_TYPE_TEXT || itemType == ITEM_TYPE_TEXT_LIST)
                    {
                        IsConvertDateToDateTime = false;
                    }
                }

                object val = null;
                switch (dataType)
                {

                    case ITEM_TYPE_TEXT:
                    case ITEM_TYPE_RFC822_TEXT:
                        val = OSTranslate(buffer, startPos, retBufLen - DATATYPE_SIZE);
                        break;
                    case ITEM_TYPE_NUMBER:
                        val = UnsafeBitConverter.ToDouble(buffer, startPos);
                        break;
                    case ITEM_TYPE_NUMBER_RANGE:
                        val = ProcessNumberRangeItem(buffer, startPos);
                        break;
                    case ITEM_TYPE_RICH_TEXT:
                    case ITEM_TYPE_MIME_PART:
                        val = new NotesRichText();
                        break;

                    case ITEM_TYPE_TIME_DATE:
                        TIMEDATE ob = UnsafeBitConverter.ToTimeDate(buffer, startPos);
                        if (IsConvertDateToDateTime)
                        {
                            val = ob.ToDateTime();
                        }
                        else
                        {
                            val = ob.ToDateTimeExactString();
                        }

                        break;

                    // The string form keeps only the single dates and drops any pairs, while the
                    // DateTime form goes through ProcessTimeRangeItem and keeps both.
                    case ITEM_TYPE_TIME_DATE_RANGE:
                        List<TIMEDATE> tlist = GetTimeDateRange(buffer, startPos);
                        if (IsConvertDateToDateTime)
                        {
                            val = ProcessTimeRangeItem(buffer, startPos);
                        }
                        else
                        {
                            val = new List<string>(0);
                            foreach (TIMEDATE timedate in tlist)
                            {
                                ((List<string>)val).Add(timedate.ToDateTimeExactString());
                            }
                        }

                        break;
                    case ITEM_TYPE_TEXT_LIST:
                        val = ProcessStringListItem(buffer, startPos);


                        break;

                    case ITEM_TYPE_USERID:

                        // Same 10-byte reduction as the user ID case in BufferToObject.
                        val = OSTranslate(buffer, startPos, retBufLen - DATATYPE_SIZE - 8);
                        break;

                    case ITEM_TYPE_FORMULA:
                        break;


                    default:

                        break;


                    // Type 4 yields the fixed marker string below instead of decoded data; the
                    // position of the default label among the cases does not affect matching.
                    case ITEM_TYPE_SECURITY_PARENT_REF:
                        {
                            val = "$TZPARENTDOCREF";
                            break;
                        }

                }
                return val;

            }
            finally
            {
                if (retBuf != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(retBuf);
                    NotesApi.OSMemFree(retBuf);
                }

                if (hCompute != IntPtr.Zero)
                {
                    NotesApi.NSFComputeStop(hCompute);
                }
            }
        }
        /// <summary>
        /// Compiles the text and starts a compute on it, returning the handle, or IntPtr.Zero on
        /// any failure. The caller owns the returned handle and must call NSFComputeStop; the
        /// compiled formula memory is released here before returning.
        /// </summary>
        public static unsafe IntPtr GetFormulaHandle(string formulaText)
        {
            // Get a compiled formula full of magic
            IntPtr hFormula = IntPtr.Zero;
            try
            {
                ushort formulaLength, returnLength, urt, lgop, rflags;
                ushort bComputeWithForm;

                ushort error = NotesApi.NSFFormulaCompile(null,
                                                            0,
                                                            formulaText,
                                                            (ushort)formulaText.Length,
                                                            out hFormula,
                                                            out formulaLength,
                                                            out returnLength,
                                                            out urt,
                                                            out lgop,
                                                            out rflags,
                                                            out bComputeWithForm);

                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }

                byte* pNoteFormula = NotesApi.OSLockObject(hFormula);

                // Create a compute extension class for the formula
                IntPtr hCompute;
                error = NotesApi.NSFComputeStart(0, pNoteFormula, out hCompute);

                if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }
                return hCompute;
            }
            catch
            {
                return IntPtr.Zero;
            }
            finally
            {
                if (hFormula != IntPtr.Zero)
                {
                    NotesApi.OSUnlockObject(hFormula);
                    NotesApi.OSMemFree(hFormula);
                }
            }
        }

        public static unsafe object RunCompiledFormula(byte* pFormula, IntPtr hDb, IntPtr hNote)
        {
            IntPtr hCompute = IntPtr.Zero;
            try
            {
                ushort error = NotesApi.NSFComputeStart(0,
                                                            pFormula,
                                                            out hCompute);
                // The raw status is compared here, without ERR masking.
                if (error == ERROR_UNSUPPORTED_LOTUS_FUNCTION)
                {
                    string formulaText = DecompileFormula((IntPtr)pFormula);
                    if (string.IsNullOrEmpty(formulaText))
                    {
                        return null;
                    }
                    return RunFormula(formulaText, hDb, hNote);
                }
                else if (error != 0)
                {
                    throw new NotesException(GetAPIError(error));
                }
                return RunFormula(hCompute, hDb, hNote);

            }
            finally
            {
                if (hCompute != IntPtr.Zero)
                {
                    NotesApi.NSFComputeStop(hCompute);
                }

            }
        }
        #endregion
        #endregion Script Library Methods

    }


}
