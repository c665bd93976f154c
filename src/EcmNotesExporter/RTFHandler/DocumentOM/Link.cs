/*
 * Represents a hyperlink node in the document tree, holding a target URL, optional display text
 * and a list of child elements that make up the link's visible body. The link counts as having
 * content only when at least one child reports content. The static GetValidUri helper normalises a
 * raw link string before use. It returns either a URL that NetworkValidation accepts or an empty
 * string.
 */
using System.Collections.Generic;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class Link : Element
    {
        public Link(string url)
        {
            this._url = url;
            _elements = new List<Element>();
        }
        private string _text;
        private string _url;
        private readonly List<Element> _elements;

        /// <summary>
        /// Returns false both when there are no children and when every child reports no content;
        /// it stops at the first child that has content.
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

        public override ElementType Type
        {
            get { return ElementType.Link; }
        }

        /// <summary>
        /// Passes the link through XmlUtils.GetValidXmlString, then validates it with
        /// NetworkValidation.IsValidUrl. Callers get string.Empty when validation fails, so they
        /// must check for it rather than for null.
        /// </summary>
        public static string GetValidUri(string link)
        {
            string safeResult = XmlUtils.GetValidXmlString(link, "");
            if (!link.Contains(":") )
            {
               safeResult = "http://" + safeResult;
                if (NetworkValidation.IsValidUrl(safeResult))
                {
                    return safeResult;
                }
                return string.Empty;
            }
            
            if (NetworkValidation.IsValidUrl(safeResult))
            {
                return safeResult;  
            }
            return string.Empty;


        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
            }
        }

        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
            }
        }

        public List<Element> Elements
        {
            get
            {
                return _elements;
            }
        }

        public void AddElement(Element element)
        {
            _elements.Add(element);
        }
    }
}
