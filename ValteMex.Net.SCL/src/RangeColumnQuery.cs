/*
 * Reads several table columns from one agent, one column per request, and keeps only rows whose
 * index is within the highest index that every column reached. BeginGetData starts the first
 * column. Each reply comes back to GetDataCallback, which stores that column's values, narrows the
 * shared maximum index and sends the request for the next column. Finished is raised when no
 * column remains, on an agent error, or on an exception; only in the first case is Values set.
 */
using System;
using System.Collections.Generic;


using ValteMex.Logging;
using ValteMex.Net.SNMP;

namespace ValteMex.Net.SCL
{
    internal class RangeColumnQuery : ISnmpQuery
    {
        private static readonly Log myLog = new Log(typeof(RangeColumnQuery));

        /// <summary>
        /// -1 means no column has given a numeric index yet. Otherwise this holds the smallest of
        /// the per-column maxima.
        /// </summary>
        private int _maxIndex = -1;
        private readonly SnmpContext _context;
        private readonly List<OidValue> _oids;
        private bool _forceGetNext;

        /// <summary>
        /// Columns still to fetch, in sorted order; index 0 is the column whose request is in
        /// flight.
        /// </summary>
        private List<OidValue> _remainingOids;
        private List<OidValue> _tmpValues;
        private SNMPQueryType _queryType;
        /// <summary>
        /// When positive, each request starts at column.offset, so the walk begins after that row.
        /// For example, column 1.3.6.1.2.1.2.2.1.2 with offset 5 requests 1.3.6.1.2.1.2.2.1.2.5.
        /// </summary>
        private int _offset;

        #region ISnmpQuery Members
        public List<OidValue> Values { get; private set; }

        public SnmpErrorCode ReturnCode { get; private set; }

        /// <summary>
        /// Starts with an empty delegate so it can be raised without a null check.
        /// </summary>
        private EventHandler finished = delegate { };
        public event EventHandler Finished
        {
            add { finished += value; }
            remove { finished -= value; }
        }
        #endregion

        #region Public Interface
        public RangeColumnQuery(IEnumerable<string> columnOids, int offset, SnmpContext context)
        {
            _oids = new List<OidValue>();
            foreach (string str in columnOids)
            {
                _oids.Add(new OidValue(str));
            }

            // Sorted with OidComparer so columns are fetched in OID order.
            _oids.Sort(OidComparer.Instance);
            _context = context;
            _offset = offset;
        }

        public bool ForceGetNext
        {
            get { return _forceGetNext; }
            set { _forceGetNext = value; }
        }

        public void BeginGetData()
        {
            // set up query parameters
            _queryType = _context.SnmpVersion < 2 || _forceGetNext
                ? SNMPQueryType.GetNext
                : SNMPQueryType.GetBulk;
            // SNMPv1 has no GetBulk, so v1 requests are GetNext with one non-repeater and no
            // repetitions.
            int nonReps = _context.SnmpVersion < 2 ? 1 : 0;
            int maxReps = _context.SnmpVersion < 2 ? 0 : SnmpUtils.GET_BULK_COUNT;

            // set up the initial request
            SNMPRequest request = SnmpObjectPool.TranslateRequest(_context, new string[0], _queryType, nonReps, maxReps);

            // reduce our list to the remaining OIDs to fetch
            _remainingOids = new List<OidValue>(_oids);
            // At least one column OID is required, since an empty list makes _remainingOids[0]
            // below throw.
            _tmpValues = new List<OidValue>();

            // add next OID to process
            request.OIDs.Add(_remainingOids[0].Oid + (_offset > 0 ? "." + _offset : string.Empty));

            // send request
            SnmpObjectPool.BeginGetSnmpData(request, GetDataCallback);
        }
        #endregion

        #region Private Implementation
        private void GetDataCallback(List<OidValue> vals, SnmpErrorCode code)
        {
            try
            {
                // Sorting puts the values in OID order whatever order the agent sent them in.
                vals.Sort(OidComparer.Instance);

                // Check for error during query
                if (code != SnmpErrorCode.Success)
                {
                    // Values stays null on error, so callers check ReturnCode first.
                    ReturnCode = code;
                    finished(this, EventArgs.Empty);
                    return;
                }

                // Extract the OIDs that have associated values
                List<OidValue> evals = new List<OidValue>();
                SnmpUtils.ExtractChildren(vals, evals, _remainingOids[0]);

                // get the highest current index
                int curMaxIdx = GetMaxIndex(evals, _remainingOids[0]);
                // For example, if column A reaches index 5 and column B index 3, _maxIndex becomes
                // min(5, 3) = 3, and FilterValues later drops A's rows 4 and 5.
                _maxIndex = _maxIndex == -1 ? curMaxIdx : Math.Min(_maxIndex, curMaxIdx);

                // add values to the temp list
                _tmpValues.AddRange(evals);

                // Remove OIDs as we gather them
                _remainingOids.RemoveAt(0);
                if (_remainingOids.Count == 0)
                {
                    Values = FilterValues();
                    finished(this, EventArgs.Empty);
                    return;
                }

                // Begin query for next column
                SNMPRequest request = SnmpObjectPool.TranslateRequest(_context, new string[]{}, _queryType, 0, SnmpUtils.GET_BULK_COUNT);
                request.OIDs.Add(_remainingOids[0].Oid + (_offset > 0 ? "." + _offset : string.Empty));
                SnmpObjectPool.BeginGetSnmpData(request, GetDataCallback);
            }
            catch (Exception ex)
            {
                // An exception is reported as UnknownError through Finished and logged.
                ReturnCode = SnmpErrorCode.UnknownError;
                finished(this, EventArgs.Empty);
                myLog.Debug(ex);
            }
        }

        /// <summary>
        /// Returns the largest index directly under the parent, or -1 if there is none. Only a
        /// single numeric component after the parent counts: for parent 1.3.6.1.2.1.2.2.1.2, the
        /// value ...1.2.7 gives 7, while ...1.2.7.1 fails to parse and is ignored.
        /// </summary>
        private int GetMaxIndex(List<OidValue> values, OidValue parent)
        {
            int curMaxIdx = -1;
            foreach (OidValue val in values)
            {
                if (val.Oid.StartsWith(parent.Oid))
                {
                    // Strips the parent OID and the dot that follows it.
                    string oidDiff = val.Oid.Remove(0, parent.Oid.Length + 1);

                    int index = 0;
                    if (int.TryParse(oidDiff, out index))
                    {
                        curMaxIdx = Math.Max(curMaxIdx, index);
                    }
                }
            }
            return curMaxIdx;
        }

        /// <summary>
        /// Keeps a value when the last component of its OID parses as a number no greater than
        /// _maxIndex. With -1, no filter applies and the collected list itself is returned.
        /// </summary>
        private List<OidValue> FilterValues()
        {
            List<OidValue> ret = null;
            if (_maxIndex != -1)
            {
                ret = new List<OidValue>();
                foreach (OidValue val in _tmpValues)
                {
                    string[] oidChunks = val.Oid.Split('.');
                    if (oidChunks.Length > 0)
                    {
                        int idx = 0;
                        if (int.TryParse(oidChunks[oidChunks.Length - 1], out idx) && idx <= _maxIndex)
                        {
                            ret.Add(val);
                        }
                    }
                }
            }
            else ret = _tmpValues;
            return ret;
        }
        #endregion
    }
}
