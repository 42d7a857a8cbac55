/*
 * Walks every row of one SNMP table by chaining requests, each starting at the last OID the
 * previous reply returned. Replies are added to Values until one is empty or
 * SnmpUtils.ExtractChildren returns true. Requests use GetBulk on SNMPv2 and v3 unless forced, and
 * GetNext otherwise. If the first GetBulk fails with any error other than MIBNameNotFound, it is
 * retried once as GetNext from the same OID. Finished is raised once per run, on completion, error
 * or exception.
 */
using System;
using System.Collections.Generic;


using ValteMex.Net.SNMP;
using ValteMex.Logging;

namespace ValteMex.Net.SCL
{
    internal class TableQuery : ISnmpQuery
    {
        private static readonly Log myLog = new Log(typeof(TableQuery));

        private OidValue _oid;
        private SnmpContext _context;
        private SNMPQueryType _queryType;
        /// <summary>
        /// The OID the next request starts from; GetNext and GetBulk return the OIDs after it.
        /// </summary>
        private string _currentOid;
        private bool _forceGetNext;

        #region ISnmpQuery Members
        public List<OidValue> Values { get; private set; }

        public SnmpErrorCode ReturnCode { get; private set; }

        public bool ForceGetNext
        {
            get { return _forceGetNext; }
            set { _forceGetNext = value; }
        }

        EventHandler finished = delegate { };
        public event EventHandler Finished
        {
            add { finished += value; }
            remove { finished -= value; }
        }
        #endregion

        #region Public Interface
        public TableQuery(string oid, SnmpContext context)
        {
            _oid = new OidValue(oid);
            _context = context;
        }

        public void BeginGetData()
        {
            _currentOid = _oid.Oid;
            InternalBeginGetData(_forceGetNext);
        }
        #endregion

        #region Private Implementation
        private void InternalBeginGetData(bool forceUseGetNext)
        {
            _queryType = _context.SnmpVersion < 2 || forceUseGetNext
                ? SNMPQueryType.GetNext
                : SNMPQueryType.GetBulk;
            int nonReps = _context.SnmpVersion < 2 ? 1 : 0;
            int maxReps = _context.SnmpVersion < 2 ? 0 : SnmpUtils.GET_BULK_COUNT;

            SNMPRequest request = SnmpObjectPool.TranslateRequest(_context, new string[] { _currentOid },
                _queryType, nonReps, maxReps);

            SnmpObjectPool.BeginGetSnmpData(request, GetDataCallback);
        }

        private void GetDataCallback(List<OidValue> vals, SnmpErrorCode code)
        {
            bool raised = false;
            try
            {
                // Check for error during query
                if (code != SnmpErrorCode.Success)
                {
                    // Values is null only before the first successful reply, so the GetNext
                    // fallback applies to the first request alone.
                    if (Values == null && _queryType == SNMPQueryType.GetBulk)
                    {
                        if (code != SnmpErrorCode.MIBNameNotFound)
                        {
                            InternalBeginGetData(true);
                            return;
                        }
                    }
                    ReturnCode = code;
                    raised = true;
                    finished(this, EventArgs.Empty);
                    return;
                }

                // Values is created on the first successful reply. After that, an error ends the
                // walk, sets ReturnCode and keeps the rows gathered so far in Values.
                if (Values == null) Values = new List<OidValue>();

                // Check to see if the OIDs are no longer in range
                if (vals.Count == 0 || SnmpUtils.ExtractChildren(vals, Values, _oid))
                {
                    raised = true;
                    finished(this, EventArgs.Empty);
                    return;
                }

                // was the last OID in the list in range
                _currentOid = vals[vals.Count - 1].Oid;

                // Get the next set of data for the table (starting at the OID we stopped at last loop)
                InternalBeginGetData(_queryType != SNMPQueryType.GetBulk);
            }
            catch (Exception ex)
            {
                // An exception from a Finished handler is only logged; Finished is raised once.
                if (!raised)
                {
                    ReturnCode = SnmpErrorCode.UnknownError;
                    finished(this, EventArgs.Empty);
                }
                myLog.Debug(ex);
            }
        }
        #endregion
    }
}
