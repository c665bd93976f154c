namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    /// <summary>
    /// How a keyword field shows its choices (CDKEYWORD_RADIO set: radio buttons).
    /// </summary>
    public enum KeywordType
    {
        CheckBox = 0,
        RadioButton = 1
    }
}
