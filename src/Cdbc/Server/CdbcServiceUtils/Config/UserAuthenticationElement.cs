/*
 * Describes how users are authenticated: the chosen method and the list of accepted users with
 * their preshared keys.
 */
using System.Configuration;

namespace CdbcServiceUtils.Config
{
	/// <summary>
	/// CDBC user authenticate element class
	/// </summary>
	public class UserAuthenticationElement : ConfigurationElement
	{
		private const string authMethodConfProp = "authMethod";
		private const string authenticateUsersConfProp = "authenticatedUsers";

		public UserAuthenticationElement() : base() {}

		/// <summary>
		/// Basic and UserPsk are 1 and 2; the property's declared default is UserPsk.
		/// </summary>
		public enum EnumUserAuthMethod
		{
			None = 0,
			Basic = 1,
			UserPsk = 2
		};

		[ConfigurationProperty(authMethodConfProp, IsRequired = true, DefaultValue = EnumUserAuthMethod.UserPsk)]
		public EnumUserAuthMethod AuthMethod {
			get {
				return (EnumUserAuthMethod)this[authMethodConfProp];
			}
		}

		[ConfigurationProperty(authenticateUsersConfProp)]
		public AuthenticatedUsersCollection authenticatedUsers {
			get {
				return (AuthenticatedUsersCollection)this[authenticateUsersConfProp];
			}
		}
	}
}
