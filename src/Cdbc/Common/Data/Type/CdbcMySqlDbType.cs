/*
 * Mirror of a provider enum that needs no reference to that provider's assembly; as its summary
 * says, values are converted by casting the integer across.
 */
namespace Cdbc.Common.Data.Type
{
	/// <summary>
	/// MySql.Data.MySqlClient.MySqlDbType values, cast straight across
	/// </summary>
	public enum CdbcMySqlDbType
	{
		/// <summary>
		/// Each number must equal the provider's value for the same name, because a cast maps by
		/// number, not by name. The values have gaps, so a new member needs its exact number rather
		/// than the next free one.
		/// </summary>
		Decimal = 0,
		Byte = 1,
		Int16 = 2,
		Int32 = 3,
		Float = 4,
		Double = 5,
		Timestamp = 7,
		Int64 = 8,
		Int24 = 9,
		Date = 10,
		Time = 11,
		DateTime = 12,
		Year = 13,
		Newdate = 14,
		VarString = 15,
		Bit = 16,
		Vector = 242,
		JSON = 245,
		NewDecimal = 246,
		Enum = 247,
		Set = 248,
		TinyBlob = 249,
		MediumBlob = 250,
		LongBlob = 251,
		Blob = 252,
		VarChar = 253,
		String = 254,
		Geometry = 255,
		UByte = 501,
		UInt16 = 502,
		UInt32 = 503,
		UInt64 = 508,
		UInt24 = 509,
		TinyText = 749,
		MediumText = 750,
		LongText = 751,
		Text = 752,
		VarBinary = 753,
		Binary = 754,
		Guid = 854
	}
}
