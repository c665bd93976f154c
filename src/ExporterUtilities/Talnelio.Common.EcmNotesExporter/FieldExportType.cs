namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// A way Notes field should be exported to ECM
    /// </summary>
    public enum FieldExportType
    {
        /// <summary>
        /// Do not export field at all
        /// </summary>
        DoNotExport,
        /// <summary>
        /// Export as metadata
        /// </summary>
        ExportAsHidden,
        /// <summary>
        /// Export calculated field formula as document comment
        /// </summary>
        ExportFormulaInScreenTip,
    }
}
