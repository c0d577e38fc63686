/*
 * Describes how client applications are authenticated: the chosen method and, inside the same
 * element, the list of applications with their preshared keys.
 */
using System.Configuration;

namespace CdbcServiceUtils.Config
{
	/// <summary>
	/// CDBC client application authenticate element class
	/// </summary>
	public class ClientApplicationAuthenticationElement : ConfigurationElement
	{
		private const string authMethodConfProp = "authMethod";
		private const string authenticatedApplicationsConfProp = "authenticatedApplications";

		public ClientApplicationAuthenticationElement() : base() {}

		/// <summary>
		/// Values are fixed at 0 and 1; the attribute text from the file is converted to one of
		/// these members.
		/// </summary>
		public enum EnumApplicationAuthMethod
		{
			None = 0,
			ApplicationPsk = 1
		};

		[ConfigurationProperty(authMethodConfProp, IsRequired = true, DefaultValue = EnumApplicationAuthMethod.ApplicationPsk)]
		public EnumApplicationAuthMethod AuthMethod {
			get {
				return (EnumApplicationAuthMethod)this[authMethodConfProp];
			}
		}

		[ConfigurationProperty(authenticatedApplicationsConfProp)]
		public AuthenticatedApplicationsCollection authenticatedApplications {
			get {
				return (AuthenticatedApplicationsCollection)this[authenticatedApplicationsConfProp];
			}
		}
	}
}
