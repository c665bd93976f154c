/*
 * Holds the formatting of one paragraph in the RTF document model: justification, line spacing,
 * spacing before and after, left, right and first-line margins, list style and a set of flags. The
 * constructor fixes the identifier and the layout values, while the numbering symbol and the
 * boolean flags keep their defaults until a caller sets them through the properties. Margin and
 * NumberingSymbol are mutable nested classes that instances refer to, and Default builds a fresh
 * instance with left justification and zero margins.
 */
using System.Drawing;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class ParagraphDefinition : Element
    {

        /// <summary>
        /// Has no setter, so the identifier chosen at construction stays fixed for the life of the
        /// object.
        /// </summary>
        private int _id;
        private Justification _justification;
        private double _lineSpacing;
        private ListMode _listMode;
        private Margin _marginFirst;
        private Margin _marginLeft;
        private int _marginOffset;
        private Margin _marginRight;
        private double _parAfter;
        private double _parBefore;
        private bool _hidden;
        private NumberingSymbol _parNumberingSymbol;
        private bool _isBlankMandatory;
        private bool _keepWithNext;
        private bool _isPadDefInsideTableCell;
        private bool _hideIfFlag;

        /// <summary>
        /// Hidden, the numbering symbol and the flags are not parameters, so they start as false or
        /// null and must be set afterwards if needed.
        /// </summary>
        public ParagraphDefinition(int id, Justification justification, double lineSpacing, double parBefore, double parAfter,
            Margin marginLeft, Margin marginRight, Margin marginFirst, int marginOffset, ListMode listMode)
        {
            _id = id;
            _justification = justification;
            _lineSpacing = lineSpacing;
            _parBefore = parBefore;
            _parAfter = parAfter;
            _marginLeft = marginLeft;
            _marginRight = marginRight;
            _marginFirst = marginFirst;
            _marginOffset = marginOffset;
            _listMode = listMode;
        }

        public override ElementType Type
        {
            get { return ElementType.ParagraphDefinition; }
        }

        /// <summary>
        /// Each read builds a new object, so a caller that changes the returned definition or its
        /// margins does not affect later Default results.
        /// </summary>
        public static ParagraphDefinition Default
        {
            get
            {
                // Identifier 0, left justification, line spacing 1, one unit before and after,
                // three separate zero margins, offset 0 and no list.
                return new ParagraphDefinition(0,
                    Justification.Left, 1,
                    1, 1, Margin.Zero, Margin.Zero, Margin.Zero, 0, ListMode.None);
            }
        }

        public int Id
        {
            get { return _id; }
        }

        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }

        public Justification ParJustification
        {
            get { return _justification; }
            set { _justification = value; }
        }

        public double LineSpacing
        {
            get { return _lineSpacing; }
            set { _lineSpacing = value; }
        }

        public ListMode ParListMode
        {
            get { return _listMode; }
            set { _listMode = value; }
        }

        public Margin MarginFirst
        {
            get { return _marginFirst; }
            set { _marginFirst = value; }
        }

        public Margin MarginLeft
        {
            get { return _marginLeft; }
            set { _marginLeft = value; }
        }

        public int MarginOffset
        {
            get { return _marginOffset; }
            set { _marginOffset = value; }
        }

        public Margin MarginRight
        {
            get { return _marginRight; }
            set { _marginRight = value; }
        }

        public double ParAfter
        {
            get { return _parAfter; }
            set { _parAfter = value; }
        }

        public double ParBefore
        {
            get { return _parBefore; }
            set { _parBefore = value; }
        }

        /// <summary>
        /// Stays null unless assigned, because the constructor never sets it.
        /// </summary>
        public NumberingSymbol ParNumberingSymbol
        {
            get { return _parNumberingSymbol; }
            set { _parNumberingSymbol = value; }
        }

        public bool IsBlankMandatory
        {
            get { return _isBlankMandatory; }
            set { _isBlankMandatory = value; }
        }

        public bool KeepWithNext
        {
            get { return _keepWithNext; }
            set { _keepWithNext = value; }
        }

        public bool IsPadDefInsideTableCell
        {
            get { return _isPadDefInsideTableCell; }
            set { _isPadDefInsideTableCell = value; }
        }

        public bool HideIfFlag
        {
            get { return _hideIfFlag; }
            set { _hideIfFlag = value; }
        }

        #region Nested types: Justification, ListMode

        /// <summary>
        /// None is the first member and so has value 0, which makes default(Justification) None
        /// rather than Left.
        /// </summary>
        public enum Justification
        {
            None,
            Left,
            Right,
            Both,
            Center
        } ;

        /// <summary>
        /// None is pinned to 10, so the following members take 11 through 18 (Disc is 11,
        /// AlphaUpper is 18), and any code that stores or compares these as integers must use those
        /// values.
        /// </summary>
        public enum ListMode
        {
            None = 10,
            Disc,
            Circle,
            Square,
            Decimal,
            RomanLower,
            RomanUpper,
            AlphaLower,
            AlphaUpper
        }

        #endregion

        #region Nested type: Margin

        /// <summary>
        /// A mutable reference type: two definitions given the same Margin instance see each
        /// other's changes, which is why Zero hands out a new one each time.
        /// </summary>
        public class Margin
        {
            private int _offsetTwips;
            private int _percent;

            public Margin(int offsetTwips, int percent)
            {
                OffsetTwips = offsetTwips;
                Percent = percent;
            }

            public int OffsetTwips
            {
                get { return _offsetTwips; }
                set { _offsetTwips = value; }
            }

            public int Percent
            {
                get { return _percent; }
                set { _percent = value; }
            }

            public static Margin Zero
            {
                get { return new Margin(0, 0); }
            }
        }

        #endregion

        #region Nested type: NumberingSymbol

        /// <summary>
        /// Pairs a font size with a System.Drawing colour; both are set once by the constructor but
        /// stay writable through the properties.
        /// </summary>
        public class NumberingSymbol
        {
            #region Properties

            private int _fontSize;
            private Color _color;

            public int FontSize
            {
                get { return _fontSize; }
                set { _fontSize = value; }
            }

            public Color color
            {
                get { return _color; }
                set { _color = value; }
            }

            #endregion

            public NumberingSymbol(int fontSize, Color color)
            {
                _fontSize = fontSize;
                _color = color;
            }
        }

        #endregion
    }
}
