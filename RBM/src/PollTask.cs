/*
 * Polls one host over SNMP for a group of interfaces and turns two consecutive responses into
 * bandwidth results for each interface. UpdateSettings fills the SNMP context from the host's
 * credential, and then Execute starts an asynchronous multi-get of the OIDs list. The response
 * handler moves the previous table into _oldData, stores the new one and hands the task to the
 * completion callback. UpdateStats then compares the two tables, using sysUpTime as the time base,
 * and fills BandwidthData keyed by interface index. The interface list is shared across threads
 * and guarded by _syncObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using ValteMex.Net.SCL;
using System.Linq;

namespace RBM
{
    public class PollTask
    {
        /// <summary>
        /// Supplies PollInterval, which UpdateStats compares with the time between sending a
        /// request and getting its response.
        /// </summary>
        private PollTaskManager _manager;
        private SnmpFetcher _fetcher;
        private SnmpContext _context;
        private readonly Object _syncObject = new object();
        private List<PI_Interface> _pollableInterfaces = new List<PI_Interface>();
        /// <summary>
        /// Callback passed to the constructor; the response handler invokes it after each poll,
        /// successful or not.
        /// </summary>
        private Action<PollTask> _completed;
        /// <summary>
        /// _oldData and _newData hold the previous and the latest response tables. Each has a
        /// single row whose columns are named by OID, and every reader takes Rows[0].
        /// </summary>
        private DataTable _oldData;
        public DataTable _newData;

        /// <summary>
        /// Code from the latest response; it appears in the error message when no data came back.
        /// </summary>
        private SnmpErrorCode _errorCode;
        private Dictionary<Int32,PollResult> _bandwidthData = new Dictionary<Int32, PollResult>();
        /// <summary>
        /// sysUpTime values read from the two tables by UpdateStats before results are built.
        /// TimeSpan.Zero means the value is absent or could not be parsed.
        /// </summary>
        private TimeSpan _oldTime;
        private TimeSpan _newTime;

        public Action<PollTask> Completed;

        #region Properties

        public Host Host { get; set; }
        /// <summary>
        /// Execute sets StartTime, and the response handler sets StopTime and PrevTime. PrevTime is
        /// the previous StopTime and serves as a fallback time base.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime StopTime { get; set; }
        public DateTime PrevTime { get; set; }
        /// <summary>
        /// Set by the manager; a canceled task is neither executed nor processed by its listeners.
        /// </summary>
        public Boolean IsCanceled { get; set; }

        public Dictionary<Int32, PollResult> BandwidthData
        {
            get { return _bandwidthData; }
        }

        /// <summary>
        /// Builds a new list on each read: sysUpTime first, then four OIDs per interface, and two
        /// more for interfaces with 64-bit counters. Those four are the two status values that
        /// GetStatus reads and the 32-bit in and out counters. Example: two interfaces, one with
        /// 64-bit support, give 1 + 4 + 6 = 11 OIDs.
        /// </summary>
        public List<String> OIDs
        {
            get
            {
                var oids = new List<String>();
                // Adding sysUpTime to base requests
                oids.Add("1.3.6.1.2.1.1.3.0");
                // The lock keeps AddInterfaces or RemoveInterfaces on another thread from changing
                // the list during enumeration.
                lock (_syncObject)
                {
                    foreach (var i in _pollableInterfaces)
                    {
                        oids.Add(String.Format("{0}.{1}", "1.3.6.1.2.1.2.2.1.8", i.Index));
                        oids.Add(String.Format("{0}.{1}", "1.3.6.1.2.1.2.2.1.7", i.Index));
                        oids.Add(String.Format("{0}.{1}", "1.3.6.1.2.1.2.2.1.10", i.Index));
                        oids.Add(String.Format("{0}.{1}", "1.3.6.1.2.1.2.2.1.16", i.Index));
                        if (i.IfxCountersSupported)
                        {
                            oids.Add(String.Format("{0}.{1}", "1.3.6.1.2.1.31.1.1.1.6", i.Index));
                            oids.Add(String.Format("{0}.{1}", "1.3.6.1.2.1.31.1.1.1.10", i.Index));
                        }
                    }
                }
                return oids;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The context starts empty, so UpdateSettings must run before Execute to give it an
        /// address and a credential.
        /// </summary>
        public PollTask(PollTaskManager manager, Action<PollTask> completed)
        {
            _completed = completed;
            _manager = manager;
            _fetcher = new SnmpFetcher();
            _context = new SnmpContext();
        }

        public void UpdateSettings()
        {
            var credential = Host.SnmpCredentialInfo.AssignedCredential;
            // Versions below 3 use the community string; version 3 and above use V3Credentials
            // built from the credential's session handle.
            if (credential.Version < 3)
            {
                _context.CommunityString = credential.Community;
            }
            else
            {
                _context.Credentials = new V3Credentials(credential.V3Credential);
            }
            _context.SnmpVersion = credential.Version;
            _context.HostAddress = Host.IPAddress;
            _context.Timeout = TimeSpan.FromMilliseconds(Settings.SNMPTimeout);
            _context.Retries = Settings.SNMPRetries;
        }

        public void Execute()
        {
            // StartTime is recorded before sending because the manager's queue measures the next
            // due time from it.
            StartTime = DateTime.Now;
            try
            {
                _fetcher.BeginGetMultiple(OIDs, _context, false, SnmpResponseHandler, this);
                Logger.Log.Info(String.Format("Task started: Host={0}, Time={1}", Host.IPAddress, StartTime.ToLongTimeString()));
            }
            catch (Exception)
            {
                // A failure to start the request is not rethrown. The handler runs at once with no
                // data and InsufficientData, so the task still reaches the completion callback and
                // is scheduled again.
                SnmpResponseHandler(null, this, SnmpErrorCode.InsufficientData);
            }
        }

        public void AddInterfaces(List<PI_Interface> pInterfaces)
        {
            lock (_syncObject)
            {
                // Duplicates are not checked here.
                _pollableInterfaces.AddRange(pInterfaces);
            }
        }

        public void RemoveInterfaces(List<PI_Interface> pInterfaces)
        {
            lock (_syncObject)
            {
                // Matching uses the list's Contains, which follows PI_Interface equality.
                // ContainsInterface, by contrast, matches by Index only.
                _pollableInterfaces.RemoveAll(pInterfaces.Contains);
            }
        }

        public Boolean ContainsInterface(PI_Interface pInterface)
        {
            lock (_syncObject)
            {
                return _pollableInterfaces.Where(i => i.Index == pInterface.Index).Any();
            }
        }

        public Int32 InterfacesCount
        {
            get
            {
                lock (_syncObject)
                {
                    return _pollableInterfaces.Count;
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Fetcher callback, with the task passed as the user object. Moving the new table into
        /// _oldData is what lets UpdateStats compute deltas, so the first poll leaves _oldData
        /// null. StopTime is copied into PrevTime before it is overwritten so that the previous
        /// completion time is kept.
        /// </summary>
        private void SnmpResponseHandler(DataTable responseData, Object userObject, SnmpErrorCode errorCode)
        {
            var task = userObject as PollTask;

            task.PrevTime = task.StopTime;
            task.StopTime = DateTime.Now;
            task._oldData = task._newData;
            task._newData = responseData;
            task._errorCode = errorCode;
            Logger.Log.Info(String.Format("Task ended: Host={0}, Time={1}, Error={2}", task.Host.IPAddress, task.StopTime.ToLongTimeString(), task._errorCode));

            if (_completed != null)
            {
                _completed(this);
            }
        }

        public void UpdateStats()
        {
            _bandwidthData.Clear();

            _oldTime = GetSysUpTime(_oldData);
            _newTime = GetSysUpTime(_newData);

            // Used only for the log line; it is NaN when there is no older table.
            var deltaTime = _oldData != null ? (_newTime - _oldTime).TotalMilliseconds : Double.NaN;

            Logger.Log.Info(String.Format("Poll data: Host={0} \t Deltatime={1}\r\n OldRow=\r\n{2}\r\n NewRow=\r\n{3}",
                Host.IPAddress, deltaTime, GetDataTableData(_oldData), GetDataTableData(_newData)));

            lock (_syncObject)
            {
                foreach (var i in _pollableInterfaces)
                {
                    // Create poll result. Base on interface counter type.
                    var result = i.IfxCountersSupported ? Create64BitPollResult(i.Index) : Create32BitPollResult(i.Index);
                    // When neither 64-bit counter gives a usable delta, the 32-bit counters are
                    // tried instead. If only one 64-bit direction is valid, the 64-bit result is
                    // kept.
                    if (i.IfxCountersSupported && !result.IsTrafficInValid && !result.IsTrafficOutValid)
                    {
                        // Fallback to 32bit traffic values
                        result = Create32BitPollResult(i.Index);
                    }
                    // A null table means the request failed, and the result keeps its defaults
                    // with NoData set. A slow response only adds a message and keeps the computed
                    // rates.
                    if (_newData == null)
                    {
                        result.ErrorMessage = String.Format("Unable to communicate with host - {0}", _errorCode.ToString());
                        result.NoData = true;
                    }
                    else if ((StopTime - StartTime).TotalMilliseconds > _manager.PollInterval)
                    {
                        result.ErrorMessage = "Host response time is greater then polling interval.";
                    }
                    // Dictionary.Add throws if two pollable interfaces share an Index.
                    _bandwidthData.Add(i.Index, result);
                    if (!String.IsNullOrEmpty(result.ErrorMessage))
                    {
                        Logger.Log.Warn(String.Format("PollResult error: Host={0}, PI_Index={1}, Error={2}", Host.IPAddress, i.Index, result.ErrorMessage));
                    }
                    Logger.Log.Info(String.Format("PollResult details: Host={0}, PI_Index={1}, Error={2}, BpsIn={3}, BpsOut={4}",
                        Host.IPAddress, i.Index, result.ErrorMessage, result.TrafficIn, result.TrafficOut));
                }
            }
        }

        /// <summary>
        /// The time base is the sysUpTime difference. When that is not positive but a new uptime
        /// was read, the gap between the last two completions is used instead. With no positive
        /// time base, the result keeps its defaults apart from TimeStamp.
        /// </summary>
        private PollResult CreatePollResult(Int32 index, String trafficInOID, String trafficOutOID, UInt64 maxValue)
        {
            var result = new PollResult();
            result.TimeStamp = StopTime;

            UInt64 deltaIn = 0, deltaOut = 0;
            var sysDelta = (_newTime - _oldTime).TotalMilliseconds;
            if (sysDelta <= 0 && _newTime != TimeSpan.Zero)
            {
                sysDelta = (StopTime - PrevTime).TotalMilliseconds;
            }
            if (sysDelta > 0)
            {
                result.TimeDelta = sysDelta;
                result.IsStatusOK = GetStatus(_newData, index);

                if (result.IsTrafficInValid = GetDelta(_oldData, _newData, string.Format("{0}.{1}", trafficInOID, index), maxValue, out deltaIn))
                {
                    // Bits per second are octets × 8 ÷ milliseconds × 1000. Example: 125000 octets
                    // over 1000 ms give 125000 × 8 / 1000 × 1000 = 1000000.
                    result.TrafficIn = (Int64)(((deltaIn * 8) / sysDelta) * 1000);
                }
                if (result.IsTrafficOutValid = GetDelta(_oldData, _newData, string.Format("{0}.{1}", trafficOutOID, index), maxValue, out deltaOut))
                {
                    result.TrafficOut = (Int64)(((deltaOut * 8) / sysDelta) * 1000);
                }
                
                // Marks the sample as delayed when the interface is up, both deltas are valid,
                // both computed rates are zero and yet both raw counters are non-zero.
                if (result.IsStatusOK && result.IsTrafficInValid && result.IsTrafficOutValid &&
                    result.TrafficIn == 0 && result.TrafficOut == 0 &&
                    GetRawValue(_newData, string.Format("{0}.{1}", trafficInOID, index)) != 0 &&
                    GetRawValue(_newData, string.Format("{0}.{1}", trafficOutOID, index)) != 0)
                {
                    result.IsDelayed = true;
                }
            }

            return result;
        }

        private PollResult Create64BitPollResult(Int32 index)
        {
            // The 64-bit and 32-bit variants differ only in the counter OIDs and in the wrap bound
            // passed to GetDelta.
            return CreatePollResult(index, "1.3.6.1.2.1.31.1.1.1.6", "1.3.6.1.2.1.31.1.1.1.10", UInt64.MaxValue);
        }

        private PollResult Create32BitPollResult(Int32 index)
        {
            return CreatePollResult(index, "1.3.6.1.2.1.2.2.1.10", "1.3.6.1.2.1.2.2.1.16", UInt32.MaxValue);
        }

        /// <summary>
        /// Returns true only when both tables exist and both cells parse as unsigned integers. A
        /// missing column leaves an empty string, which fails to parse, and a null oldRow on the
        /// first poll keeps ok false.
        /// </summary>
        private Boolean GetDelta(DataTable oldRow, DataTable newRow, String OID, UInt64 maxValue, out UInt64 delta)
        {
            UInt64 oldOctets = 0;
            UInt64 newOctets = 0;
            Boolean ok = false;
            delta = 0;
            if (oldRow != null)
            {
                String value = string.Empty;
                if (oldRow.Columns.Contains(OID))
                {
                    value = oldRow.Rows[0][OID].ToString();
                }
                ok = UInt64.TryParse(value, out oldOctets);
            }
            if (newRow != null)
            {
                String value = string.Empty;
                if (newRow.Columns.Contains(OID))
                {
                    value = newRow.Rows[0][OID].ToString();
                }
                ok &= UInt64.TryParse(value, out newOctets);
            } else
            {
                ok = false;
            }

            if (ok)
            {
                // A smaller new value is treated as a counter wrap. Example: with 32-bit counters,
                // old 4294967290 and new 10 give 4294967295 - 4294967290 + 10 + 1 = 16.
                if (newOctets >= oldOctets)
                {
                    delta = (newOctets - oldOctets);
                }
                else
                {
                    delta = maxValue - oldOctets + newOctets + 1;
                }
            }
            
            return ok;
        }

        /// <summary>
        /// True only when both status values parse and equal 1. A missing or unparsable cell makes
        /// TryParse set the value to 0, so the status counts as not OK.
        /// </summary>
        private Boolean GetStatus(DataTable row, Int32 index)
        {
            String operStatusOid = string.Format("{0}.{1}", "1.3.6.1.2.1.2.2.1.8", index);
            String adminStatusOid = string.Format("{0}.{1}", "1.3.6.1.2.1.2.2.1.7", index);
            Boolean ok = false;

            if (row != null)
            {
                String value = string.Empty;
                Int32 operStatus = -1;
                Int32 adminStatus = -1;

                if (row.Columns.Contains(operStatusOid))
                {
                    value = row.Rows[0][operStatusOid].ToString();
                }
                Int32.TryParse(value, out operStatus);
                value = string.Empty;
                if (row.Columns.Contains(adminStatusOid))
                {
                    value = row.Rows[0][adminStatusOid].ToString();
                }
                Int32.TryParse(value, out adminStatus);
                ok = (operStatus == 1 && adminStatus == 1);
            }

            return ok;
        }

        /// <summary>
        /// Parses the cell's string form with TimeSpan.TryParse. A null table, a missing cell or an
        /// unparsable cell gives TimeSpan.Zero.
        /// </summary>
        private TimeSpan GetSysUpTime(DataTable row)
        {
            TimeSpan uptime = TimeSpan.Zero;
            if (row != null)
            {
                String value = string.Empty;

                if (row.Columns.Contains("1.3.6.1.2.1.1.3.0"))
                {
                    value = row.Rows[0]["1.3.6.1.2.1.1.3.0"].ToString();
                }
                TimeSpan.TryParse(value, out uptime);
            }

            return uptime;
        }

        /// <summary>
        /// Reads the table without a null check. CreatePollResult reaches this only after
        /// IsStatusOK is true, which is false for a null table.
        /// </summary>
        private Int64 GetRawValue(DataTable table, String oid)
        {
            Int64 value = 0;
            if (table.Columns.Contains(oid))
            {
                Int64.TryParse(table.Rows[0][oid].ToString(), out value);
            }
            return value;
        }

        /// <summary>
        /// Formats a single-row table as one "column:value" line per column for logging. A null
        /// table, a table with more than one row or an empty row gives an empty string.
        /// </summary>
        private String GetDataTableData(DataTable table)
        {
            String result = string.Empty;
            if ((table != null) && (table.Rows.Count == 1) && (table.Rows[0].ItemArray.Length > 0))
            {
                StringBuilder builder = new StringBuilder();
                for (int x = 0, y = table.Columns.Count; x < y; x++)
                {
                    DataColumn column = table.Columns[x];
                    builder.AppendFormat("{0}:{1}\r\n", column.ColumnName, table.Rows[0][column]);
                }
                result = builder.ToString();
            }
            return result;
        }

        /// <summary>
        /// Scales a result by its share of the summed TimeDelta and caps each direction at
        /// maxSpeed. Example: TimeDelta 1000 of a sum of 4000 gives a coefficient of 0.25, so
        /// 8000000 in becomes 2000000. An empty list leaves the result unchanged.
        /// </summary>
        public static void NormalizeResults(List<PollResult> results, PollResult result, Double maxSpeed)
        {
            if (results.Count > 0)
            {
                var sum = results.Sum(r => r.TimeDelta);
                var coef = result.TimeDelta / sum;

                var trafficIn = Math.Min((result.TrafficIn * coef), maxSpeed);
                var trafficOut = Math.Min((result.TrafficOut * coef), maxSpeed);

                result.TrafficIn = trafficIn;
                result.TrafficOut = trafficOut;
            }
        }
        #endregion
    }
}
