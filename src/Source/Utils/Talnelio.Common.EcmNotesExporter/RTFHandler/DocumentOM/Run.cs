/*
 * Represents a run of text in one font, with an optional attached image and a line-feed flag. It
 * reports content when it has text or an image.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class Run : Element
    {
        private Font _font;
        private string _text;
        private Image _image;
        private bool _hasLineFeed;

        public Run (Font font, string text)
        {
            _font = font;
            _text = text;
        }

        public override ElementType Type
        {
            get { return ElementType.Run; }
        }

        public Font Font
        {
            get { return _font; }
            set { _font = value; }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        /// <summary>
        /// Text is dereferenced here, so it must not be null; a run with empty text still counts as
        /// content when an image is attached.
        /// </summary>
        public override bool HasContent()
        {
            return _text.Length > 0 || _image != null;
        }

        public Image Image
        {
            get { return _image; }
            set { _image = value; }
        }

        public bool HasLineFeed
        {
            get { return _hasLineFeed; }
            set { _hasLineFeed = value; }
        }
    }
}
