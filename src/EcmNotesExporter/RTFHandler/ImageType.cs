namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// The format of an image in rich text (CDIMAGEHEADER.ImageType, CDIMAGETYPE_*).
    /// </summary>
    public enum ImageType
    {
        GIF = 1,
        JPEG = 2,
        BMP = 3
    }
}
