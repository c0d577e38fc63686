using System;
using Cdbc.Common.Data.Type;

namespace Cdbc.Common.Data.Client
{
	/// <summary>
	/// Request header communication class (client, authentication and payload options)
	/// </summary>
	[Serializable]
	public class ServiceInfoCommunicator
	{
		public string UserId { get; set; } = string.Empty;
		public string ApplicationId { get; set; } = string.Empty;
		public DatabaseProductType DatabaseProduct { get; set; }
		public bool Encrypt { get; set; }
		public bool Compress { get; set; }
		public DateTime ConnectUTCTime { get; set; }

		/// <summary>
		/// connection name of the service config, serialized like a payload
		/// </summary>
		public byte[] ConnectionToken { get; set; }

		/// <summary>
		/// one time passwords of the application PSK and of the user PSK at ConnectUTCTime
		/// </summary>
		public string AccessTokenApplication { get; set; } = string.Empty;
		public string AccessTokenUser { get; set; } = string.Empty;
	}
}
