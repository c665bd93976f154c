/*
 * Holds an attachment's internal name, display name and path; the shorter constructors set missing
 * values to empty strings, and Clone returns a shallow copy.
 */
using System;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    #region NotesAttachment
    public class NotesAttachment: ICloneable
    {
        public NotesAttachment(string name) : this(name, "", "") {}
        public NotesAttachment(string name, string displayName) : this(name,displayName,"") {}
        public NotesAttachment(string name, string displayName, string path)
        {
            InternalName = name;
            DisplayName = displayName;
            Path = path;
        }
        public string InternalName { get; set;}
        public string DisplayName { get; set; }
        public string Path { get; set;}

        public object Clone()
        {
            // A shallow copy is enough because all three properties are immutable strings.
            return MemberwiseClone();
        }
    }
    #endregion
}
