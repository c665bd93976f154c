/*
 * Models a table in the RTF document as a growable list of Row objects plus a large set of
 * presentation settings: colours, border widths and style, spacing, margins, alignment and
 * colour-table style. The constructor builds a rectangular grid of rows with null cell slots. The
 * row indexer appends empty rows when asked past the end, in the same way Row appends cell slots.
 * Rows may therefore have different lengths, and ColumnsCount reports the longest. Every setting
 * other than the rows is a plain field with a getter and setter, and is read back unchanged.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class Table : Element
    {
        public enum Alignment
        {
            None = 0,
            Left = 1,
            Right = 2,
            Center = 3
        }

        public enum VAlignment
        {
            None = 0,
            Top = 1,
            Bottom = 2,
            Center = 3
        }

        public enum BorderType
        {
            None = 0,
            Single = 1,
            Double = 2
        }

        /// <summary>
        /// Gives the integer form of BorderType.None (0) so that it can be compared directly with
        /// the int-typed BorderStyle property.
        /// </summary>
        public static class TableBorderStyle
        {
            public const int NONE = (int)BorderType.None;
        }

        public enum TableColorStyleType
        {
            None = 0,
            CDTABLE_LEFTTOP = 1,
            CDTABLE_TOP = 2,
            CDTABLE_LEFT = 3,
            CDTABLE_ALTERNATINGCOLS = 4,
            CDTABLE_ALTERNATINGROWS = 5,
            CDTABLE_RIGHTTOP = 6,
            CDTABLE_RIGHT = 7,
            CDTABLE_SOLID = 8
        }

        private Cell _currentCell;
        /// <summary>
        /// Starts transparent rather than Color.Empty, as does the border colour, while the two
        /// style colours keep default(Color), which is Color.Empty.
        /// </summary>
        private Color _backgroundColor = Color.Transparent;
        private bool _autoCellWidth;
        private Color _borderColor = Color.Transparent;
        private bool _borderEmboss;
        private bool _borderExtrude;
        private int _hSpacing;
        private int _vSpacing;
        private int _leftMargin;
        private int _minRowHeight;
        private bool _fitToWindow;
        private bool _fitToMargin;
        private string _name;
        private Alignment _tableAlignment;
        private Color _styleColor1;
        private Color _styleColor2;
        private int _borderWidthTop;
        private int _borderWidthLeft;
        private int _borderWidthButtom;
        private int _borderWidthRight;
        private int _borderStyle;
        private TableColorStyleType _tableColorStyle;
        /// <summary>
        /// A free-form string with no checks; it stays null until assigned.
        /// </summary>
        private string _tableLayoutType; 
        private bool _hasPreTableBeginCD;

        /// <summary>
        /// Each row gets the same number of null cell slots, so a new table is rectangular until
        /// rows are padded or replaced.
        /// </summary>
        public Table(int rows, int columns)
        {
            _rows = new List<Row>(rows);
            for (var i = 0; i < rows; i++)
            {
                _rows.Add(new Row(columns));
            }
        }

        public override ElementType Type
        {
            get { return ElementType.Table; }
        }

        /// <summary>
        /// Reading past the end appends rows of zero cells. With 3 rows and i = 5, pad is 3,
        /// RowsCount becomes 6 and the new row at 5 is returned. Unlike Row, an existing slot is
        /// returned as stored, so a null set through the setter comes back as null.
        /// </summary>
        public Row this[int i]
        {
            get
            {
                if (i < _rows.Count)
                {
                    return _rows[i];
                }
                var pad = i - _rows.Count + 1;
                for (var j = 0; j < pad; j++)
                {
                    _rows.Add(new Row(0));
                }
                return _rows[i];
            }
            // Pads with empty rows just like the getter, then stores the value as is, which may be
            // null.
            set
            {
                if (i < _rows.Count)
                {
                    _rows[i] = value;
                }
                else
                {
                    var pad = i - _rows.Count + 1;
                    for (var j = 0; j < pad; j++)
                    {
                        _rows.Add(new Row(0));
                    }
                    _rows[i] = value;
                }
            }
        }

        public int RowsCount
        {
            get { return _rows.Count; }
        }

        /// <summary>
        /// Rows can have different lengths, so this takes the longest: rows with 2, 4 and 3 cells
        /// give 4, and a table with no rows gives 0.
        /// </summary>
        public int ColumnsCount
        {
            get
            {
                var c = 0;

                foreach (var row in _rows)
                {
                    c = System.Math.Max(c, row.CellsCount);
                }
                return c;
            }
        }


        public bool AutoCellWidth
        {
            get { return _autoCellWidth; }
            set { _autoCellWidth = value; }
        }

        /// <summary>
        /// Assigned only in the constructor; the indexer and callers of Rows grow it in place.
        /// </summary>
        private List<Row> _rows;

        /// <summary>
        /// Returns the live list, so adding or removing rows through it changes RowsCount and
        /// ColumnsCount at once.
        /// </summary>
        public List<Row> Rows
        {
            get { return _rows; }
        }

        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set { _backgroundColor = value; }
        }

        public Color BorderColor
        {
            get { return _borderColor; }
            set { _borderColor = value; }
        }

        public bool BorderEmboss
        {
            get { return _borderEmboss; }
            set { _borderEmboss = value; }
        }

        public bool BorderExtrude
        {
            get { return _borderExtrude; }
            set { _borderExtrude = value; }
        }

        public int HSpacing
        {
            get { return _hSpacing; }
            set { _hSpacing = value; }
        }

        public int LeftMargin
        {
            get { return _leftMargin; }
            set { _leftMargin = value; }
        }

        public int MinRowHeight
        {
            get { return _minRowHeight; }
            set { _minRowHeight = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Alignment TableAlignment
        {
            get { return _tableAlignment; }
            set { _tableAlignment = value; }
        }

        public int VSpacing
        {
            get { return _vSpacing; }
            set { _vSpacing = value; }
        }

        /// <summary>
        /// Only stored here; creating or reading cells through the indexers does not update it.
        /// </summary>
        public Cell CurrentCell
        {
            get { return _currentCell; }
            set { _currentCell = value; }
        }

        /// <summary>
        /// This is required for colored table
        /// </summary>
        public Color StyleColor1
        {
            get { return _styleColor1; }
            set { _styleColor1 = value; }
        }

        /// <summary>
        /// This is required for colored table
        /// </summary>
        public Color StyleColor2
        {
            get { return _styleColor2; }
            set { _styleColor2 = value; }
        }

        /// <summary>
        /// This specifies whether the table should fit to the margin.
        /// </summary>
        public bool FitToMargin
        {
            get { return _fitToMargin; }
            set { _fitToMargin = value; }
        }

        /// <summary>
        /// This specifies whether the table should fit to the window width.
        /// </summary>
        public bool FitToWindow
        {
            get { return _fitToWindow; }
            set { _fitToWindow = value; }
        }

        /// <summary>
        /// This is required for colored table
        /// </summary>
        public int BorderWidthTop
        {
            get { return _borderWidthTop; }
            set { _borderWidthTop = value; }
        }

        /// <summary>
        /// This is required for colored table
        /// </summary>
        public int BorderWidthLeft
        {
            get { return _borderWidthLeft; }
            set { _borderWidthLeft = value; }
        }

        /// <summary>
        /// This is required for colored table
        /// </summary>
        public int BorderWidthButtom
        {
            get { return _borderWidthButtom; }
            set { _borderWidthButtom = value; }
        }

        /// <summary>
        /// This is required for colored table
        /// </summary>
        public int BorderWidthRight
        {
            get { return _borderWidthRight; }
            set { _borderWidthRight = value; }
        }

        /// <summary>
        /// This is required for colored table
        /// </summary>
        public int BorderStyle
        {
            // Plain integer rather than BorderType; TableBorderStyle.NONE gives the value to
            // compare against for no border.
            get { return _borderStyle; }
            set { _borderStyle = value; }
        }

        /// <summary>
        /// This specifies style of the table if this is a color table
        /// </summary>
        public TableColorStyleType TableColorStyle
        {
            get { return _tableColorStyle; }
            set { _tableColorStyle = value; }
        }

        /// <summary>
        /// This specifies type of the table whether it is columns or rows
        /// </summary>
        public string TableLayoutType
        {
            get { return _tableLayoutType; }
            set { _tableLayoutType = value; }
        }

        /// <summary>
        /// A plain flag, false until a caller sets it.
        /// </summary>
        public bool HasPreTableBeginCD
        {
            get { return _hasPreTableBeginCD; }
            set { _hasPreTableBeginCD = value; }
        }
    }
}
