/*
 * Represents a keyword element: a KeywordType together with a map from each Run to a bool state.
 * It has content only when the map has at least one entry. The dictionary reference is stored as
 * given, so later changes made by the caller are visible here, and a null map makes HasContent
 * throw.
 */
using System.Collections.Generic;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class Keyword :  Element
    {
        public Keyword(KeywordType type, IDictionary<Run, bool> itemsToStates)
        {
            _itemsToStates = itemsToStates;
            _keywordType = type;
        }

        public override bool HasContent()
        {
            return _itemsToStates.Count > 0;
        }

        public override ElementType Type
        {
            get { return ElementType.Keyword; }
        }

        private readonly IDictionary<Run, bool> _itemsToStates;

        public IDictionary<Run, bool> ItemsToStates
        {
            get { return _itemsToStates; }
        }

        private readonly KeywordType _keywordType;

        public KeywordType KeywordType
        {
            get { return _keywordType; }
        } 
    }
}
