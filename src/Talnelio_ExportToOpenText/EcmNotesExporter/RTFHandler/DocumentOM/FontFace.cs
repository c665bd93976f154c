/*
 * Describes one font table entry: a numeric id, a face name, a family, a pitch, and mono and
 * TrueType flags. The constructor sets all six values, and every one can be changed later through
 * its property without validation. Font objects refer to an entry through their Face property, so
 * a change made here shows in every Font that shares the entry.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
	public class FontFace {
		/// <summary>
		/// Default (0) is the fallback family when the source names none of the specific families.
		/// </summary>
		public enum FontFamily {
			Default = 0,
			Roman = 1,
			Swiss = 2,
			Modern = 3,
			Script = 4,
			Decorative = 5
		}
		/// <summary>
		/// Default (0) means no pitch was specified; Fixed and Variable distinguish monospaced from
		/// proportional faces.
		/// </summary>
		public enum FontPitch {
			Default = 0,
			Fixed = 1,
			Variable = 2
		}

        private FontFace.FontFamily _family;
        private int _id;
        private bool _mono;
        private string _name;
        private FontFace.FontPitch _pitch;
        private bool _trueType;

        public FontFace(int id, string name, FontFace.FontFamily family, FontFace.FontPitch pitch, bool mono, bool trueType)
        {
            this._id = id;
            this._name = name;
            this._family = family;
            this._pitch = pitch;
            this._mono = mono;
            this._trueType = trueType;
        }

        public FontFace.FontFamily Family
        {
            get
            {
                return this._family;
            }
            set
            {
                this._family = value;
            }
        }

        public int Id
        {
            get
            {
                return this._id;
            }
            set
            {
                this._id = value;
            }
        }

        public bool Mono
        {
            get
            {
                return this._mono;
            }
            set
            {
                this._mono = value;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
            }
        }

        public FontFace.FontPitch Pitch
        {
            get
            {
                return this._pitch;
            }
            set
            {
                this._pitch = value;
            }
        }

        public bool TrueType
        {
            get
            {
                return this._trueType;
            }
            set
            {
                this._trueType = value;
            }
        }


    }
}
