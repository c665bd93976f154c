/*
 * Holds the character formatting for text: a FontFace, a size in points, style flags, foreground
 * and background colours, and a link marker. Almost everything is supplied through the
 * constructor. Every value stays mutable through plain properties that do no validation, so
 * callers may, for example, set both SuperScript and SubScript or a zero or negative size. The
 * element reports itself as ElementType.Font and inherits HasContent, which always returns true.
 */
using System;
using System.Drawing;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
	public class Font:Element
	{
		public enum BackgroundColor
		{
			Auto = 0,
			White = 8
		}

        public Font(FontFace face, int points, bool bold, bool italic, bool underline, bool strikeout, bool superScript, bool subScript, bool shadowed, bool embossed, bool extruded, Color color)
        {
            this._face = face;
            this._points = points;
            this._bold = bold;
            this._italic = italic;
            this._underline = underline;
            this._strikeout = strikeout;
            this._superScript = superScript;
            this._subScript = subScript;
            this._shadowed = shadowed;
            this._embossed = embossed;
            this._extruded = extruded;
            this._color = color;
        }

		public override ElementType Type 
		{
			get { return ElementType.Font; }
		}
        /// <summary>
        /// The constructor never sets this, so the background stays Color.Transparent until
        /// BackColor is assigned.
        /// </summary>
        private Color _backColor = Color.Transparent;
        private bool _bold;
        /// <summary>
        /// This initialiser is always overwritten, because the only constructor assigns the colour
        /// it is given.
        /// </summary>
        private Color _color = Color.Transparent;
        private bool _embossed;
        private bool _extruded;
        private FontFace _face;
        private bool _italic;
        private int _points;
        private bool _shadowed;
        private bool _strikeout;
        private bool _subScript;
        private bool _superScript;
        private bool _underline;
        /// <summary>
        /// Not a constructor parameter, so a new Font starts with IsLink false until a caller sets
        /// it.
        /// </summary>
        private bool _isLink;

        public Color BackColor
        {
            get { return _backColor; }
            set { _backColor = value; }
        }

        public bool Bold
        {
            get { return _bold; }
            set { _bold = value; }
        }

        public Color Color
        {
            get { return _color; }
            set { _color = value; }
        }

        public bool Embossed
        {
            get { return _embossed; }
            set { _embossed = value; }
        }

        public bool Extruded
        {
            get { return _extruded; }
            set { _extruded = value; }
        }

        public FontFace Face
        {
            get { return _face; }
            set { _face = value; }
        }

        public bool Italic
        {
            get { return _italic; }
            set { _italic = value; }
        }

        public int Points
        {
            get { return _points; }
            set { _points = value; }
        }

        public bool Shadowed
        {
            get { return _shadowed; }
            set { _shadowed = value; }
        }

        public bool Strikeout
        {
            get { return _strikeout; }
            set { _strikeout = value; }
        }

        public bool SubScript
        {
            get { return _subScript; }
            set { _subScript = value; }
        }

        public bool SuperScript
        {
            get { return _superScript; }
            set { _superScript = value; }
        }

        public bool Underline
        {
            get { return _underline; }
            set { _underline = value; }
        }
        public bool IsLink
        {
            get { return _isLink; }
            set { _isLink = value; }
        }


    }
}
