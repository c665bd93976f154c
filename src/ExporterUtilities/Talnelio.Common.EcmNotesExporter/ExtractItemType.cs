using System;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Type of Notes objects ECM Migrator works with
    /// </summary>
    public enum ExtractItemType
    {
        /// <summary>
        /// Form template
        /// </summary>
        FormTemplate,
        /// <summary>
        /// Document
        /// </summary>
        Form,
    }
}
