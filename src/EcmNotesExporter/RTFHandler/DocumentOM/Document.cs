using System.Collections.Generic;
using System.Drawing;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    /// <summary>
    /// Root of the tree that is built while the source is read. _currentElements holds the open
    /// containers with the innermost on top. The other stacks track the open tables, paragraphs and
    /// layouts by kind. Elements with no open container go into _elements.
    /// </summary>
    public class Document : Element
    {
        private readonly Stack<Table> _tables;
        private readonly Stack<Paragraph> _paragraphs;
        private readonly Stack<Layout> _layouts;
        private readonly Stack<Element> _currentElements;

        private ParagraphDefinition _currentParagraphDefinition;
        private Font _currentFont;

        private readonly List<Element> _elements;

        /// <summary>
        /// Both maps are keyed by id; adding an existing id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<int, ParagraphDefinition> _paragraphDefinitions = new Dictionary<int, ParagraphDefinition>();
        private readonly Dictionary<int, FontFace> _fontFaces = new Dictionary<int, FontFace>();

        private Color _backgroundColor;

        public Document()
        {
            _tables = new Stack<Table>();
            _paragraphs = new Stack<Paragraph>();
            _layouts = new Stack<Layout>();
            _currentElements = new Stack<Element>();
            _elements = new List<Element>();
        }

        public override ElementType Type
        {
            get { return ElementType.Document; }
        }

        public ParagraphDefinition CurrentParagraphDefinition
        {
            get { return _currentParagraphDefinition; }
            set { _currentParagraphDefinition = value; }
        }

        public Font CurrentFont
        {
            get { return _currentFont; }
            set { _currentFont = value; }
        }

        /// <summary>
        /// Null when nothing is open, as are CurrentTable, CurrentParagraph and CurrentLayout, so
        /// callers must check before use.
        /// </summary>
        public Element CurrentElement
        {
            get
            {
                if (_currentElements.Count == 0)
                {
                    return null;
                }
                return _currentElements.Peek();
            }
        }

        public Table CurrentTable
        {
            get
            {
                if (_tables.Count == 0)
                {
                    return null;
                }
                return _tables.Peek();
            }
        }

        public Paragraph CurrentParagraph
        {
            get
            {
                if (_paragraphs.Count == 0)
                {
                    return null;
                }
                else
                {
                    return _paragraphs.Peek();
                }
            }
        }
        public Layout CurrentLayout
        {
            get
            {
                if (_layouts.Count == 0)
                {
                    return null;
                }
                else
                {
                    return _layouts.Peek();
                }
            }
        }

        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set { _backgroundColor = value; }
        }

        /// <summary>
        /// Paragraphs never nest: an open paragraph is closed before the new one is placed. The new
        /// paragraph goes into the enclosing Cell or Layout, or into the top-level list when
        /// nothing is open.
        /// </summary>
        public void StartHandlingParagraph(Paragraph par)
        {
            if (CurrentElement is Paragraph)
            {
                _currentElements.Pop();
                _paragraphs.Pop();
            }
            if (_currentElements.Count > 0)
            {
                if (CurrentElement is Cell)
                {
                    ((Cell)CurrentElement).AddElement(par);
                }
                else if (CurrentElement is Layout)
                {
                    ((Layout)CurrentElement).AddElement(par);
                }
            }
            else
            {
                _elements.Add(par);
            }
            // The paragraph takes the current definition, which is null until one is set. While it
            // stays open, SetParagraphDefinition also updates it.
            par.ParaDef = _currentParagraphDefinition;
            _currentElements.Push(par);
            _paragraphs.Push(par);
        }

        /// <summary>
        /// Closes an open paragraph and any previous cell so the new cell sits directly above its
        /// table. The cell is only made current here and is not stored in the table.
        /// </summary>
        public void StartHandlingCell(Cell cell)
        {
            if (CurrentElement is Paragraph)
            {
                _currentElements.Pop();
                _paragraphs.Pop();
            }
            if (CurrentElement is Cell)
            {
                _currentElements.Pop();
            }
            _currentElements.Push(cell);
        }

        /// <summary>
        /// Creates tables, rows and cell if necessary.
        /// </summary>
        /// <param name="table"></param>
        public void StartHandlingTable(Table table)
        {
            if (CurrentElement is Paragraph)
            {
                _currentElements.Pop();
                _paragraphs.Pop();
            }
            // A table started directly inside a table gets a default cell first, so the inner
            // table lands in a cell.
            if (CurrentElement is Table)
            {
                CreateDefaultCell();
            }
            if (_currentElements.Count > 0)
            {
                // A nested table goes into the enclosing cell; with nothing open it becomes a
                // top-level element.
                if(CurrentElement is Cell)
                {
                    ((Cell)CurrentElement).AddElement(table);
                }
            }
            else
            {
                _elements.Add(table);
            }
            _currentElements.Push(table);
            _tables.Push(table);
        }
       
        /// <summary>
        /// Builds a placeholder cell with one paragraph, stores it at [0][0] of the current table,
        /// and makes it the current cell.
        /// </summary>
        private void CreateDefaultCell()
        {
            Cell cell = new Cell();
            cell.GridSpan = 0;
            cell.VAlignment = Table.VAlignment.None;
            cell.Background = Color.Transparent;
            cell.ColumnSpan = 0;
            cell.RowSpan = 0;
            cell.LeftMargin = CurrentTable.LeftMargin;
            cell.RightMargin = CurrentTable.LeftMargin;
            cell.InvisibleV = false;
            cell.InvisibleH = false;
            cell.Width = cell.RightMargin - cell.LeftMargin;
            cell.VAlignment = Table.VAlignment.Top;
            Paragraph p = new Paragraph();
            p.ParaDef = ParagraphDefinition.Default;
            p.ParaDef.IsBlankMandatory = true;
            cell.Elements.Add(p);
            CurrentTable[0][0] = cell;
            CurrentTable.CurrentCell = cell;
            // Called while the table is current, so the cell is pushed above the table and the
            // table stays open beneath it.
            this.StartHandlingCell(cell);
        }

        /// <summary>
        /// Unwinds in a fixed order: paragraph, then cell, then table, at most one of each. Any
        /// deeper nesting above the table is left open.
        /// </summary>
        public void EndHandlingTable()
        {
            if (CurrentElement is Paragraph)
            {
                _currentElements.Pop();
            }
            if (CurrentElement is Cell)
            {
                _currentElements.Pop();
            }

            if (CurrentElement is Table)
            {
                _currentElements.Pop();
                _tables.Pop();
            }
        }

        /// <summary>
        /// A layout opens only inside an open paragraph. Otherwise nothing is pushed and the
        /// paragraph flags are not touched.
        /// </summary>
        public void StartHandlingLayout(Layout layout)
        {
            if (CurrentElement is Paragraph) //a created field is a layout object and there is no need for the additional layout
            {
                CurrentParagraph.HasLayoutObject = true;
                CurrentParagraph.LayoutObject = layout;
                _currentElements.Push(layout);
                _layouts.Push(layout);
            }
        }
        /// <summary>
        /// Replaces only the paragraph's LayoutObject; neither HasLayoutObject nor any stack is
        /// changed. Does nothing when no paragraph is open.
        /// </summary>
        public void StartHandlingLayoutObjects(Layout layoutObject)
        {
            if (CurrentParagraph != null)
            {
                CurrentParagraph.LayoutObject = layoutObject;
            }
        }
        /// <summary>
        /// Must follow a StartHandlingLayout that pushed a layout, because _layouts.Pop throws on
        /// an empty stack.
        /// </summary>
        public void EndHandlingLayout()
        {
            if (CurrentElement is Paragraph)
            {
                _currentElements.Pop();
            }
            if (CurrentElement is Layout)
            {
                _currentElements.Pop();
            }
            _layouts.Pop();
        }
        public void AddParagraphDefinition(ParagraphDefinition parDef)
        {
            _paragraphDefinitions[parDef.Id] = parDef;
        }

        internal void SetParagraphDefinition(ParagraphDefinition pd)
        {
            _currentParagraphDefinition = pd;
            if (CurrentParagraph != null)
            {
                CurrentParagraph.ParaDef = pd;
            }
        }

        /// <summary>
        /// A registered id wins. An unregistered id 0 falls back to ParagraphDefinition.Default,
        /// and any other unknown id returns null.
        /// </summary>
        internal ParagraphDefinition GetParagraphDefinition(ushort p)
        {
            ParagraphDefinition pd;
            if (_paragraphDefinitions.TryGetValue(p, out pd))
            {
                return pd;
            }
            if (p == 0)
            {
                return ParagraphDefinition.Default;
            }

            return null;
        }

        /// <summary>
        /// Yields in Dictionary enumeration order, which is not guaranteed to be the order of
        /// registration.
        /// </summary>
        public IEnumerable<ParagraphDefinition> ParagraphDefinitions
        {
            get
            {
                foreach (KeyValuePair<int, ParagraphDefinition> kvp in _paragraphDefinitions)
                {
                    yield return kvp.Value;
                }
            }
        }

        public IEnumerable<Element> Elements
        {
            get { return _elements; }
        }

        public bool HasAttachment { get; set; }


        public bool ContainsFontFace(int fontId)
        {
            return _fontFaces.ContainsKey(fontId);
        }

        public void AddFontFace(FontFace ff)
        {
            _fontFaces[ff.Id] = ff;
        }

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        internal FontFace GetFontFace(int p)
        {
            FontFace ff;
            _fontFaces.TryGetValue(p, out ff);
            return ff;
        }
    }
}
