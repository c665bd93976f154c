/*
 * Six field kinds, String through Button, numbered 0 to 5 by default.
 */
using System;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Field types
    /// </summary>
    public enum FieldType
    {
        String,
        Bool,
        Decimal,
        DateTime,
        Rich,
        Button,
    }
}
