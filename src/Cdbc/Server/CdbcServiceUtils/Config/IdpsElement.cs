/*
 * Reads the intrusion prevention settings. These are an on/off switch, failure thresholds per IP
 * address, per application and per user, the length of a block, the window after which failures
 * reset, and the largest allowed gap between client and server clocks. Every attribute is optional
 * and falls back to the default written in its attribute.
 */
using System.Configuration;

namespace CdbcServiceUtils.Config
{
	/// <summary>
	/// CDBC intrusion prevention system parameter element class
	/// </summary>
	public class IdpsElement : ConfigurationElement
	{
		private const string enabledConfProp = "enabled";
		private const string accessBlockIpAdressFailureCountConfProp = "accessBlockIpAdressFailureCount";
		private const string accessBlockApplicationFailureCountConfProp = "accessBlockApplicationFailureCount";
		private const string accessBlockUserFailureCountConfProp = "accessBlockUserFailureCount";
		private const string accessBlockSecondsConfProp = "accessBlockSeconds";
		private const string failureResetSecondsConfProp = "failureResetSeconds";
		private const string clientServerMaxTimeLagSecondsConfProp = "clientServerMaxTimeLagSeconds";

		/// <summary>
		/// Defaults are given as text and converted to the property type, so a missing enabled
		/// attribute yields true.
		/// </summary>
		[ConfigurationProperty(enabledConfProp, DefaultValue = "true", IsRequired = false)]
		public bool Enabled {
			get {
				return (bool)this[enabledConfProp];
			}
		}

		/// <summary>
		/// No validator is attached here or on the other numeric settings, so zero or negative
		/// values from the file pass through unchanged. With defaults, this count reads 20, while
		/// the application and user counts read 5.
		/// </summary>
		[ConfigurationProperty(accessBlockIpAdressFailureCountConfProp, DefaultValue = "20", IsRequired = false)]
		public int AccessBlockIpAdressFailureCount {
			get {
				return (int)this[accessBlockIpAdressFailureCountConfProp];
			}
		}

		[ConfigurationProperty(accessBlockApplicationFailureCountConfProp, DefaultValue = "5", IsRequired = false)]
		public int AccessBlockApplicationFailureCount {
			get {
				return (int)this[accessBlockApplicationFailureCountConfProp];
			}
		}

		[ConfigurationProperty(accessBlockUserFailureCountConfProp, DefaultValue = "5", IsRequired = false)]
		public int AccessBlockUserFailureCount {
			get {
				return (int)this[accessBlockUserFailureCountConfProp];
			}
		}

		/// <summary>
		/// Defaults in seconds are 10 for a block, 600 for the reset window and 30 for the clock
		/// gap.
		/// </summary>
		[ConfigurationProperty(accessBlockSecondsConfProp, DefaultValue = "10", IsRequired = false)]
		public int AccessBlockSeconds {
			get {
				return (int)this[accessBlockSecondsConfProp];
			}
		}

		[ConfigurationProperty(failureResetSecondsConfProp, DefaultValue = "600", IsRequired = false)]
		public int FailureResetSeconds {
			get {
				return (int)this[failureResetSecondsConfProp];
			}
		}

		[ConfigurationProperty(clientServerMaxTimeLagSecondsConfProp, DefaultValue = "30", IsRequired = false)]
		public int ClientServerMaxTimeLagSeconds {
			get {
				return (int)this[clientServerMaxTimeLagSecondsConfProp];
			}
		}
	}
}
