/*
 * Maps numeric error codes from the SNMP control to SnmpErrorCode, and maps that enum to
 * user-readable text. It also wraps a raw code and its message into an SnmpException, and copies
 * the child values out of a list of OidValue results. TranslateCode provides the mapped code for
 * ThrowHelper, and LookupErrorMessage can turn the mapped code into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.Logging;

namespace ValteMex.Net.SCL
{
    public class SnmpUtils
    {
        public const int GET_BULK_COUNT = 100;

        public static Log myLog = new Log();

        public static string LookupErrorMessage(SnmpErrorCode code)
        {
            switch (code)
            {
                case SnmpErrorCode.Success:
                    // Success maps to an empty string; any code without its own case, UnknownError
                    // included, falls to the default text.
                    return string.Empty;
                case SnmpErrorCode.MIBNameNotFound:
                    return "MIB name not found.";
                case SnmpErrorCode.ElementNameNotFound:
                    return @"Element not found within given OID or MIB.";
                case SnmpErrorCode.OIDNotFound:
                    return @"OID not found.";
                case SnmpErrorCode.NetworkFailure:
                    return "An error occurred while sending or receiving the SNMP request.";
                case SnmpErrorCode.AuthenticationFailure:
                    return "Insufficient SNMP priviliges for the given operation.";
                case SnmpErrorCode.ParameterProblem:
                    return "One or more parameters for the SNMP request were invalid.";
                case SnmpErrorCode.Timeout:
                    return "Timeout";
                case SnmpErrorCode.FIPSError:
                    return "FIPS restrictions are enabled on this machine, but an algorithm that does not meet FIPS compliance was selected.";
                default:
                    return @"Unknown error.";
            }
        }

        public static SnmpErrorCode TranslateCode(uint code)
        {
            // Zero and 31040 return before the debug log, so success and timeout codes are not
            // logged; every other code is.
            if (0 == code)
                return SnmpErrorCode.Success;

            if (31040 == code)
            {
                return SnmpErrorCode.Timeout;
            }

            myLog.DebugFormat("Received error code {0} from SNMP control.", code.ToString());
            // The inclusive range 1004 to 10093 is tested before the switch, so 10060, for
            // example, becomes NetworkFailure; codes in this range never reach the switch.
            if (code >= 1004 && code <= 10093)
                return SnmpErrorCode.NetworkFailure;
            switch (code)
            {
                case 31002:
                    return SnmpErrorCode.OIDNotFound; // Discovery error: No object variables found.
                // 31017 and 31208 through 31219 all map to AuthenticationFailure; any code not
                // listed in this method ends at UnknownError.
                case 31017:
                case 31208:
                case 31209:
                case 31210:
                case 31211:
                case 31212:
                case 31213:
                case 31214:
                case 31215:
                case 31216:
                case 31217:
                case 31218:
                case 31219:
                    return SnmpErrorCode.AuthenticationFailure;
                case 31204:// The improper formatted OID is invalid.
                case 31206:// NULL value found in OID (element or pointer is empty).
                    return SnmpErrorCode.ParameterProblem;
                case 31040: //SERR_COMM_OPEN_SESS from SNMPQueryControl -> SnmpBase.cs -> SnmpCommunication.cs using Bin/SNMPTrap.dll
                    return SnmpErrorCode.Timeout;
                case 31224: // SERR_FIPS_ERROR AES
                case 31225: // SERR_FIPS_ERROR DES
                    return SnmpErrorCode.FIPSError;
                default:
                    return SnmpErrorCode.UnknownError;
            }
        }

        internal static SnmpException ThrowHelper(uint errorCode, string errorMessage)
        {
            // The raw code is prefixed in parentheses: code 31002 with text "No data" gives
            // "(31002) No data" and maps to OIDNotFound. The exception is returned, not thrown, so
            // the caller must throw it.
            string newMessage = String.Format("({0}) {1}", errorCode, errorMessage);
            SnmpErrorCode mapped = TranslateCode(errorCode);


            return new SnmpException(mapped, new Exception(newMessage));
        }

        /// <summary>
        /// Extracts child values from the source into the dest.
        /// </summary>
        /// <returns>True if a non-child was encountered; false otherwise.</returns>
        internal static bool ExtractChildren(List<OidValue> source, List<OidValue> dest, OidValue parent)
        {
            // Every item in source is checked, and the loop does not stop at the first non-child.
            // Matches are appended to dest in source order without clearing dest. IsChild relies
            // on IsParentOf, so deeper descendants of parent also count as children.
            bool foundNonChild = false;
            source.ForEach(delegate(OidValue value)
            {
                if (value.IsChild(parent))
                {
                    dest.Add(value);
                }
                else
                {
                    foundNonChild = true;
                }
            });

            return foundNonChild;
        }
    }
}
