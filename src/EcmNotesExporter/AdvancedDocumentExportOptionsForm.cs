/*
 * Edits a set of document and attachment export options held on a LotusOptionsPanel, and writes
 * them back only when the dialog is confirmed with OK. The constructor copies the saved values
 * into the check boxes. Those assignments fire the CheckedChanged handlers, which keep the
 * controls consistent: the two export modes exclude each other, and the dependent boxes are
 * cleared when neither mode is on. The Load handler fills the rich text field list and then sets
 * _rtfLoaded, so later toggles of the system properties box rebuild the list.
 * DropDownItem.ToString gives the "Form.Field" text that the combo box shows and that saved
 * selections are matched against.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talnelio.Common.EcmNotesExporter.Gui
{
    internal partial class AdvancedDocumentExportOptionsForm : Form
    {
        private readonly LotusOptionsPanel _parent;
        /// <summary>
        /// Stays false until the Load handler has filled the combo box. Until then, system property
        /// toggles made while restoring saved options only count the existing items instead of
        /// reloading them.
        /// </summary>
        private bool _rtfLoaded = false;


        public AdvancedDocumentExportOptionsForm(LotusOptionsPanel parent)
        {
            _parent = parent;

            InitializeComponent();
            LoadSavedCustomOptions();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Cancel and the window's close button never reach this check, so a blank field only
            // blocks OK.
            if (checkBoxOneFieldAsDocument.Checked && string.IsNullOrEmpty(comboBoxRichTextFields.Text))
            {
                MessageBox.Show("Please select a field which you want to export as a document.", "Field Name Blank", MessageBoxButtons.OK);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private void AdvancedDocumentExportOptionsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel sets DialogResult.Cancel and the close button leaves it at None, so only an
            // OK close writes anything back to the parent.
            if (DialogResult != DialogResult.OK)
            {
                return;
            }

            _parent.ExportOneFieldAsDocument = checkBoxOneFieldAsDocument.Checked;
            _parent.ExportOneFieldAsDocument = checkBoxOneFieldAsDocument.Checked;
            DropDownItem selectedField = (DropDownItem)comboBoxRichTextFields.SelectedItem;
            // A missing selection is stored as an empty string; otherwise form and field are
            // joined with '#', for example "Memo#Body".
            _parent.SelectedRTFFieldToExport = selectedField == null ? "" : selectedField.FormName + "#" + selectedField.Field;
            _parent.ExportParentDocument = checkBoxExtractParentDocument.Checked;
            _parent.ExportParentDocumentProperties = checkBoxExtractParentProperties.Checked;
            _parent.ExtractRTFSystemProperties = checkBoxShowSystemProperties.Checked;
            _parent.ExportEachFieldAsDocument = checkBoxEachRichTextDocument.Checked;
            _parent.AttachmentAsIndependentFiles = checkBoxAttachmentsAsIndependentFiles.Checked;
            _parent.ExtractAttachmentProperties = checkBoxExtractAttachmentProperties.Checked;
        }

        private void checkBoxShowSystemProperties_CheckedChanged(object sender, EventArgs e)
        {
            // After load, toggling system properties rebuilds the list with or without "$" fields.
            // Before load it only counts the items already present.
            int numRTFFieldsLoaded = _rtfLoaded ? LoadRichTextFieldsComboBox() : comboBoxRichTextFields.Items.Count;
            // If every field is filtered out, for example all names start with "$" and system
            // properties are off, the one-field option is disabled.
            checkBoxOneFieldAsDocument.Enabled = numRTFFieldsLoaded > 0;
            labelOneFieldAsDocument.Enabled = checkBoxOneFieldAsDocument.Enabled;

            if (numRTFFieldsLoaded == 0)
            {
                comboBoxRichTextFields.Items.Clear();
            }
        }

        private void LoadSavedCustomOptions()
        {
            // Runs while both export modes are still unchecked, so the dependent boxes start
            // disabled and unchecked. Checking a mode below re-enables them through its handler.
            SetDocumentOptions();

            // When the saved value is true, the handler fills the empty combo box. This is what
            // lets the Items.Count check further down select the saved field.
            checkBoxOneFieldAsDocument.Checked = _parent.ExportOneFieldAsDocument;
            // _rtfLoaded is still false here, so the handler this fires only counts items and does
            // not reload the list.
            checkBoxShowSystemProperties.Checked = _parent.ExtractRTFSystemProperties;
            checkBoxEachRichTextDocument.Checked = _parent.ExportEachFieldAsDocument;
            checkBoxExtractParentDocument.Checked = _parent.ExportParentDocument;
            checkBoxExtractParentProperties.Checked = _parent.ExportParentDocumentProperties;

            checkBoxAttachmentsAsIndependentFiles.Checked = _parent.AttachmentAsIndependentFiles;
            checkBoxExtractAttachmentProperties.Checked = _parent.ExtractAttachmentProperties;

            if (!checkBoxAttachmentsAsIndependentFiles.Checked)
            {
                checkBoxExtractAttachmentProperties.Enabled = false;
            }

            if (comboBoxRichTextFields.Items.Count > 0)
            {
                SetSelectedIndex(_parent.SelectedRTFFieldToExport);
            }
        }
        
        /// <summary>
        /// Requires at least one item, because falling back to index 0 on an empty list would
        /// throw. Both callers check the count first. A missing or unmatched name selects the first
        /// item, which is the alphabetically first "Form.Field" because the combo box is sorted.
        /// </summary>
        private void SetSelectedIndex(string selectedField)
        {
            if (!string.IsNullOrEmpty(selectedField))
            {
                // the saved value separates form and field with '#', the combo box items with '.'
                selectedField = selectedField.Replace('#', '.');
                // FindStringExact ignores case. For example, "Memo#Body" becomes "Memo.Body" and
                // matches the item whose ToString gives that text.
                int index = comboBoxRichTextFields.FindStringExact(selectedField);

                if (index >= 0)
                {
                    comboBoxRichTextFields.SelectedIndex = index;
                }
                else
                {
                    comboBoxRichTextFields.SelectedIndex = 0;
                }
            }
            else
            {
                comboBoxRichTextFields.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Used when the one-field option is checked while the list is empty. Unlike
        /// LoadRichTextFieldsComboBox, it keeps no earlier selection and returns no count.
        /// </summary>
        private void UpdateRichTextFieldsComboBox()
        {
            comboBoxRichTextFields.Items.Clear();

            if (_parent.AllRichTextFields == null)
            {
                return;
            }

            foreach (KeyValuePair<string, List<CApiWrapper.NotesField>> pair in _parent.AllRichTextFields)
            {
                foreach (CApiWrapper.NotesField item in pair.Value)
                {
                    // Without system properties, this skips fields whose names start with "$" or
                    // contain any character from XmlUtils.InvalidXmlChar.
                    if (ShowSystemProperties || (!item.Name.StartsWith("$") && item.Name.IndexOfAny(XmlUtils.InvalidXmlChar) == -1))
                    {
                        comboBoxRichTextFields.Items.Add(new DropDownItem(pair.Key, item.Name));
                    }
                }
            }

            if (comboBoxRichTextFields.Items.Count > 0 &&
                comboBoxRichTextFields.SelectedIndex < 0 &&
                checkBoxOneFieldAsDocument.Checked)
            {
                comboBoxRichTextFields.SelectedIndex = 0;
            }
        }

        private int LoadRichTextFieldsComboBox()
        {
            // The text is captured before Clear so that the same "Form.Field" entry can be
            // reselected once the list is rebuilt.
            string selectedItem = comboBoxRichTextFields.Text;
            comboBoxRichTextFields.Items.Clear();

            if (_parent.AllRichTextFields == null)
            {
                return 0;
            }

            int numFieldsLoaded = 0;

            foreach (KeyValuePair<string, List<CApiWrapper.NotesField>> pair in _parent.AllRichTextFields)
            {
                foreach (CApiWrapper.NotesField item in pair.Value)
                {
                    if (ShowSystemProperties || (!item.Name.StartsWith("$") && item.Name.IndexOfAny(XmlUtils.InvalidXmlChar) == -1))
                    {
                        comboBoxRichTextFields.Items.Add(new DropDownItem(pair.Key, item.Name));
                        ++numFieldsLoaded;
                    }
                }
            }

            // A selection is restored only while the one-field option is checked, so an unchecked
            // option leaves the rebuilt list with nothing selected.
            if (comboBoxRichTextFields.Items.Count > 0 && checkBoxOneFieldAsDocument.Checked)
            {
                SetSelectedIndex(selectedItem);
            }

            return numFieldsLoaded;
        }

        /// <summary>
        /// Is show system property checkbox checked
        /// </summary>
        public bool ShowSystemProperties
        {
            get { return checkBoxShowSystemProperties.Checked; }
        }

        private void AdvancedDocumentExportOptionsForm_Load(object sender, EventArgs e)
        {
            checkBoxOneFieldAsDocument.Enabled = LoadRichTextFieldsComboBox() > 0;
            labelOneFieldAsDocument.Enabled = checkBoxOneFieldAsDocument.Enabled;

            // This needs only one form entry, even if its field list is empty or every field would
            // be filtered out of the combo box.
            checkBoxEachRichTextDocument.Enabled = _parent.AllRichTextFields != null && _parent.AllRichTextFields.Count > 0;

            _rtfLoaded = true;
        }

        private void checkBoxEachRichTextDocument_CheckedChanged(object sender, EventArgs e)
        {
            if(checkBoxEachRichTextDocument.Checked)
            {
                // Unchecking the other box fires its handler, which disables the combo box and
                // calls SetDocumentOptions again.
                checkBoxOneFieldAsDocument.Checked = false;
            }
            
            SetDocumentOptions();
        }

        private void checkBoxOneFieldAsDocument_CheckedChanged(object sender, EventArgs e)
        {
            comboBoxRichTextFields.Enabled = checkBoxOneFieldAsDocument.Checked;
            SetDocumentOptions();

            if(!checkBoxOneFieldAsDocument.Checked)
            {
                return;
            }

            checkBoxEachRichTextDocument.Checked = false;

            // The list is filled only when empty, which is the case if the Load handler found no
            // fields or the options are still being restored.
            if(comboBoxRichTextFields.Items.Count == 0)
            {
                UpdateRichTextFieldsComboBox();
            }
        }

        private void SetDocumentOptions()
        {
            // With neither export mode on, the dependent boxes are cleared as well as disabled.
            // Clearing system properties fires its handler, which may rebuild the field list.
            // Re-enabling them later does not restore their earlier values.
            if (!checkBoxOneFieldAsDocument.Checked && !checkBoxEachRichTextDocument.Checked)
            {
                checkBoxExtractParentDocument.Enabled = false;
                checkBoxExtractParentProperties.Enabled = false;
                checkBoxShowSystemProperties.Enabled = false;

                checkBoxExtractParentDocument.Checked = false;
                checkBoxExtractParentProperties.Checked = false;
                checkBoxShowSystemProperties.Checked = false;
            }
            else
            {
                checkBoxExtractParentDocument.Enabled = true;
                checkBoxExtractParentProperties.Enabled = true;
                checkBoxShowSystemProperties.Enabled = true;
            }

            return;
        }

        private void checkBoxAttachmentsAsIndependentFiles_CheckedChanged(object sender, EventArgs e)
        {
            if(checkBoxAttachmentsAsIndependentFiles.Checked)
            {
                checkBoxExtractAttachmentProperties.Enabled = true;
                return;
            }

            // Attachment properties apply only to attachments saved as separate files, so turning
            // that off also clears the properties choice.
            checkBoxExtractAttachmentProperties.Enabled = false;
            checkBoxExtractAttachmentProperties.Checked = false;
        }
    }

    internal class DropDownItem
    {
        public DropDownItem(string formName, string field)
        {
            FormName = formName;
            Field = field;
        }

        public string FormName { get; private set; }
        public string Field { get; private set; }

        public override string ToString()
        {
            return FormName + "." + Field;
        }
    }
}
