using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Represents a Notes' Form.
    /// </summary>
    public class NotesForm : IComparable<NotesForm>
    {
        private readonly List<NotesField> _fields = new List<NotesField>(0);
        private Dictionary<string, string> _attachments;
        private readonly NOTEID _formId;
        private readonly NotesDatabase _notesDatabase;
        private readonly List<string> _titles;
        private readonly List<string> _fieldsNames;
        private List<string> _richFieldsName;
        private readonly List<string> _subforms;
        private readonly string _flags;
        private readonly bool _isSubForm;

        /// <summary>
        /// Null field-name and subform lists are replaced with empty ones, so later Contains, Add
        /// and AsReadOnly calls need no null checks. titles is kept as given, and it must be
        /// non-null. HasName, ToString, CompareTo and subform lookup rely on it, and CompareTo and
        /// subform lookup also need at least one entry.
        /// </summary>
        internal NotesForm(NotesDatabase notesDatabase, NOTEID formId, List<string> titles,List<string> fieldsNames, string flags, bool canRenderForm, List<string> subforms)
        {
            _notesDatabase = notesDatabase;
            _formId = formId;
            _titles = titles;
            
            _fieldsNames = fieldsNames;
            if (_fieldsNames == null)
                _fieldsNames = new List<string>(0);

            _flags = flags;
            // Subform status is fixed here from the flags and never recomputed.
            _isSubForm = DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_SUBFORM);
            CanRenderForm = canRenderForm;
            _subforms = subforms;
            if (_subforms == null)
                _subforms = new List<string>(0);
        }

        /// <summary>
        /// Gets whether this form is a subform
        /// </summary>
        public bool IsSubForm
        {
            get { return _isSubForm; }
        }

        /// <summary>
        /// Gets the form's flags.
        /// </summary>
        public string Flags
        {
            get { return _flags; }
        }

        /// <summary>
        /// Gets a boolean value indicating whether this form is hidden from the web.
        /// </summary>
        public bool IsHiddenFromWeb
        {
            // Any "w" anywhere in the flags string counts. Null or empty flags mean the form is
            // not hidden.
            get { return !string.IsNullOrEmpty(_flags) && _flags.Contains("w"); }
        }

        /// <summary>
        /// Gets a boolean value indicating whether this form is hidden from Lotus Notes.
        /// </summary>
        public bool IsHiddenFromNotes
        {
            get { return !string.IsNullOrEmpty(_flags) && _flags.Contains("n"); }
        }
        /// <summary>
        /// Gets the <see cref="FormType"/> of the form.
        /// </summary>
        public FormType Type
        {
            get
            {
                // The first matching flag wins, so a flags string holding several of these reports
                // the earliest one in this order. If none match, the result is Form.
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_IMAGE_RESOURCE))
                    return FormType.ImageResource;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_WEBPAGE))
                    return FormType.WebPage;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_SACTIONS))
                    return FormType.Actions;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_FRAMESET))
                    return FormType.FrameSet;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_FILE))
                    return FormType.File;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_JAVA_RESOURCE))
                    return FormType.JavaResource;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_COMPOSITE_APP))
                    return FormType.CompositeApp;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_COMPOSITE_DEF))
                    return FormType.CompositeDef;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_STYLESHEET_RESOURCE))
                    return FormType.StyleSheetResource;
                if (DESIGN_FLAG.ContainsFlag(_flags, DESIGN_FLAG.DESIGN_FLAG_WEBHYBRIDDB))
                    return FormType.WebHybridDatabase;
                else
                    return FormType.Form;
            }
        }

        /// <summary>
        /// gets or sets whether this form can be parsed
        /// </summary>
        public bool CanRenderForm { get; internal set; }

        /// <summary>
        /// Gets a list of titles this form has.
        /// </summary>
        public List<string> Titles
        {
            get { return _titles; }
        }

        /// <summary>
        /// Gets the form's ID.
        /// </summary>
        internal NOTEID FormID
        {
            get { return _formId; }
        }

        /// <summary>
        /// Gets all the field names this form uses.
        /// </summary>
        public ReadOnlyCollection<string> FieldsNames
        {
            // This is a read-only view over the live list, so names that GetFields adds later
            // still show through.
            get { return _fieldsNames.AsReadOnly(); }
        }

        /// <summary>
        /// Determines whether the form has a particular name.
        /// </summary>
        /// <param name="name">The name to check.</param>
        /// <returns>True, if the form posses the name.</returns>
        public bool HasName(string name)
        {
            foreach (string formName in Titles)
            {
                // Titles are compared case-insensitively.
                if (string.Compare(name, formName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets all the form's titles.
        /// </summary>
        /// <returns>A string containing all the form's titles concatenated using "|".</returns>
        public override string ToString()
        {
            // For example, the titles "Memo" and "M" give "Memo|M".
            return string.Join("|", Titles.ToArray());
        }

        /// <summary>
        /// Gets all the subforms this form uses.
        /// </summary>
        public ReadOnlyCollection<string> SubformsNames
        {
            get { return _subforms.AsReadOnly(); }
        }


        /// <summary>
        /// Gets all the <see cref="NotesField"/>s used by the form.
        /// This list includes all fields used in subforms as well.
        /// </summary>
        public ReadOnlyCollection<NotesField> Fields
        {
            // The list is rebuilt on every get. Direct fields come first, then each subform's
            // fields (which include that subform's own subforms). Duplicate names are not removed.
            get
            {
                List<NotesField> fields = new List<NotesField>(_fields);
                foreach (NotesForm subForm in SubForms)
                {
                    fields.AddRange(subForm.Fields);
                }

                return fields.AsReadOnly();
            }
        }
        /// <summary>
        /// Gets all the <see cref="NotesForm"/> subforms used by the form.
        /// </summary>
        public IList<NotesForm> SubForms
        {
            get
            {
                List<NotesForm> ls = new List<NotesForm>(0);
                // The result is empty when this form names no subforms or the database holds none.
                if (_subforms == null || _subforms.Count == 0 || _notesDatabase.SubForms.Count==0) return ls.AsReadOnly();
                Dictionary<string, NotesForm> dict = new Dictionary<string, NotesForm>(_notesDatabase.SubForms.Count);
                foreach (var subform in _notesDatabase.SubForms)
                {
                    // Database subforms are keyed by their first title only. A later subform with
                    // the same first title replaces an earlier one, and the lookup is
                    // case-sensitive.
                    dict[subform.Titles[0]] = subform;
                }
                foreach (var subform in _subforms)
                {
                    NotesForm notesF;
                    string sf = subform;
                    // Only the part before the first "|" is kept, so "Address|addr" becomes
                    // "Address" to match the first-title key. Names with no match are skipped
                    // silently.
                    if (sf.Contains("|"))
                        sf = sf.Substring(0, sf.IndexOf('|'));
                    if(dict.TryGetValue(sf, out notesF))
                        ls.Add(notesF);
                }
                return ls.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets all the <see cref="NotesField"/>s directly used by this form. (no subforms fields)
        /// </summary>
        public ReadOnlyCollection<NotesField> DirectFields
        {
            get { return _fields.AsReadOnly(); }
        }

        internal void GetFields()
        {
            // Null results are logged and skipped. A name already in _fieldsNames is not added
            // again, but each call appends to _fields, so calling this twice duplicates the
            // fields.
            foreach (var fld in FieldsFactory.GetFields(_notesDatabase, _formId, this))
            {
                if (fld == null)
                {
                    Log.WriteLine(LogLevel.Error, typeof(NotesForm), "Notes Field not found. Please check the fields.");
                    continue;
                }
                
                _fields.Add(fld);
                if (!_fieldsNames.Contains(fld.Name))
                {
                    _fieldsNames.Add(fld.Name);
                }

            }
        }

        /// <summary>
        /// Gets all the names of the <see cref="NotesFieldType.RichText"/> fields this form uses.
        /// </summary>
        public ReadOnlyCollection<string> RichFields
        {
            get
            {
                // The names are cached on first access. Fields added afterwards are not reflected,
                // and only direct fields count, not subform fields.
                if (_richFieldsName != null)
                {
                    return _richFieldsName.AsReadOnly();
                }

                List<NotesField> norFields = new List<NotesField>();
                norFields = _fields.FindAll(field => (field.Type == NotesFieldType.RichText)
                    );
                _richFieldsName = new List<string>(norFields.Count);
                foreach(NotesField fld in norFields)
                {
                    _richFieldsName.Add(fld.Name);
                }
                return _richFieldsName.AsReadOnly();
            }
        }


        internal void AddAttachmentToStore(string uniqueName, string filePath)
        {
            // The store is created on first use, so Attachments returns null until something is
            // added. Adding an existing unique name overwrites its path.
            if (_attachments == null)
                _attachments = new Dictionary<string, string>(0);
            _attachments[uniqueName] = filePath;
        }


        /// <summary>
        /// adds subform to collection of subforms
        /// </summary>
        public void AddSubForms(string subformname)
        {
            // Duplicates are ignored using an exact, case-sensitive match.
            if (_subforms.Contains(subformname))
            {
                return;
            }
            _subforms.Add(subformname);
        }

        /// <summary>
        /// Gets all the attachments stored in memory.
        /// </summary>
        public Dictionary<string, string> Attachments
        {
            get { return _attachments; }
        }
        /// <summary>
        /// compares forms by form title
        /// </summary>
        public int CompareTo(NotesForm other)
        {
            // Forms are ordered by first title, culture-sensitive and case-sensitive. Both forms
            // need at least one title.
            return this.Titles[0].CompareTo(other.Titles[0]);
        }

    }
}
