/*
 * Base of the document object model, where every node reports its kind through Type and whether it
 * carries content through HasContent. Both default here, to Element and true, unless a subclass
 * overrides them.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public abstract class Element
    {
        public enum ElementType
        {
            Element,
            Document,
            Paragraph,
            ParagraphDefinition,
            Table,
            Row,
            Cell,
            Font,
            Link,
            Run,
            Keyword,
            Layout,
            InfoPathField
        }

        public virtual ElementType Type
        {
            get { return ElementType.Element; }
        }

        public virtual bool HasContent()
        {
            return true;
        }
    }
}
