/*
 * Stores the cells of one table row as a list that grows on demand, where each slot may hold null
 * until someone reads it. The constructor reserves one null slot per column, and the indexer
 * extends the list when asked for a position past the end. HasContent reports true as soon as any
 * non-null cell reports content.
 */
using System.Collections.Generic;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class Row : Element
    {
        private readonly List<Cell> _cells;

        /// <summary>
        /// Only slots are reserved here; Cell objects are created lazily by the indexer getter.
        /// </summary>
        public Row(int columns)
        {
            _cells = new List<Cell>(columns);
            for (var i = 0; i < columns; i++)
            {
                _cells.Add(null);
            }
        }

        public override ElementType Type
        {
            get { return ElementType.Row; }
        }

        /// <summary>
        /// Returns false for a row with no slots, and also when every slot is null or holds an
        /// empty cell.
        /// </summary>
        public override bool HasContent()
        {
            if (_cells.Count == 0)
            {
                return false;
            }

            foreach (var cell in _cells)
            {
                if (cell != null && cell.HasContent())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reading never returns null: an empty slot gets a new Cell. With 2 slots and i = 4, pad
        /// is 3, the list grows to 5, slot 4 gets a Cell and slots 2 and 3 stay null. A negative i
        /// passes the first test and fails in List access.
        /// </summary>
        public Cell this[int i]
        {
            get
            {
                if (i < _cells.Count)
                {
                    if (_cells[i] == null)
                    {
                        _cells[i] = new Cell();
                    }
                    return _cells[i];
                }
                else
                {
                    var pad = i - _cells.Count + 1;
                    for (var j = 0; j < pad; j++)
                    {
                        _cells.Add(null);
                    }
                    _cells[i] = new Cell();
                    return _cells[i];
                }
            }
            // Pads the same way as the getter but stores the given value as is, so a null can be
            // written back into a slot.
            set
            {
                if (i < _cells.Count)
                {
                    _cells[i] = value;
                }
                else
                {
                    var pad = i - _cells.Count + 1;
                    for (var j = 0; j < pad; j++)
                    {
                        _cells.Add(null);
                    }
                    _cells[i] = value;
                }
            }
        }

        public int CellsCount
        {
            get { return _cells.Count; }
        }

        /// <summary>
        /// Exposes the live list, including null slots that the indexer has never read.
        /// </summary>
        public IEnumerable<Cell> Cells
        {
            get { return _cells; }
        }
    }
}
