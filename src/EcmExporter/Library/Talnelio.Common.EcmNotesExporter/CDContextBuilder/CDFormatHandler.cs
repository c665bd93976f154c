/*
 * Turns a number string and its NFMT settings into display text. GetFormattedNumber reads the
 * attribute bits and builds a .NET custom numeric pattern from the format type and digit count. It
 * formats the parsed value with the invariant culture, then swaps the invariant ',' and '.' for
 * the separators held in FormatParameter. GetFieldFormatStringIP reads the same bits to build a
 * quoted descriptor string instead of formatted text. FormatParameter carries number and date-time
 * settings, and CDHotSpotHandler holds hotspot popup and text state that its Reset clears.
 */
using System;
using System.Text;
using System.Globalization;


namespace Talnelio.Common.EcmNotesExporter.CDContextBuilder
{
	class CDFormatHandler
	{
		/// <summary>
		/// Upper bound for numDigits in the descriptor from GetFieldFormatStringIP; a Digits of 12
		/// is written as numDigits:9.
		/// </summary>
		const byte MAX_DECIMAL_PRECISION = 9;
		#region NFMT Functions

		public static string GetFormattedNumber(CApiWrapper.NFMT nfmt, string numberString, FormatParameter fParam)
		{
			CApiWrapper.NFMTFORMAT formatType = (CApiWrapper.NFMTFORMAT)nfmt.Format;
			byte flags = nfmt.Attributes;

			bool isPercent = false;
			bool isParenthesis = false;
			bool isComma = false;
			bool isAuto = false;

			// The pattern starts as "0." so at least one integer digit is printed; decimal zeros,
			// grouping, currency and brackets are added around it below.
			StringBuilder strBuilder = new StringBuilder("0.");

			// Attribute bits read here: 1 grouping, 2 brackets around negatives, 4 percent, 8
			// decimals taken from the input text.
			if ((flags & 2) == 2)
			{
				isParenthesis = true;
			}
			if ((flags & 1) == 1)
			{
				isComma = true;
			}
			if ((flags & 4) == (byte)4)
			{
				isPercent = true;
			}
			if ((flags & 8) == (byte)8)
			{
				isAuto = true;
			}

			double d;

			// With brackets on, every '-' is removed before parsing, so the value formats as
			// positive and only the brackets added below show the sign; text that does not parse
			// is returned unchanged.
			if (!Double.TryParse(isParenthesis ? numberString.Replace("-", "") : numberString, out d))
				return numberString;

			switch (formatType)
			{
				case CApiWrapper.NFMTFORMAT.NFMT_CURRENCY:
					if (isComma)
						strBuilder.Insert(0, "#,##");
					// For example Digits 2 with grouping gives "#,##0.00".
					strBuilder.Append(new string('0', nfmt.Digits));

					if (fParam != null)
					{
						// The currency string goes after the number when SymbolFollows is set and
						// before it otherwise, with a space between them when UseSpace is set.
						if (fParam.SymbolFollows)
						{
							strBuilder.Append((fParam.UseSpace ? " " : "") + (fParam.CurrencyString ?? ""));
						}
						else
						{
							strBuilder.Insert(0, fParam.CurrencyString + (fParam.UseSpace ? " " : ""));
						}
					}
					break;
				case CApiWrapper.NFMTFORMAT.NFMT_SCIENTIFIC:
					strBuilder.Append(new string('0', nfmt.Digits) + "E+0");
					break;
				default:
					if (isComma)
						strBuilder.Insert(0, "#,##");

					int adjustedPrecision = nfmt.Digits;
					if (isAuto)
					{
						adjustedPrecision = 0;
						if (numberString.Contains("."))
						{
							// Auto precision counts the characters after the first '.', so
							// "12.345" gives "0.000"; input without '.' gets no decimals.
							adjustedPrecision = numberString.Substring(numberString.IndexOf(".") + 1).Length;
						}
					}

					strBuilder.Append(new string('0', adjustedPrecision));
					// The .NET '%' specifier multiplies by 100, so 0.5 with two digits prints
					// "50.00%".
					if (isPercent)
						strBuilder.Append("%");
					break;
			}

			// Checks the unmodified input, so "-1234.5" with grouping and two digits becomes
			// "(1,234.50)".
			if (isParenthesis && numberString.Contains("-"))
			{
				strBuilder.Insert(0, "(");
				strBuilder.Append(")");
			}

			// The invariant culture fixes ',' as group separator and '.' as decimal separator,
			// which the replacement loop below relies on.
			string newStr = d.ToString(strBuilder.ToString(), CultureInfo.InvariantCulture);

			if (fParam != null)
			{
				StringBuilder localized = new StringBuilder();
				foreach (char ch in newStr)
				{
					// Each character is mapped on its own; an empty symbol keeps the invariant
					// character.
					if (ch == ',' && !string.IsNullOrEmpty(fParam.MilliSeperatorSymbol))
						localized.Append(fParam.MilliSeperatorSymbol);
					else if (ch == '.' && !string.IsNullOrEmpty(fParam.DecimalSymbol))
						localized.Append(fParam.DecimalSymbol);
					else
						localized.Append(ch);
				}
				newStr = localized.ToString();
			}
			return newStr;
		}

		public static string GetFieldFormatStringIP(CApiWrapper.NFMT nfmt, FormatParameter fParam)
		{
			//formatDescriptor="number","numDigits:2;grouping:0;"

			byte type = nfmt.Format;
			byte flags = nfmt.Attributes;

			bool isComma = false;
			bool isAuto = false;

			if ((flags & 1) == 1)
			{
				isComma = true;
			}
			if ((flags & 8) == (byte)8)
			{
				isAuto = true;
			}

			string strRetFmt = "\"";

			strRetFmt += "number\",\"";

			if (!isAuto)
			{
				strRetFmt += "numDigits:" + (nfmt.Digits <= MAX_DECIMAL_PRECISION ? nfmt.Digits : MAX_DECIMAL_PRECISION) + ";";
			}
			else
			{
				strRetFmt += "numDigits:auto;";
			}

			if (!isComma)
			{
				strRetFmt += "grouping:0;";
			}

			strRetFmt += "\"";

			// For currency the currency string follows the closing quote after a colon, outside
			// the quoted descriptor.
			if (type == (byte)CApiWrapper.NFMTFORMAT.NFMT_CURRENCY)
			{
				strRetFmt += ":" + fParam.CurrencyString;
			}

			return strRetFmt;
		}

		#endregion
	}

	public class FormatParameter
	{
		/// <summary>
		/// Calling Reset here means no string property starts as null.
		/// </summary>
		public FormatParameter()
		{
			Reset();
		}

		public void Reset()
		{
			this.DecimalSymbol = String.Empty;
			this.MilliSeperatorSymbol = String.Empty;
			this.NegativeSymbol = String.Empty;
			this.CurrencyString = String.Empty;
			this.UseSpace = false;
			this.SymbolFollows = false;

			// Date Settings
			this.UseTfmt = false;
			this.DTDSep1 = String.Empty;//datetimestructure::DTDSep1
			this.DTDSep2 = String.Empty;//datetimestructure::DTDSep2
			this.DTDSep3 = String.Empty;//datetimestructure::DTDSep3
			this.DTTSep = String.Empty;//datetimestructure::DTTSep
			this.DTFlags = 0;//datetimestructure::DTFlags;
			this.DTDSpecial = 0;//datetimestructure::DTDSpecial;
			this.DTYearFmt = 0;//datetimestructure::DTYearFmt;
			this.DTMonthFmt = 0;//datetimestructure::DTMonthFmt;
			this.DTDayFmt = 0;//datetimestructure::DTDayFmt;
			this.DTDShow = 0;//datetimestructure::DTDShow;
		}

		public string DecimalSymbol { get; set; }
		public string MilliSeperatorSymbol { get; set; }
		public string NegativeSymbol { get; set; }
		public string CurrencyString { get; set; }
		public bool UseSpace { get; set; }
		public bool SymbolFollows { get; set; }

		public bool UseTfmt { get; set; }
		public string DTDSep1 { get; set; }//datetimestructure::DTDSep1
		public string DTDSep2 { get; set; }//datetimestructure::DTDSep2
		public string DTDSep3 { get; set; }//datetimestructure::DTDSep3
		public string DTTSep { get; set; }//datetimestructure::DTTSep
		public uint DTFlags { get; set; }//datetimestructure::DTFlags;
		public byte DTDSpecial { get; set; }//datetimestructure::DTDSpecial;
		public byte DTYearFmt { get; set; }//datetimestructure::DTYearFmt;
		public byte DTMonthFmt { get; set; }//datetimestructure::DTMonthFmt;
		public byte DTDayFmt { get; set; }//datetimestructure::DTDayFmt;
		public byte DTDShow { get; set; }//datetimestructure::DTDShow;
	}

	public class CDHotSpotHandler
	{
		public string HSPopupValue { get; set; }
		public string CDTextValue { get; set; }
		public bool HasHSPopupStarted { get; set; }
		public CApiWrapper.FONTID FontID { get; set; }

		/// <summary>
		/// FontID is not cleared and keeps its last value.
		/// </summary>
		public void Reset()
		{
			this.HSPopupValue = null;
			this.CDTextValue = null;
			this.HasHSPopupStarted = false;
		}
	}
}
