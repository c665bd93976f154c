namespace Talnelio.Common.EcmNotesExporter.Gui
{
    internal partial class AdvancedDocumentExportOptionsForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.CheckBox checkBoxExtractParentProperties;
        private System.Windows.Forms.CheckBox checkBoxExtractParentDocument;
        private System.Windows.Forms.GroupBox groupBoxAttachment;
        private System.Windows.Forms.CheckBox checkBoxExtractAttachmentProperties;
        private System.Windows.Forms.CheckBox checkBoxAttachmentsAsIndependentFiles;
        private System.Windows.Forms.GroupBox groupBoxDocument;
        private System.Windows.Forms.CheckBox checkBoxOneFieldAsDocument;
        private System.Windows.Forms.CheckBox checkBoxEachRichTextDocument;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.ComboBox comboBoxRichTextFields;
        private System.Windows.Forms.Label labelOneFieldAsDocument;
        private System.Windows.Forms.CheckBox checkBoxShowSystemProperties;
        private System.Windows.Forms.GroupBox groupBoxExportOption;
        private System.Windows.Forms.Button buttonCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.buttonOK = new System.Windows.Forms.Button();
            this.comboBoxRichTextFields = new System.Windows.Forms.ComboBox();
            this.labelOneFieldAsDocument = new System.Windows.Forms.Label();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.checkBoxShowSystemProperties = new System.Windows.Forms.CheckBox();
            this.groupBoxExportOption = new System.Windows.Forms.GroupBox();
            this.groupBoxAttachment = new System.Windows.Forms.GroupBox();
            this.checkBoxExtractAttachmentProperties = new System.Windows.Forms.CheckBox();
            this.checkBoxAttachmentsAsIndependentFiles = new System.Windows.Forms.CheckBox();
            this.groupBoxDocument = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.checkBoxOneFieldAsDocument = new System.Windows.Forms.CheckBox();
            this.checkBoxEachRichTextDocument = new System.Windows.Forms.CheckBox();
            this.checkBoxExtractParentDocument = new System.Windows.Forms.CheckBox();
            this.checkBoxExtractParentProperties = new System.Windows.Forms.CheckBox();
            this.groupBoxExportOption.SuspendLayout();
            this.groupBoxAttachment.SuspendLayout();
            this.groupBoxDocument.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(201, 275);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "&OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // comboBoxRichTextFields
            // 
            this.comboBoxRichTextFields.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRichTextFields.Enabled = false;
            this.comboBoxRichTextFields.FormattingEnabled = true;
            this.comboBoxRichTextFields.Location = new System.Drawing.Point(73, 43);
            this.comboBoxRichTextFields.Name = "comboBoxRichTextFields";
            this.comboBoxRichTextFields.Size = new System.Drawing.Size(179, 21);
            this.comboBoxRichTextFields.Sorted = true;
            this.comboBoxRichTextFields.TabIndex = 5;
            // 
            // labelOneFieldAsDocument
            // 
            this.labelOneFieldAsDocument.AutoSize = true;
            this.labelOneFieldAsDocument.Location = new System.Drawing.Point(258, 44);
            this.labelOneFieldAsDocument.Name = "labelOneFieldAsDocument";
            this.labelOneFieldAsDocument.Size = new System.Drawing.Size(121, 13);
            this.labelOneFieldAsDocument.TabIndex = 6;
            this.labelOneFieldAsDocument.Text = "as a separate document";
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(303, 275);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 10;
            this.buttonCancel.Text = "&Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // checkBoxShowSystemProperties
            // 
            this.checkBoxShowSystemProperties.AutoSize = true;
            this.checkBoxShowSystemProperties.Location = new System.Drawing.Point(33, 101);
            this.checkBoxShowSystemProperties.Name = "checkBoxShowSystemProperties";
            this.checkBoxShowSystemProperties.Size = new System.Drawing.Size(159, 17);
            this.checkBoxShowSystemProperties.TabIndex = 7;
            this.checkBoxShowSystemProperties.Text = "Show/use system properties";
            this.checkBoxShowSystemProperties.UseVisualStyleBackColor = true;
            this.checkBoxShowSystemProperties.CheckedChanged += new System.EventHandler(this.checkBoxShowSystemProperties_CheckedChanged);
            // 
            // groupBoxExportOption
            // 
            this.groupBoxExportOption.Controls.Add(this.groupBoxAttachment);
            this.groupBoxExportOption.Controls.Add(this.groupBoxDocument);
            this.groupBoxExportOption.Location = new System.Drawing.Point(8, 3);
            this.groupBoxExportOption.Name = "groupBoxExportOption";
            this.groupBoxExportOption.Size = new System.Drawing.Size(397, 264);
            this.groupBoxExportOption.TabIndex = 12;
            this.groupBoxExportOption.TabStop = false;
            // 
            // groupBoxAttachment
            // 
            this.groupBoxAttachment.Controls.Add(this.checkBoxExtractAttachmentProperties);
            this.groupBoxAttachment.Controls.Add(this.checkBoxAttachmentsAsIndependentFiles);
            this.groupBoxAttachment.Location = new System.Drawing.Point(6, 173);
            this.groupBoxAttachment.Name = "groupBoxAttachment";
            this.groupBoxAttachment.Size = new System.Drawing.Size(385, 82);
            this.groupBoxAttachment.TabIndex = 29;
            this.groupBoxAttachment.TabStop = false;
            this.groupBoxAttachment.Text = "Attachment";
            // 
            // checkBoxExtractAttachmentProperties
            // 
            this.checkBoxExtractAttachmentProperties.AutoSize = true;
            this.checkBoxExtractAttachmentProperties.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.checkBoxExtractAttachmentProperties.Location = new System.Drawing.Point(13, 42);
            this.checkBoxExtractAttachmentProperties.Name = "checkBoxExtractAttachmentProperties";
            this.checkBoxExtractAttachmentProperties.Size = new System.Drawing.Size(311, 30);
            this.checkBoxExtractAttachmentProperties.TabIndex = 27;
            this.checkBoxExtractAttachmentProperties.Text = "Extract attachment properties\r\n(All parent document properties will be added on attachment)";
            this.checkBoxExtractAttachmentProperties.UseVisualStyleBackColor = true;
            // 
            // checkBoxAttachmentsAsIndependentFiles
            // 
            this.checkBoxAttachmentsAsIndependentFiles.AutoSize = true;
            this.checkBoxAttachmentsAsIndependentFiles.Location = new System.Drawing.Point(13, 19);
            this.checkBoxAttachmentsAsIndependentFiles.Name = "checkBoxAttachmentsAsIndependentFiles";
            this.checkBoxAttachmentsAsIndependentFiles.Size = new System.Drawing.Size(191, 17);
            this.checkBoxAttachmentsAsIndependentFiles.TabIndex = 26;
            this.checkBoxAttachmentsAsIndependentFiles.Text = "&Save attachments as separate files";
            this.checkBoxAttachmentsAsIndependentFiles.CheckedChanged += new System.EventHandler(this.checkBoxAttachmentsAsIndependentFiles_CheckedChanged);
            // 
            // groupBoxDocument
            // 
            this.groupBoxDocument.Controls.Add(this.label1);
            this.groupBoxDocument.Controls.Add(this.checkBoxOneFieldAsDocument);
            this.groupBoxDocument.Controls.Add(this.checkBoxEachRichTextDocument);
            this.groupBoxDocument.Controls.Add(this.checkBoxExtractParentDocument);
            this.groupBoxDocument.Controls.Add(this.comboBoxRichTextFields);
            this.groupBoxDocument.Controls.Add(this.checkBoxExtractParentProperties);
            this.groupBoxDocument.Controls.Add(this.checkBoxShowSystemProperties);
            this.groupBoxDocument.Controls.Add(this.labelOneFieldAsDocument);
            this.groupBoxDocument.Location = new System.Drawing.Point(6, 9);
            this.groupBoxDocument.Name = "groupBoxDocument";
            this.groupBoxDocument.Size = new System.Drawing.Size(385, 158);
            this.groupBoxDocument.TabIndex = 28;
            this.groupBoxDocument.TabStop = false;
            this.groupBoxDocument.Text = "Document";
            // 
            // label1
            // 
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.label1.Location = new System.Drawing.Point(14, 71);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(360, 2);
            this.label1.TabIndex = 12;
            // 
            // checkBoxOneFieldAsDocument
            // 
            this.checkBoxOneFieldAsDocument.AutoSize = true;
            this.checkBoxOneFieldAsDocument.Location = new System.Drawing.Point(12, 45);
            this.checkBoxOneFieldAsDocument.Name = "checkBoxOneFieldAsDocument";
            this.checkBoxOneFieldAsDocument.Size = new System.Drawing.Size(56, 17);
            this.checkBoxOneFieldAsDocument.TabIndex = 11;
            this.checkBoxOneFieldAsDocument.Text = "Export";
            this.checkBoxOneFieldAsDocument.UseVisualStyleBackColor = true;
            this.checkBoxOneFieldAsDocument.CheckedChanged += new System.EventHandler(this.checkBoxOneFieldAsDocument_CheckedChanged);
            // 
            // checkBoxEachRichTextDocument
            // 
            this.checkBoxEachRichTextDocument.AutoSize = true;
            this.checkBoxEachRichTextDocument.Location = new System.Drawing.Point(12, 19);
            this.checkBoxEachRichTextDocument.Name = "checkBoxEachRichTextDocument";
            this.checkBoxEachRichTextDocument.Size = new System.Drawing.Size(268, 17);
            this.checkBoxEachRichTextDocument.TabIndex = 10;
            this.checkBoxEachRichTextDocument.Text = "Export each RichText field as a separate document";
            this.checkBoxEachRichTextDocument.UseVisualStyleBackColor = true;
            this.checkBoxEachRichTextDocument.CheckedChanged += new System.EventHandler(this.checkBoxEachRichTextDocument_CheckedChanged);
            // 
            // checkBoxExtractParentDocument
            // 
            this.checkBoxExtractParentDocument.AutoSize = true;
            this.checkBoxExtractParentDocument.Location = new System.Drawing.Point(33, 78);
            this.checkBoxExtractParentDocument.Name = "checkBoxExtractParentDocument";
            this.checkBoxExtractParentDocument.Size = new System.Drawing.Size(139, 17);
            this.checkBoxExtractParentDocument.TabIndex = 9;
            this.checkBoxExtractParentDocument.Text = "Export parent document";
            this.checkBoxExtractParentDocument.UseVisualStyleBackColor = true;
            // 
            // checkBoxExtractParentProperties
            // 
            this.checkBoxExtractParentProperties.AutoSize = true;
            this.checkBoxExtractParentProperties.Location = new System.Drawing.Point(33, 118);
            this.checkBoxExtractParentProperties.Name = "checkBoxExtractParentProperties";
            this.checkBoxExtractParentProperties.Size = new System.Drawing.Size(349, 30);
            this.checkBoxExtractParentProperties.TabIndex = 8;
            this.checkBoxExtractParentProperties.Text = "Extract document properties\r\n(All parent document properties will be added on separate document)";
            this.checkBoxExtractParentProperties.UseVisualStyleBackColor = true;
            // 
            // AdvancedDocumentExportOptionsForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(412, 310);
            this.Controls.Add(this.groupBoxExportOption);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AdvancedDocumentExportOptionsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Advanced Document Export Configuration";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AdvancedDocumentExportOptionsForm_FormClosing);
            this.Load += new System.EventHandler(this.AdvancedDocumentExportOptionsForm_Load);
            this.groupBoxExportOption.ResumeLayout(false);
            this.groupBoxAttachment.ResumeLayout(false);
            this.groupBoxAttachment.PerformLayout();
            this.groupBoxDocument.ResumeLayout(false);
            this.groupBoxDocument.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
