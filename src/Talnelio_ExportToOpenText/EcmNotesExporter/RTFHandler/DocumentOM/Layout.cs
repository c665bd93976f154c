/*
 * Represents a positioned box with integer Top, Left, Width and Height, background and border
 * colours that start Transparent, and a list of child elements. It overrides neither Type nor
 * HasContent, so it reports ElementType.Element and always has content.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class Layout : Element
    {

        public Layout()
        {
            Elements = new List<Element>();
            BackgroundColor = Color.Transparent;
            BorderColor = Color.Transparent;
        }
        public int Top { get; set; }

        public int Left { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public Color BackgroundColor { get; set; }

        public Color BorderColor { get; set; }

        public List<Element> Elements { get; set; }

        /// <summary>
        /// Elements has a public setter, so this throws if a caller has replaced the list with
        /// null.
        /// </summary>
        public void AddElement(Element element)
        {
            Elements.Add(element);
        }
    }
}
