/*
 * Holds one SNMP variable (OID, value text, value type and optional hex text) and defines how OIDs
 * are ordered. The relation tests rest on the static IsParentOf prefix check. OidStringComparer
 * uses the same check so that a parent sorts ahead of anything under it. OidComparer sorts
 * OidValue objects by handing their Oid strings to OidStringComparer. Each comparer is a single
 * instance, created on the first read of Instance and reused after that.
 */
using System;
using System.Collections.Generic;
using ValteMex.Net.SNMP;
using ValteMex.Logging;

namespace ValteMex.Net.SCL
{
    [Serializable]
    internal class OidValue
    {
        public string Oid { get { return _oid; } }
        public string Value { get { return _value; } }
        public SNMPValueType ValueType { get { return _valueType; } }
        public string HexString { get { return _hexString; } }

        private string _value;
        private string _oid;
        private SNMPValueType _valueType;
        private string _hexString;

        // standard constructor
        public OidValue(string oid, string value, SNMPValueType type)
        {
            // CheckOid throws ArgumentOutOfRangeException before any field is assigned, so no
            // instance is built from an OID that OidHelper.IsValidOid rejects.
            CheckOid(oid);
            _oid = oid;
            _value = value;
            _valueType = type;
        }

        public OidValue(string oid, string value, string hexString, SNMPValueType type)
        {
            CheckOid(oid);
            _oid = oid;
            _value = value;
            _valueType = type;
            // HexString is set only here and in the COID constructor; the other string
            // constructors leave it null.
            _hexString = hexString;
        }

        /// <summary>
        /// Create an OidValue from an SNMP COID object.
        /// </summary>
        /// <param name="snmpOid"></param>
        public OidValue(COID snmpOid)
        {
            // we don't check this OID, because it can be "NULL" for PDUs.
            _value = snmpOid.Value;
            _valueType = snmpOid.ValueType;
            _oid = snmpOid.OID;
            _hexString = snmpOid.HexValue;
        }

        // constructor for values looking to get
        public OidValue(string oid)
        {
            CheckOid(oid);
            _oid = oid;
            _valueType = SNMPValueType.asnNull;
            _value = null;
        }

        // these functions determine the relations between two OidValues
        public bool IsParent(OidValue potentialChild)
        {
            // This OID is passed as the parent, so a.IsParent(b) gives the same result as
            // b.IsChild(a).
            return IsParentOf(this._oid, potentialChild._oid);
        }

        public bool IsChild(OidValue potentialParent)
        {
            return IsParentOf(potentialParent._oid, this._oid);
        }

        public bool IsSibling(OidValue sibling)
        {
            string normalizedSource = Oid.TrimEnd('.');
            int parentDelimPosition = Oid.LastIndexOf('.');
            string parentOid = normalizedSource.Substring(0, parentDelimPosition);

            string normalizedSibling = sibling.Oid.TrimEnd('.');
            int siblingParentDelimPosition = sibling.Oid.LastIndexOf('.');
            string siblingOid = normalizedSibling.Substring(0, siblingParentDelimPosition);

            return parentOid.Equals(siblingOid);
        }

        public bool IsScalarFor(string scalarOid)
        {
            // True for a scalar's instance OID: either this OID equals scalarOid ignoring case and
            // already ends in ".0", or it is scalarOid plus exactly ".0". For scalarOid
            // 1.3.6.1.2.1.1.3, the OID 1.3.6.1.2.1.1.3.0 is two characters longer, starts with
            // scalarOid and ends in ".0", so it passes.
            if (String.Compare(Oid, scalarOid, true) == 0
                && Oid.EndsWith(".0"))
            {
                return true;
            }
            if (Oid.Length != scalarOid.Length + 2) 
                return false;
            if (!Oid.StartsWith(scalarOid)) 
                return false;
            if (Oid.EndsWith(".0")) 
                return true;
            return false;
        }

        private void CheckOid(string oid)
        {
            if (!OidHelper.IsValidOid(oid))
            {
                throw new ArgumentOutOfRangeException("oid", 
                    String.Format("String \"{0}\" is not a valid OID.", oid));
            }
        }

        public static bool IsParentOf(string parent, string child)
        {
            return 
                child.StartsWith(parent) // child-of test
                && child.IndexOf('.', parent.Length) == parent.Length; // immediate-child test
            // don't need to compare lengths, since child.Length must be greater, else the second test
            // would fail
        }
    }

    internal class OidComparer : IComparer<OidValue>
    {
        #region Singleton instance

        private static OidComparer _instance;
        public static OidComparer Instance
        {
            get
            {
                return _instance ?? (_instance = new OidComparer());
            }
        }

        #endregion // Singleton instance

        private OidStringComparer _comparer = OidStringComparer.Instance;

        private OidComparer()
        {
        }

        #region IComparer<OidValue> Members

        public int Compare(OidValue x, OidValue y)
        {
            // Only the Oid strings take part in the ordering; values and value types are ignored.
            return _comparer.Compare(x.Oid, y.Oid);
        }

        #endregion
    }

    internal class OidStringComparer : IComparer<string>
    {
        private static readonly Log myLog = new Log();

        #region Singleton instance

        private static OidStringComparer _instance;
        public static OidStringComparer Instance
        {
            get
            {
                return _instance ?? (_instance = new OidStringComparer());
            }
        }

        #endregion // Singleton instance

        private OidStringComparer()
        { }

        #region IComparer<string> Members

        public int Compare(string x, string y)
        {
            // Any OID that OidHelper.IsValidOid rejects sorts after every valid one, and two
            // rejected OIDs compare as equal.
            if (!OidHelper.IsValidOid(x))
            {
                if (!OidHelper.IsValidOid(y))
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else if (!OidHelper.IsValidOid(y))
            {
                return -1;
            }

            if (String.Equals(x, y))
            {
                return 0;
            }

            if (OidValue.IsParentOf(x, y))
            {
                return -1;
            }
            else if (OidValue.IsParentOf(y, x))
            {
                return 1;
            }

            string[] xNodes = x.Split('.');
            string[] yNodes = y.Split('.');
            for (int i = 0; i < Math.Min(xNodes.Length, yNodes.Length); i++)
            {
                UInt64 xValue = Convert.ToUInt64(xNodes[i]);
                UInt64 yValue = Convert.ToUInt64(yNodes[i]);
                if (xValue < yValue)
                {
                    return -1;
                }
                else if (yValue < xValue)
                {
                    return 1;
                }
            }

            // Reached only when every shared node is numerically equal and neither OID is a parent
            // of the other. The error is logged and the OID with more nodes is placed first.
            myLog.ErrorFormat("Got to what *should* be unreachable code in OidValue comparer.  OIDs: \"{0}\" , \"{1}\"", x, y);

            if (xNodes.Length > yNodes.Length)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }

        #endregion
    }
}
