using System;
using System.Text.RegularExpressions;
using System.Xml;
using Talnelio.Common.EcmExporter;


namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Represents class to work with notes name
    /// </summary>
    public class NoteXmlUtils
    {
        /// <summary>
        /// Removes the XML invalid characters.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string RemoveXmlInvalidCharacters(string text)
        {
            // Keeps tab, LF, CR, 0x20 to 0xD7FF, 0xE000 to 0xFFFD and surrogate halves. Any other
            // code unit is dropped, so "a\x01b" becomes "ab". Surrogates are kept one by one and
            // their pairing is not checked.
            string pattern = @"[^" +
                             @"\x09" + @"\x0A" + @"\x0D" +
                             @"\x20-\uD7FF" +
                             @"\uE000-\uFFFD" +
                             @"\uD800-\uDFFF]";
            return Regex.Replace(text, pattern, "");
        }

        /// <summary>
        /// Replaces the invalid XML name characters with an underscore.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string ReplaceInvalidXmlCharacters(string name)
        {
            // Each character from the merged set becomes "_", so "a b:c" turns into "a_b_c".
            foreach (char invalidXmlChar in CommonDefinitions.InvalidXmlNameCharsExt)
            {
                name = name.Replace(invalidXmlChar.ToString(), "_");
            }
            return name;
        }

        /// <summary>
        /// Converts the valid XML name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static string ConvertValidXmlName(string name, string type)
        {
            try
            {
                // Spaces are removed only for the check. When the check passes, the name is
                // returned unchanged, spaces included.
                string tmpName = name.Replace(" ", "");
                XmlConvert.VerifyName(tmpName); // white spaces are not acceptable.
                return name;
            }
            catch(Exception)
            {
                // EncodeName escapes each invalid character as _xHHHH_, so a space becomes
                // "_x0020_".
                string encoded = XmlConvert.EncodeName(name);
                Log.WriteLine(LogLevel.WARN, typeof(NoteXmlUtils), "Failed to verify the xml valid name so the name is encoded. Name : '{0}' Encoded Name {1} ", name, encoded);
                return encoded;
            }
        }
       
    }
}
