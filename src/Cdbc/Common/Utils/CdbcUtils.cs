using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using OtpNet;

namespace Cdbc.Common.Utils
{
	/// <summary>
	/// CDBC utility class: payload serialization, compression, encryption and one time passwords
	/// </summary>
	public static class CdbcUtils
	{
		/// <summary>
		/// Types that payloads hold beside Cdbc.Common's own, primitives and enums (DBNull travels as UnitySerializationHolder, a DataSet with a Version)
		/// </summary>
		private static readonly HashSet<Type> payloadTypes = new HashSet<Type> {
			typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(Version),
			typeof(DataSet), typeof(DataTable), typeof(ArrayList), Type.GetType("System.UnitySerializationHolder")
		};

		/// <summary>
		/// Binds only the types of payloads, so that the bytes of a request create no other object
		/// </summary>
		private class PayloadBinder : SerializationBinder
		{
			/// <summary>
			/// The type is resolved by name first. Anything outside this assembly, primitives,
			/// enums and payloadTypes is then refused.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = Type.GetType(typeName + ", " + assemblyName);
				// A name that does not resolve also throws instead of returning null, so
				// deserialization stops at the first type that is not allowed.
				if (type == null || !(type.Assembly == typeof(CdbcUtils).Assembly || type.IsPrimitive || type.IsEnum || payloadTypes.Contains(type))) {
					throw new SerializationException("Type not allowed in a payload: " + typeName);
				}
				return type;
			}
		}

		/// <summary>
		/// Serialize an object, then GZip it when compress, then AES-encrypt it when encrypt
		/// </summary>
		public static byte[] SerializerBytes(object obj, bool compress, bool encrypt, byte[] aesKey, byte[] aesIV)
		{
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, obj);
			byte[] bytes = stream.ToArray();

			// The order is serialize, then compress, then encrypt. DeserializerBytes undoes it in
			// reverse, so both ends must pass the same compress and encrypt flags.
			if (compress) {
				stream = new MemoryStream();
				using (GZipStream gzip = new GZipStream(stream, CompressionMode.Compress)) {
					gzip.Write(bytes, 0, bytes.Length);
				}
				bytes = stream.ToArray();
			}
			if (encrypt) {
				using (Aes aes = Aes.Create()) {
					aes.Key = aesKey;
					// The key must be a valid AES length (GetAesKeyFromString gives 32 bytes). The
					// IV must be 16 bytes, as CreateIV returns.
					bytes = aes.EncryptCbc(bytes, aesIV);
				}
			}
			return bytes;
		}

		/// <summary>
		/// Undo SerializerBytes
		/// </summary>
		public static T DeserializerBytes<T>(byte[] bytes, bool compress, bool encrypt, byte[] aesKey, byte[] aesIV)
		{
			if (encrypt) {
				using (Aes aes = Aes.Create()) {
					aes.Key = aesKey;
					bytes = aes.DecryptCbc(bytes, aesIV);
				}
			}
			Stream stream = new MemoryStream(bytes);
			if (compress) {
				// Decompression happens as Deserialize reads, so no full decompressed copy is
				// built first.
				stream = new GZipStream(stream, CompressionMode.Decompress);
			}
			return (T)new BinaryFormatter { Binder = new PayloadBinder() }.Deserialize(stream);
		}

		/// <summary>
		/// This is the plain form with neither compression nor encryption, used for the connection
		/// header before any key is known.
		/// </summary>
		public static T DeserializerBytes<T>(byte[] bytes)
		{
			return DeserializerBytes<T>(bytes, false, false, null, null);
		}

		/// <summary>
		/// AES key (256 bits) derived from a pre-shared key
		/// </summary>
		public static byte[] GetAesKeyFromString(string psk)
		{
			// SHA-256 always yields 32 bytes, so the key is AES-256 whatever the length of psk.
			return SHA256.HashData(Encoding.UTF8.GetBytes(psk));
		}

		/// <summary>
		/// 16-byte AES IV from the key and a seed (the connect time's ticks)
		/// </summary>
		public static byte[] CreateIV(byte[] key, string seed)
		{
			// This takes the first 16 bytes of the HMAC, one AES block. The same key and seed
			// always give the same IV, so each side can derive it without sending it.
			return HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(seed))[..16];
		}

		/// <summary>
		/// True when token is the TOTP of key at connectUtcTime
		/// </summary>
		public static bool VerifyOneTimePassword(byte[] key, DateTime connectUtcTime, string token)
		{
			// The token is compared only for the time step that contains connectUtcTime;
			// neighbouring steps are not tried.
			return new Totp(key).ComputeTotp(connectUtcTime) == token;
		}

		public static bool VerifyOneTimePassword(string psk, DateTime connectUtcTime, string token)
		{
			return VerifyOneTimePassword(GetAesKeyFromString(psk), connectUtcTime, token);
		}

		public static string GetDllCurrentVersion(string path)
		{
			return AssemblyName.GetAssemblyName(path).Version.ToString();
		}
	}
}
