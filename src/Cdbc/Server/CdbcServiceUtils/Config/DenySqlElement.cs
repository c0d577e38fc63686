/*
 * Holds the list of SQL patterns configured to be refused. Each DenySqlElement carries one pattern
 * and an optional comment. DenySqlsCollection stores the elements keyed by the pattern text and
 * allows access either by pattern or by position.
 */
using System.Configuration;

namespace CdbcServiceUtils.Config
{
    public class DenySqlElement : ConfigurationElement
    {
        private const string sqlPatternConfProp = "sqlPattern";
        private const string commentConfProp = "comment";

        public DenySqlElement() : base() { }

        [ConfigurationProperty(sqlPatternConfProp, IsRequired = true, IsKey = false)]
        public string SqlPattern
        {
            get
            {
                return (string)this[sqlPatternConfProp];
            }
        }

        [ConfigurationProperty(commentConfProp, IsRequired = false, IsKey = false)]
        public string Comment
        {
            get
            {
                return (string)this[commentConfProp];
            }
        }
    }

    public class DenySqlsCollection : ConfigurationElementCollection
    {
        public DenySqlsCollection() : base() { }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DenySqlElement();
        }

        /// <summary>
        /// The pattern text itself is the key, so two entries with identical pattern text fall
        /// under one key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DenySqlElement)element).SqlPattern;
        }

        public DenySqlElement this[string denySql]
        {
            get
            {
                return (DenySqlElement)this.BaseGet(denySql);
            }
        }

        /// <summary>
        /// Positional access lets callers walk every pattern in configuration order, from 0 to
        /// Count - 1.
        /// </summary>
        public DenySqlElement this[int index]
        {
            get
            {
                return (DenySqlElement)this.BaseGet(index);
            }
        }
    }
}
