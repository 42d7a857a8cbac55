/*
 * Wraps a CV3SessionHandle holding the SNMPv3 user, context, authentication and privacy settings,
 * and exposes them read-only. SnmpObjectPool.TranslateRequest passes the handle to the request as
 * its session handle.
 */
using ValteMex.Net.SNMP;

namespace ValteMex.Net.SCL
{
    public class V3Credentials
    {
        private readonly CV3SessionHandle _sessionHandle;

        #region Public Interface
        public V3Credentials(CV3SessionHandle handle)
        {
            // Builds a new CV3SessionHandle from the given one rather than keeping the caller's
            // object.
            _sessionHandle =  new CV3SessionHandle(handle);
        }

        public V3Credentials(string username, string context,
            SNMPAuth authType, string authPassword, bool authPasswordIsKey,
            SNMPPriv privacyType, string privPassword, bool privPasswordIsKey)
        {
            _sessionHandle = new CV3SessionHandle();

            Handle.Username = username;
            Handle.ContextName = context;

            Handle.AuthType = authType;
            // Each secret is stored either as a key or as a password, chosen by its flag. The
            // other property is not assigned here, so only one of AuthKey and AuthPassword
            // reflects this argument, and likewise for the privacy pair.
            if (authPasswordIsKey) Handle.AuthKey = authPassword;
            else Handle.AuthPassword = authPassword;

            Handle.PrivacyType = privacyType;
            if (privPasswordIsKey) Handle.PrivacyKey = privPassword;
            else Handle.PrivacyPassword = privPassword;
        }
        #endregion

        #region Internal Interface
        /// <summary>
        /// Internal, so only this assembly reaches the session handle itself; outside code sees the
        /// read-only properties below.
        /// </summary>
        internal CV3SessionHandle Handle
        {
            get { return _sessionHandle; }
        }
        #endregion

        public string Username
        {
            get { return _sessionHandle.Username; }
        }

        public string Context
        {
            get { return _sessionHandle.ContextName; }
        }

        public SNMPAuth AuthType
        {
            get { return _sessionHandle.AuthType; }
        }

        public string AuthPassword
        {
            get { return _sessionHandle.AuthPassword; }
        }

        public string AuthKey
        {
            get { return _sessionHandle.AuthKey; }
        }

        public SNMPPriv PrivacyType
        {
            get { return _sessionHandle.PrivacyType; }
        }

        public string PrivacyPassword
        {
            get { return _sessionHandle.PrivacyPassword; }
        }

        public string PrivacyKey
        {
            get { return _sessionHandle.PrivacyKey; }
        }
    }
}
