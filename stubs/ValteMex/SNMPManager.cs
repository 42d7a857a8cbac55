// Stand-in for the query manager of the maker's SNMP engine ValteMex.Net.SNMP, which cannot be had
// here. It hands the protocol work to Debian net-snmp's command-line tools (package "snmp"):
// snmpget, snmpgetnext, snmpbulkget and snmpset, run on a worker thread, and maps their output and
// errors to the engine's reply and error numbers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValteMex.Net.SNMP
{
    public class SNMPManager : ISNMPManager
    {
        /// <summary>
        /// The tool's message for each error and the engine's number for it.
        /// </summary>
        private static readonly string[][] ErrorTable =
        {
            new[] { "Timeout", "31040" },
            new[] { "Unknown host", "10065" },
            new[] { "send", "10093" },
            new[] { "Authentication failure", "31017" },
            new[] { "Unknown user name", "31208" },
            new[] { "Unsupported security level", "31209" },
            new[] { "Decryption error", "31210" },
            new[] { "authorizationError", "31211" },
            new[] { "noAccess", "31211" },
            new[] { "notWritable", "31211" },
            new[] { "readOnly", "31211" },
            new[] { "noSuchName", "31002" },
            new[] { "Unknown Object Identifier", "31204" },
            new[] { "Invalid object identifier", "31204" },
            new[] { "length requirements", "31206" },
            new[] { "Error generating", "31206" }
        };

        private const uint NoSuchObject = 31002;
        private const uint AccessRefused = 31211;
        private const uint UnknownError = 31000;

        /// <summary>
        /// The types whose value is the tool's text as it stands.
        /// </summary>
        private static readonly Dictionary<string, SNMPValueType> PlainTypes = new Dictionary<string, SNMPValueType>
        {
            { "INTEGER", SNMPValueType.asnInteger },
            { "Counter32", SNMPValueType.asnCounter },
            { "Gauge32", SNMPValueType.asnGuage },
            { "Counter64", SNMPValueType.asnCounter64 },
            { "UInteger32", SNMPValueType.asnUInt32 },
            { "Opaque", SNMPValueType.asnOpaque }
        };

        private static readonly Regex VarBindLine = new Regex(@"^\.?(\d+(?:\.\d+)*) = (.*)$");
        private static readonly Regex TypedValue = new Regex(@"^([\w -]+?): ?(.*)$");

        private readonly List<Query> _inFlight = new List<Query>();

        private sealed class Query
        {
            public Process Process;
            public bool Cancelled;
        }

        public bool BeginQuery(SNMPRequest request, bool synchronous, out int errorCode, out string errorMessage)
        {
            errorCode = 0;
            errorMessage = string.Empty;

            Query query = new Query();
            lock (_inFlight)
            {
                _inFlight.Add(query);
            }

            if (synchronous)
            {
                Run(request, query);
            }
            else
            {
                new Thread(() => Run(request, query)) { IsBackground = true }.Start();
            }
            return true;
        }

        /// <summary>
        /// Ends every query still in flight; their reply delegates are not called.
        /// </summary>
        public void Cancel()
        {
            lock (_inFlight)
            {
                foreach (Query query in _inFlight)
                {
                    query.Cancelled = true;
                    if (query.Process != null)
                    {
                        try { query.Process.Kill(); }
                        catch (InvalidOperationException) { }
                    }
                }
                _inFlight.Clear();
            }
        }

        private void Run(SNMPRequest request, Query query)
        {
            SNMPResponse response = new SNMPResponse();
            response.UserObject = request.UserObject;
            bool readsNext = request.QueryType != SNMPQueryType.Get && request.QueryType != SNMPQueryType.WalkGetList
                && request.QueryType != SNMPQueryType.Set;

            response.ErrorNumber = FipsError(request);
            if (response.ErrorNumber == 0)
            {
                string output, error;
                int exitCode;
                try
                {
                    exitCode = RunTool(request, query, out output, out error);
                }
                catch (Exception e)
                {
                    // A request that cannot be run, such as one with no address, fails like one
                    // the tool cannot generate, through the reply.
                    output = string.Empty;
                    error = "Error generating request: " + e.Message;
                    exitCode = 1;
                }
                if (query.Cancelled)
                {
                    return;
                }
                response.ErrorNumber = ParseOutput(output, response.OIDs, readsNext);
                if (exitCode != 0 || error.Trim().Length > 0)
                {
                    uint code = TranslateError(error);
                    // A v1 agent refuses a set with noSuchName.
                    if (request.QueryType == SNMPQueryType.Set && code == NoSuchObject)
                    {
                        code = AccessRefused;
                    }
                    // A v1 get-next past the end of the MIB answers noSuchName: the walk is over.
                    if (!(readsNext && code == NoSuchObject))
                    {
                        response.ErrorNumber = code;
                    }
                }
                if (response.ErrorNumber != 0)
                {
                    response.OIDs.Clear();
                }
            }

            lock (_inFlight)
            {
                if (query.Cancelled)
                {
                    return;
                }
                _inFlight.Remove(query);
            }

            if (request.Callback != null)
            {
                request.Callback(response);
            }
        }

        private int RunTool(SNMPRequest request, Query query, out string output, out string error)
        {
            string tool;
            StringBuilder args = new StringBuilder("-m \"\" -On -Ox ");
            switch (request.QueryType)
            {
                case SNMPQueryType.Get:
                case SNMPQueryType.WalkGetList:
                    tool = "snmpget";
                    break;
                case SNMPQueryType.GetBulk:
                    tool = "snmpbulkget";
                    args.AppendFormat("-Cn{0} -Cr{1} ", request.NonRepeaters, request.MaxReps);
                    break;
                case SNMPQueryType.Set:
                    tool = "snmpset";
                    break;
                default:
                    tool = "snmpgetnext";
                    break;
            }

            AppendSecurity(request, args);
            if (request.Timeout > TimeSpan.Zero)
            {
                args.AppendFormat(CultureInfo.InvariantCulture, "-t {0} ", request.Timeout.TotalSeconds);
            }
            args.AppendFormat("-r {0} ", Math.Max(0, request.Retries));
            args.Append(request.IP.AddressFamily == AddressFamily.InterNetworkV6
                ? string.Format("udp6:[{0}]:{1}", request.IP, request.TargetPort)
                : string.Format("{0}:{1}", request.IP, request.TargetPort));
            for (int i = 0; i < request.OIDs.Count; i++)
            {
                args.Append(' ').Append(Quote(request.OIDs[i]));
                if (request.QueryType == SNMPQueryType.Set)
                {
                    args.Append(" s ").Append(Quote(request.Values[i]));
                }
            }

            ProcessStartInfo info = new ProcessStartInfo(tool, args.ToString());
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            using (Process process = new Process { StartInfo = info })
            {
                lock (_inFlight)
                {
                    if (query.Cancelled)
                    {
                        output = error = string.Empty;
                        return 0;
                    }
                    process.Start();
                    query.Process = process;
                }
                // The tools write a few lines to stderr at most, so reading it second cannot block.
                output = process.StandardOutput.ReadToEnd();
                error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static void AppendSecurity(SNMPRequest request, StringBuilder args)
        {
            if (request.SNMPVersion < 3)
            {
                args.AppendFormat("-v {0} -c {1} ", request.SNMPVersion == 1 ? "1" : "2c", Quote(request.Community ?? string.Empty));
                return;
            }

            CV3SessionHandle handle = request.SessionHandle ?? new CV3SessionHandle();
            string level = handle.AuthType == SNMPAuth.None ? "noAuthNoPriv"
                : handle.PrivacyType == SNMPPriv.None ? "authNoPriv" : "authPriv";
            args.AppendFormat("-v 3 -u {0} -l {1} ", Quote(handle.Username), level);
            if (!string.IsNullOrEmpty(handle.ContextName))
            {
                args.AppendFormat("-n {0} ", Quote(handle.ContextName));
            }
            if (handle.AuthType == SNMPAuth.None)
            {
                return;
            }

            args.AppendFormat("-a {0} ", handle.AuthType == SNMPAuth.MD5 ? "MD5" : "SHA");
            // A key is the hex master key that the password would give.
            args.Append(string.IsNullOrEmpty(handle.AuthPassword)
                ? "-3m " + Quote(handle.AuthKey) + " "
                : "-A " + Quote(handle.AuthPassword) + " ");
            if (handle.PrivacyType == SNMPPriv.None)
            {
                return;
            }

            string[] privacy = { "", "DES", "AES", "AES-192", "AES-256" };
            args.AppendFormat("-x {0} ", privacy[(int)handle.PrivacyType]);
            args.Append(string.IsNullOrEmpty(handle.PrivacyPassword)
                ? "-3M " + Quote(handle.PrivacyKey) + " "
                : "-X " + Quote(handle.PrivacyPassword) + " ");
        }

        /// <summary>
        /// With FIPS restrictions on, the non-compliant algorithms are refused before sending.
        /// </summary>
        private static uint FipsError(SNMPRequest request)
        {
            CV3SessionHandle handle = request.SessionHandle;
            if (request.SNMPVersion < 3 || handle == null || !FipsEnabled())
            {
                return 0;
            }
            if (handle.AuthType != SNMPAuth.None && handle.PrivacyType == SNMPPriv.DES56)
            {
                return 31225;
            }
            return handle.AuthType == SNMPAuth.MD5 ? 31224u : 0;
        }

        private static bool FipsEnabled()
        {
            try
            {
                return File.ReadAllText("/proc/sys/crypto/fips_enabled").Trim() == "1";
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static uint TranslateError(string error)
        {
            foreach (string[] entry in ErrorTable)
            {
                if (error.IndexOf(entry[0], StringComparison.Ordinal) >= 0)
                {
                    return uint.Parse(entry[1]);
                }
            }
            return UnknownError;
        }

        /// <summary>
        /// Reads the "-On" lines of the tool; a hex string may wrap onto further lines. End of MIB
        /// lines are dropped; a missing object or instance gives the no-object error.
        /// </summary>
        private static uint ParseOutput(string output, List<COID> oids, bool readsNext)
        {
            List<string[]> varBinds = new List<string[]>();
            foreach (string line in output.Split('\n'))
            {
                Match match = VarBindLine.Match(line.TrimEnd('\r'));
                if (match.Success)
                {
                    varBinds.Add(new[] { match.Groups[1].Value, match.Groups[2].Value });
                }
                else if (varBinds.Count > 0)
                {
                    varBinds[varBinds.Count - 1][1] += " " + line.Trim();
                }
            }

            uint errorNumber = 0;
            foreach (string[] varBind in varBinds)
            {
                string text = varBind[1].Trim();
                if (text.StartsWith("No Such Object") || text.StartsWith("No Such Instance"))
                {
                    errorNumber = NoSuchObject;
                }
                else if (!text.StartsWith("No more variables left"))
                {
                    oids.Add(ParseValue(varBind[0], text));
                }
            }
            return readsNext ? 0 : errorNumber;
        }

        private static COID ParseValue(string oid, string text)
        {
            COID result = new COID { OID = oid, Value = text, ValueType = SNMPValueType.asnString };
            Match typed = TypedValue.Match(text);
            string type = typed.Success ? typed.Groups[1].Value : text;
            string data = typed.Success ? typed.Groups[2].Value.Trim() : string.Empty;
            SNMPValueType plainType;
            if (PlainTypes.TryGetValue(type, out plainType))
            {
                result.ValueType = plainType;
                result.Value = data;
                return result;
            }
            switch (type)
            {
                case "Timeticks":
                    // "(12345) 0:02:03.45": the number in brackets counts hundredths.
                    result.ValueType = SNMPValueType.asnTimeTicks;
                    result.Value = data.Substring(1, data.IndexOf(')') - 1);
                    break;
                case "OID":
                    result.ValueType = SNMPValueType.asnOid;
                    result.Value = data.TrimStart('.');
                    break;
                case "IpAddress":
                    result.ValueType = SNMPValueType.asnIpAddress;
                    result.Value = data;
                    result.HexValue = BitConverter.ToString(IPAddress.Parse(data).GetAddressBytes()).Replace("-", "");
                    break;
                case "Hex-STRING":
                case "BITS":
                case "Network Address":
                    result.ValueType = type == "BITS" ? SNMPValueType.asnBits
                        : type == "Network Address" ? SNMPValueType.asnNsapAddress : SNMPValueType.asnString;
                    SetBytes(result, HexBytes(data));
                    break;
                case "NULL":
                    result.ValueType = SNMPValueType.asnNull;
                    SetBytes(result, new byte[0]);
                    break;
                case "STRING":
                    SetBytes(result, Encoding.UTF8.GetBytes(Unquote(data)));
                    break;
                default:
                    // "" stands for an empty string.
                    SetBytes(result, Encoding.UTF8.GetBytes(Unquote(text)));
                    break;
            }
            return result;
        }

        private static byte[] HexBytes(string data)
        {
            List<byte> bytes = new List<byte>();
            foreach (string part in data.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries))
            {
                byte b;
                if (part.Length == 2 && byte.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                {
                    bytes.Add(b);
                }
            }
            return bytes.ToArray();
        }

        private static void SetBytes(COID result, byte[] bytes)
        {
            result.Value = Encoding.UTF8.GetString(bytes);
            result.HexValue = BitConverter.ToString(bytes).Replace("-", "");
        }

        private static string Unquote(string text)
        {
            return text.Length >= 2 && text[0] == '"' ? text.Substring(1, text.Length - 2).Replace("\\\"", "\"") : text;
        }

        private static string Quote(string arg)
        {
            return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
