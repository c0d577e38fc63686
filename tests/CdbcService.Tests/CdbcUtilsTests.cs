/*
 * Checks CdbcUtils in-process, with no service. A DataSet holding a DBNull and an int must survive
 * serialize, GZip and AES and come back, and a wrong key must fail. A type outside the payload
 * binder's allow list is refused, and a TOTP token must match only its own key and time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using Cdbc.Common.Utils;
using OtpNet;
using Xunit;

namespace CdbcService.Tests
{
	public class CdbcUtilsTests
	{
		[Fact]
		public void SerializerBytes_RoundTripsCompressedAndEncrypted_OnlyWithTheKey()
		{
			byte[] key = CdbcUtils.GetAesKeyFromString("psk");
			// The IV is seeded from the current ticks, the same way ServiceFixture.Send seeds it.
			byte[] iv = CdbcUtils.CreateIV(key, DateTime.UtcNow.Ticks.ToString());
			DataSet data = new DataSet();
			DataTable table = data.Tables.Add("t");
			table.Columns.Add("a", typeof(int));
			// The DBNull row makes the binder accept DBNull's serialized holder type, not only the
			// int column.
			table.Rows.Add(DBNull.Value);
			table.Rows.Add(7);

			byte[] bytes = CdbcUtils.SerializerBytes(data, true, true, key, iv);
			DataTable back = CdbcUtils.DeserializerBytes<DataSet>(bytes, true, true, key, iv).Tables["t"];
			Assert.Equal(DBNull.Value, back.Rows[0]["a"]);
			Assert.Equal(7, back.Rows[1]["a"]);
			// ThrowsAny is used because bytes decrypted with another key can fail at decryption,
			// at decompression or at deserialization.
			Assert.ThrowsAny<Exception>(() => CdbcUtils.DeserializerBytes<DataSet>(bytes, true, true, CdbcUtils.GetAesKeyFromString("other"), iv));
			// a type that no payload carries is not read back
			Assert.Throws<SerializationException>(() => CdbcUtils.DeserializerBytes<object>(CdbcUtils.SerializerBytes(new List<int>(), false, false, null, null)));
		}

		[Fact]
		public void VerifyOneTimePassword_AcceptsOnlyTheTokenOfThatKeyAndTime()
		{
			DateTime time = DateTime.UtcNow;
			string token = new Totp(CdbcUtils.GetAesKeyFromString("psk")).ComputeTotp(time);
			Assert.True(CdbcUtils.VerifyOneTimePassword("psk", time, token));
			Assert.False(CdbcUtils.VerifyOneTimePassword("other", time, token));
			// One minute later is at least two 30-second TOTP steps away, so the code differs.
			Assert.False(CdbcUtils.VerifyOneTimePassword("psk", time.AddMinutes(1), token));
		}
	}
}
