/*
 * Maps the configuration entries for accepted users. Each AuthenticatedUserElement holds a user
 * id, its preshared key and an optional comment. AuthenticatedUsersCollection stores these entries
 * keyed by the user id, building one element per entry through CreateNewElement.
 */
using System.Configuration;

namespace CdbcServiceUtils.Config
{
	/// <summary>
	/// CDBC authenticate user element class
	/// </summary>
	public class AuthenticatedUserElement : ConfigurationElement
	{
		private const string userIdConfProp         = "userId";
		private const string userPskConfProp        = "userPsk";
		private const string commentConfProp        = "comment";

		public AuthenticatedUserElement() : base() { }

		/// <summary>
		/// Required and used as the collection key by GetElementKey, so each user is found by this
		/// id.
		/// </summary>
		[ConfigurationProperty(userIdConfProp, IsRequired = true, IsKey = true)]
		public string UserId {
			get {
				return (string)this[userIdConfProp];
			}
		}

		[ConfigurationProperty(userPskConfProp, IsRequired = true, IsKey = false)]
		public string UserPsk {
			get {
				return (string)this[userPskConfProp];
			}
		}

		[ConfigurationProperty(commentConfProp, IsRequired = false, IsKey = false)]
		public string Comment {
			get {
				return (string)this[commentConfProp];
			}
		}
	}

	/// <summary>
	/// CDBC authenticate client user collection class
	/// </summary>
	public class AuthenticatedUsersCollection : ConfigurationElementCollection
    {
		public AuthenticatedUsersCollection() : base() {}

        protected override ConfigurationElement CreateNewElement()
        {
            return new AuthenticatedUserElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((AuthenticatedUserElement)element).UserId;
        }

        /// <summary>
        /// Yields null when the id is not configured, because BaseGet does not throw on a missing
        /// key.
        /// </summary>
        public AuthenticatedUserElement this[string UserId]
        {
			get {
				return (AuthenticatedUserElement)this.BaseGet(UserId);
			}
        }
    }
}
