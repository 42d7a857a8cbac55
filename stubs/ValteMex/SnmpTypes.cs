// Stand-in for the request, reply and value types of the maker's SNMP engine ValteMex.Net.SNMP,
// which cannot be had here. SNMPManager.cs does the protocol work through net-snmp's tools.
using System;
using System.Collections.Generic;
using System.Net;

namespace ValteMex.Net.SNMP
{
    /// <summary>
    /// Get and WalkGetList read the listed OIDs; GetNext and Walk read the OID after each;
    /// GetBulk reads with non-repeaters and max-repetitions; Set writes each OID's string from Values.
    /// </summary>
    public enum SNMPQueryType
    {
        Get,
        GetNext,
        Walk,
        WalkGetList,
        GetBulk,
        Set
    }

    /// <summary>
    /// The ASN.1 tag of each type, so every value fits a byte.
    /// </summary>
    public enum SNMPValueType : byte
    {
        asnInteger = 0x02,
        asnBits = 0x03,
        asnString = 0x04,
        asnNull = 0x05,
        asnOid = 0x06,
        asnIpAddress = 0x40,
        asnCounter = 0x41,
        asnGuage = 0x42,
        asnTimeTicks = 0x43,
        asnOpaque = 0x44,
        asnNsapAddress = 0x45,
        asnCounter64 = 0x46,
        asnUInt32 = 0x47
    }

    public enum SNMPAuth : byte
    {
        None,
        MD5,
        SHA1
    }

    public enum SNMPPriv : byte
    {
        None,
        DES56,
        AES128,
        AES192,
        AES256
    }

    public class CV3SessionHandle
    {
        public CV3SessionHandle()
        {
            Username = ContextName = AuthPassword = AuthKey = PrivacyPassword = PrivacyKey = string.Empty;
        }

        public CV3SessionHandle(CV3SessionHandle other)
        {
            Username = other.Username;
            ContextName = other.ContextName;
            AuthType = other.AuthType;
            AuthPassword = other.AuthPassword;
            AuthKey = other.AuthKey;
            PrivacyType = other.PrivacyType;
            PrivacyPassword = other.PrivacyPassword;
            PrivacyKey = other.PrivacyKey;
        }

        public string Username { get; set; }
        public string ContextName { get; set; }
        public SNMPAuth AuthType { get; set; }
        public string AuthPassword { get; set; }
        public string AuthKey { get; set; }
        public SNMPPriv PrivacyType { get; set; }
        public string PrivacyPassword { get; set; }
        public string PrivacyKey { get; set; }
    }

    /// <summary>
    /// One returned variable: OID without a leading dot, the value as text (numbers as digits,
    /// timeticks in hundredths, strings decoded) and, for byte-valued types, the bytes in hex.
    /// </summary>
    public class COID
    {
        public string OID { get; set; }
        public string Value { get; set; }
        public string HexValue { get; set; }
        public SNMPValueType ValueType { get; set; }
    }

    public class SNMPReply
    {
        public delegate void ReplyDelegate(SNMPResponse response);
    }

    public class SNMPRequest
    {
        public SNMPRequest()
        {
            SNMPVersion = 2;
            TargetPort = 161;
            OIDs = new List<string>();
            Values = new List<string>();
            Timeout = TimeSpan.FromSeconds(2);
            Retries = 1;
        }

        public int SNMPVersion { get; set; }
        public string Community { get; set; }
        public CV3SessionHandle SessionHandle { get; set; }
        public IPAddress IP { get; set; }
        public int TargetPort { get; set; }
        public List<string> OIDs { get; private set; }
        public List<string> Values { get; private set; }
        public SNMPQueryType QueryType { get; set; }
        public int NonRepeaters { get; set; }
        public int MaxReps { get; set; }
        public int Retries { get; set; }
        public TimeSpan Timeout { get; set; }
        public object UserObject { get; set; }

        internal SNMPReply.ReplyDelegate Callback { get; private set; }

        public void SetCallbackDelegate(SNMPReply.ReplyDelegate callback)
        {
            Callback = callback;
        }
    }

    public class SNMPResponse
    {
        public SNMPResponse()
        {
            OIDs = new List<COID>();
        }

        /// <summary>
        /// Zero on success; otherwise the engine's error number.
        /// </summary>
        public uint ErrorNumber { get; set; }
        public List<COID> OIDs { get; private set; }
        public object UserObject { get; set; }
    }

    public interface ISNMPManager
    {
        bool BeginQuery(SNMPRequest request, bool synchronous, out int errorCode, out string errorMessage);
        void Cancel();
    }
}
