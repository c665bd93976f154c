using System.Collections.Generic;
using System.Drawing;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    /// <summary>
    /// A block of inline elements with an optional definition, border and attached layout object.
    /// </summary>
    public class Paragraph : Element
    {
        public Paragraph()
        {
            _elements = new List<Element>();
        }

        public override ElementType Type
        {
            get { return ElementType.Paragraph; }
        }

        /// <summary>
        /// True only when some child reports content; a paragraph with no children is empty.
        /// </summary>
        public override bool HasContent()
        {
            if (_elements.Count == 0)
            {
                return false;
            }

            foreach (Element e in _elements)
            {
                if (e.HasContent())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Document.StartHandlingParagraph copies the document's current definition into this
        /// field, so it may be null.
        /// </summary>
        private ParagraphDefinition _paraDef;

        public ParagraphDefinition ParaDef
        {
            get { return _paraDef; }
            set { _paraDef = value; }
        }

        private readonly List<Element> _elements;

        public List<Element> Elements
        {
            get { return _elements; }
        }

        public void AddElement(Element element)
        {
            _elements.Add(element);
        }
        // Border

        private BorderStyle _border;
        /// <summary>
        /// Null unless a border is assigned.
        /// </summary>
        public BorderStyle Border
        {
            get
            {
                return _border;
            }
            set
            {
                _border = value;
            }
        }
        /// <summary>
        /// Per-side border widths plus a color and an integer style type for a paragraph border.
        /// </summary>
        public class BorderStyle
        {
            private int _leftBorderWidth;
            private int _rightBorderWidth;
            private int _bottomBorderWidth;
            private int _topBorderWidth;
            private Color _borderColor;
            private int _styleType;
           
          
            public int BottomBorderWidth
            {
                get
                {
                    return _bottomBorderWidth;
                }
                set
                {
                    _bottomBorderWidth = value;
                }
            }

            public int LeftBorderWidth
            {
                get
                {
                    return _leftBorderWidth;
                }
                set
                {
                    _leftBorderWidth = value;
                }
            }

            public int RightBorderWidth
            {
                get
                {
                    return _rightBorderWidth;
                }
                set
                {
                    _rightBorderWidth = value;
                }
            }

            public int TopBorderWidth
            {
                get
                {
                    return _topBorderWidth;
                }
                set
                {
                    _topBorderWidth = value;
                }
            }

            public Color BorderColor
            {
                get
                {
                    return _borderColor;
                }
                set
                {
                    _borderColor = value;
                }
            }
            public int StyleType
            {
                get
                {
                    return _styleType;
                }
                set
                {
                    _styleType = value;
                }
            }
        }

        private bool _hasLayoutObject;
        /// <summary>
        /// Document.StartHandlingLayout sets this together with LayoutObject.
        /// Document.StartHandlingLayoutObjects sets only LayoutObject.
        /// </summary>
        public bool HasLayoutObject 
        {
            get
            {
                return _hasLayoutObject;
            }
            set
            {
                _hasLayoutObject = value;
            }
        }

        private Layout _layoutObject;
        public Layout LayoutObject
        {
            get
            {
                return _layoutObject;
            }
            set
            {
                _layoutObject = value;
            }
        }
    }
}
