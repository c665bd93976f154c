/*
 * Describes a picture in the document: its pixel size, source ImageType and file path, plus
 * details of any embedded or OLE object it stands for. The static helpers translate an ImageType
 * into an Open XML ImagePartType, a System.Drawing ImageFormat or a MIME content type. They do not
 * treat BMP the same way. GetImagePartType keeps BMP as Bmp, but GetImageFormatFromImageType and
 * GetContentType both map BMP to PNG. Image does not override Type, so it reports
 * ElementType.Element, and it inherits HasContent, which is always true.
 */
using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Packaging;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class Image : Element
    {
        public Image(uint height, uint width, ImageType imageType, string filePath, bool hasEmbeddedObject,
                     bool isOLEAttachment, string embeddedObjectDisplayName, string embeddedObjectPath,
                     string embeddedObjectProgId)
        {
            this.Height = height;
            this.Width = width;
            this.ImageType = imageType;
           
            this.FilePath = filePath;
            this.HasEmbeddedObject = hasEmbeddedObject;
            this.IsOLEAttachment = isOLEAttachment;
            this.EmbeddedObjectDisplayName = embeddedObjectDisplayName;
            this.EmbeddedObjectPath = embeddedObjectPath;
            this.EmbeddedObjectProgId = embeddedObjectProgId;
        }
        public ImageType ImageType { get; set; }
        public uint Width { get; set; }
        public uint Height { get; set; }
        public string FilePath { get; set; }
        public string EmbeddedObjectPath { get; set; }
        public bool HasEmbeddedObject { get; set; }
        public bool IsOLEAttachment { get; set; }
        public string EmbeddedObjectDisplayName { get; set; }
        public string EmbeddedObjectProgId { get; set; }

        /// <summary>
        /// Maps GIF, JPEG and BMP to the matching Open XML part types. Any other ImageType falls
        /// back to Gif, because that is the starting value and no case overwrites it.
        /// </summary>
        public static ImagePartType GetImagePartType(ImageType imageType)
        {
            ImagePartType imagePartType = ImagePartType.Gif;

            switch (imageType)
            {
                case ImageType.GIF:
                    imagePartType = ImagePartType.Gif;
                    break;
                case ImageType.JPEG:
                    imagePartType = ImagePartType.Jpeg;
                    break;
                case ImageType.BMP:
                    imagePartType = ImagePartType.Bmp;
                    break;
            }

            return imagePartType;
        }
        /// <summary>
        /// Inverse-style mapping from an Open XML part type to a System.Drawing format. Part types
        /// other than Gif, Jpeg and Bmp fall back to ImageFormat.Gif.
        /// </summary>
        public static ImageFormat GetImageFormat(ImagePartType imagePartType)
        {
            ImageFormat imageFormat = ImageFormat.Gif;
            switch (imagePartType)
            {
                case ImagePartType.Gif:
                    imageFormat = ImageFormat.Gif;
                    break;
                case ImagePartType.Jpeg:
                    imageFormat = ImageFormat.Jpeg;
                    break;
                case ImagePartType.Bmp:
                    imageFormat = ImageFormat.Bmp;
                    break;
            }
            return imageFormat;
        }
        /// <summary>
        /// Unlike GetImagePartType, BMP maps to ImageFormat.Png here. A BMP source encoded with
        /// this format is therefore written as PNG, while unmatched types fall back to Gif.
        /// </summary>
        public static ImageFormat GetImageFormatFromImageType(ImageType imageType)
        {
            ImageFormat imageFormat = ImageFormat.Gif;
            switch (imageType)
            {
                case ImageType.GIF:
                    imageFormat = ImageFormat.Gif;
                    break;
                case ImageType.JPEG:
                    imageFormat = ImageFormat.Jpeg;
                    break;
                case ImageType.BMP:
                    imageFormat = ImageFormat.Png;
                    break;
            }
            return imageFormat;
        }

        /// <summary>
        /// Follows GetImageFormatFromImageType, so BMP yields "Image/png". Unmatched types return
        /// an empty string rather than a default MIME type.
        /// </summary>
        public static string GetContentType(ImageType imageType)
        {
            string contentType = string.Empty;
            switch (imageType)
            {
                case ImageType.GIF:
                    contentType = "Image/gif";
                    break;
                case ImageType.JPEG:
                    contentType = "Image/jpeg";
                    break;
                case ImageType.BMP:
                    contentType = "Image/png";
                    break;
            }
            return contentType;

        }
    }
}
