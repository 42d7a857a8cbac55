/*
 * Holds the target host, port, SNMP version, community string or v3 credentials, and the timeout
 * and retry settings that SnmpObjectPool.TranslateRequest copies into each request.
 */
using System;

using System.Net;

namespace ValteMex.Net.SCL
{
    public class SnmpContext
    {
        private int _snmpVersion;

        public SnmpContext()
        {
            // Defaults to SNMPv2 on agent port 161. Timeout and Retries are read from the pool's
            // defaults at construction, so later changes to those defaults leave this context
            // unchanged.
            SnmpVersion = 2;
            TargetPort = 161;
            Timeout = SnmpObjectPool.Timeout;
            Retries = SnmpObjectPool.Retries;
        }

        public SnmpContext(SnmpContext other)
        {
            HostAddress = other.HostAddress;
            // Copied through the field and so skips the range check; the source already holds a
            // version that passed it.
            _snmpVersion = other._snmpVersion;
            // A new V3Credentials is built around the source's handle, so the two contexts do not
            // share a credentials object.
            Credentials = other.Credentials == null || other.Credentials.Handle == null ? null :
                new V3Credentials(other.Credentials.Handle);
            CommunityString = other.CommunityString;
            TargetPort = other.TargetPort;
            Timeout = other.Timeout;
            Retries = other.Retries;
        }

        public int TargetPort { get; set; }

        public IPAddress HostAddress { get; set; }
        public V3Credentials Credentials { get; set; }

        public string CommunityString { get; set; }

        public TimeSpan Timeout { get; set; }

        public int Retries { get; set; }

        public int SnmpVersion
        {
            get { return _snmpVersion; }
            set
            {
                CheckSnmpVersion(value);
                _snmpVersion = value;
            }
        }

        private void CheckSnmpVersion(int version)
        {
            if (version > 3 || version < 1) throw new ArgumentOutOfRangeException("SnmpVersion");
        }

        /// <summary>
        /// Version 3 needs Credentials, and versions 1 and 2 need a non-empty community string.
        /// </summary>
        internal void CheckQueryReadiness()
        {
            if (SnmpVersion == 3)
            {
                if (Credentials == null) throw new InvalidOperationException("Credentials object missing for SNMP v3 request, set Credentials property.");
            }
            else
            {
                if (string.IsNullOrEmpty(CommunityString)) throw new InvalidOperationException("Missing community string, set CommunityString property.");
            }
        }
    }
}
