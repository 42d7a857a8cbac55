/*
 * Discovers one host's interfaces on a background thread and reports through two callbacks. The
 * worker first proves an SNMP context, then reads ifTable and, if the device answers, ifXTable. It
 * builds one PI_Interface per ifTable row, merged with its ifXTable row, and passes them to
 * progress in batches before it raises finished. Both callbacks run on the worker thread. A cancel
 * flag, set by the returned delegate or by Dispose, is checked between steps. The set of indexes
 * that have 64-bit counters is filled by the worker and read under a lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using ValteMex.Net.SCL;

namespace RBM
{
    public class IfDiscoveryProgressArgs : EventArgs
    {
        public IfDiscoveryProgressArgs(List<PI_Interface> interfaces, int finishedCount, int totalCount)
        {
            Interfaces = interfaces;
            FinishedCount = finishedCount;
            TotalCount = totalCount;
        }

        /// <summary>
        /// The interfaces found since the last progress.
        /// </summary>
        public List<PI_Interface> Interfaces { get; private set; }

        public int FinishedCount { get; private set; }

        public int TotalCount { get; private set; }
    }

    public class IfDiscoveryFinishedArgs : EventArgs
    {
        public IfDiscoveryFinishedArgs(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Why discovery failed or stopped; null when it found every interface.
        /// </summary>
        public string Message { get; private set; }
    }

    /// <summary>
    /// Finds a host's interfaces in ifTable, and in ifXTable where the device has it (names,
    /// 64-bit counters, high speed), on a worker thread.
    /// </summary>
    public class InterfaceDiscovery : IDisposable
    {
        private const string IfTableColumns = "1.3.6.1.2.1.2.2[2,5]";
        private const string IfXTableColumns = "1.3.6.1.2.1.31.1.1[1,6,15,18]";
        private const string IfDescr = "1.3.6.1.2.1.2.2.1.2";
        private const string IfSpeed = "1.3.6.1.2.1.2.2.1.5";
        private const string IfName = "1.3.6.1.2.1.31.1.1.1.1";
        private const string IfHCInOctets = "1.3.6.1.2.1.31.1.1.1.6";
        private const string IfHighSpeed = "1.3.6.1.2.1.31.1.1.1.15";
        private const string IfAlias = "1.3.6.1.2.1.31.1.1.1.18";
        /// <summary>
        /// For example, 23 rows are sent as batches of 10, 10 and 3.
        /// </summary>
        private const int BatchSize = 10;

        private readonly Host _host;
        /// <summary>
        /// Written by the worker and read from other threads, so every access locks on the set
        /// itself.
        /// </summary>
        private readonly HashSet<int> _hcCounters = new HashSet<int>();
        /// <summary>
        /// Volatile so the worker sees a cancel set from another thread at its next check.
        /// </summary>
        private volatile bool _cancelled;

        public InterfaceDiscovery(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// Starts discovery and returns the delegate that cancels it. Progress comes in batches of
        /// interfaces; finished comes last, with a message when discovery failed or was cancelled.
        /// </summary>
        public MethodInvoker BeginDiscoveryForAll(EventHandler<IfDiscoveryProgressArgs> progress, EventHandler<IfDiscoveryFinishedArgs> finished, object state)
        {
            // Cleared so a new run on this object does not start out cancelled.
            _cancelled = false;
            new Thread(() => Discover(progress, finished)) { IsBackground = true }.Start();
            // The delegate only sets the flag. The worker stops at its next check and then reports
            // "Discovery cancelled" through finished.
            return () => _cancelled = true;
        }

        /// <summary>
        /// True when discovery found ifHCInOctets for the interface.
        /// </summary>
        public bool Are64bitCountersSupported(PI_Interface pInterface)
        {
            lock (_hcCounters)
            {
                return _hcCounters.Contains(pInterface.Index);
            }
        }

        public void Dispose()
        {
            _cancelled = true;
        }

        private void Discover(EventHandler<IfDiscoveryProgressArgs> progress, EventHandler<IfDiscoveryFinishedArgs> finished)
        {
            string message = null;
            try
            {
                // Lower versions are not tried here. A host that does not answer throws
                // SnmpException, which the outer catch turns into the failure message.
                SnmpContext context = _host.CreateAndTestSNMPContext(false);
                SnmpFetcher fetcher = new SnmpFetcher();
                DataTable ifTable = _cancelled ? null : fetcher.GetTable(IfTableColumns, context, false);
                DataTable ifXTable = null;
                // A failure to read ifXTable is only logged. Discovery goes on with ifTable alone,
                // without ifName, ifAlias, ifHighSpeed or 64-bit counters.
                try
                {
                    ifXTable = _cancelled ? null : fetcher.GetTable(IfXTableColumns, context, false);
                }
                catch (SnmpException ex)
                {
                    Logger.Log.Info("No ifXTable on " + _host.Name + ": " + ex.Message);
                }

                List<PI_Interface> batch = new List<PI_Interface>();
                int found = 0;
                for (int i = 0; !_cancelled && i < ifTable.Rows.Count; i++)
                {
                    // The ifXTable row is looked up by the ifTable row's Index value. It is null
                    // when there is no ifXTable.
                    batch.Add(CreateInterface(ifTable.Rows[i], ifXTable == null ? null : ifXTable.Rows.Find(ifTable.Rows[i]["Index"])));
                    found++;
                    // The second test sends the last, partial batch once the final row is done.
                    if (batch.Count == BatchSize || found == ifTable.Rows.Count)
                    {
                        progress(this, new IfDiscoveryProgressArgs(batch, found, ifTable.Rows.Count));
                        batch = new List<PI_Interface>();
                    }
                }
            }
            catch (SnmpException ex)
            {
                message = "Discovery failed: " + ex.Message;
            }
            // Tested after the catch, so a cancel message replaces a failure message.
            if (_cancelled)
            {
                message = "Discovery cancelled";
            }
            finished(this, new IfDiscoveryFinishedArgs(message));
        }

        /// <summary>
        /// The name is ifName, or ifDescr, with ifAlias when set; the speed is ifHighSpeed in Mbps
        /// where the device gives it, else ifSpeed.
        /// </summary>
        private PI_Interface CreateInterface(DataRow row, DataRow xRow)
        {
            PI_Interface pInterface = new PI_Interface();
            pInterface.Host = _host;
            pInterface.Index = int.Parse((string)row["Index"]);
            pInterface.LongDisplayName = Convert.ToString(row[IfDescr]);
            pInterface.SpeedAtDiscovery = Convert.ToDouble(row[IfSpeed]);
            if (xRow != null)
            {
                string name = Cell(xRow, IfName);
                string alias = Cell(xRow, IfAlias);
                // For example, ifName "Gi0/1" with ifAlias "uplink" gives "Gi0/1 - uplink". With
                // no ifName, the alias is appended to ifDescr instead.
                if (name.Length > 0)
                {
                    pInterface.LongDisplayName = name;
                }
                if (alias.Length > 0)
                {
                    pInterface.LongDisplayName += " - " + alias;
                }
                // ifHighSpeed counts Mbps, so 1000 becomes 1e9. A zero or empty value keeps
                // ifSpeed.
                if (Cell(xRow, IfHighSpeed).Length > 0 && Convert.ToUInt32(xRow[IfHighSpeed]) > 0)
                {
                    pInterface.SpeedAtDiscovery = Convert.ToUInt32(xRow[IfHighSpeed]) * 1e6;
                }
                // Only the presence of an ifHCInOctets value is recorded; its number is not used.
                if (Cell(xRow, IfHCInOctets).Length > 0)
                {
                    lock (_hcCounters)
                    {
                        _hcCounters.Add(pInterface.Index);
                    }
                }
            }
            return pInterface;
        }

        private static string Cell(DataRow row, string column)
        {
            // Returns empty when the table lacks the column or the cell is null or DBNull, since
            // Convert.ToString gives an empty string for both.
            return row.Table.Columns.Contains(column) ? Convert.ToString(row[column]) : string.Empty;
        }
    }
}
