/*
 * Lets the user pick a Notes database, choose a naming field for each form, and set the export
 * options, then packs those choices into a CustomOptions object for the exporter wizard. The
 * options-taking constructor either applies the options it is given or restores NotesOptions.xml
 * from the user's local application data folder. When that file is missing, it applies first-time
 * defaults and writes them to the file. Most controls stay disabled until the Browse handler opens
 * a database, fills the forms grid and enables the GUI; it can also apply options matched to the
 * database template. IsValid checks the selections and, on success, saves them through
 * GetExportParams, which also stores the auto-pause times in the global Options.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Talnelio.Common.Collection;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmExporterWizard;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Utils = Talnelio.Common.Utils;

namespace Talnelio.Common.EcmNotesExporter.Gui
{
	/// <summary>
	/// Wizard page for Notes export options; it keeps the enabled state of dependent controls in
	/// step with the radio and check boxes, and converts between the controls and CustomOptions.
	/// </summary>
	public class LotusOptionsPanel : CustomOptionsWizardPanel
	{
		/// <summary>
		/// Disposed in Dispose when it is not null.
		/// </summary>
		private System.ComponentModel.Container components;

		private TextBox textBoxSelectedNSF;

		private Label labelDatabase;
		private CheckBox checkBoxViewAsFolders;
		private RadioButton radioButtonExtractAsDocument;
		private RadioButton radioButtonExtractAsDataItem;

		private TabControl tabControl1;
		private TabPage tabPageGeneral;
		private CheckBox checkBoxShowSystemProperties;
		/// <summary>
		/// Backing field for CertifiedServerNames; it is created on first read or replaced from
		/// loaded options.
		/// </summary>
		private SerializableDictionary<string, string> certifiedServerNames;
		private Button buttonBrowseNsfDatabases;
		private Button buttonAdvancedExportConfiguration;
		private CheckBox checkBoxExtractHiddenViews;
		private CheckBox checkBoxExtractPrivateViews;
		private TabPage tabPageForms;
		private DataGridView dataGridViewForms;
		private Label labelSelectFieldsInForms;
		private GroupBox groupBoxItems;
		private GroupBox groupBoxViewFolders;
		private Button buttonInvertSelection;
		private Button buttonSelectNone;
		private Button buttonSelectAll;
		private DataGridViewCheckBoxColumn dgViewCheckBox;
		private DataGridViewTextBoxColumn dgViewFormName;
		private DataGridViewComboBoxColumn dgViewFields;
		private DataGridViewTextBoxColumn dgViewFormNoteID;
		private CheckBox checkBoxExtractDocsWithoutForm;
		private TabPage tabPageRedirection;
		private GroupBox groupBoxRedirection;
		private Label labelServerName;
		private TextBox txtRedirectionServerName;
		private CheckBox checkBoxEnableRedirection;
		private Button buttonEditRedirectorServerName;
		private RadioButton radioButtonExtractAsInfoPathDoc;
		private TabPage tabPageInfoPath;
		private GroupBox groupBoxInfoPath;
		private GroupBox groupBoxComputed;
		private GroupBox groupBoxGeneral;
		private GroupBox groupBoxFieldHiddenByFormula;
		private RadioButton radioComputedDoNotImport;
		private Label labelControlDefaultWidth;
		private TextBox textBoxDefaultWidth;
		private RadioButton radioHideIfExportFormula;
		private RadioButton radioHideIfExportHidden;
		private RadioButton radioHideIfDoNotImport;
		private RadioButton radioComputedExportFormula;
		private RadioButton radioComputedExportHidden;
		private TextBox textBoxRTFDefaultHeight;
		private TextBox textBoxRTFDefaultWidth;
		private Label labelRTFHeight;
		private Label labelMeasurementInfo;
		private Label labelRTFWidth;
		private GroupBox groupBoxRTFMeasurement;
		private GroupBox groupBoxControlMeasurement;
		private TabPage tabPageAdvanced;
		private GroupBox groupBoxVersions;
		private Label labelMaxVersions;
		private TextBox textBoxMaxVersions;
		private Label labelVersionInfo;
		private CheckBox checkBoxExportVersion;
		private GroupBox groupBoxAdvancedHandle;
		private CheckBox checkBoxHtmlPassThrough;
		private CheckBox checkBoxSelectHideFormFlag;
		private GroupBox groupBox1;
		private Label labelServerTimeZone;
		private ComboBox comboBoxTimeZones;
		private Label labelFiles;
		private ComboBox comboBoxExportFileType;
		private Label labelExportAs;
		private CheckBox checkBoxExtractFieldHiddenByFormula;
		private GroupBox groupboxField;
		private TabPage tabPage1;
		private GroupBox groupBox5;
		private Label label10;
		private Label label11;
		private DateTimePicker ResumeTimePicker;
		private Label label12;
		private DateTimePicker pauseTimePicker;
		private Label label13;
		private CheckBox chkUseAutoPause;
		/// <summary>
		/// Options last applied, either from the settings file or through SetExportParams;
		/// UpdateGridView restores form selections from it only when its database path and server
		/// match the opened database.
		/// </summary>
		private CustomOptions _customOptions;
		/// <summary>
		/// Last text in each measurement box that parsed as a number; the TextChanged handlers put
		/// it back when a non-number is typed. Because these start empty, an invalid first entry
		/// clears the box.
		/// </summary>
		private string _rtfDefaultHeight = string.Empty;
		private string _rtfDefaultWidth = string.Empty;
		private string _defaultWidth = string.Empty;

		/// <summary>
		/// Container-hosted variant: it registers with the container, builds the controls and
		/// disables every extraction choice. It does not fill the time zone list or load any
		/// options.
		/// </summary>
		public LotusOptionsPanel(IContainer container)
		{
			// Sends this panel's log output to a separate "LotusNotes" log.
			Log.SetSeparateLogFile(GetType().FullName, "LotusNotes");
			container.Add(this);
			InitializeComponent();

			radioButtonExtractAsDocument.Checked = false;
			radioButtonExtractAsDocument.Enabled = false;

			radioButtonExtractAsDataItem.Enabled = false;
			radioButtonExtractAsInfoPathDoc.Checked = false;
			radioButtonExtractAsInfoPathDoc.Enabled = false;
			checkBoxViewAsFolders.Enabled = false;

			checkBoxViewAsFolders.Enabled = false;
			EnableGui(false);
		}

		/// <summary>
		/// The time zone list is filled before any options are applied because SetTimeZoneInfo
		/// selects an item by its position in ZoneStandardMaps. The controls are disabled first, so
		/// restored values are visible but not editable until a database is browsed.
		/// </summary>
		public LotusOptionsPanel(object options)
		{
			Log.SetSeparateLogFile(GetType().FullName, "LotusNotes");
			InitializeComponent();

			comboBoxTimeZones.Items.AddRange(TimeZoneConverter.ZoneStandardMaps.ToArray());

			EnableGui(false);
			// No options passed in means the settings are restored from disk or set to first-time
			// defaults.
			if (options == null)
			{
				LoadCustomOptions();
			}
			else
			{
				SetExportParams(options);
			}
		}

		/// <summary>
		/// Designer-style layout of six tabs (General, Forms, Advanced, InfoPath, Redirection,
		/// Actions), which also wires the event handlers. The forms grid columns are check box,
		/// form name, field combo and a hidden note ID; the rest of the class reads these as cells
		/// 0 to 3.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
			this.textBoxSelectedNSF = new System.Windows.Forms.TextBox();
			this.labelDatabase = new System.Windows.Forms.Label();
			this.buttonBrowseNsfDatabases = new System.Windows.Forms.Button();
			this.checkBoxViewAsFolders = new System.Windows.Forms.CheckBox();
			this.radioButtonExtractAsDocument = new System.Windows.Forms.RadioButton();
			this.radioButtonExtractAsDataItem = new System.Windows.Forms.RadioButton();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPageGeneral = new System.Windows.Forms.TabPage();
			this.groupboxField = new System.Windows.Forms.GroupBox();
			this.checkBoxExtractFieldHiddenByFormula = new System.Windows.Forms.CheckBox();
			this.groupBoxItems = new System.Windows.Forms.GroupBox();
			this.labelFiles = new System.Windows.Forms.Label();
			this.comboBoxExportFileType = new System.Windows.Forms.ComboBox();
			this.labelExportAs = new System.Windows.Forms.Label();
			this.radioButtonExtractAsInfoPathDoc = new System.Windows.Forms.RadioButton();
			this.checkBoxExtractDocsWithoutForm = new System.Windows.Forms.CheckBox();
			this.checkBoxShowSystemProperties = new System.Windows.Forms.CheckBox();
			this.buttonAdvancedExportConfiguration = new System.Windows.Forms.Button();
			this.groupBoxViewFolders = new System.Windows.Forms.GroupBox();
			this.checkBoxExtractPrivateViews = new System.Windows.Forms.CheckBox();
			this.checkBoxExtractHiddenViews = new System.Windows.Forms.CheckBox();
			this.tabPageForms = new System.Windows.Forms.TabPage();
			this.buttonInvertSelection = new System.Windows.Forms.Button();
			this.buttonSelectNone = new System.Windows.Forms.Button();
			this.buttonSelectAll = new System.Windows.Forms.Button();
			this.labelSelectFieldsInForms = new System.Windows.Forms.Label();
			this.dataGridViewForms = new System.Windows.Forms.DataGridView();
			this.dgViewCheckBox = new System.Windows.Forms.DataGridViewCheckBoxColumn();
			this.dgViewFormName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dgViewFields = new System.Windows.Forms.DataGridViewComboBoxColumn();
			this.dgViewFormNoteID = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.tabPageAdvanced = new System.Windows.Forms.TabPage();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.labelServerTimeZone = new System.Windows.Forms.Label();
			this.comboBoxTimeZones = new System.Windows.Forms.ComboBox();
			this.groupBoxAdvancedHandle = new System.Windows.Forms.GroupBox();
			this.checkBoxSelectHideFormFlag = new System.Windows.Forms.CheckBox();
			this.checkBoxHtmlPassThrough = new System.Windows.Forms.CheckBox();
			this.groupBoxVersions = new System.Windows.Forms.GroupBox();
			this.labelMaxVersions = new System.Windows.Forms.Label();
			this.textBoxMaxVersions = new System.Windows.Forms.TextBox();
			this.labelVersionInfo = new System.Windows.Forms.Label();
			this.checkBoxExportVersion = new System.Windows.Forms.CheckBox();
			this.tabPageInfoPath = new System.Windows.Forms.TabPage();
			this.groupBoxGeneral = new System.Windows.Forms.GroupBox();
			this.groupBoxRTFMeasurement = new System.Windows.Forms.GroupBox();
			this.labelRTFWidth = new System.Windows.Forms.Label();
			this.textBoxRTFDefaultHeight = new System.Windows.Forms.TextBox();
			this.labelRTFHeight = new System.Windows.Forms.Label();
			this.textBoxRTFDefaultWidth = new System.Windows.Forms.TextBox();
			this.groupBoxControlMeasurement = new System.Windows.Forms.GroupBox();
			this.labelControlDefaultWidth = new System.Windows.Forms.Label();
			this.textBoxDefaultWidth = new System.Windows.Forms.TextBox();
			this.labelMeasurementInfo = new System.Windows.Forms.Label();
			this.groupBoxInfoPath = new System.Windows.Forms.GroupBox();
			this.groupBoxFieldHiddenByFormula = new System.Windows.Forms.GroupBox();
			this.radioHideIfExportFormula = new System.Windows.Forms.RadioButton();
			this.radioHideIfExportHidden = new System.Windows.Forms.RadioButton();
			this.radioHideIfDoNotImport = new System.Windows.Forms.RadioButton();
			this.groupBoxComputed = new System.Windows.Forms.GroupBox();
			this.radioComputedExportFormula = new System.Windows.Forms.RadioButton();
			this.radioComputedExportHidden = new System.Windows.Forms.RadioButton();
			this.radioComputedDoNotImport = new System.Windows.Forms.RadioButton();
			this.tabPageRedirection = new System.Windows.Forms.TabPage();
			this.groupBoxRedirection = new System.Windows.Forms.GroupBox();
			this.buttonEditRedirectorServerName = new System.Windows.Forms.Button();
			this.labelServerName = new System.Windows.Forms.Label();
			this.txtRedirectionServerName = new System.Windows.Forms.TextBox();
			this.checkBoxEnableRedirection = new System.Windows.Forms.CheckBox();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.groupBox5 = new System.Windows.Forms.GroupBox();
			this.label10 = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.ResumeTimePicker = new System.Windows.Forms.DateTimePicker();
			this.label12 = new System.Windows.Forms.Label();
			this.pauseTimePicker = new System.Windows.Forms.DateTimePicker();
			this.label13 = new System.Windows.Forms.Label();
			this.chkUseAutoPause = new System.Windows.Forms.CheckBox();
			this.tabControl1.SuspendLayout();
			this.tabPageGeneral.SuspendLayout();
			this.groupboxField.SuspendLayout();
			this.groupBoxItems.SuspendLayout();
			this.groupBoxViewFolders.SuspendLayout();
			this.tabPageForms.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dataGridViewForms)).BeginInit();
			this.tabPageAdvanced.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.groupBoxAdvancedHandle.SuspendLayout();
			this.groupBoxVersions.SuspendLayout();
			this.tabPageInfoPath.SuspendLayout();
			this.groupBoxGeneral.SuspendLayout();
			this.groupBoxRTFMeasurement.SuspendLayout();
			this.groupBoxControlMeasurement.SuspendLayout();
			this.groupBoxInfoPath.SuspendLayout();
			this.groupBoxFieldHiddenByFormula.SuspendLayout();
			this.groupBoxComputed.SuspendLayout();
			this.tabPageRedirection.SuspendLayout();
			this.groupBoxRedirection.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.groupBox5.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBoxSelectedNSF
			// 
			this.textBoxSelectedNSF.Location = new System.Drawing.Point(113, 8);
			this.textBoxSelectedNSF.Name = "textBoxSelectedNSF";
			this.textBoxSelectedNSF.ReadOnly = true;
			this.textBoxSelectedNSF.Size = new System.Drawing.Size(274, 20);
			this.textBoxSelectedNSF.TabIndex = 11;
			// 
			// labelDatabase
			// 
			this.labelDatabase.AutoSize = true;
			this.labelDatabase.Location = new System.Drawing.Point(7, 11);
			this.labelDatabase.Name = "labelDatabase";
			this.labelDatabase.Size = new System.Drawing.Size(87, 13);
			this.labelDatabase.TabIndex = 10;
			this.labelDatabase.Text = "Notes Data&base:";
			this.labelDatabase.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// buttonBrowseNsfDatabases
			// 
			this.buttonBrowseNsfDatabases.Location = new System.Drawing.Point(393, 6);
			this.buttonBrowseNsfDatabases.Name = "buttonBrowseNsfDatabases";
			this.buttonBrowseNsfDatabases.Size = new System.Drawing.Size(75, 23);
			this.buttonBrowseNsfDatabases.TabIndex = 12;
			this.buttonBrowseNsfDatabases.Text = "&Browse...";
			this.buttonBrowseNsfDatabases.Click += new System.EventHandler(this.buttonBrowseNsfDatabases_Click);
			// 
			// checkBoxViewAsFolders
			// 
			this.checkBoxViewAsFolders.AutoSize = true;
			this.checkBoxViewAsFolders.Location = new System.Drawing.Point(6, 20);
			this.checkBoxViewAsFolders.Name = "checkBoxViewAsFolders";
			this.checkBoxViewAsFolders.Size = new System.Drawing.Size(137, 17);
			this.checkBoxViewAsFolders.TabIndex = 15;
			this.checkBoxViewAsFolders.Text = "Extract &views as folders";
			// 
			// radioButtonExtractAsDocument
			// 
			this.radioButtonExtractAsDocument.AutoSize = true;
			this.radioButtonExtractAsDocument.Location = new System.Drawing.Point(6, 37);
			this.radioButtonExtractAsDocument.Name = "radioButtonExtractAsDocument";
			this.radioButtonExtractAsDocument.Size = new System.Drawing.Size(122, 17);
			this.radioButtonExtractAsDocument.TabIndex = 21;
			this.radioButtonExtractAsDocument.Text = "Extract as document";
			this.radioButtonExtractAsDocument.CheckedChanged += new System.EventHandler(this.radioButtonExtractAsDocument_CheckedChanged);
			// 
			// radioButtonExtractAsDataItem
			// 
			this.radioButtonExtractAsDataItem.AutoSize = true;
			this.radioButtonExtractAsDataItem.Location = new System.Drawing.Point(6, 17);
			this.radioButtonExtractAsDataItem.Name = "radioButtonExtractAsDataItem";
			this.radioButtonExtractAsDataItem.Size = new System.Drawing.Size(118, 17);
			this.radioButtonExtractAsDataItem.TabIndex = 20;
			this.radioButtonExtractAsDataItem.Text = "Extract as data item";
			this.radioButtonExtractAsDataItem.CheckedChanged += new System.EventHandler(this.radioButtonExtractAsDataItem_CheckedChanged);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPageGeneral);
			this.tabControl1.Controls.Add(this.tabPageForms);
			this.tabControl1.Controls.Add(this.tabPageAdvanced);
			this.tabControl1.Controls.Add(this.tabPageInfoPath);
			this.tabControl1.Controls.Add(this.tabPageRedirection);
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl1.Location = new System.Drawing.Point(0, 0);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(482, 280);
			this.tabControl1.TabIndex = 157;
			// 
			// tabPageGeneral
			// 
			this.tabPageGeneral.Controls.Add(this.groupboxField);
			this.tabPageGeneral.Controls.Add(this.groupBoxItems);
			this.tabPageGeneral.Controls.Add(this.groupBoxViewFolders);
			this.tabPageGeneral.Controls.Add(this.labelDatabase);
			this.tabPageGeneral.Controls.Add(this.textBoxSelectedNSF);
			this.tabPageGeneral.Controls.Add(this.buttonBrowseNsfDatabases);
			this.tabPageGeneral.Location = new System.Drawing.Point(4, 22);
			this.tabPageGeneral.Name = "tabPageGeneral";
			this.tabPageGeneral.Padding = new System.Windows.Forms.Padding(3);
			this.tabPageGeneral.Size = new System.Drawing.Size(474, 254);
			this.tabPageGeneral.TabIndex = 0;
			this.tabPageGeneral.Text = "General";
			this.tabPageGeneral.UseVisualStyleBackColor = true;
			// 
			// groupboxField
			// 
			this.groupboxField.Controls.Add(this.checkBoxExtractFieldHiddenByFormula);
			this.groupboxField.Location = new System.Drawing.Point(264, 128);
			this.groupboxField.Name = "groupboxField";
			this.groupboxField.Size = new System.Drawing.Size(200, 121);
			this.groupboxField.TabIndex = 30;
			this.groupboxField.TabStop = false;
			this.groupboxField.Text = "Fields";
			// 
			// checkBoxExtractFieldHiddenByFormula
			// 
			this.checkBoxExtractFieldHiddenByFormula.AutoSize = true;
			this.checkBoxExtractFieldHiddenByFormula.Location = new System.Drawing.Point(6, 19);
			this.checkBoxExtractFieldHiddenByFormula.Name = "checkBoxExtractFieldHiddenByFormula";
			this.checkBoxExtractFieldHiddenByFormula.Size = new System.Drawing.Size(175, 17);
			this.checkBoxExtractFieldHiddenByFormula.TabIndex = 29;
			this.checkBoxExtractFieldHiddenByFormula.Text = "Extract Fields hidden by formula";
			// 
			// groupBoxItems
			// 
			this.groupBoxItems.Controls.Add(this.labelFiles);
			this.groupBoxItems.Controls.Add(this.comboBoxExportFileType);
			this.groupBoxItems.Controls.Add(this.labelExportAs);
			this.groupBoxItems.Controls.Add(this.radioButtonExtractAsInfoPathDoc);
			this.groupBoxItems.Controls.Add(this.checkBoxExtractDocsWithoutForm);
			this.groupBoxItems.Controls.Add(this.checkBoxShowSystemProperties);
			this.groupBoxItems.Controls.Add(this.radioButtonExtractAsDocument);
			this.groupBoxItems.Controls.Add(this.buttonAdvancedExportConfiguration);
			this.groupBoxItems.Controls.Add(this.radioButtonExtractAsDataItem);
			this.groupBoxItems.Location = new System.Drawing.Point(6, 35);
			this.groupBoxItems.Name = "groupBoxItems";
			this.groupBoxItems.Size = new System.Drawing.Size(252, 214);
			this.groupBoxItems.TabIndex = 18;
			this.groupBoxItems.TabStop = false;
			this.groupBoxItems.Text = "Items";
			// 
			// labelFiles
			// 
			this.labelFiles.AutoSize = true;
			this.labelFiles.Location = new System.Drawing.Point(221, 64);
			this.labelFiles.Name = "labelFiles";
			this.labelFiles.Size = new System.Drawing.Size(25, 13);
			this.labelFiles.TabIndex = 28;
			this.labelFiles.Text = "files";
			// 
			// comboBoxExportFileType
			// 
			this.comboBoxExportFileType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxExportFileType.FormattingEnabled = true;
			this.comboBoxExportFileType.Items.AddRange(new object[] {
            "DOC",
            "DOCX"});
			this.comboBoxExportFileType.Location = new System.Drawing.Point(134, 61);
			this.comboBoxExportFileType.Name = "comboBoxExportFileType";
			this.comboBoxExportFileType.Size = new System.Drawing.Size(75, 21);
			this.comboBoxExportFileType.TabIndex = 27;
			// 
			// labelExportAs
			// 
			this.labelExportAs.AutoSize = true;
			this.labelExportAs.Location = new System.Drawing.Point(70, 64);
			this.labelExportAs.Name = "labelExportAs";
			this.labelExportAs.Size = new System.Drawing.Size(54, 13);
			this.labelExportAs.TabIndex = 26;
			this.labelExportAs.Text = "Extract as";
			// 
			// radioButtonExtractAsInfoPathDoc
			// 
			this.radioButtonExtractAsInfoPathDoc.AutoSize = true;
			this.radioButtonExtractAsInfoPathDoc.Location = new System.Drawing.Point(6, 93);
			this.radioButtonExtractAsInfoPathDoc.Name = "radioButtonExtractAsInfoPathDoc";
			this.radioButtonExtractAsInfoPathDoc.Size = new System.Drawing.Size(165, 17);
			this.radioButtonExtractAsInfoPathDoc.TabIndex = 25;
			this.radioButtonExtractAsInfoPathDoc.TabStop = true;
			this.radioButtonExtractAsInfoPathDoc.Text = "Extract as InfoPath document";
			this.radioButtonExtractAsInfoPathDoc.UseVisualStyleBackColor = true;
			this.radioButtonExtractAsInfoPathDoc.CheckedChanged += new System.EventHandler(this.radioButtonExtractAsInfoPathDoc_CheckedChanged);
			this.radioButtonExtractAsInfoPathDoc.EnabledChanged += new System.EventHandler(this.radioButtonExtractAsInfoPathDoc_EnabledChanged);
			// 
			// checkBoxExtractDocsWithoutForm
			// 
			this.checkBoxExtractDocsWithoutForm.AutoSize = true;
			this.checkBoxExtractDocsWithoutForm.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkBoxExtractDocsWithoutForm.Location = new System.Drawing.Point(6, 139);
			this.checkBoxExtractDocsWithoutForm.Name = "checkBoxExtractDocsWithoutForm";
			this.checkBoxExtractDocsWithoutForm.Size = new System.Drawing.Size(231, 43);
			this.checkBoxExtractDocsWithoutForm.TabIndex = 24;
			this.checkBoxExtractDocsWithoutForm.Text = "Extract documents with no form\r\n(Documents without a form will be extracted\r\nas da" +
                "ta items)";
			this.checkBoxExtractDocsWithoutForm.UseVisualStyleBackColor = true;
			// 
			// checkBoxShowSystemProperties
			// 
			this.checkBoxShowSystemProperties.AutoSize = true;
			this.checkBoxShowSystemProperties.Location = new System.Drawing.Point(6, 116);
			this.checkBoxShowSystemProperties.Name = "checkBoxShowSystemProperties";
			this.checkBoxShowSystemProperties.Size = new System.Drawing.Size(143, 17);
			this.checkBoxShowSystemProperties.TabIndex = 19;
			this.checkBoxShowSystemProperties.Text = "Extract system properties";
			this.checkBoxShowSystemProperties.CheckedChanged += new System.EventHandler(this.checkBoxShowSystemProperties_CheckedChanged);
			// 
			// buttonAdvancedExportConfiguration
			// 
			this.buttonAdvancedExportConfiguration.Location = new System.Drawing.Point(134, 34);
			this.buttonAdvancedExportConfiguration.Name = "buttonAdvancedExportConfiguration";
			this.buttonAdvancedExportConfiguration.Size = new System.Drawing.Size(75, 23);
			this.buttonAdvancedExportConfiguration.TabIndex = 22;
			this.buttonAdvancedExportConfiguration.Text = "&Advanced";
			this.buttonAdvancedExportConfiguration.UseVisualStyleBackColor = true;
			this.buttonAdvancedExportConfiguration.Click += new System.EventHandler(this.buttonAdvancedExportConfiguration_Click);
			// 
			// groupBoxViewFolders
			// 
			this.groupBoxViewFolders.Controls.Add(this.checkBoxViewAsFolders);
			this.groupBoxViewFolders.Controls.Add(this.checkBoxExtractPrivateViews);
			this.groupBoxViewFolders.Controls.Add(this.checkBoxExtractHiddenViews);
			this.groupBoxViewFolders.Location = new System.Drawing.Point(264, 35);
			this.groupBoxViewFolders.Name = "groupBoxViewFolders";
			this.groupBoxViewFolders.Size = new System.Drawing.Size(200, 85);
			this.groupBoxViewFolders.TabIndex = 24;
			this.groupBoxViewFolders.TabStop = false;
			this.groupBoxViewFolders.Text = "Views && Folders";
			// 
			// checkBoxExtractPrivateViews
			// 
			this.checkBoxExtractPrivateViews.AutoSize = true;
			this.checkBoxExtractPrivateViews.Location = new System.Drawing.Point(6, 60);
			this.checkBoxExtractPrivateViews.Name = "checkBoxExtractPrivateViews";
			this.checkBoxExtractPrivateViews.Size = new System.Drawing.Size(94, 17);
			this.checkBoxExtractPrivateViews.TabIndex = 17;
			this.checkBoxExtractPrivateViews.Text = "Extract private";
			this.checkBoxExtractPrivateViews.UseVisualStyleBackColor = true;
			// 
			// checkBoxExtractHiddenViews
			// 
			this.checkBoxExtractHiddenViews.AutoSize = true;
			this.checkBoxExtractHiddenViews.Location = new System.Drawing.Point(6, 40);
			this.checkBoxExtractHiddenViews.Name = "checkBoxExtractHiddenViews";
			this.checkBoxExtractHiddenViews.Size = new System.Drawing.Size(94, 17);
			this.checkBoxExtractHiddenViews.TabIndex = 16;
			this.checkBoxExtractHiddenViews.Text = "Extract hidden";
			this.checkBoxExtractHiddenViews.UseVisualStyleBackColor = true;
			// 
			// tabPageForms
			// 
			this.tabPageForms.Controls.Add(this.buttonInvertSelection);
			this.tabPageForms.Controls.Add(this.buttonSelectNone);
			this.tabPageForms.Controls.Add(this.buttonSelectAll);
			this.tabPageForms.Controls.Add(this.labelSelectFieldsInForms);
			this.tabPageForms.Controls.Add(this.dataGridViewForms);
			this.tabPageForms.Location = new System.Drawing.Point(4, 22);
			this.tabPageForms.Name = "tabPageForms";
			this.tabPageForms.Padding = new System.Windows.Forms.Padding(3);
			this.tabPageForms.Size = new System.Drawing.Size(474, 254);
			this.tabPageForms.TabIndex = 2;
			this.tabPageForms.Text = "Forms";
			this.tabPageForms.UseVisualStyleBackColor = true;
			// 
			// buttonInvertSelection
			// 
			this.buttonInvertSelection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.buttonInvertSelection.Location = new System.Drawing.Point(212, 194);
			this.buttonInvertSelection.Name = "buttonInvertSelection";
			this.buttonInvertSelection.Size = new System.Drawing.Size(104, 23);
			this.buttonInvertSelection.TabIndex = 17;
			this.buttonInvertSelection.Text = "Reverse Selection";
			this.buttonInvertSelection.UseVisualStyleBackColor = true;
			this.buttonInvertSelection.Click += new System.EventHandler(this.buttonInvertSelection_Click);
			// 
			// buttonSelectNone
			// 
			this.buttonSelectNone.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.buttonSelectNone.Location = new System.Drawing.Point(109, 194);
			this.buttonSelectNone.Name = "buttonSelectNone";
			this.buttonSelectNone.Size = new System.Drawing.Size(97, 23);
			this.buttonSelectNone.TabIndex = 16;
			this.buttonSelectNone.Text = "Select None";
			this.buttonSelectNone.UseVisualStyleBackColor = true;
			this.buttonSelectNone.Click += new System.EventHandler(this.buttonSelectNone_Click);
			// 
			// buttonSelectAll
			// 
			this.buttonSelectAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.buttonSelectAll.Location = new System.Drawing.Point(6, 194);
			this.buttonSelectAll.Name = "buttonSelectAll";
			this.buttonSelectAll.Size = new System.Drawing.Size(97, 23);
			this.buttonSelectAll.TabIndex = 15;
			this.buttonSelectAll.Text = "Select All";
			this.buttonSelectAll.UseVisualStyleBackColor = true;
			this.buttonSelectAll.Click += new System.EventHandler(this.buttonSelectAll_Click);
			// 
			// labelSelectFieldsInForms
			// 
			this.labelSelectFieldsInForms.AutoSize = true;
			this.labelSelectFieldsInForms.Location = new System.Drawing.Point(6, 11);
			this.labelSelectFieldsInForms.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
			this.labelSelectFieldsInForms.Name = "labelSelectFieldsInForms";
			this.labelSelectFieldsInForms.Size = new System.Drawing.Size(234, 13);
			this.labelSelectFieldsInForms.TabIndex = 14;
			this.labelSelectFieldsInForms.Text = "Select Field to use as file &name/name for a form:";
			this.labelSelectFieldsInForms.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// dataGridViewForms
			// 
			this.dataGridViewForms.AllowUserToAddRows = false;
			this.dataGridViewForms.AllowUserToDeleteRows = false;
			this.dataGridViewForms.AllowUserToResizeRows = false;
			this.dataGridViewForms.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.dataGridViewForms.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
			this.dataGridViewForms.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.dataGridViewForms.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
			this.dataGridViewForms.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dataGridViewForms.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dgViewCheckBox,
            this.dgViewFormName,
            this.dgViewFields,
            this.dgViewFormNoteID});
			dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Window;
			dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.ControlText;
			dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.MenuHighlight;
			dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
			this.dataGridViewForms.DefaultCellStyle = dataGridViewCellStyle1;
			this.dataGridViewForms.Location = new System.Drawing.Point(6, 27);
			this.dataGridViewForms.MultiSelect = false;
			this.dataGridViewForms.Name = "dataGridViewForms";
			this.dataGridViewForms.RowHeadersVisible = false;
			this.dataGridViewForms.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
			this.dataGridViewForms.RowTemplate.Height = 20;
			this.dataGridViewForms.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.dataGridViewForms.ShowCellErrors = false;
			this.dataGridViewForms.ShowEditingIcon = false;
			this.dataGridViewForms.ShowRowErrors = false;
			this.dataGridViewForms.Size = new System.Drawing.Size(459, 158);
			this.dataGridViewForms.TabIndex = 0;
			this.dataGridViewForms.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.dataGridViewForms_DataError);
			// 
			// dgViewCheckBox
			// 
			this.dgViewCheckBox.HeaderText = "";
			this.dgViewCheckBox.Name = "dgViewCheckBox";
			this.dgViewCheckBox.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.dgViewCheckBox.Width = 30;
			// 
			// dgViewFormName
			// 
			this.dgViewFormName.HeaderText = "Form Name";
			this.dgViewFormName.Name = "dgViewFormName";
			this.dgViewFormName.ReadOnly = true;
			this.dgViewFormName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.dgViewFormName.Width = 200;
			// 
			// dgViewFields
			// 
			this.dgViewFields.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgViewFields.DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.ComboBox;
			this.dgViewFields.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.dgViewFields.HeaderText = "Fields";
			this.dgViewFields.Name = "dgViewFields";
			// 
			// dgViewFormNoteID
			// 
			this.dgViewFormNoteID.HeaderText = "NoteID";
			this.dgViewFormNoteID.Name = "dgViewFormNoteID";
			this.dgViewFormNoteID.Visible = false;
			// 
			// tabPageAdvanced
			// 
			this.tabPageAdvanced.Controls.Add(this.groupBox1);
			this.tabPageAdvanced.Controls.Add(this.groupBoxAdvancedHandle);
			this.tabPageAdvanced.Controls.Add(this.groupBoxVersions);
			this.tabPageAdvanced.Location = new System.Drawing.Point(4, 22);
			this.tabPageAdvanced.Name = "tabPageAdvanced";
			this.tabPageAdvanced.Padding = new System.Windows.Forms.Padding(3);
			this.tabPageAdvanced.Size = new System.Drawing.Size(474, 254);
			this.tabPageAdvanced.TabIndex = 5;
			this.tabPageAdvanced.Text = "Advanced";
			this.tabPageAdvanced.UseVisualStyleBackColor = true;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.labelServerTimeZone);
			this.groupBox1.Controls.Add(this.comboBoxTimeZones);
			this.groupBox1.Location = new System.Drawing.Point(6, 183);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(458, 62);
			this.groupBox1.TabIndex = 29;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Time Zone";
			// 
			// labelServerTimeZone
			// 
			this.labelServerTimeZone.AutoSize = true;
			this.labelServerTimeZone.Location = new System.Drawing.Point(9, 22);
			this.labelServerTimeZone.Name = "labelServerTimeZone";
			this.labelServerTimeZone.Size = new System.Drawing.Size(95, 13);
			this.labelServerTimeZone.TabIndex = 29;
			this.labelServerTimeZone.Text = "Server Time Zone:";
			// 
			// comboBoxTimeZones
			// 
			this.comboBoxTimeZones.FormattingEnabled = true;
			this.comboBoxTimeZones.Location = new System.Drawing.Point(110, 19);
			this.comboBoxTimeZones.Name = "comboBoxTimeZones";
			this.comboBoxTimeZones.Size = new System.Drawing.Size(283, 21);
			this.comboBoxTimeZones.TabIndex = 28;
			// 
			// groupBoxAdvancedHandle
			// 
			this.groupBoxAdvancedHandle.Controls.Add(this.checkBoxSelectHideFormFlag);
			this.groupBoxAdvancedHandle.Controls.Add(this.checkBoxHtmlPassThrough);
			this.groupBoxAdvancedHandle.Location = new System.Drawing.Point(6, 78);
			this.groupBoxAdvancedHandle.Name = "groupBoxAdvancedHandle";
			this.groupBoxAdvancedHandle.Size = new System.Drawing.Size(458, 99);
			this.groupBoxAdvancedHandle.TabIndex = 27;
			this.groupBoxAdvancedHandle.TabStop = false;
			this.groupBoxAdvancedHandle.Text = "Rendering";
			// 
			// checkBoxSelectHideFormFlag
			// 
			this.checkBoxSelectHideFormFlag.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkBoxSelectHideFormFlag.Location = new System.Drawing.Point(9, 42);
			this.checkBoxSelectHideFormFlag.Name = "checkBoxSelectHideFormFlag";
			this.checkBoxSelectHideFormFlag.Size = new System.Drawing.Size(429, 43);
			this.checkBoxSelectHideFormFlag.TabIndex = 1;
			this.checkBoxSelectHideFormFlag.Text = "Use Form hidden flags for field\r\n(Override the settings of field \'Previewed for re" +
                "ading\' and \'Opened for reading\' of Document by its Form)";
			this.checkBoxSelectHideFormFlag.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkBoxSelectHideFormFlag.UseVisualStyleBackColor = true;
			// 
			// checkBoxHtmlPassThrough
			// 
			this.checkBoxHtmlPassThrough.AutoSize = true;
			this.checkBoxHtmlPassThrough.Location = new System.Drawing.Point(9, 19);
			this.checkBoxHtmlPassThrough.Name = "checkBoxHtmlPassThrough";
			this.checkBoxHtmlPassThrough.Size = new System.Drawing.Size(159, 17);
			this.checkBoxHtmlPassThrough.TabIndex = 0;
			this.checkBoxHtmlPassThrough.Text = "Extract pass-through HTML ";
			this.checkBoxHtmlPassThrough.UseVisualStyleBackColor = true;
			// 
			// groupBoxVersions
			// 
			this.groupBoxVersions.Controls.Add(this.labelMaxVersions);
			this.groupBoxVersions.Controls.Add(this.textBoxMaxVersions);
			this.groupBoxVersions.Controls.Add(this.labelVersionInfo);
			this.groupBoxVersions.Controls.Add(this.checkBoxExportVersion);
			this.groupBoxVersions.Location = new System.Drawing.Point(6, 6);
			this.groupBoxVersions.Name = "groupBoxVersions";
			this.groupBoxVersions.Size = new System.Drawing.Size(458, 68);
			this.groupBoxVersions.TabIndex = 26;
			this.groupBoxVersions.TabStop = false;
			this.groupBoxVersions.Text = "Versions";
			// 
			// labelMaxVersions
			// 
			this.labelMaxVersions.AutoSize = true;
			this.labelMaxVersions.Location = new System.Drawing.Point(9, 42);
			this.labelMaxVersions.Name = "labelMaxVersions";
			this.labelMaxVersions.Size = new System.Drawing.Size(122, 13);
			this.labelMaxVersions.TabIndex = 4;
			this.labelMaxVersions.Text = "Max number of versions:";
			// 
			// textBoxMaxVersions
			// 
			this.textBoxMaxVersions.Location = new System.Drawing.Point(131, 38);
			this.textBoxMaxVersions.Name = "textBoxMaxVersions";
			this.textBoxMaxVersions.Size = new System.Drawing.Size(53, 20);
			this.textBoxMaxVersions.TabIndex = 3;
			// 
			// labelVersionInfo
			// 
			this.labelVersionInfo.AutoSize = true;
			this.labelVersionInfo.Location = new System.Drawing.Point(190, 42);
			this.labelVersionInfo.Name = "labelVersionInfo";
			this.labelVersionInfo.Size = new System.Drawing.Size(116, 13);
			this.labelVersionInfo.TabIndex = 2;
			this.labelVersionInfo.Text = "\'0\' to export all versions";
			// 
			// checkBoxExportVersion
			// 
			this.checkBoxExportVersion.AutoSize = true;
			this.checkBoxExportVersion.Location = new System.Drawing.Point(9, 18);
			this.checkBoxExportVersion.Name = "checkBoxExportVersion";
			this.checkBoxExportVersion.Size = new System.Drawing.Size(101, 17);
			this.checkBoxExportVersion.TabIndex = 0;
			this.checkBoxExportVersion.Text = "Extract versions";
			this.checkBoxExportVersion.UseVisualStyleBackColor = true;
			this.checkBoxExportVersion.CheckedChanged += new System.EventHandler(this.checkBoxExportVersion_CheckedChanged);
			// 
			// tabPageInfoPath
			// 
			this.tabPageInfoPath.Controls.Add(this.groupBoxGeneral);
			this.tabPageInfoPath.Controls.Add(this.groupBoxInfoPath);
			this.tabPageInfoPath.Location = new System.Drawing.Point(4, 22);
			this.tabPageInfoPath.Name = "tabPageInfoPath";
			this.tabPageInfoPath.Padding = new System.Windows.Forms.Padding(3);
			this.tabPageInfoPath.Size = new System.Drawing.Size(474, 254);
			this.tabPageInfoPath.TabIndex = 4;
			this.tabPageInfoPath.Text = "InfoPath";
			this.tabPageInfoPath.UseVisualStyleBackColor = true;
			// 
			// groupBoxGeneral
			// 
			this.groupBoxGeneral.Controls.Add(this.groupBoxRTFMeasurement);
			this.groupBoxGeneral.Controls.Add(this.groupBoxControlMeasurement);
			this.groupBoxGeneral.Controls.Add(this.labelMeasurementInfo);
			this.groupBoxGeneral.Location = new System.Drawing.Point(239, 6);
			this.groupBoxGeneral.Name = "groupBoxGeneral";
			this.groupBoxGeneral.Size = new System.Drawing.Size(225, 195);
			this.groupBoxGeneral.TabIndex = 1;
			this.groupBoxGeneral.TabStop = false;
			this.groupBoxGeneral.Text = "Display";
			// 
			// groupBoxRTFMeasurement
			// 
			this.groupBoxRTFMeasurement.Controls.Add(this.labelRTFWidth);
			this.groupBoxRTFMeasurement.Controls.Add(this.textBoxRTFDefaultHeight);
			this.groupBoxRTFMeasurement.Controls.Add(this.labelRTFHeight);
			this.groupBoxRTFMeasurement.Controls.Add(this.textBoxRTFDefaultWidth);
			this.groupBoxRTFMeasurement.Location = new System.Drawing.Point(8, 16);
			this.groupBoxRTFMeasurement.Name = "groupBoxRTFMeasurement";
			this.groupBoxRTFMeasurement.Size = new System.Drawing.Size(211, 70);
			this.groupBoxRTFMeasurement.TabIndex = 10;
			this.groupBoxRTFMeasurement.TabStop = false;
			this.groupBoxRTFMeasurement.Text = "Rich text fields";
			// 
			// labelRTFWidth
			// 
			this.labelRTFWidth.AutoSize = true;
			this.labelRTFWidth.Location = new System.Drawing.Point(3, 20);
			this.labelRTFWidth.Name = "labelRTFWidth";
			this.labelRTFWidth.Size = new System.Drawing.Size(72, 13);
			this.labelRTFWidth.TabIndex = 4;
			this.labelRTFWidth.Text = "Default width:";
			// 
			// textBoxRTFDefaultHeight
			// 
			this.textBoxRTFDefaultHeight.Location = new System.Drawing.Point(122, 39);
			this.textBoxRTFDefaultHeight.MaxLength = 20;
			this.textBoxRTFDefaultHeight.Name = "textBoxRTFDefaultHeight";
			this.textBoxRTFDefaultHeight.Size = new System.Drawing.Size(81, 20);
			this.textBoxRTFDefaultHeight.TabIndex = 8;
			this.textBoxRTFDefaultHeight.TextChanged += new System.EventHandler(this.textBoxRTFDefaultHeight_TextChanged);
			// 
			// labelRTFHeight
			// 
			this.labelRTFHeight.AutoSize = true;
			this.labelRTFHeight.Location = new System.Drawing.Point(3, 43);
			this.labelRTFHeight.Name = "labelRTFHeight";
			this.labelRTFHeight.Size = new System.Drawing.Size(76, 13);
			this.labelRTFHeight.TabIndex = 6;
			this.labelRTFHeight.Text = "Default height:";
			// 
			// textBoxRTFDefaultWidth
			// 
			this.textBoxRTFDefaultWidth.Location = new System.Drawing.Point(122, 16);
			this.textBoxRTFDefaultWidth.MaxLength = 20;
			this.textBoxRTFDefaultWidth.Name = "textBoxRTFDefaultWidth";
			this.textBoxRTFDefaultWidth.Size = new System.Drawing.Size(81, 20);
			this.textBoxRTFDefaultWidth.TabIndex = 7;
			this.textBoxRTFDefaultWidth.TextChanged += new System.EventHandler(this.textBoxRTFDefaultWidth_TextChanged);
			// 
			// groupBoxControlMeasurement
			// 
			this.groupBoxControlMeasurement.Controls.Add(this.labelControlDefaultWidth);
			this.groupBoxControlMeasurement.Controls.Add(this.textBoxDefaultWidth);
			this.groupBoxControlMeasurement.Location = new System.Drawing.Point(6, 92);
			this.groupBoxControlMeasurement.Name = "groupBoxControlMeasurement";
			this.groupBoxControlMeasurement.Size = new System.Drawing.Size(211, 46);
			this.groupBoxControlMeasurement.TabIndex = 9;
			this.groupBoxControlMeasurement.TabStop = false;
			this.groupBoxControlMeasurement.Text = "Other controls";
			// 
			// labelControlDefaultWidth
			// 
			this.labelControlDefaultWidth.AutoSize = true;
			this.labelControlDefaultWidth.Location = new System.Drawing.Point(3, 20);
			this.labelControlDefaultWidth.Name = "labelControlDefaultWidth";
			this.labelControlDefaultWidth.Size = new System.Drawing.Size(72, 13);
			this.labelControlDefaultWidth.TabIndex = 1;
			this.labelControlDefaultWidth.Text = "Default width:";
			// 
			// textBoxDefaultWidth
			// 
			this.textBoxDefaultWidth.Location = new System.Drawing.Point(122, 16);
			this.textBoxDefaultWidth.MaxLength = 20;
			this.textBoxDefaultWidth.Name = "textBoxDefaultWidth";
			this.textBoxDefaultWidth.Size = new System.Drawing.Size(81, 20);
			this.textBoxDefaultWidth.TabIndex = 0;
			this.textBoxDefaultWidth.TextChanged += new System.EventHandler(this.textBoxDefaultWidth_TextChanged);
			// 
			// labelMeasurementInfo
			// 
			this.labelMeasurementInfo.AutoSize = true;
			this.labelMeasurementInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelMeasurementInfo.Location = new System.Drawing.Point(6, 174);
			this.labelMeasurementInfo.Name = "labelMeasurementInfo";
			this.labelMeasurementInfo.Size = new System.Drawing.Size(139, 12);
			this.labelMeasurementInfo.TabIndex = 5;
			this.labelMeasurementInfo.Text = "(All measurements are in inches)";
			// 
			// groupBoxInfoPath
			// 
			this.groupBoxInfoPath.Controls.Add(this.groupBoxFieldHiddenByFormula);
			this.groupBoxInfoPath.Controls.Add(this.groupBoxComputed);
			this.groupBoxInfoPath.Location = new System.Drawing.Point(6, 6);
			this.groupBoxInfoPath.Name = "groupBoxInfoPath";
			this.groupBoxInfoPath.Size = new System.Drawing.Size(227, 195);
			this.groupBoxInfoPath.TabIndex = 0;
			this.groupBoxInfoPath.TabStop = false;
			this.groupBoxInfoPath.Text = "Fields";
			// 
			// groupBoxFieldHiddenByFormula
			// 
			this.groupBoxFieldHiddenByFormula.Controls.Add(this.radioHideIfExportFormula);
			this.groupBoxFieldHiddenByFormula.Controls.Add(this.radioHideIfExportHidden);
			this.groupBoxFieldHiddenByFormula.Controls.Add(this.radioHideIfDoNotImport);
			this.groupBoxFieldHiddenByFormula.Location = new System.Drawing.Point(7, 103);
			this.groupBoxFieldHiddenByFormula.Name = "groupBoxFieldHiddenByFormula";
			this.groupBoxFieldHiddenByFormula.Size = new System.Drawing.Size(214, 84);
			this.groupBoxFieldHiddenByFormula.TabIndex = 3;
			this.groupBoxFieldHiddenByFormula.TabStop = false;
			this.groupBoxFieldHiddenByFormula.Text = "Fields hidden by formula";
			// 
			// radioHideIfExportFormula
			// 
			this.radioHideIfExportFormula.AutoSize = true;
			this.radioHideIfExportFormula.Location = new System.Drawing.Point(6, 56);
			this.radioHideIfExportFormula.Name = "radioHideIfExportFormula";
			this.radioHideIfExportFormula.Size = new System.Drawing.Size(174, 17);
			this.radioHideIfExportFormula.TabIndex = 9;
			this.radioHideIfExportFormula.TabStop = true;
			this.radioHideIfExportFormula.Text = "Export with formula in screen-tip";
			this.radioHideIfExportFormula.UseVisualStyleBackColor = true;
			// 
			// radioHideIfExportHidden
			// 
			this.radioHideIfExportHidden.AutoSize = true;
			this.radioHideIfExportHidden.Location = new System.Drawing.Point(6, 36);
			this.radioHideIfExportHidden.Name = "radioHideIfExportHidden";
			this.radioHideIfExportHidden.Size = new System.Drawing.Size(104, 17);
			this.radioHideIfExportHidden.TabIndex = 8;
			this.radioHideIfExportHidden.TabStop = true;
			this.radioHideIfExportHidden.Text = "Export as hidden";
			this.radioHideIfExportHidden.UseVisualStyleBackColor = true;
			// 
			// radioHideIfDoNotImport
			// 
			this.radioHideIfDoNotImport.AutoSize = true;
			this.radioHideIfDoNotImport.Location = new System.Drawing.Point(6, 16);
			this.radioHideIfDoNotImport.Name = "radioHideIfDoNotImport";
			this.radioHideIfDoNotImport.Size = new System.Drawing.Size(89, 17);
			this.radioHideIfDoNotImport.TabIndex = 7;
			this.radioHideIfDoNotImport.TabStop = true;
			this.radioHideIfDoNotImport.Text = "Do not export";
			this.radioHideIfDoNotImport.UseVisualStyleBackColor = true;
			// 
			// groupBoxComputed
			// 
			this.groupBoxComputed.Controls.Add(this.radioComputedExportFormula);
			this.groupBoxComputed.Controls.Add(this.radioComputedExportHidden);
			this.groupBoxComputed.Controls.Add(this.radioComputedDoNotImport);
			this.groupBoxComputed.Location = new System.Drawing.Point(7, 16);
			this.groupBoxComputed.Name = "groupBoxComputed";
			this.groupBoxComputed.Size = new System.Drawing.Size(214, 84);
			this.groupBoxComputed.TabIndex = 2;
			this.groupBoxComputed.TabStop = false;
			this.groupBoxComputed.Text = "Computed fields";
			// 
			// radioComputedExportFormula
			// 
			this.radioComputedExportFormula.AutoSize = true;
			this.radioComputedExportFormula.Location = new System.Drawing.Point(6, 56);
			this.radioComputedExportFormula.Name = "radioComputedExportFormula";
			this.radioComputedExportFormula.Size = new System.Drawing.Size(174, 17);
			this.radioComputedExportFormula.TabIndex = 6;
			this.radioComputedExportFormula.TabStop = true;
			this.radioComputedExportFormula.Text = "Export with formula in screen-tip";
			this.radioComputedExportFormula.UseVisualStyleBackColor = true;
			// 
			// radioComputedExportHidden
			// 
			this.radioComputedExportHidden.AutoSize = true;
			this.radioComputedExportHidden.Location = new System.Drawing.Point(6, 36);
			this.radioComputedExportHidden.Name = "radioComputedExportHidden";
			this.radioComputedExportHidden.Size = new System.Drawing.Size(104, 17);
			this.radioComputedExportHidden.TabIndex = 5;
			this.radioComputedExportHidden.TabStop = true;
			this.radioComputedExportHidden.Text = "Export as hidden";
			this.radioComputedExportHidden.UseVisualStyleBackColor = true;
			// 
			// radioComputedDoNotImport
			// 
			this.radioComputedDoNotImport.AutoSize = true;
			this.radioComputedDoNotImport.Location = new System.Drawing.Point(6, 16);
			this.radioComputedDoNotImport.Name = "radioComputedDoNotImport";
			this.radioComputedDoNotImport.Size = new System.Drawing.Size(89, 17);
			this.radioComputedDoNotImport.TabIndex = 4;
			this.radioComputedDoNotImport.TabStop = true;
			this.radioComputedDoNotImport.Text = "Do not export";
			this.radioComputedDoNotImport.UseVisualStyleBackColor = true;
			// 
			// tabPageRedirection
			// 
			this.tabPageRedirection.Controls.Add(this.groupBoxRedirection);
			this.tabPageRedirection.Location = new System.Drawing.Point(4, 22);
			this.tabPageRedirection.Name = "tabPageRedirection";
			this.tabPageRedirection.Padding = new System.Windows.Forms.Padding(3);
			this.tabPageRedirection.Size = new System.Drawing.Size(474, 254);
			this.tabPageRedirection.TabIndex = 3;
			this.tabPageRedirection.Text = "Redirection";
			this.tabPageRedirection.UseVisualStyleBackColor = true;
			// 
			// groupBoxRedirection
			// 
			this.groupBoxRedirection.Controls.Add(this.buttonEditRedirectorServerName);
			this.groupBoxRedirection.Controls.Add(this.labelServerName);
			this.groupBoxRedirection.Controls.Add(this.txtRedirectionServerName);
			this.groupBoxRedirection.Controls.Add(this.checkBoxEnableRedirection);
			this.groupBoxRedirection.Location = new System.Drawing.Point(10, 6);
			this.groupBoxRedirection.Name = "groupBoxRedirection";
			this.groupBoxRedirection.Size = new System.Drawing.Size(453, 94);
			this.groupBoxRedirection.TabIndex = 26;
			this.groupBoxRedirection.TabStop = false;
			// 
			// buttonEditRedirectorServerName
			// 
			this.buttonEditRedirectorServerName.Location = new System.Drawing.Point(374, 39);
			this.buttonEditRedirectorServerName.Name = "buttonEditRedirectorServerName";
			this.buttonEditRedirectorServerName.Size = new System.Drawing.Size(70, 23);
			this.buttonEditRedirectorServerName.TabIndex = 27;
			this.buttonEditRedirectorServerName.Text = "&Edit";
			this.buttonEditRedirectorServerName.UseVisualStyleBackColor = true;
			this.buttonEditRedirectorServerName.Click += new System.EventHandler(this.btnEditRedirectorServerName_Click);
			// 
			// labelServerName
			// 
			this.labelServerName.AutoSize = true;
			this.labelServerName.Location = new System.Drawing.Point(25, 44);
			this.labelServerName.Name = "labelServerName";
			this.labelServerName.Size = new System.Drawing.Size(124, 13);
			this.labelServerName.TabIndex = 17;
			this.labelServerName.Text = "Redirector Server Name:";
			// 
			// txtRedirectionServerName
			// 
			this.txtRedirectionServerName.Location = new System.Drawing.Point(151, 40);
			this.txtRedirectionServerName.MaxLength = 63;
			this.txtRedirectionServerName.Name = "txtRedirectionServerName";
			this.txtRedirectionServerName.Size = new System.Drawing.Size(216, 20);
			this.txtRedirectionServerName.TabIndex = 16;
			// 
			// checkBoxEnableRedirection
			// 
			this.checkBoxEnableRedirection.AutoSize = true;
			this.checkBoxEnableRedirection.Location = new System.Drawing.Point(9, 19);
			this.checkBoxEnableRedirection.Name = "checkBoxEnableRedirection";
			this.checkBoxEnableRedirection.Size = new System.Drawing.Size(141, 17);
			this.checkBoxEnableRedirection.TabIndex = 15;
			this.checkBoxEnableRedirection.Text = "Enable URL Redirection";
			this.checkBoxEnableRedirection.CheckedChanged += new System.EventHandler(this.checkBoxEnableRedirection_CheckedChanged);
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.groupBox5);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage1.Size = new System.Drawing.Size(474, 254);
			this.tabPage1.TabIndex = 6;
			this.tabPage1.Text = "Actions";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// groupBox5
			// 
			this.groupBox5.Controls.Add(this.label10);
			this.groupBox5.Controls.Add(this.label11);
			this.groupBox5.Controls.Add(this.ResumeTimePicker);
			this.groupBox5.Controls.Add(this.label12);
			this.groupBox5.Controls.Add(this.pauseTimePicker);
			this.groupBox5.Controls.Add(this.label13);
			this.groupBox5.Controls.Add(this.chkUseAutoPause);
			this.groupBox5.Location = new System.Drawing.Point(0, 3);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new System.Drawing.Size(473, 114);
			this.groupBox5.TabIndex = 10;
			this.groupBox5.TabStop = false;
			this.groupBox5.Text = "Auto Pause";
			// 
			// label10
			// 
			this.label10.AutoSize = true;
			this.label10.Location = new System.Drawing.Point(272, 63);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(112, 13);
			this.label10.TabIndex = 6;
			this.label10.Text = "(24 Hour Time Format)";
			// 
			// label11
			// 
			this.label11.AutoSize = true;
			this.label11.Location = new System.Drawing.Point(272, 37);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(112, 13);
			this.label11.TabIndex = 6;
			this.label11.Text = "(24 Hour Time Format)";
			// 
			// ResumeTimePicker
			// 
			this.ResumeTimePicker.CustomFormat = "HH:mm";
			this.ResumeTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.ResumeTimePicker.Location = new System.Drawing.Point(194, 59);
			this.ResumeTimePicker.Name = "ResumeTimePicker";
			this.ResumeTimePicker.ShowUpDown = true;
			this.ResumeTimePicker.Size = new System.Drawing.Size(69, 20);
			this.ResumeTimePicker.TabIndex = 5;
			this.ResumeTimePicker.Value = new System.DateTime(2023, 2, 21, 17, 0, 0, 0);
			// 
			// label12
			// 
			this.label12.AutoSize = true;
			this.label12.Location = new System.Drawing.Point(30, 62);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(142, 13);
			this.label12.TabIndex = 4;
			this.label12.Text = "Resume export everyday at :";
			// 
			// pauseTimePicker
			// 
			this.pauseTimePicker.CustomFormat = "HH:mm";
			this.pauseTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.pauseTimePicker.Location = new System.Drawing.Point(194, 34);
			this.pauseTimePicker.Name = "pauseTimePicker";
			this.pauseTimePicker.ShowUpDown = true;
			this.pauseTimePicker.Size = new System.Drawing.Size(69, 20);
			this.pauseTimePicker.TabIndex = 4;
			this.pauseTimePicker.Value = new System.DateTime(2022, 4, 12, 10, 0, 0, 0);
			// 
			// label13
			// 
			this.label13.AutoSize = true;
			this.label13.Location = new System.Drawing.Point(30, 39);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(133, 13);
			this.label13.TabIndex = 3;
			this.label13.Text = "Pause export everyday at :";
			// 
			// chkUseAutoPause
			// 
			this.chkUseAutoPause.AutoSize = true;
			this.chkUseAutoPause.Checked = true;
			this.chkUseAutoPause.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkUseAutoPause.Location = new System.Drawing.Point(8, 19);
			this.chkUseAutoPause.Name = "chkUseAutoPause";
			this.chkUseAutoPause.Size = new System.Drawing.Size(103, 17);
			this.chkUseAutoPause.TabIndex = 0;
			this.chkUseAutoPause.Text = "Use Auto Pause";
			this.chkUseAutoPause.UseVisualStyleBackColor = true;
			this.chkUseAutoPause.CheckedChanged += new System.EventHandler(this.chkUseAutoPause_CheckedChanged);
			// 
			// LotusOptionsPanel
			// 
			this.ClientSize = new System.Drawing.Size(482, 280);
			this.Controls.Add(this.tabControl1);
			this.Name = "LotusOptionsPanel";
			this.tabControl1.ResumeLayout(false);
			this.tabPageGeneral.ResumeLayout(false);
			this.tabPageGeneral.PerformLayout();
			this.groupboxField.ResumeLayout(false);
			this.groupboxField.PerformLayout();
			this.groupBoxItems.ResumeLayout(false);
			this.groupBoxItems.PerformLayout();
			this.groupBoxViewFolders.ResumeLayout(false);
			this.groupBoxViewFolders.PerformLayout();
			this.tabPageForms.ResumeLayout(false);
			this.tabPageForms.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.dataGridViewForms)).EndInit();
			this.tabPageAdvanced.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBoxAdvancedHandle.ResumeLayout(false);
			this.groupBoxAdvancedHandle.PerformLayout();
			this.groupBoxVersions.ResumeLayout(false);
			this.groupBoxVersions.PerformLayout();
			this.tabPageInfoPath.ResumeLayout(false);
			this.groupBoxGeneral.ResumeLayout(false);
			this.groupBoxGeneral.PerformLayout();
			this.groupBoxRTFMeasurement.ResumeLayout(false);
			this.groupBoxRTFMeasurement.PerformLayout();
			this.groupBoxControlMeasurement.ResumeLayout(false);
			this.groupBoxControlMeasurement.PerformLayout();
			this.groupBoxInfoPath.ResumeLayout(false);
			this.groupBoxFieldHiddenByFormula.ResumeLayout(false);
			this.groupBoxFieldHiddenByFormula.PerformLayout();
			this.groupBoxComputed.ResumeLayout(false);
			this.groupBoxComputed.PerformLayout();
			this.tabPageRedirection.ResumeLayout(false);
			this.groupBoxRedirection.ResumeLayout(false);
			this.groupBoxRedirection.PerformLayout();
			this.tabPage1.ResumeLayout(false);
			this.groupBox5.ResumeLayout(false);
			this.groupBox5.PerformLayout();
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Rich-text fields returned by LotusNotesHelper for the opened database; this is replaced
		/// each time a database is selected.
		/// </summary>
		internal Dictionary<string, List<NotesField>> AllRichTextFields { get; set; }
		/// <summary>
		/// This and the next five settings have no control on this panel; SetExportParams fills
		/// them from loaded options and GetExportParams passes them back into CustomOptions.
		/// </summary>
		internal bool ExportParentDocument { get; set; }
		internal bool ExportParentDocumentProperties { get; set; }
		internal bool ExtractRTFSystemProperties { get; set; }
		internal bool ExportOneFieldAsDocument { get; set; }
		internal bool ExportEachFieldAsDocument { get; set; }
		internal string SelectedRTFFieldToExport { get; set; }
		/// <summary>
		/// Parsed from the file type combo on every read; any text other than "DOCX" gives DOC.
		/// </summary>
		internal OutputFileType DestinationFileType => GetDestinationFileType();
		public bool ExtractAsDocument => radioButtonExtractAsDocument.Checked;

		public bool ExtractAsInfoPathDocument => radioButtonExtractAsInfoPathDoc.Checked;

		public bool ShowSystemProperties => checkBoxShowSystemProperties.Checked;

		/// <summary>
		/// False whenever the document radio is checked, even if the data item radio also reports
		/// checked.
		/// </summary>
		public bool ExtractAsDataItem => !ExtractAsDocument && radioButtonExtractAsDataItem.Checked;

		public bool ExtractDocsWithoutForm => checkBoxExtractDocsWithoutForm.Checked;
		public bool ExtractFieldHiddenByFormula => checkBoxExtractFieldHiddenByFormula.Checked;

		public bool ExtractAttachmentProperties { get; set; }
		public NotesDatabase NsfDatabaseConnection { get; private set; }

		public bool ExtractViewsAsFolders => checkBoxViewAsFolders.Checked;
		public bool ExtractHiddenViews => checkBoxExtractHiddenViews.Checked;
		public bool ExtractPrivateViews => checkBoxExtractPrivateViews.Checked;

		/// <summary>
		/// Rebuilt from the grid on every read, mapping form name to the chosen naming field.
		/// </summary>
		public SerializableDictionary<string, string> FormFieldNameEntries
		{
			get
			{
				var formFieldNameEntriesSerializableDictionary = new SerializableDictionary<string, string>();
				foreach (DataGridViewRow dataGridViewRow in dataGridViewForms.Rows)
				{
					// Only rows that are ticked and have a field chosen contribute. The check cell
					// can be cast to bool because UpdateGridView sets it to false or true for
					// every row.
					if ((bool)dataGridViewRow.Cells[dgViewCheckBox.Name].Value && dataGridViewRow.Cells[2].Value != null)
					{
						// The tooltip holds the form's full ToString(). When it equals the title,
						// the title is the only key and a later row overwrites it. Otherwise each
						// '|' separated name becomes a key, and the first row to claim a name
						// keeps it. For example, tooltip "Memo|Reply" with field "Subject" yields
						// Memo→Subject and Reply→Subject.
						if (dataGridViewRow.Cells[1].Value.ToString() == dataGridViewRow.Cells[1].ToolTipText)
						{
							formFieldNameEntriesSerializableDictionary[dataGridViewRow.Cells[1].Value.ToString()] = dataGridViewRow.Cells[2].Value.ToString();
						}
						else
						{
							foreach (var s1 in dataGridViewRow.Cells[1].ToolTipText.Split(new[] { '|' }))
							{
								if (!formFieldNameEntriesSerializableDictionary.ContainsKey(s1))
								{
									formFieldNameEntriesSerializableDictionary[s1] = dataGridViewRow.Cells[2].Value.ToString();
								}
							}
						}
					}
				}
				return formFieldNameEntriesSerializableDictionary;
			}
		}

		/// <summary>
		/// True only if every row is ticked; an empty grid also returns true.
		/// </summary>
		public bool IsAllFormsSelected
		{
			get
			{
				foreach (DataGridViewRow dataGridViewRow in dataGridViewForms.Rows)
				{
					if (!(bool)dataGridViewRow.Cells[dgViewCheckBox.Name].Value)
					{
						return false;
					}
				}
				return true;
			}
		}

		public bool AttachmentAsIndependentFiles { get; set; }
		public bool EnableDocLinkRedirection => checkBoxEnableRedirection.Checked;

		public string DocLinkRedirectorServerName => txtRedirectionServerName.Text;

		/// <summary>
		/// Returns DoNotExport or ExportAsHidden for those radios; any other state, including none
		/// checked, gives ExportFormulaInScreenTip.
		/// </summary>
		public FieldExportType ComputedExport
		{
			get
			{
				if (radioComputedDoNotImport.Checked)
				{
					return FieldExportType.DoNotExport;
				}
				return radioComputedExportHidden.Checked ? FieldExportType.ExportAsHidden : FieldExportType.ExportFormulaInScreenTip;
			}
		}

		/// <summary>
		/// Same mapping as ComputedExport, but for the "hidden by formula" radio group.
		/// </summary>
		public FieldExportType HideIfExport
		{
			get
			{
				if (radioHideIfDoNotImport.Checked)
				{
					return FieldExportType.DoNotExport;
				}
				return radioHideIfExportHidden.Checked ? FieldExportType.ExportAsHidden : FieldExportType.ExportFormulaInScreenTip;
			}
		}
		public bool HideIfExportHidden => radioHideIfExportHidden.Checked;
		public bool HideIfExportFormula => radioHideIfExportFormula.Checked;

		public string DefaultWidth => textBoxDefaultWidth.Text;
		public string RTFDefaultHeight => textBoxRTFDefaultHeight.Text;
		public string RTFDefaultWidth => textBoxRTFDefaultWidth.Text;

		public bool SupportVersioning => checkBoxExportVersion.Checked;

		public string MaxVersions => textBoxMaxVersions.Text;

		public bool ExportHtmlPassThrough => checkBoxHtmlPassThrough.Checked;

		public bool SelectHideFormFlag => checkBoxSelectHideFormFlag.Checked;

		/// <summary>
		/// Browse handler. The button is disabled while the NotesAppThread is created and
		/// re-enabled in the finally block whether or not creation succeeds. A NotesInitException
		/// additionally asks the wizard to close the exporter.
		/// </summary>
		private void buttonBrowseNsfDatabases_Click(object sender, EventArgs e)
		{
			buttonBrowseNsfDatabases.Enabled = false;
			NotesAppThread notesAppThread;
			try
			{
				notesAppThread = new NotesAppThread();
			}
			catch (Exception exception)
			{
				Log.WriteLine(LogLevel.Exception, this, "Encountered an error while retrieving lotus notes database", new object[] { exception });
				EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				if (exception is NotesInitException)
				{
					RaiseCloseExporter(this, new EventArgs());
				}
				return;
			}
			finally
			{
				buttonBrowseNsfDatabases.Enabled = true;
			}
			// The form is constructed with null and this panel; any failure inside the OK branch
			// is reported and logged here, so the panel is left in whatever state it reached.
			using (var selectLotusNsfForm = new SelectLotusNsfForm(null, this))
			{
				if (selectLotusNsfForm.ShowDialog(this) == DialogResult.OK)
				{
					try
					{
						var selectedNSF = selectLotusNsfForm.SelectedNSF;
						if (selectedNSF == null)
						{
							throw new Exception("SelectLotusNsfForm returned OK, but the SelectedNSF property is 'null'");
						}
						selectedNSF.InitDatabase();
						// The path and connection are cleared before loading, so if a later step
						// throws, the panel shows no database and IsValid rejects it.
						textBoxSelectedNSF.Text = "";
						NsfDatabaseConnection = null;
						AllRichTextFields = new Dictionary<string, List<NotesField>>(LotusNotesHelper.GetFormRichTextFields(selectedNSF));
						// EnableGui(true) enables most options broadly; the two calls after it
						// narrow the redirection and file type/Advanced controls to what the
						// current choices allow.
						checkBoxViewAsFolders.Enabled = true;
						textBoxSelectedNSF.Text = selectedNSF.Path;
						NsfDatabaseConnection = selectedNSF;
						// The connection is stored before the grid is built so that later calls
						// from checkBoxShowSystemProperties_CheckedChanged can rebuild the grid
						// for the same database.
						UpdateGridView(selectedNSF);
						EnableGui(true);
						EnableRedirectionTabButtons();
						SetOptionsEnableExtractItem(EnableDisableAdvancedButton);
						// The template lookup runs before the prompt, so a failure reading the
						// template mapping file ends up in the catch below even if the user would
						// have answered No.
						var node = CustomOptionFromTemplate(selectedNSF.Template);
						if (EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, "Do you want to automatically set the appropriate export options for this database?", "Lotus Notes Exporter", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
						{
							// A template that has no match yields null, and
							// LoadCustomOptionFromTemplate then falls back to ResetSettings.
							LoadCustomOptionFromTemplate(node);
							checkBoxExtractDocsWithoutForm.Checked = true;
						}
					}
					catch (Exception arg)
					{
						MessageBox.Show(this, $"Encountered an error while retrieving lotus notes data {arg}", "Lotus Notes Exporter", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						Log.WriteLine(LogLevel.Error, this, "Encountered an error while retrieving lotus notes data", new object[] { arg });
					}
				}
			}
			// Disposed after the dialog and database loading have finished; on the early-return
			// path above, the thread object was never created.
			notesAppThread.Dispose();
		}

		/// <summary>
		/// Rebuilds the forms grid for a database: one row per form, sorted, each with a combo of
		/// candidate naming fields. A null database leaves the grid untouched.
		/// </summary>
		private void UpdateGridView(NotesDatabase database)
		{
			if (database == null)
			{
				return;
			}
			// Saved choices apply only to the same database: the path is compared
			// case-insensitively and the server name case-sensitively.
			var doApplyCustomOptions = _customOptions != null && string.Compare(_customOptions.NotesDBFullName, database.Path, true) == 0 && string.Compare(_customOptions.ServerName, database.Server.Name) == 0;
			var formInfoList = new List<NotesForm>(database.Forms);
			formInfoList.Sort();
			dataGridViewForms.Rows.Clear();
			foreach (var notesFormInfo in formInfoList)
			{
				var idx = dataGridViewForms.Rows.Add();
				// The check cell gets a bool immediately so later casts of its value never see
				// null.
				dataGridViewForms.Rows[idx].Cells[0].Value = false;
				// Only the first title is shown, while the tooltip keeps the full form string that
				// FormFieldNameEntries splits on '|'.
				dataGridViewForms.Rows[idx].Cells[1].Value = notesFormInfo.Titles[0];
				dataGridViewForms.Rows[idx].Cells[1].ToolTipText = notesFormInfo.ToString();
				var fieldList = new List<string>();
				foreach (var field in notesFormInfo.Fields)
				{
					// Candidate fields must be non-calculated, of Type 0, have no extended field
					// or neither flag bit 32 nor bit 1048576 set in Flags2, not start with "$",
					// and not already be listed.
					if (((!field.IsCalculated) && (field.Type == 0)) && (!field.HasExtField || (((field.ExtField.Flags2 & 32u) != 32u) && ((field.ExtField.Flags2 & 1048576u) != 1048576u))) && ((!field.ToString().StartsWith("$")) && (!fieldList.Contains(field.ToString()))))
					{
						fieldList.Add(field.ToString());
					}
				}
				// "Id" is always offered, so the list is never empty and index 0 from
				// FindBestFieldIndex is always valid.
				fieldList.Add("Id");
				fieldList.Sort();
				// With matching saved options, a saved entry for the title restores its field and
				// ticks the row; otherwise the best field is chosen and the row is ticked only if
				// the saved options had all forms selected. Without matching options, every row is
				// ticked with its best field.
				if (dataGridViewForms.Rows[idx].Cells[2] is DataGridViewComboBoxCell dataGridViewComboBoxCell)
				{
					dataGridViewComboBoxCell.Items.AddRange(fieldList.ToArray());
					if (doApplyCustomOptions)
					{
						if (_customOptions.FormFieldNameEntries != null && _customOptions.FormFieldNameEntries.ContainsKey(notesFormInfo.Titles[0]))
						{
							dataGridViewComboBoxCell.Value = _customOptions.FormFieldNameEntries[notesFormInfo.Titles[0]];
							dataGridViewForms.Rows[idx].Cells[0].Value = true;
						}
						else if (_customOptions.IsAllFormsSelected)
						{
							dataGridViewComboBoxCell.Value = fieldList[FindBestFieldIndex(fieldList)];
							dataGridViewForms.Rows[idx].Cells[0].Value = true;
						}
						else
						{
							dataGridViewComboBoxCell.Value = fieldList[FindBestFieldIndex(fieldList)];
						}
					}
					else
					{
						dataGridViewComboBoxCell.Value = fieldList[FindBestFieldIndex(fieldList)];
						dataGridViewForms.Rows[idx].Cells[0].Value = true;
					}
				}
				// Hidden column that keeps the form ID alongside its row.
				dataGridViewForms.Rows[idx].Cells[3].Value = notesFormInfo.FormID;
			}
			// Re-enables the grid's vertical scroll bar if it has one; any exception here is
			// ignored.
			try
			{
				foreach (Control control in dataGridViewForms.Controls)
				{
					if (control is VScrollBar)
					{
						control.Enabled = true;
						break;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Prefers "Title", then "Subject", then "Name" (ordinal match); otherwise returns 0, the
		/// first sorted field. For example, ["Body","Id","Subject"] returns 2. The "&gt; 0" test
		/// skips a match at index 0, which is the fallback anyway.
		/// </summary>
		private int FindBestFieldIndex(List<string> fields)
		{
			int num;
			if ((num = fields.FindIndex(s => string.CompareOrdinal(s, "Title") == 0)) > 0)
			{
				return num;
			}
			if ((num = fields.FindIndex(s => string.CompareOrdinal(s, "Subject") == 0)) > 0)
			{
				return num;
			}
			if ((num = fields.FindIndex(s => string.CompareOrdinal(s, "Name") == 0)) > 0)
			{
				return num;
			}
			return 0;
		}

		/// <summary>
		/// Defaults used when no saved settings exist: data item extraction, documents without
		/// form, DOCX, URL redirection on, formulas in screen tips, and the local time zone.
		/// </summary>
		public void FirstTimeConfiguration()
		{
			EnableGui(false);
			radioButtonExtractAsDataItem.Checked = true;
			checkBoxExtractDocsWithoutForm.Checked = true;
			comboBoxExportFileType.Text = GetDestinationFileTypeString(OutputFileType.DOCX);
			// DestinationFileType parses the combo just set, so this writes "DOCX" back unchanged.
			comboBoxExportFileType.Text = GetDestinationFileTypeString(DestinationFileType);
			checkBoxEnableRedirection.Checked = true;
			radioComputedExportFormula.Checked = true;
			radioHideIfExportFormula.Checked = true;
			SetTimeZoneInfoDefault();
		}

		private void radioButtonExtractAsDocument_CheckedChanged(object sender, EventArgs e)
		{
			SetOptionsEnableExtractItem(EnableDisableAdvancedButton);
		}

		private void radioButtonExtractAsDataItem_CheckedChanged(object sender, EventArgs e)
		{
			SetOptionsEnableExtractItem(EnableDisableAdvancedButton);
		}

		private void checkBoxShowSystemProperties_CheckedChanged(object sender, EventArgs e)
		{
			// Rebuilding discards the current ticks and field choices and re-applies the saved or
			// default selections.
			UpdateGridView(NsfDatabaseConnection);
		}

		/// <summary>
		/// Data item or InfoPath extraction always disables the file type combo and the Advanced
		/// button; otherwise both follow the argument, which callers pass as
		/// EnableDisableAdvancedButton.
		/// </summary>
		private void SetOptionsEnableExtractItem(bool extractDocument)
		{
			if (radioButtonExtractAsDataItem.Checked || radioButtonExtractAsInfoPathDoc.Checked)
			{
				comboBoxExportFileType.Enabled = false;
				buttonAdvancedExportConfiguration.Enabled = false;
				return;
			}

			comboBoxExportFileType.Enabled = extractDocument;
			buttonAdvancedExportConfiguration.Enabled = extractDocument;
		}

		/// <summary>
		/// Enables or disables every InfoPath-tab option and label together.
		/// </summary>
		private void UpdateInfoPathTabPage(bool state)
		{
			radioComputedDoNotImport.Enabled = state;
			radioComputedExportHidden.Enabled = state;
			radioComputedExportFormula.Enabled = state;
			radioHideIfDoNotImport.Enabled = state;
			radioHideIfExportHidden.Enabled = state;
			radioHideIfExportFormula.Enabled = state;
			textBoxDefaultWidth.Enabled = state;
			textBoxRTFDefaultWidth.Enabled = state;
			textBoxRTFDefaultHeight.Enabled = state;
			labelControlDefaultWidth.Enabled = state;
			labelMeasurementInfo.Enabled = state;
			labelRTFHeight.Enabled = state;
			labelRTFWidth.Enabled = state;
		}

		/// <summary>
		/// Settings load path: the auto-pause values come from the global Options; the rest comes
		/// from NotesOptions.xml under LocalApplicationData\CompanyName.
		/// </summary>
		private void LoadCustomOptions()
		{
			try
			{
				_customOptions = null;

				pauseTimePicker.Text = Options.OptionExporterOptionPause;
				ResumeTimePicker.Text = Options.OptionExporterOptionResume;
				chkUseAutoPause.Checked = Options.OptionExportOptionUseAutoPauseAndResume;

				var serializer = new XmlSerializer(typeof(CustomOptions));
				var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Branding.Branding.CompanyName), "NotesOptions.xml");

				if (File.Exists(path))
				{
					using (var fileStream = new FileStream(path, FileMode.Open))
					{
						_customOptions = (CustomOptions)serializer.Deserialize(fileStream);
						
						fileStream.Close();
					}
				}
				if (_customOptions != null)
				{
					// SetExportParams replaces _customOptions, which was reset to null above.
					SetExportParams(_customOptions);
				}
				else
				{
					FirstTimeConfiguration();
					// At this point no database is open, so the saved file holds defaults with a
					// null connection; GetExportParams also writes the auto-pause values back to
					// Options.
					SaveCustomOptionsSettings();
				}
			}
			catch (Exception ex)
			{
				// Any failure, such as an unreadable file, falls back to defaults without saving
				// them.
				Log.WriteLine(this, "Lotus Notes CustomOptions", ex);
				FirstTimeConfiguration();
			}
		}

		/// <summary>
		/// Used when the database template has no matching entry: InfoPath extraction with no
		/// view-related options.
		/// </summary>
		public void ResetSettings()
		{
			radioButtonExtractAsInfoPathDoc.Checked = true;
			checkBoxViewAsFolders.Checked = false;
			checkBoxExtractHiddenViews.Checked = false;
			checkBoxExtractPrivateViews.Checked = false;
		}

		/// <summary>
		/// Applies only children whose text parses as a bool and whose name matches one of three
		/// radio names, ignoring case. Checking one radio clears the others in its group box, so a
		/// later true value wins over an earlier one.
		/// </summary>
		private void LoadCustomOptionFromTemplate(XmlNode customOption)
		{
			if (customOption == null)
			{
				ResetSettings();
				return;
			}
			foreach (XmlNode childNode in customOption.ChildNodes)
			{
				if (bool.TryParse(childNode.InnerText, out var result))
				{
					if (string.Compare(childNode.Name, "ExtractAsDocument", true) == 0)
					{
						radioButtonExtractAsDocument.Checked = result;
					}
					else if (string.Compare(childNode.Name, "ExtractAsDataItem", true) == 0)
					{
						radioButtonExtractAsDataItem.Checked = result;
					}
					else if (string.Compare(childNode.Name, "ExtractAsInfoPathDoc", true) == 0)
					{
						radioButtonExtractAsInfoPathDoc.Checked = result;
					}
				}
			}
		}

		/// <summary>
		/// Finds the first Template element whose "id" attribute exactly equals the database
		/// template; an empty template returns null. The file is opened outside the try, so a
		/// missing file throws to the caller.
		/// </summary>
		private XmlNode CustomOptionFromTemplate(string template)
		{
			if (string.IsNullOrEmpty(template))
			{
				return null;
			}
			using (var fileStream = File.OpenRead(Path.Combine(Utils.GetExeFilePath(), "DBTemplateToCustomOptions.xml")))
			{
				try
				{
					var xmlDocument = new XmlDocument();
					// With no resolver, loading does not fetch any external resources referenced
					// by the XML.
					xmlDocument.XmlResolver = null;
					xmlDocument.Load(fileStream);
					foreach (XmlNode templateNode in xmlDocument.SelectNodes("//Template"))
					{
						if (templateNode.Attributes?["id"]?.Value == template)
						{
							return templateNode;
						}
					}
					return null;
				}
				catch (Exception ex)
				{
					Log.WriteLine(this, ex);
					MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return null;
				}
			}
		}

		/// <summary>
		/// Standard dispose override: releases the component container when disposing, then the
		/// base class.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Takes a snapshot of every option. The argument order must match the CustomOptions
		/// constructor. As a side effect, it stores the pause and resume times as "HH:mm" strings
		/// in the global Options.
		/// </summary>
		public override object GetExportParams()
		{
			var customOptions = new CustomOptions(NsfDatabaseConnection, ExtractAsDocument, ExtractAsDataItem, ExtractAsInfoPathDocument, ExtractDocsWithoutForm, ExtractFieldHiddenByFormula, ExtractAttachmentProperties, AttachmentAsIndependentFiles, ExtractViewsAsFolders, ExtractHiddenViews, ExtractPrivateViews, ShowSystemProperties, ExportParentDocument, ExportParentDocumentProperties, ExportOneFieldAsDocument, ExtractRTFSystemProperties, SelectedRTFFieldToExport, ExportEachFieldAsDocument, DestinationFileType, FormFieldNameEntries, EnableDocLinkRedirection, DocLinkRedirectorServerName, ComputedExport, HideIfExport, DefaultWidth, RTFDefaultWidth, RTFDefaultHeight, IsAllFormsSelected, SupportVersioning, MaxVersions, ExportHtmlPassThrough, SelectHideFormFlag, CertifiedServerNames, ServerTimeZone);

			Options.OptionExporterOptionPause = pauseTimePicker.Value.ToString(pauseTimePicker.CustomFormat);
			Options.OptionExporterOptionResume = ResumeTimePicker.Value.ToString(ResumeTimePicker.CustomFormat);
			Options.OptionExportOptionUseAutoPauseAndResume = chkUseAutoPause.Checked;

			return customOptions;
		}

		/// <summary>
		/// Checks in order: a database is chosen, at least one form or documents without form, a
		/// valid redirector name, and a non-negative version count. Each failure shows a message,
		/// sometimes switches tabs, and returns false; success saves the settings.
		/// </summary>
		public override bool IsValid()
		{
			if (string.IsNullOrEmpty(textBoxSelectedNSF.Text))
			{
				EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, "No source NSF database selected", "Lotus Notes Exporter", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
			if (FormFieldNameEntries.Count == 0)
			{
				if (ExtractDocsWithoutForm)
				{
					// With no forms but documents without form enabled, answering No lets
					// validation continue.
					if (EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, @"No form is selected for export. Only documents without forms will be extracted under this configuration. Do you want to select forms?", "Lotus Notes Exporter", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk,  MessageBoxDefaultButton.Button1) == DialogResult.Yes)
					{
						tabControl1.SelectedTab = tabPageForms;
						dataGridViewForms.Focus();
						return false;
					}
				}
				else
				{
					EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, @"No form is selected for export. 'Extract document with no form' is also not checked. No document will be extracted under this condition. Please make one of these necessary selections before proceeding.", "Lotus Notes Exporter", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return false;
				}
			}
			if (EnableDocLinkRedirection)
			{
				if (string.IsNullOrEmpty(DocLinkRedirectorServerName))
				{
					EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, "Redirector server name is not provided. This must be supplied if you want to enable URL redirection.", "Lotus Notes Exporter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					tabControl1.SelectedTab = tabPageRedirection;
					return false;
				}
				// The name must be 1 to 63 word characters or hyphens and must not look like a
				// number. For example, "srv-01" passes, while "10" and "1.5" match regex2 and
				// "a.b" fails the first pattern.
				var regex = new Regex("^[\\w-]{1,63}$");
				var regex2 = new Regex("^\\d+(\\.\\d+)?$");
				if (regex2.IsMatch(DocLinkRedirectorServerName) || !regex.IsMatch(DocLinkRedirectorServerName))
				{
					EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, "Redirector server name contains invalid character(s). You must supply a valid server name if you want to enable URL redirection.", "Lotus Notes Exporter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					tabControl1.SelectedTab = tabPageRedirection;
					return false;
				}
			}
			if (checkBoxExportVersion.Checked)
			{
				// The trimmed text is written back so the saved value has no surrounding spaces; 0
				// passes and, per its label, means all versions.
				textBoxMaxVersions.Text = textBoxMaxVersions.Text.Trim();
				if (!int.TryParse(textBoxMaxVersions.Text, out var maxVersions))
				{
					EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, "Invalid value provided for max nos of versions. Enter only integer value.", "Lotus Notes Exporter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
				}
				if (maxVersions < 0)
				{
					EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, "Invalid value provided for max nos of versions. Value can't be negative.", "Lotus Notes Exporter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
				}
			}
			SaveCustomOptionsSettings();
			return true;
		}

		/// <summary>
		/// Serialises GetExportParams() to NotesOptions.xml, creating the folder if needed;
		/// FileMode.Create replaces any earlier file. Errors are only logged.
		/// </summary>
		public void SaveCustomOptionsSettings()
		{
			try
			{
				var serializer = new XmlSerializer(typeof(CustomOptions));
				var customOptions = (CustomOptions)GetExportParams();
				var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Branding.Branding.CompanyName), "NotesOptions.xml");
				if (!Directory.Exists(Path.GetDirectoryName(path)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
				}
				using (var fileStream = new FileStream(path, FileMode.Create))
				{
					serializer.Serialize(fileStream, customOptions);
					fileStream.Flush();
					fileStream.Close();
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine(this, "Lotus Notes CustomOptions", ex);
			}
		}

		public override void Loading()
		{
		}

		public override void Start()
		{
		}

		/// <summary>
		/// Pushes CustomOptions into the controls; any other object is ignored. This is also called
		/// from the constructor.
		/// </summary>
		public sealed override void SetExportParams(object options)
		{
			if (!(options is CustomOptions))
			{
				return;
			}
			var customOptions = options as CustomOptions;
			_customOptions = customOptions;
			// The three extraction radios share a group box, so the value of the last radio set to
			// true remains checked.
			radioButtonExtractAsDataItem.Checked = customOptions.ExtractAsDataItem;
			radioButtonExtractAsDocument.Checked = customOptions.ExtractAsDocument;
			comboBoxExportFileType.Text = GetDestinationFileTypeString(customOptions.DestinationFileType);
			radioButtonExtractAsInfoPathDoc.Checked = customOptions.ExtractAsInfoPathDocument;
			checkBoxExtractDocsWithoutForm.Checked = customOptions.ExtractDocsWithoutForm;
			checkBoxExtractFieldHiddenByFormula.Checked = customOptions.ExtractFieldHiddenByFormula;
			checkBoxShowSystemProperties.Checked = customOptions.ShowSystemProperties;

			checkBoxViewAsFolders.Checked = customOptions.ExtractViewsAsFolders;
			checkBoxExtractHiddenViews.Checked = customOptions.ExtractHiddenViews;
			checkBoxExtractPrivateViews.Checked = customOptions.ExtractPrivateViews;
			checkBoxEnableRedirection.Checked = customOptions.EnableDocLinkRedirection;
			txtRedirectionServerName.Text = customOptions.DocLinkRedirectorServerName;
			checkBoxExportVersion.Checked = customOptions.SupportVersioning;
			textBoxMaxVersions.Text = customOptions.MaxVersions;
			checkBoxHtmlPassThrough.Checked = customOptions.ExportHTMLPassThrough;
			checkBoxSelectHideFormFlag.Checked = customOptions.SelectHideFormFlag;

			SetTimeZoneInfo(customOptions.ServerTimeZone);
			switch (customOptions.ComputedFieldExportType)
			{
				case FieldExportType.DoNotExport:
					radioComputedDoNotImport.Checked = true;
					break;
				case FieldExportType.ExportAsHidden:
					radioComputedExportHidden.Checked = true;
					break;
				case FieldExportType.ExportFormulaInScreenTip:
					radioComputedExportFormula.Checked = true;
					break;
			}
			switch (customOptions.HideIfFieldExportType)
			{
				case FieldExportType.DoNotExport:
					radioHideIfDoNotImport.Checked = true;
					break;
				case FieldExportType.ExportAsHidden:
					radioHideIfExportHidden.Checked = true;
					break;
				case FieldExportType.ExportFormulaInScreenTip:
					radioHideIfExportFormula.Checked = true;
					break;
			}
			textBoxDefaultWidth.Text = string.IsNullOrEmpty(customOptions.DefaultWidth) || Convert.ToDouble(customOptions.DefaultWidth) <= 0 ? 1.ToString() : customOptions.DefaultWidth;
			textBoxRTFDefaultWidth.Text = string.IsNullOrEmpty(customOptions.RTFDefaultWidth) || Convert.ToDouble(customOptions.RTFDefaultWidth) <= 0 ? 6.7812.ToString() : customOptions.RTFDefaultWidth;
			textBoxRTFDefaultHeight.Text = string.IsNullOrEmpty(customOptions.RTFDefaultHeight) || Convert.ToDouble(customOptions.RTFDefaultHeight) <= 0 ? 1.0417.ToString() : customOptions.RTFDefaultHeight;
			ExportParentDocument = customOptions.ExtractParentDocument;
			ExportParentDocumentProperties = customOptions.ExtractParentDocumentProperties;
			ExportEachFieldAsDocument = customOptions.ExtractEachFieldAsDocument;
			ExportOneFieldAsDocument = customOptions.ExtractOneFieldAsDocument;
			ExtractRTFSystemProperties = customOptions.ShowRTFSystemProperties;
			SelectedRTFFieldToExport = customOptions.SelectedRTFFieldToExtract;
			AttachmentAsIndependentFiles = customOptions.ExtractAttachmentsAsSeparateFile;
			ExtractAttachmentProperties = customOptions.ExtractAttachmentProperties;
			CertifiedServerNames = customOptions.CertifiedServers;
			// The auto-pause times come from the global Options, not from customOptions.
			pauseTimePicker.Text = Options.OptionExporterOptionPause;
			ResumeTimePicker.Text = Options.OptionExporterOptionResume;
			chkUseAutoPause.Checked = Options.OptionExportOptionUseAutoPauseAndResume;
			// Brings the pickers' enabled state in line with the restored check box.
			CheckAndUnchecked();
		}

		/// <summary>
		/// Enables or disables the database-dependent controls; the max-versions box and its labels
		/// are enabled only when versioning is also ticked.
		/// </summary>
		private void EnableGui(bool enable)
		{
			dataGridViewForms.Enabled = enable;
			checkBoxShowSystemProperties.Enabled = enable;
			checkBoxViewAsFolders.Enabled = enable;
			checkBoxExtractPrivateViews.Enabled = checkBoxExtractHiddenViews.Enabled = enable;
			radioButtonExtractAsDocument.Enabled = enable;
			radioButtonExtractAsDataItem.Enabled = enable;
			radioButtonExtractAsInfoPathDoc.Enabled = enable;
			checkBoxExtractDocsWithoutForm.Enabled = enable;
			checkBoxExtractFieldHiddenByFormula.Enabled = enable;
			buttonAdvancedExportConfiguration.Enabled = enable;
			checkBoxEnableRedirection.Enabled = enable;
			txtRedirectionServerName.Enabled = enable;
			labelServerName.Enabled = enable;
			buttonEditRedirectorServerName.Enabled = enable;
			checkBoxExportVersion.Enabled = enable;
			textBoxMaxVersions.Enabled = enable && checkBoxExportVersion.Checked;
			labelMaxVersions.Enabled = labelVersionInfo.Enabled = textBoxMaxVersions.Enabled;
			checkBoxHtmlPassThrough.Enabled = enable;
			checkBoxSelectHideFormFlag.Enabled = enable;
			labelExportAs.Enabled = enable;
			labelFiles.Enabled = enable;
			comboBoxExportFileType.Enabled = enable;
		}

		private void buttonAdvancedExportConfiguration_Click(object sender, EventArgs e)
		{
			using (var advancedDocumentExportOptionsForm = new AdvancedDocumentExportOptionsForm(this))
			{
				advancedDocumentExportOptionsForm.ShowDialog(this);
			}
		}

		/// <summary>
		/// True only when document extraction is both enabled and checked.
		/// </summary>
		public bool EnableDisableAdvancedButton => radioButtonExtractAsDocument.Enabled && radioButtonExtractAsDocument.Checked;

		private void buttonSelectAll_Click(object sender, EventArgs e)
		{
			foreach (DataGridViewRow dataGridViewRow in dataGridViewForms.Rows)
			{
				dataGridViewRow.Cells[dgViewCheckBox.Name].Value = true;
			}
		}

		private void buttonSelectNone_Click(object sender, EventArgs e)
		{
			foreach (DataGridViewRow dataGridViewRow in dataGridViewForms.Rows)
			{
				dataGridViewRow.Cells[dgViewCheckBox.Name].Value = false;
			}
		}

		private void buttonInvertSelection_Click(object sender, EventArgs e)
		{
			foreach (DataGridViewRow dataGridViewRow in dataGridViewForms.Rows)
			{
				// Relies on every check cell holding a bool.
				dataGridViewRow.Cells[dgViewCheckBox.Name].Value = (!(bool)dataGridViewRow.Cells[dgViewCheckBox.Name].Value);
			}
		}

		private void checkBoxEnableRedirection_CheckedChanged(object sender, EventArgs e)
		{
			// A disabled check box forces its dependent controls off regardless of its checked
			// state.
			if (!checkBoxEnableRedirection.Enabled)
			{
				txtRedirectionServerName.Enabled = false;
				labelServerName.Enabled = false;
				buttonEditRedirectorServerName.Enabled = false;
				return;
			}
			EnableRedirectionTabButtons();
		}

		private void checkBoxExportVersion_CheckedChanged(object sender, EventArgs e)
		{
			textBoxMaxVersions.Enabled = checkBoxExportVersion.Enabled && checkBoxExportVersion.Checked;
			labelMaxVersions.Enabled = labelVersionInfo.Enabled = textBoxMaxVersions.Enabled;
		}

		/// <summary>
		/// With redirection on, an empty name (after trimming) leaves the text box editable; a set
		/// name locks it and enables Edit, so changes go through the warning prompt. With
		/// redirection off, everything is disabled.
		/// </summary>
		public void EnableRedirectionTabButtons()
		{
			if (checkBoxEnableRedirection.Checked)
			{
				if (string.Compare(txtRedirectionServerName.Text.Trim(), string.Empty) == 0)
				{
					txtRedirectionServerName.Enabled = true;
					labelServerName.Enabled = true;
					buttonEditRedirectorServerName.Enabled = false;
					return;
				}
				txtRedirectionServerName.Enabled = false;
				labelServerName.Enabled = false;
				buttonEditRedirectorServerName.Enabled = true;
				return;
			}
			txtRedirectionServerName.Enabled = false;
			labelServerName.Enabled = false;
			buttonEditRedirectorServerName.Enabled = false;
		}

		private void btnEditRedirectorServerName_Click(object sender, EventArgs e)
		{
			// OK unlocks the name box and disables Edit until the next call to
			// EnableRedirectionTabButtons.
			if (EcmExporter.MessageBoxes.MessageBoxManager.Instance.Show(this, "It is highly recommended that the redirector server name is not altered once set. The exporter formats Notes DocLinks into HTTP links based on the server name that you provide here. Changing this parameter will result in generation of HTTP links which differ from those generated by earlier export sessions. This may require you to configure an additional entry in your DNS server to point the new server name to the machine hosting Talnelio URL Redirector tool. Please refer to the Lotus Notes Exporter Guide for more details.", "Lotus Notes Exporter", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.OK)
			{
				labelServerName.Enabled = true;
				txtRedirectionServerName.Enabled = true;
				buttonEditRedirectorServerName.Enabled = false;
			}
		}

		private void radioButtonExtractAsInfoPathDoc_CheckedChanged(object sender, EventArgs e)
		{
			SetOptionsEnableExtractItem(EnableDisableAdvancedButton);
			// The InfoPath tab is active only when its radio is both checked and enabled; the
			// EnabledChanged handler covers EnableGui changes.
			UpdateInfoPathTabPage(radioButtonExtractAsInfoPathDoc.Checked && radioButtonExtractAsInfoPathDoc.Enabled);
		}

		private void radioButtonExtractAsInfoPathDoc_EnabledChanged(object sender, EventArgs e)
		{
			UpdateInfoPathTabPage(radioButtonExtractAsInfoPathDoc.Checked && radioButtonExtractAsInfoPathDoc.Enabled);
		}

		/// <summary>
		/// Empty text is allowed but not recorded. Text that parses as a float is remembered;
		/// anything else is replaced by the last good value, with the caret at the end. For
		/// example, "1.5" then typing "x" restores "1.5".
		/// </summary>
		private void textBoxDefaultWidth_TextChanged(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(textBoxDefaultWidth.Text))
			{
				return;
			}
			if (StringIsFloat(textBoxDefaultWidth.Text))
			{
				_defaultWidth = textBoxDefaultWidth.Text;
				return;
			}
			textBoxDefaultWidth.Text = _defaultWidth;
			textBoxDefaultWidth.SelectionStart = _defaultWidth.Length;
		}

		private void textBoxRTFDefaultWidth_TextChanged(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(textBoxRTFDefaultWidth.Text))
			{
				return;
			}
			if (StringIsFloat(textBoxRTFDefaultWidth.Text))
			{
				_rtfDefaultWidth = textBoxRTFDefaultWidth.Text;
				return;
			}
			textBoxRTFDefaultWidth.Text = _rtfDefaultWidth;
			textBoxRTFDefaultWidth.SelectionStart = _rtfDefaultWidth.Length;
		}

		private void textBoxRTFDefaultHeight_TextChanged(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(textBoxRTFDefaultHeight.Text))
			{
				return;
			}
			if (StringIsFloat(textBoxRTFDefaultHeight.Text))
			{
				_rtfDefaultHeight = textBoxRTFDefaultHeight.Text;
				return;
			}
			textBoxRTFDefaultHeight.Text = _rtfDefaultHeight;
			textBoxRTFDefaultHeight.SelectionStart = _rtfDefaultHeight.Length;
		}

		/// <summary>
		/// Parses with the current culture's number format.
		/// </summary>
		private static bool StringIsFloat(string text)
		{
			return float.TryParse(text, out var _);
		}

		private void dataGridViewForms_DataError(object sender, DataGridViewDataErrorEventArgs e)
		{
			// Handling this event stops the grid from showing its default error dialog; the error
			// is only logged.
			Log.WriteLine(LogLevel.Error, "dataGridViewForms_DataError", e.Exception.Message);
		}

		public SerializableDictionary<string, string> CertifiedServerNames { get => certifiedServerNames ?? (certifiedServerNames = new SerializableDictionary<string, string>()); set => certifiedServerNames = value; }
		/// <summary>
		/// IANA ID of the selected zone, or null when the selection is not a MapZone.
		/// </summary>
		public string ServerTimeZone => comboBoxTimeZones.SelectedItem is MapZone mapZone ? mapZone.IANATimeZone : null;

		/// <summary>
		/// Null means the local zone. Otherwise it selects the matching entry by index, which
		/// assumes the combo items are in ZoneStandardMaps order. The loop does not stop, so the
		/// last match wins, and no match leaves the selection unchanged.
		/// </summary>
		private void SetTimeZoneInfo(string timeZoneInfoId)
		{
			if (timeZoneInfoId == null)
			{
				SetTimeZoneInfoDefault();
				return;
			}

			var listZones = new List<MapZone>(TimeZoneConverter.ZoneStandardMaps);
			int i = 0;
			foreach (var listZone in listZones)
			{
				if (listZone.IANATimeZone == timeZoneInfoId)
				{
					comboBoxTimeZones.SelectedIndex = i;
				}
				i++;
			}
		}

		/// <summary>
		/// Matches each map's Windows zone name against the machine's current standard zone name;
		/// the last match wins.
		/// </summary>
		private void SetTimeZoneInfoDefault()
		{
			var listZones = new List<MapZone>(TimeZoneConverter.ZoneStandardMaps);
			int i = 0;
			foreach (var listZone in listZones)
			{
				if (listZone.WindowsTimeZone == System.TimeZone.CurrentTimeZone.StandardName)
				{
					comboBoxTimeZones.SelectedIndex = i;
				}
				i++;
			}
		}

		private OutputFileType GetDestinationFileType()
		{
			switch (comboBoxExportFileType.Text)
			{
				case "DOC":
					return OutputFileType.DOC;

				case "DOCX":
					return OutputFileType.DOCX;

				default:
					return OutputFileType.DOC;
			}
		}

		/// <summary>
		/// Inverse of GetDestinationFileType; unknown values map to "DOC".
		/// </summary>
		private static string GetDestinationFileTypeString(OutputFileType outputFileType)
		{
			switch (outputFileType)
			{
				case OutputFileType.DOC:
					return "DOC";

				case OutputFileType.DOCX:
					return "DOCX";

				default:
					return "DOC";
			}
		}

		private void chkUseAutoPause_CheckedChanged(object sender, EventArgs e)
		{
			CheckAndUnchecked();
		}

		/// <summary>
		/// Enables the pause and resume pickers only while auto-pause is ticked.
		/// </summary>
		private void CheckAndUnchecked()
		{
			pauseTimePicker.Enabled = true;
			ResumeTimePicker.Enabled = true;
			if (!chkUseAutoPause.Checked)
			{
				pauseTimePicker.Enabled = false;
				ResumeTimePicker.Enabled = false;
			}
		}
	}
}
