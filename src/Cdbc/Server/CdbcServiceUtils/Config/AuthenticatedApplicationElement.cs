/*
 * Maps the configuration entries for client applications. Each AuthenticatedApplicationElement
 * holds an application id, its preshared key and an optional comment.
 * AuthenticatedApplicationsCollection gathers these entries keyed by the id. The configuration
 * system calls CreateNewElement for each entry it reads and GetElementKey to file that entry under
 * its id.
 */
using System;
using System.Configuration;

namespace CdbcServiceUtils.Config
{
	/// <summary>
	/// CDBC authenticate client application element class
	/// </summary>
	public class AuthenticatedApplicationElement : ConfigurationElement
	{
		private const string applicationIdConfProp = "applicationId";
		private const string applicationPskConfProp = "applicationPsk";
		private const string commentConfProp = "comment";

		public AuthenticatedApplicationElement() : base() { }

		/// <summary>
		/// Required, and the key returned by GetElementKey, so this value is what the collection
		/// indexer matches on.
		/// </summary>
		[ConfigurationProperty(applicationIdConfProp, IsRequired = true, IsKey = true)]
		public string ApplicationId {
			get {
				return (string)this[applicationIdConfProp];
			}
		}

		[ConfigurationProperty(applicationPskConfProp, IsRequired = true, IsKey = false)]
		public string ApplicationPsk {
			get {
				return (string)this[applicationPskConfProp];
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
	/// CDBC authenticate client application collection class
	/// </summary>
	public class AuthenticatedApplicationsCollection : ConfigurationElementCollection
    {
		public AuthenticatedApplicationsCollection() : base() {}

        protected override ConfigurationElement CreateNewElement()
        {
            return new AuthenticatedApplicationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((AuthenticatedApplicationElement)element).ApplicationId;
        }

        /// <summary>
        /// BaseGet returns null instead of throwing when no entry has the given id, so callers must
        /// check the result before reading the key.
        /// </summary>
        public AuthenticatedApplicationElement this[string ApplicationId]
        {
			get {
				return (AuthenticatedApplicationElement)this.BaseGet(ApplicationId);
			}
        }
    }
}
