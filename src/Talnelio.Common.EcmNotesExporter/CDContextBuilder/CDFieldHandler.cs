using System;
using System.Collections.Generic;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter.CDContextBuilder
{
    /// <summary>
    /// This class will handle the fields for CDRecord
    /// </summary>
    internal class CDFieldHandler
    {
        #region Constructor
        /// <summary>
        /// public constructor
        /// </summary>
        public CDFieldHandler()
        {
            // The constructor leaves FieldName, DefaultValue and InputTranslationValue null and
            // FieldProcessed false; Reset instead sets them to empty strings and true.
            this.IsDocField = false;
            this.IsComputed = false;
            this.DefaultFormula = string.Empty;
        }

        /// <summary>
        /// This method will reset all values to default
        /// </summary>
        public void Reset()
        {
            // Reset leaves Field, ExtField, IsDocField and PabIdMap unchanged, so they carry over
            // to the next record unless set again.
            this.RecordPtr = IntPtr.Zero;
            this.FieldName = string.Empty;
            // After Reset, FieldProcessed reads true until a caller sets it false.
            this.FieldProcessed = true;
            DefaultValue = string.Empty;
            this.DefaultFormula = string.Empty;
            this.InputTranslationValue = string.Empty;
            this.IsComputed = false;
            HasExtField = false;
            HasExt2Field = false;
            HasEmbeddedCtlField = false;
            if (this.FormatParameter != null)
            {
                this.FormatParameter = null;
            }
            if (this.EmbeddedCtlInfo != null)
            {
                this.EmbeddedCtlInfo = null;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// CDFIELD
        /// </summary>
        public CDFIELD Field { get; set; }

        /// <summary>
        /// Extended field
        /// </summary>
        public CDEXTFIELD ExtField { get; set; }

        /// <summary>
        /// Whether it has Ext Field
        /// </summary>
        public bool HasExtField { get; set; }

        /// <summary>
        /// Whether it has Ext2 Field
        /// </summary>
        public bool HasExt2Field { get; set; }

        /// <summary>
        /// Whether it has embedded ctl field
        /// </summary>
        public bool HasEmbeddedCtlField { get; set; }

        /// <summary>
        /// Wether the Field is Doc Field or not
        /// </summary>
        public bool IsDocField { get; set; }

        /// <summary>
        /// Pointer to the record
        /// </summary>
        public IntPtr RecordPtr { get; set; }

        /// <summary>
        /// Whether the field is processed or not
        /// </summary>
        public bool FieldProcessed { get; set; }

        /// <summary>
        /// Default value of the field
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Default formula of the field
        /// </summary>
        public string DefaultFormula { get; set; }

        /// <summary>
        /// Input translation formula of the field
        /// </summary>
        public string InputTranslationValue { get; set; }

        /// <summary>
        /// Whether the Field is Computed or not
        /// </summary>
        public bool IsComputed { get; set; }

        /// <summary>
        /// Name of the Field
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// This dictionary holds the PabId, MappedPabId pair donot update this
        /// </summary>
        private Dictionary<int, int> _pabIdMap = new Dictionary<int, int>(0);

        /// <summary>
        /// Get, set PabIdMap
        /// </summary>
        public Dictionary<int, int> PabIdMap
        {
            // Returns the stored dictionary itself, so callers that change it change this
            // handler's map.
            get { return _pabIdMap; }
            // Stores the given instance as is, including null, which the getter would then return.
            set { _pabIdMap = value; }
        }
        /// <summary>
        /// format parameter for date resource information
        /// </summary>
        public FormatParameter FormatParameter { get; set; }

        /// <summary>
        /// embedded ctl in fo
        /// </summary>
        public EmbeddedCtlInfo EmbeddedCtlInfo { get; set; }

        #endregion
    }
}
