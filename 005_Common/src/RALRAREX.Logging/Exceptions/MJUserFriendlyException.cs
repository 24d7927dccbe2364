/*
 * Serializable exception for messages meant for users, optionally tied to one or more property
 * names. The format constructors run string.Format on the message before delegating to the plain
 * ones. GetPropertiesNames yields PropertyName first when it is non-empty, then each additional
 * name. It is an iterator, so it reads both properties when it is enumerated, not when it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

namespace RALRAREX.Logging.Exceptions
{
    [Serializable()]
    public class MJUserFriendlyException : Exception
    {
        public string PropertyName
        {
            get;
            set;
        }

        public List<string> AdditionalPropertiesNames
        {
            get;
            set;
        }

        public MJUserFriendlyException()
        {
        }

        public MJUserFriendlyException(string message) : base(message)
        {

        }

        public MJUserFriendlyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// A placeholder that has no matching entry in args makes string.Format throw
        /// FormatException before the base constructor runs.
        /// </summary>
        public MJUserFriendlyException(string message, params object[] args) : this(string.Format(message, args))
        {
            
        }

        public MJUserFriendlyException(string message, Exception innerException, params object[] args)
            : this(string.Format(message, args), innerException)
        {
        }

        public IEnumerable<string> GetPropertiesNames()
        {
            if (!string.IsNullOrEmpty(PropertyName)) { yield return PropertyName; }
            if (AdditionalPropertiesNames != null)
            {
                foreach (var name in AdditionalPropertiesNames)
                {
                    yield return name;
                }
            }
        }
    }
}
