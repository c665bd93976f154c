/*
 * Translates raw formatting values from the CApiWrapper layer into the document model and into
 * output markup. It handles paragraph alignment codes, paragraph flag words, one-byte colour
 * indices, packed colour words and colour structures. GetListMode reduces a paragraph's two flag
 * sets to a single list mode. That mode is then turned into the numbering-format name and level
 * text used for WordML output, or into the list-type string used for HTML output. Each method is a
 * lookup or bit extraction that falls back to a fixed default for input it does not list.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler.WordML
{
    /// <summary>
    /// Has no fields, so each result depends only on the arguments, and the methods can be called
    /// in any order and from any thread.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Maps a paragraph alignment code to the model's Justification: 1 gives Right, 2 gives
        /// Both and 3 gives Center. The value 0 and every other value, for example 7, reach the
        /// shared default body and give Left, so an unknown code produces left-aligned text rather
        /// than an exception.
        /// </summary>
        public static DocumentOM.ParagraphDefinition.Justification GetJustification(ushort p)
        {
            switch (p)
            {
                // Case 0 shares its body with the default label, so a new alignment code needs a
                // case of its own; without one it silently becomes Left.
                case 0:
                default:
                    return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.Justification.Left;
                case 1:
                    return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.Justification.Right;
                case 2:
                    return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.Justification.Both;
                case 3:
                    return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.Justification.Center;
            }
        }

        /// <summary>
        /// Collapses the two paragraph flag words into one list mode. The checks run in a fixed
        /// precedence and the first match wins, so reordering them changes the result whenever more
        /// than one list flag is set. Each test masks the flag and compares the result with the
        /// flag itself, which requires every bit of that flag to be present.
        /// </summary>
        internal static DocumentOM.ParagraphDefinition.ListMode GetListMode(EcmNotesExporter.CApiWrapper.ParagraphFlags flags, EcmNotesExporter.CApiWrapper.ParagraphFlags2 flags2)
        {
            // With the bullet flag set, the result is one of Decimal, Circle, Square or Disc, and
            // the letter and Roman flags in flags2 are never looked at on this path. For example,
            // BULLET together with ALPHALOWERLIST gives Disc.
            if ((flags & EcmNotesExporter.CApiWrapper.ParagraphFlags.PABFLAG_BULLET) == EcmNotesExporter.CApiWrapper.ParagraphFlags.PABFLAG_BULLET)
            {
                // Numbering beats bullet shapes: flags holding both BULLET and NUMBEREDLIST give
                // Decimal, not Disc.
                if ((flags & EcmNotesExporter.CApiWrapper.ParagraphFlags.PABFLAG_NUMBEREDLIST) ==
                     EcmNotesExporter.CApiWrapper.ParagraphFlags.PABFLAG_NUMBEREDLIST)
                    return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Decimal;

                // Circle is tested before Square, so a flags2 word carrying both shape bits gives
                // Circle.
                if ((flags2 & EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_CIRCLELIST) == EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_CIRCLELIST)
                    return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Circle;

                // Square is reached only when the circle bit is clear.
                if ((flags2 & EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_SQUARELIST) == EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_SQUARELIST)
                    return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Square;

                // A bullet paragraph with no shape bit and no numbered bit defaults to Disc.
                return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Disc;
            }

            // Without the bullet flag, the flags2 styles are tried in the order lower letters,
            // upper letters, upper Roman, lower Roman. For example, ALPHALOWERLIST together with
            // ROMANUPPERLIST gives AlphaLower.
            if ((flags2 & EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_ALPHALOWERLIST) == EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_ALPHALOWERLIST)
                return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.AlphaLower;

            // Letters beat Roman numerals: ALPHAUPPERLIST together with ROMANLOWERLIST gives
            // AlphaUpper.
            if ((flags2 & EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_ALPHAUPPERLIST) == EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_ALPHAUPPERLIST)
                return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.AlphaUpper;

            // Upper Roman is checked before lower Roman, so both bits together give RomanUpper.
            if ((flags2 & EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_ROMANUPPERLIST) == EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_ROMANUPPERLIST)
                return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.RomanUpper;

            if ((flags2 & EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_ROMANLOWERLIST) == EcmNotesExporter.CApiWrapper.ParagraphFlags2.PABFLAG2_ROMANLOWERLIST)
                return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.RomanLower;

            // The plain numbered flag is checked only after every flags2 style, so NUMBEREDLIST
            // together with ROMANLOWERLIST gives RomanLower rather than Decimal.
            if ((flags & EcmNotesExporter.CApiWrapper.ParagraphFlags.PABFLAG_NUMBEREDLIST) == EcmNotesExporter.CApiWrapper.ParagraphFlags.PABFLAG_NUMBEREDLIST)
                return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Decimal;

            // Reached when no list flag matched: the paragraph is not a list item.
            return EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.None;
        }

        /// <summary>
        /// Converts a colour structure to an opaque colour only when its Flags word passes the bit
        /// test below. When it passes, Component1, Component2 and Component3 become red, green and
        /// blue. Every structure that fails the test gives Transparent. The structure is only read,
        /// never written.
        /// </summary>
        internal static System.Drawing.Color GetColor(ref CApiWrapper.COLOR_VALUE cdcolor)
        {
            // Both tests must pass: (Flags & 1) != 0 needs bit 0 set, and (Flags & 12) == 0 needs
            // bits 2 and 3 clear. Flags 1 passes. Flags 0 fails the first test, and Flags 5 (bits
            // 0 and 2) and Flags 9 (bits 0 and 3) fail the second. Flags 3 (bits 0 and 1) passes,
            // because bit 1 is not examined.
            if ((cdcolor.Flags & 1) != 0 && (cdcolor.Flags & 12) == 0)
            {
                // The three-argument FromArgb sets alpha to 255, so the result is fully opaque; a
                // component outside 0–255 makes FromArgb throw ArgumentException.
                return System.Drawing.Color.FromArgb(cdcolor.Component1, cdcolor.Component2, cdcolor.Component3);
            }
            // Transparent has alpha 0, which keeps a structure without a usable colour distinct
            // from a real opaque black.
            return System.Drawing.Color.Transparent;
        }

        /// <summary>
        /// Turns a one-byte colour index into a colour in two stages. First the byte is cast to
        /// NOTES_COLOR and compared with sixteen named members, each mapped to a named
        /// System.Drawing colour. If none matches, the raw number is looked up in a fixed table
        /// covering 16 to 239. A byte matched by neither switch ends as opaque black from the
        /// default label.
        /// </summary>
        public static System.Drawing.Color GetColor(byte p)
        {
            // Casting a byte to the enum succeeds even for values that have no member; such values
            // skip this switch and reach the table below.
            switch((EcmNotesExporter.CApiWrapper.NOTES_COLOR) p)
            {
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_BLACK:
                    return System.Drawing.Color.Black;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_WHITE:
                    return System.Drawing.Color.White;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_RED:
                    return System.Drawing.Color.Red;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_GREEN:
                    return System.Drawing.Color.Green;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_BLUE:
                    return System.Drawing.Color.Blue;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_MAGENTA:
                    return System.Drawing.Color.Magenta;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_YELLOW:
                    return System.Drawing.Color.Yellow;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_CYAN:
                    return System.Drawing.Color.Cyan;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_DKRED:
                    return System.Drawing.Color.DarkRed;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_DKGREEN:
                    return System.Drawing.Color.DarkGreen;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_DKBLUE:
                    return System.Drawing.Color.DarkBlue;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_DKMAGENTA:
                    return System.Drawing.Color.DarkMagenta;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_DKYELLOW:
                    // DKYELLOW maps to DarkKhaki, not to a colour named dark yellow, so that index
                    // is emitted in the khaki shade.
                    return System.Drawing.Color.DarkKhaki;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_DKCYAN:
                    return System.Drawing.Color.DarkCyan;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_GRAY:
                    return System.Drawing.Color.Gray;
                case EcmNotesExporter.CApiWrapper.NOTES_COLOR.NOTES_COLOR_LTGRAY:
                    return System.Drawing.Color.LightGray;
            }
            // Reached only when the byte matched none of the named members above. If a member's
            // value also lies in 16–239, the named colour wins and the table entry for that number
            // is never used.
            switch (p)
            {
                //rgb-color
                case 16 : return System.Drawing.Color.FromArgb(0xff,0xff,0xff);
                // Each entry builds an opaque colour from three fixed red, green and blue bytes,
                // and the case numbers run without gaps from 16 to 239. Some entries share the
                // same components; 16 and 31, for instance, are identical.
                case 17 : return System.Drawing.Color.FromArgb(0xff,0xef,0xce);
                case 18 : return System.Drawing.Color.FromArgb(0xff,0xff,0xc2);
                case 19 : return System.Drawing.Color.FromArgb(0xff,0xff,0xd0);
                case 20 : return System.Drawing.Color.FromArgb(0xe0,0xff,0xbf);
                case 21 : return System.Drawing.Color.FromArgb(0xe0,0xff,0xdf);
                case 22 : return System.Drawing.Color.FromArgb(0xe0,0xff,0xff);
                case 23 : return System.Drawing.Color.FromArgb(0xc2,0xef,0xff);
                case 24 : return System.Drawing.Color.FromArgb(0xe0,0xf1,0xff);
                case 25 : return System.Drawing.Color.FromArgb(0xe0,0xe0,0xff);
                case 26 : return System.Drawing.Color.FromArgb(0xe8,0xe0,0xff);
                case 27 : return System.Drawing.Color.FromArgb(0xf1,0xe0,0xff);
                case 28 : return System.Drawing.Color.FromArgb(0xff,0xe0,0xff);
                case 29 : return System.Drawing.Color.FromArgb(0xff,0xe0,0xf5);
                case 30 : return System.Drawing.Color.FromArgb(0xff,0xe0,0xe6);
                case 31 : return System.Drawing.Color.FromArgb(0xff,0xff,0xff);
                case 32 : return System.Drawing.Color.FromArgb(0xff,0xe1,0xdc);
                case 33 : return System.Drawing.Color.FromArgb(0xff,0xe1,0xb0);
                case 34 : return System.Drawing.Color.FromArgb(0xff,0xff,0x7f);
                case 35 : return System.Drawing.Color.FromArgb(0xf1,0xf1,0xb4);
                case 36 : return System.Drawing.Color.FromArgb(0xc2,0xff,0x91);
                case 37 : return System.Drawing.Color.FromArgb(0xc1,0xff,0xd5);
                case 38 : return System.Drawing.Color.FromArgb(0xa4,0xff,0xff);
                case 39 : return System.Drawing.Color.FromArgb(0xa1,0xe2,0xff);
                case 40 : return System.Drawing.Color.FromArgb(0xc0,0xe1,0x9b);
                case 41 : return System.Drawing.Color.FromArgb(0xbf,0xbf,0xff);
                case 42 : return System.Drawing.Color.FromArgb(0xd2,0xbf,0xff);
                case 43 : return System.Drawing.Color.FromArgb(0xe1,0xbf,0xff);
                case 44 : return System.Drawing.Color.FromArgb(0xe1,0xc1,0xfd);
                case 45 : return System.Drawing.Color.FromArgb(0xe1,0xc0,0xe4);
                case 46 : return System.Drawing.Color.FromArgb(0xe1,0xc0,0xce);
                case 47 : return System.Drawing.Color.FromArgb(0xf7,0xf7,0xf7);
                case 48 : return System.Drawing.Color.FromArgb(0xff,0xc0,0xb6);
                case 49 : return System.Drawing.Color.FromArgb(0xff,0xc2,0x81);
                case 50 : return System.Drawing.Color.FromArgb(0xff,0xff,0x35);
                case 51 : return System.Drawing.Color.FromArgb(0xf1,0xf1,0x80);
                case 52 : return System.Drawing.Color.FromArgb(0x7f,0xff,0x7f);
                case 53 : return System.Drawing.Color.FromArgb(0x82,0xff,0xca);
                case 54 : return System.Drawing.Color.FromArgb(0x7f,0xff,0xff);
                case 55 : return System.Drawing.Color.FromArgb(0x82,0xe0,0xff);
                case 56 : return System.Drawing.Color.FromArgb(0x82,0xc0,0xff);
                case 57 : return System.Drawing.Color.FromArgb(0x9f,0x9f,0xff);
                case 58 : return System.Drawing.Color.FromArgb(0xc2,0x9f,0xff);
                case 59 : return System.Drawing.Color.FromArgb(0xe1,0x9f,0xff);
                case 60 : return System.Drawing.Color.FromArgb(0xff,0x9f,0xff);
                case 61 : return System.Drawing.Color.FromArgb(0xff,0x9f,0xcf);
                case 62 : return System.Drawing.Color.FromArgb(0xff,0x9f,0xa9);
                case 63 : return System.Drawing.Color.FromArgb(0xef,0xef,0xef);
                case 64 : return System.Drawing.Color.FromArgb(0xff,0x9f,0x9f);
                case 65 : return System.Drawing.Color.FromArgb(0xff,0x9f,0x71);
                case 66 : return System.Drawing.Color.FromArgb(0xff,0xe1,0x00);
                case 67 : return System.Drawing.Color.FromArgb(0xe0,0xe0,0x74);
                case 68 : return System.Drawing.Color.FromArgb(0x41,0xff,0x32);
                case 69 : return System.Drawing.Color.FromArgb(0x42,0xff,0xc7);
                case 70 : return System.Drawing.Color.FromArgb(0x42,0xff,0xff);
                case 71 : return System.Drawing.Color.FromArgb(0x00,0xbf,0xff);
                case 72 : return System.Drawing.Color.FromArgb(0x52,0x91,0xef);
                case 73 : return System.Drawing.Color.FromArgb(0x80,0x80,0xff);
                case 74 : return System.Drawing.Color.FromArgb(0xc0,0x82,0xff);
                case 75 : return System.Drawing.Color.FromArgb(0xe0,0x81,0xff);
                case 76 : return System.Drawing.Color.FromArgb(0xff,0x7f,0xff);
                case 77 : return System.Drawing.Color.FromArgb(0xff,0x82,0xc2);
                case 78 : return System.Drawing.Color.FromArgb(0xff,0x82,0xa0);
                case 79 : return System.Drawing.Color.FromArgb(0xe1,0xe1,0xe1);
                case 80 : return System.Drawing.Color.FromArgb(0xff,0x80,0x80);
                case 81 : return System.Drawing.Color.FromArgb(0xff,0x81,0x41);
                case 82 : return System.Drawing.Color.FromArgb(0xff,0xe1,0x18);
                case 83 : return System.Drawing.Color.FromArgb(0xe1,0xe1,0x40);
                case 84 : return System.Drawing.Color.FromArgb(0x00,0xff,0x00);
                case 85 : return System.Drawing.Color.FromArgb(0x00,0xff,0xb2);
                case 86 : return System.Drawing.Color.FromArgb(0x00,0xff,0xff);
                case 87 : return System.Drawing.Color.FromArgb(0x00,0xa1,0xe0);
                case 88 : return System.Drawing.Color.FromArgb(0x21,0x81,0xff);
                case 89 : return System.Drawing.Color.FromArgb(0x61,0x81,0xff);
                case 90 : return System.Drawing.Color.FromArgb(0xa1,0x60,0xff);
                case 91 : return System.Drawing.Color.FromArgb(0xc0,0x62,0xff);
                case 92 : return System.Drawing.Color.FromArgb(0xff,0x5f,0xff);
                case 93 : return System.Drawing.Color.FromArgb(0xff,0x60,0xaf);
                case 94 : return System.Drawing.Color.FromArgb(0xff,0x60,0x88);
                case 95 : return System.Drawing.Color.FromArgb(0xd2,0xd2,0xd2);
                case 96 : return System.Drawing.Color.FromArgb(0xff,0x40,0x40);
                case 97 : return System.Drawing.Color.FromArgb(0xff,0x42,0x1e);
                case 98 : return System.Drawing.Color.FromArgb(0xff,0xbf,0x18);
                case 99 : return System.Drawing.Color.FromArgb(0xe1,0xe1,0x00);
                case 100 : return System.Drawing.Color.FromArgb(0x00,0xe1,0x00);
                case 101 : return System.Drawing.Color.FromArgb(0x00,0xe1,0xad);
                case 102 : return System.Drawing.Color.FromArgb(0x00,0xe0,0xe0);
                case 103 : return System.Drawing.Color.FromArgb(0x00,0x82,0xbf);
                case 104 : return System.Drawing.Color.FromArgb(0x00,0x80,0xff);
                case 105 : return System.Drawing.Color.FromArgb(0x41,0x81,0xff);
                case 106 : return System.Drawing.Color.FromArgb(0x82,0x42,0xff);
                case 107 : return System.Drawing.Color.FromArgb(0xc1,0x40,0xff);
                case 108 : return System.Drawing.Color.FromArgb(0xff,0x42,0xf9);
                case 109 : return System.Drawing.Color.FromArgb(0xff,0x40,0xa0);
                case 110 : return System.Drawing.Color.FromArgb(0xff,0x40,0x70);
                case 111 : return System.Drawing.Color.FromArgb(0xc0,0xc0,0xc0);
                case 112 : return System.Drawing.Color.FromArgb(0xff,0x1f,0x35);
                case 113 : return System.Drawing.Color.FromArgb(0xff,0x1f,0x10);
                case 114 : return System.Drawing.Color.FromArgb(0xff,0x81,0x00);
                case 115 : return System.Drawing.Color.FromArgb(0xbf,0xbf,0x00);
                case 116 : return System.Drawing.Color.FromArgb(0x00,0xc2,0x00);
                case 117 : return System.Drawing.Color.FromArgb(0x00,0xc1,0x96);
                case 118 : return System.Drawing.Color.FromArgb(0x00,0xc1,0xc2);
                case 119 : return System.Drawing.Color.FromArgb(0x5f,0x81,0xc0);
                case 120 : return System.Drawing.Color.FromArgb(0x00,0x62,0xe1);
                case 121 : return System.Drawing.Color.FromArgb(0x41,0x41,0xff);
                case 122 : return System.Drawing.Color.FromArgb(0x42,0x00,0xff);
                case 123 : return System.Drawing.Color.FromArgb(0xc2,0x00,0xff);
                case 124 : return System.Drawing.Color.FromArgb(0xff,0x22,0xff);
                case 125 : return System.Drawing.Color.FromArgb(0xf5,0x2b,0x97);
                case 126 : return System.Drawing.Color.FromArgb(0xff,0x18,0x59);
                case 127 : return System.Drawing.Color.FromArgb(0xb2,0xb2,0xb2);
                case 128 : return System.Drawing.Color.FromArgb(0xe0,0x1f,0x25);
                case 129 : return System.Drawing.Color.FromArgb(0xe1,0x20,0x00);
                case 130 : return System.Drawing.Color.FromArgb(0xe2,0x62,0x00);
                case 131 : return System.Drawing.Color.FromArgb(0xa1,0xa1,0x00);
                case 132 : return System.Drawing.Color.FromArgb(0x00,0xa0,0x00);
                case 133 : return System.Drawing.Color.FromArgb(0x00,0x9f,0x82);
                case 134 : return System.Drawing.Color.FromArgb(0x3f,0x80,0x80);
                case 135 : return System.Drawing.Color.FromArgb(0x00,0x60,0xa0);
                case 136 : return System.Drawing.Color.FromArgb(0x00,0x41,0xc2);
                case 137 : return System.Drawing.Color.FromArgb(0x00,0x21,0xbf);
                case 138 : return System.Drawing.Color.FromArgb(0x41,0x00,0xc2);
                case 139 : return System.Drawing.Color.FromArgb(0x81,0x00,0xff);
                case 140 : return System.Drawing.Color.FromArgb(0xff,0x00,0xff);
                case 141 : return System.Drawing.Color.FromArgb(0xff,0x00,0x80);
                case 142 : return System.Drawing.Color.FromArgb(0xff,0x00,0x41);
                case 143 : return System.Drawing.Color.FromArgb(0xa2,0xa2,0xa2);
                case 144 : return System.Drawing.Color.FromArgb(0xc2,0x00,0x00);
                case 145 : return System.Drawing.Color.FromArgb(0xff,0x00,0x00);
                case 146 : return System.Drawing.Color.FromArgb(0xbf,0x41,0x00);
                case 147 : return System.Drawing.Color.FromArgb(0x80,0x80,0x3f);
                case 148 : return System.Drawing.Color.FromArgb(0x3f,0x80,0x3f);
                case 149 : return System.Drawing.Color.FromArgb(0x00,0x82,0x50);
                case 150 : return System.Drawing.Color.FromArgb(0x00,0x60,0x62);
                case 151 : return System.Drawing.Color.FromArgb(0x00,0x40,0x80);
                case 152 : return System.Drawing.Color.FromArgb(0x00,0x1f,0xe2);
                case 153 : return System.Drawing.Color.FromArgb(0x40,0x40,0xc2);
                case 154 : return System.Drawing.Color.FromArgb(0x40,0x00,0xa2);
                case 155 : return System.Drawing.Color.FromArgb(0x60,0x00,0xa1);
                case 156 : return System.Drawing.Color.FromArgb(0xe0,0x00,0xe0);
                case 157 : return System.Drawing.Color.FromArgb(0xdf,0x00,0x7f);
                case 158 : return System.Drawing.Color.FromArgb(0xc2,0x00,0x41);
                case 159 : return System.Drawing.Color.FromArgb(0x8f,0x8f,0x8f);
                case 160 : return System.Drawing.Color.FromArgb(0xa0,0x00,0x00);
                case 161 : return System.Drawing.Color.FromArgb(0xe1,0x00,0x00);
                case 162 : return System.Drawing.Color.FromArgb(0xa1,0x3f,0x00);
                case 163 : return System.Drawing.Color.FromArgb(0x62,0x62,0x00);
                case 164 : return System.Drawing.Color.FromArgb(0x00,0x60,0x00);
                case 165 : return System.Drawing.Color.FromArgb(0x00,0x60,0x3c);
                case 166 : return System.Drawing.Color.FromArgb(0x00,0x40,0x41);
                case 167 : return System.Drawing.Color.FromArgb(0x00,0x2f,0x80);
                case 168 : return System.Drawing.Color.FromArgb(0x00,0x00,0xff);
                case 169 : return System.Drawing.Color.FromArgb(0x20,0x20,0xa0);
                case 170 : return System.Drawing.Color.FromArgb(0x22,0x00,0xa1);
                case 171 : return System.Drawing.Color.FromArgb(0x40,0x00,0x80);
                case 172 : return System.Drawing.Color.FromArgb(0xa1,0x00,0x9f);
                case 173 : return System.Drawing.Color.FromArgb(0xc0,0x00,0x7f);
                case 174 : return System.Drawing.Color.FromArgb(0x9f,0x00,0x0f);
                case 175 : return System.Drawing.Color.FromArgb(0x80,0x80,0x80);
                case 176 : return System.Drawing.Color.FromArgb(0x60,0x00,0x00);
                case 177 : return System.Drawing.Color.FromArgb(0xc2,0x12,0x12);
                case 178 : return System.Drawing.Color.FromArgb(0x82,0x42,0x00);
                case 179 : return System.Drawing.Color.FromArgb(0x42,0x42,0x00);
                case 180 : return System.Drawing.Color.FromArgb(0x00,0x42,0x00);
                case 181 : return System.Drawing.Color.FromArgb(0x00,0x40,0x23);
                case 182 : return System.Drawing.Color.FromArgb(0x00,0x32,0x3f);
                case 183 : return System.Drawing.Color.FromArgb(0x00,0x20,0x60);
                case 184 : return System.Drawing.Color.FromArgb(0x00,0x20,0xc2);
                case 185 : return System.Drawing.Color.FromArgb(0x22,0x22,0xc0);
                case 186 : return System.Drawing.Color.FromArgb(0x00,0x00,0x80);
                case 187 : return System.Drawing.Color.FromArgb(0x1f,0x00,0x7f);
                case 188 : return System.Drawing.Color.FromArgb(0x80,0x00,0x80);
                case 189 : return System.Drawing.Color.FromArgb(0x82,0x00,0x40);
                case 190 : return System.Drawing.Color.FromArgb(0x80,0x00,0x00);
                case 191 : return System.Drawing.Color.FromArgb(0x5f,0x5f,0x5f);
                case 192 : return System.Drawing.Color.FromArgb(0x40,0x00,0x00);
                case 193 : return System.Drawing.Color.FromArgb(0xa1,0x1f,0x12);
                case 194 : return System.Drawing.Color.FromArgb(0x60,0x42,0x00);
                case 195 : return System.Drawing.Color.FromArgb(0x21,0x21,0x00);
                case 196 : return System.Drawing.Color.FromArgb(0x00,0x21,0x00);
                case 197 : return System.Drawing.Color.FromArgb(0x00,0x20,0x1f);
                case 198 : return System.Drawing.Color.FromArgb(0x00,0x20,0x41);
                case 199 : return System.Drawing.Color.FromArgb(0x00,0x20,0x4f);
                case 200 : return System.Drawing.Color.FromArgb(0x00,0x00,0xe0);
                case 201 : return System.Drawing.Color.FromArgb(0x00,0x00,0xa1);
                case 202 : return System.Drawing.Color.FromArgb(0x00,0x00,0x61);
                case 203 : return System.Drawing.Color.FromArgb(0x1f,0x00,0x62);
                case 204 : return System.Drawing.Color.FromArgb(0x40,0x00,0x5f);
                case 205 : return System.Drawing.Color.FromArgb(0x62,0x00,0x42);
                case 206 : return System.Drawing.Color.FromArgb(0x62,0x00,0x12);
                case 207 : return System.Drawing.Color.FromArgb(0x4f,0x4f,0x4f);
                case 208 : return System.Drawing.Color.FromArgb(0xd0,0xb1,0xa1);
                case 209 : return System.Drawing.Color.FromArgb(0xe0,0xa1,0x75);
                case 210 : return System.Drawing.Color.FromArgb(0xd2,0xb0,0x6a);
                case 211 : return System.Drawing.Color.FromArgb(0xc0,0xc2,0xe0);
                case 212 : return System.Drawing.Color.FromArgb(0x82,0xc2,0x68);
                case 213 : return System.Drawing.Color.FromArgb(0x81,0xc0,0x9f);
                case 214 : return System.Drawing.Color.FromArgb(0x7f,0xc2,0xbc);
                case 215 : return System.Drawing.Color.FromArgb(0x71,0xb2,0xcf);
                case 216 : return System.Drawing.Color.FromArgb(0xb1,0xb1,0xd2);
                case 217 : return System.Drawing.Color.FromArgb(0x9f,0x9f,0xe0);
                case 218 : return System.Drawing.Color.FromArgb(0xc0,0xa1,0xe0);
                case 219 : return System.Drawing.Color.FromArgb(0xe2,0x9f,0xde);
                case 220 : return System.Drawing.Color.FromArgb(0xef,0x91,0xeb);
                case 221 : return System.Drawing.Color.FromArgb(0xe2,0x9f,0xc8);
                case 222 : return System.Drawing.Color.FromArgb(0xf1,0x8f,0xbc);
                case 223 : return System.Drawing.Color.FromArgb(0x2f,0x2f,0x2f);
                case 224 : return System.Drawing.Color.FromArgb(0x7f,0x60,0x4f);
                case 225 : return System.Drawing.Color.FromArgb(0xa1,0x62,0x52);
                case 226 : return System.Drawing.Color.FromArgb(0x80,0x62,0x10);
                case 227 : return System.Drawing.Color.FromArgb(0x82,0x82,0x3f);
                case 228 : return System.Drawing.Color.FromArgb(0x3f,0x62,0x1f);
                case 229 : return System.Drawing.Color.FromArgb(0x3c,0x61,0x3e);
                case 230 : return System.Drawing.Color.FromArgb(0x37,0x60,0x5e);
                case 231 : return System.Drawing.Color.FromArgb(0x10,0x41,0x60);
                case 232 : return System.Drawing.Color.FromArgb(0x42,0x42,0x82);
                case 233 : return System.Drawing.Color.FromArgb(0x62,0x60,0xa1);
                case 234 : return System.Drawing.Color.FromArgb(0x62,0x41,0x81);
                case 235 : return System.Drawing.Color.FromArgb(0x60,0x31,0x81);
                case 236 : return System.Drawing.Color.FromArgb(0x60,0x21,0x62);
                case 237 : return System.Drawing.Color.FromArgb(0x62,0x21,0x52);
                case 238 : return System.Drawing.Color.FromArgb(0x81,0x3f,0x62);
                // Index 239 and every byte outside the table give the same opaque black, so the
                // resulting colour cannot tell them apart.
                case 239 : return System.Drawing.Color.FromArgb(0x00,0x00,0x00);
                default: return System.Drawing.Color.FromArgb(0x00,0x00,0x00);
            }
        }

        /// <summary>
        /// Unpacks the low 24 bits of a packed colour word. The top byte is discarded and alpha is
        /// always 255, so 0xFF112233 and 0x00112233 give the same colour.
        /// </summary>
        internal static System.Drawing.Color GetColor(uint p)
        {
            // Shifting and masking each value with 0xFF before the cast keeps exactly one byte per
            // channel, and bits 24–31 are never read.
            byte blue = (byte)(p & 0xFF);
            byte green = (byte)((p >> 8) & 0xFF);
            byte red =(byte)((p >> 16) & 0xFF);
            // FromArgb's three arguments are red, green and blue in that order, so the local named
            // blue (bits 0–7) becomes the red channel and the local named red (bits 16–23) becomes
            // the blue channel. For example, 0x00112233 yields R=0x33, G=0x22, B=0x11.
            return System.Drawing.Color.FromArgb(blue, green, red);
        }

        /// <summary>
        /// Maps a list mode to the numbering-format name written for a WordML list level. All three
        /// bullet shapes share "bullet", so the visible symbol has to come from GetLevelText, and
        /// both methods must be given the same mode for the level to be consistent.
        /// </summary>
        public static string GetNumberFormat(DocumentOM.ParagraphDefinition.ListMode listMode)
        {
            switch(listMode)
            {
                // Circle, Disc and Square fall through to one return, so the shape difference is
                // lost at this step.
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Circle:
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Disc:
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Square:
                    return "bullet";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Decimal:
                    return "decimal";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.RomanLower:
                    return "lowerRoman";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.RomanUpper:
                    return "upperRoman";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.AlphaLower:
                    return "lowerLetter";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.AlphaUpper:
                    return "upperLetter";
                // None and any unlisted mode fall back to "decimal", the same answer Decimal
                // itself gets, so passing None here still yields a numbered format.
                default:
                    return "decimal";
            }
        }

        /// <summary>
        /// Gives the level text shown in front of each list item. Bullet modes return a single
        /// literal character. Every other mode returns "%1.", where %1 is replaced by the current
        /// counter of the first list level. So Decimal shows 1., 2., …, and RomanLower, paired with
        /// "lowerRoman" from GetNumberFormat, shows i., ii., ….
        /// </summary>
        public static string GetLevelText(DocumentOM.ParagraphDefinition.ListMode listMode)
        {
            switch (listMode)
            {
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Circle:
                    // Circle uses the ordinary lowercase letter o as its symbol.
                    return '\u006f'.ToString();
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Disc:
                    // U+00B7 is the middle dot.
                    return '\u00B7'.ToString();
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Square:
                    // U+F0A7 lies in the Unicode private-use area and has no standard glyph, so
                    // what appears depends on the font that renders this level.
                    return '\uF0A7'.ToString();
                default:
                    // Every non-bullet mode, including None, gets this numbered pattern.
                    return "%1.";
            }
        }

        /// <summary>
        /// Gives the list-type string for HTML output and reports through isOrderedList whether the
        /// list is ordered. The bullet shapes return the names Disc, Circle and Square with
        /// isOrderedList false. The number and letter modes return the one-character type codes 1,
        /// i, I, a and A with isOrderedList true. Every path assigns the out parameter before
        /// returning.
        /// </summary>
        public static string GetNumberFormatHTML(DocumentOM.ParagraphDefinition.ListMode listMode, out bool isOrderedList)
        {
            switch (listMode)
            {
                // Only these three bullet cases report an unordered list; every other path sets
                // isOrderedList to true.
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Disc:
                    isOrderedList= false;
                    return "Disc";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Circle:
                    isOrderedList = false;
                    return "Circle";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Square:
                    isOrderedList = false;
                    return "Square";
                // Decimal and the default branch return the same pair, "1" and true.
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.Decimal:
                    isOrderedList = true;
                    return "1";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.RomanLower:
                    isOrderedList = true;
                    return "i";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.RomanUpper:
                    isOrderedList = true;
                    return "I";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.AlphaLower:
                    isOrderedList = true;
                    return "a";
                case EcmNotesExporter.RTFHandler.DocumentOM.ParagraphDefinition.ListMode.AlphaUpper:
                    isOrderedList = true;
                    return "A";
                // Any unlisted mode, including None, is reported as an ordered decimal list.
                default:
                    isOrderedList = true;
                    return "1";
            }
        }
    }
}
