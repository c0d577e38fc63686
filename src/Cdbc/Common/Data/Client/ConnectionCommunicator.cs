using System;

namespace Cdbc.Common.Data.Client
{
	/// <summary>
	/// Connection communication class
	/// </summary>
	[Serializable]
	public class ConnectionCommunicator
	{
		/// <summary>
		/// connection name of the service config
		/// </summary>
		public string ConnectionString { get; set; } = string.Empty;
		public string ClientId { get; set; } = string.Empty;
		public GlobalizationCommunicator sessionInfo { get; set; }
		public bool isSessionInfoSet { get { return sessionInfo != null; } }

		public string ServerVersion { get; set; } = string.Empty;
		public string DataSource { get; set; } = string.Empty;
		public string Database { get; set; } = string.Empty;

		/// <summary>
		/// Drop the request's session settings before the reply
		/// </summary>
		public void SimplifyReturnValues()
		{
			sessionInfo = null;
		}
	}
}
