using System.Collections.Generic;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public static class DocumentUtils
    {
        /// <summary>
        /// A table counts as hidden only when no cell has DetectedUnhiddenPar set and every table
        /// nested in a cell is also hidden, checked recursively. Null cells are skipped, and a
        /// table with no rows counts as hidden.
        /// </summary>
        public static bool IsTableHidden(Table table)
        {
            foreach (Row row in table.Rows)
            {
                foreach (Cell cell in row.Cells)
                {
                    if (cell != null && cell.DetectedUnhiddenPar)
                    {
                        return false;
                    }

                    if (cell != null && cell.Elements != null && cell.Elements.Count > 0)
                    {
                        foreach (Element element in cell.Elements)
                        {
                            if (element is Table && !IsTableHidden((Table)element))
                                return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The same test as IsTableHidden, applied to one row; a row with no cells counts as
        /// hidden.
        /// </summary>
        public static bool IsTableRowHidden(Row rows)
        {
            foreach (Cell cell in rows.Cells)
            {
                if (cell != null)
                {
                    if (cell.DetectedUnhiddenPar)
                    {
                        return false;
                    }

                    if (cell.Elements != null && cell.Elements.Count > 0)
                    {
                        foreach (Element element in cell.Elements)
                        {
                            if (element is Table && !IsTableHidden((Table)element))
                                return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Appends a blank paragraph marked IsBlankMandatory when the cell is empty, or when its
        /// last element is not a paragraph, is a hidden paragraph or is a paragraph without
        /// content. cell.Elements must not be null.
        /// </summary>
        public static void ValidateTableCell(Cell cell)
        {
            if (cell.Elements.Count == 0 || 
                !(cell.Elements[cell.Elements.Count - 1] is Paragraph) || 
                (cell.Elements[cell.Elements.Count-1] is Paragraph && ((Paragraph)cell.Elements[cell.Elements.Count - 1]).ParaDef != null && ((Paragraph)cell.Elements[cell.Elements.Count - 1]).ParaDef.Hidden ||
                (cell.Elements[cell.Elements.Count-1] is Paragraph && !(cell.Elements[cell.Elements.Count-1].HasContent()))))
            {
                Paragraph emptyParagraph = new Paragraph();
                emptyParagraph.ParaDef = ParagraphDefinition.Default;
                emptyParagraph.ParaDef.IsBlankMandatory = true;
                cell.Elements.Add(emptyParagraph);
            }
        }

        /// <summary>
        /// True when any run directly inside the paragraph carries an image; a null paragraph gives
        /// false.
        /// </summary>
        public static bool DoesParagraphContainImage(Paragraph paragraph)
        {
            if (paragraph == null) return false;
            foreach (Element element in paragraph.Elements)
            {
                if (element is Run && ((element as Run).Image != null))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A cell with RowSpan or ColumnSpan above 1 is taken as the bottom-right corner of its
        /// merged block. Example: the cell at row 3, column 2 with RowSpan 2 and ColumnSpan 3
        /// covers rows 2-3 and columns 0-2. Every cell in that block must exist, and the start
        /// indices must not fall below zero.
        /// </summary>
        public static void ProcessCellsMerging(Table table)
        {
            for (int i = 0; i < table.RowsCount; i++)
            {
                for (int j = 0; j < table.ColumnsCount; j++)
                {
                    Cell cell = table[i][j];

                    if (cell != null)
                    {
                        if (cell.RowSpan > 1 || cell.ColumnSpan > 1)
                        {
                            int startx = i;
                            if (cell.RowSpan > 1)
                                startx = i - (cell.RowSpan - 1);

                            int starty = j;
                            if (cell.ColumnSpan > 1)
                                starty = j - (cell.ColumnSpan - 1);

                            // The spanning cell's content moves to the block's top-left cell, and
                            // that cell's former content moves to the spanning cell.
                            List<Element> bufList = table[startx][starty].Elements;
                            table[startx][starty].Elements = cell.Elements;
                            cell.Elements = bufList;

                            if (cell.RowSpan > 1)
                            {
                                // In each column of the block, the top cell gets "restart" and the
                                // cells below it get "continue".
                                for (int colNum = starty; colNum <= j; colNum++)
                                {
                                    bool restart = false;
                                    for (int rowNum = startx; rowNum <= i; rowNum++)
                                    {
                                        if (!restart)
                                        {
                                            table[rowNum][colNum].VMerge = "restart";
                                            restart = true;
                                        }
                                        else
                                            table[rowNum][colNum].VMerge = "continue";
                                    }
                                }
                            }

                            if (cell.ColumnSpan > 1)
                            {
                                // In each row of the block, the leftmost cell gets the full column
                                // span and the others get -1.
                                for (int rowNum = startx; rowNum <= i; rowNum++)
                                {
                                    for (int colNum = starty; colNum <= j; colNum++)
                                    {
                                        if (colNum == starty)
                                        {
                                            table[rowNum][colNum].GridSpan = cell.ColumnSpan;
                                        }
                                        else
                                            table[rowNum][colNum].GridSpan = -1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
