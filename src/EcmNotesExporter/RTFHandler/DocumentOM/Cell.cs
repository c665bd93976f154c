using System.Collections.Generic;
using System.Drawing;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    /// <summary>
    /// A table cell in the document tree. It holds its own child elements and its layout values:
    /// widths, margins, spans, borders, merge and visibility flags.
    /// </summary>
    public class Cell : Element 
    {
        private int _fractionalWidth;
        private int _width;
        private int _leftMargin;
        private int _rightMargin;
        private int _columnSpan;
        private int _rowSpan;
        private int _leftBorderWidth;
        private int _rightBorderWidth;
        private int _bottomBorderWidth;
        private int _topBorderWidth;
        private string _vMerge;
        private string _hMerge;
        private bool _invisibleV; // Invisible in vertical axis
        private bool _invisibleH; // Invisible in horizontal axis
        private int _gridSpan = 0;
        private bool _detectedUnhiddenPar = false;
        /// <summary>
        /// Starts as Transparent rather than default(Color), so an unset background is not
        /// Color.Empty.
        /// </summary>
        private Color _background = Color.Transparent;
        private Table.VAlignment _vAlignment;
        private List<Element> _elements;

        public Cell()
        {
            // Created here so AddElement and HasContent can use the list at once. The Elements
            // setter can still swap in another list, and assigning null there makes both throw.
            _elements = new List<Element>();
        }

        /// <summary>
        /// A cell has content only if at least one child reports content. A cell that is empty, or
        /// holds only empty paragraphs, returns false. A child type that does not override
        /// HasContent always counts as content.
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

        public int ColumnSpan
        {
            get
            {
                return _columnSpan;
            }
            set
            {
                _columnSpan = value;
            }
        }
        public int RowSpan
        {
            get
            {
                return _rowSpan;
            }
            set
            {
                _rowSpan = value;
            }
        }
        public int FractionalWidth
        {
            get
            {
                return _fractionalWidth;
            }
            set
            {
                _fractionalWidth = value;
            }
        }
        public int Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
            }
        }
             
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

        public int LeftMargin
        {
            get
            {
                return _leftMargin;
            }
            set
            {
                _leftMargin = value;
            }
        }
        public int RightMargin
        {
            get
            {
                return _rightMargin;
            }
            set
            {
                _rightMargin = value;
            }
        }
        public Table.VAlignment VAlignment
        {
            get
            {
                return _vAlignment;
            }
            set
            {
                _vAlignment = value;
            }
        }
        public Color Background
        {
            get
            {
                return _background;
            }
            set
            {
                _background = value;
            }
        }
        public string VMerge
        {
            get
            {
                return _vMerge;
            }
            set
            {
                _vMerge = value;
            }
        }
        public string HMerge
        {
            get
            {
                return _hMerge;
            }
            set
            {
                _hMerge = value;
            }
        }
        public bool InvisibleV
        {
            get
            {
                return _invisibleV;
            }
            set
            {
                _invisibleV = value;
            }
        }
        public bool InvisibleH
        {
            get
            {
                return _invisibleH;
            }
            set
            {
                _invisibleH = value;
            }
        }

        public int GridSpan
        {
            get
            {
                return _gridSpan;
            }
            set
            {
                _gridSpan = value;
            }
        }
        public bool DetectedUnhiddenPar
        {
            get
            {
                return _detectedUnhiddenPar;
            }
            set
            {
                _detectedUnhiddenPar = value;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. Adding to it directly, as Document.CreateDefaultCell
        /// does, has the same effect as AddElement.
        /// </summary>
        public List<Element> Elements
        {
            get
            {
                return _elements;
            }
            set
            {
                _elements = value;
            }
        }
        /// <summary>
        /// Appends at the end, so children keep the order they were added in. The same element
        /// added twice appears twice.
        /// </summary>
        public void AddElement(Element element)
        {
            _elements.Add(element);
        }

    }
}
