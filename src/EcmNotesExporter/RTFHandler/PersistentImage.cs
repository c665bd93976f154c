/*
 * Collects the bytes and metadata of one image while it arrives in pieces, and works out when
 * every piece is present. It can then write the bytes to a temporary folder. Reset clears the
 * per-image state so that one instance can be used for the next image.
 */
using System;
using System.IO;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public class PersistentImage
    {
        private ImageType _imageType;
        /// <summary>
        /// Both GetFileName overloads read this value and then add one to it. Reset does not clear
        /// it, so file names stay distinct for the whole life of the instance.
        /// </summary>
        private int _imageIndex;
        public UInt32 HBitmapContext;
        /// <summary>
        /// Obtained once in the constructor. Every file name this class builds sits under this
        /// folder.
        /// </summary>
        readonly string _tmpImageStoreDir;
        public Byte[] ImageBinary;

        public PersistentImage()
        {
            _imageIndex = 0;
            SegmentReceived = 0;
            SegmentCount = 0;
            BytesRead = 0;
            HasEmbeddedObject = false;
            IsOLEAttachment = false;
            ColorTableProcessed = false;
            PatternTableProcessed = false;
            IsSharedImage = false;
            ImageHasError = false;
            HBitmapContext = 0;

            _tmpImageStoreDir = NotesTempStoreManager.GetFreeTmpStore();
        }

        public ImageType ImageType
        {
            get { return _imageType; }
            set { _imageType = value; }
        }
        
        public uint Width { get; set; }
        public uint Height { get; set; }
        public uint VisualWidth { get; set; }
        public uint VisualHeight { get; set; }
        public Int32 BytesRead { get; set; }
        public UInt32 SegmentCount { get; set; }
        public int SegmentReceived { get; set; }
        public Boolean ColorTableProcessed { get; set; }
        public Boolean PatternTableProcessed { get; set; }
        public bool HasEmbeddedObject { get; set; }
        public string EmbeddedObjectInternalName { get; set; }
        public string EmbeddedObjectProgId { get; set; }
        public string EmbeddedObjectDisplayName { get; set; }
        public bool IsOLEAttachment { get; set; }
        public bool IsSharedImage { get; set; }
        public bool ImageHasError { get; set; }


        /// <summary>
        /// GIF, JPEG and BMP each get a file extension, and any other type gets none. Example: with
        /// index 3 and JPEG, the name is "image3.jpeg" and the index becomes 4.
        /// </summary>
        private String GetFileName(ImageType imageType)
        {
            string imageSuffix = string.Empty;
            switch (imageType)
            {
                case ImageType.GIF:
                    imageSuffix = ".gif";
                    break;
                case ImageType.JPEG:
                    imageSuffix = ".jpeg";
                    break;
                case ImageType.BMP:
                    imageSuffix = ".bmp";
                    break;
            }

            return Path.Combine(_tmpImageStoreDir, string.Format("image{0}{1}", _imageIndex++, imageSuffix));
        }

        /// <summary>
        /// Shares the counter with the private overload, so the names from both never repeat, but
        /// this one never adds an extension.
        /// </summary>
        public string GetFileName()
        {
            return Path.Combine(_tmpImageStoreDir, string.Format("image{0}", _imageIndex++));
        }

        /// <summary>
        /// Only the first BytesRead bytes of ImageBinary are written, so the buffer may be longer
        /// than the data. File.Create replaces any file that already has this name.
        /// </summary>
        public string SaveFile()
        {
            string fileName = GetFileName(_imageType);

            using (FileStream fs = File.Create(fileName))
            {
                fs.Write(ImageBinary, 0, BytesRead);
            }
            return fileName;
        }

        /// <summary>
        /// An image is ready when all its segments have arrived and both tables have been
        /// processed. The BITMAPSEGMENT case adds one to SegmentReceived, so it must run exactly
        /// once per segment. Example: with SegmentCount 2 and both tables done, the first call
        /// gives false and the second gives true.
        /// </summary>
        public Boolean IsBitmapReady(CheckLocation checkLocation)
        {
            Boolean isReady = false;

            switch (checkLocation)
            {
                case CheckLocation.BITMAPSEGMENT:
                    if ((++SegmentReceived == SegmentCount)
                         && ColorTableProcessed
                         && PatternTableProcessed)
                    {
                        isReady = true;
                    }
                    break;
                case CheckLocation.COLORTABLE:
                    if (SegmentReceived == SegmentCount
                        && PatternTableProcessed)
                    {
                        isReady = true;
                    }
                    break;
                case CheckLocation.PATTERNTABLE:
                    if (SegmentReceived == SegmentCount
                        && ColorTableProcessed)
                    {
                        isReady = true;
                    }
                    break;
            }

            return isReady;
        }

        /// <summary>
        /// ImageType, Width, Height, HBitmapContext and the embedded-object names keep their values
        /// here.
        /// </summary>
        public void Reset()
        {
            BytesRead = 0;
            SegmentReceived = 0;
            SegmentCount = 0;
            VisualWidth = 0;
            VisualHeight = 0;
            ColorTableProcessed = false;
            PatternTableProcessed = false;
            HasEmbeddedObject = false;
            IsOLEAttachment = false;
            ImageBinary = null;
            IsSharedImage = false;
            ImageHasError = false;
        }

    }
}
