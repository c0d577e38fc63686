/*
 * Root configuration section that ties the server settings together. It exposes user
 * authentication, client application authentication, intrusion prevention limits, connection
 * strings and denied SQL patterns as child elements. Each child is read from the section's
 * property bag by its name and cast to its element type.
 */
using System.Configuration;

namespace CdbcServiceUtils.Config
{
	/// <summary>
	/// CDBC configuration section handler class
	/// </summary>
	public class CdbcConfigurationSectionHandler : ConfigurationSection
	{
		private const string userAuthenticationConfProp = "userAuthentication";
		private const string clientApplicationAuthenticationConfProp = "clientApplicationAuthentication";
		private const string connectionStringsConfProp = "connectionStrings";
		private const string idpsConfProp = "idps";
		private const string cdbcServiceInfoProp = "cdbcServiceInfo";
		private const string denySqlsConfProp = "denySqls";

		[ConfigurationProperty(userAuthenticationConfProp)]
		public UserAuthenticationElement UserAuthority {
			get {
				return (UserAuthenticationElement)this[userAuthenticationConfProp];
			}
		}

		[ConfigurationProperty(clientApplicationAuthenticationConfProp)]
		public ClientApplicationAuthenticationElement ClientApplicationAuthority {
			get {
				return (ClientApplicationAuthenticationElement)this[clientApplicationAuthenticationConfProp];
			}
		}

		/// <summary>
		/// The only child marked required; the other child elements fall back to their defaults
		/// when they are absent.
		/// </summary>
		[ConfigurationProperty(idpsConfProp, IsRequired = true)]
		public IdpsElement Idps {
			get {
				return (IdpsElement)this[idpsConfProp];
			}
		}

		/// <summary>
		/// Reuses the framework's connection string collection type, so entries here follow the
		/// same form as the standard connectionStrings list.
		/// </summary>
		[ConfigurationProperty(connectionStringsConfProp)]
		public ConnectionStringSettingsCollection connectionStrings {
			get {
				return (ConnectionStringSettingsCollection)this[connectionStringsConfProp];
			}
		}

		[ConfigurationProperty(denySqlsConfProp)]
		public DenySqlsCollection denySqls
		{
			get
			{
				return (DenySqlsCollection)this[denySqlsConfProp];
			}
		}
	}
}
