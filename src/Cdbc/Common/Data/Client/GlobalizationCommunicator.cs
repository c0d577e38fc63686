/*
 * Oracle session globalization settings sent with a connection. A ConnectionCommunicator counts as
 * having session settings only while one of these is attached, and its SimplifyReturnValues
 * detaches it. Every text setting starts as an empty string rather than null, so an unset value
 * reads as empty.
 */
using System;

namespace Cdbc.Common.Data.Client
{
	/// <summary>
	/// Session globalization communication class (Oracle)
	/// </summary>
	[Serializable]
	public class GlobalizationCommunicator
	{
		public string Calendar { get; set; } = string.Empty;
		public string Comparison { get; set; } = string.Empty;
		public string Currency { get; set; } = string.Empty;
		public string DateFormat { get; set; } = string.Empty;
		public string DateLanguage { get; set; } = string.Empty;
		public string DualCurrency { get; set; } = string.Empty;
		public string ISOCurrency { get; set; } = string.Empty;
		public string Language { get; set; } = string.Empty;
		public string LengthSemantics { get; set; } = string.Empty;
		/// <summary>
		/// The only setting that is not text; nullable so that leaving it unset differs from
		/// sending false.
		/// </summary>
		public bool? NCharConversionException { get; set; }
		public string NumericCharacters { get; set; } = string.Empty;
		public string Sort { get; set; } = string.Empty;
		public string Territory { get; set; } = string.Empty;
		public string TimeStampFormat { get; set; } = string.Empty;
		public string TimeStampTZFormat { get; set; } = string.Empty;
		public string TimeZone { get; set; } = string.Empty;
	}
}
