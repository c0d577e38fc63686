namespace CdbcServiceUtils.Common
{
	/// <summary>
	/// access message structure
	/// </summary>
	public struct AccessInfo
	{
		/// <summary>
		/// IP address
		/// </summary>
		public string IpAddress { get; set; }

		/// <summary>
		/// service application base physical directory
		/// </summary>
		public string ServicePhysicalBaseDirectory { get; set; }
	}
}
