using System;
using System.Collections.Generic;
using ValteMex.Net.SNMP;

namespace ValteMex.Net.SCL
{
    /// <summary>
    /// Fetches one table row by index. With given column OIDs it sends a single list request.
    /// Otherwise it walks column by column, issuing one request per step. Finished reports the
    /// outcome through Values and ReturnCode.
    /// </summary>
    internal class RowQuery : ISnmpQuery
    {
        public static readonly Logging.Log myLog = new Logging.Log(typeof(RowQuery));

        private readonly OidValue _tableOid;
        private readonly string _index;
        private readonly List<string> _columns;
        private readonly SnmpContext _context;
        /// <summary>
        /// Index the next walk step starts from, so the next value returned should be the requested
        /// cell in _curColumn.
        /// </summary>
        private string _prevIndex;

        private int _curColumn;

        private PriorIndexFinder _idxFinder;

        #region ISnmpQuery Members

        public List<OidValue> Values
        {
            get;
            private set;
        }

        public event EventHandler Finished = delegate { };

        public SnmpErrorCode ReturnCode
        {
            get;
            private set;
        }

        #endregion

        /// <summary>
        /// No column list given, so BeginGetData deduces columns by walking.
        /// </summary>
        public RowQuery(string tableOid, string index, SnmpContext context)
        {
            _tableOid = new OidValue(tableOid);
            _index = index;
            _context = context;
        }

        public RowQuery(string tableOid, IEnumerable<string> columnOids, string index, SnmpContext context)
        {
            _tableOid = new OidValue(tableOid);
            _context = context;
            _columns = new List<string>(columnOids);
            _index = index;
        }

        public void BeginGetData()
        {
            if (_columns == null)
            {
                this.BeginGetDataDeduceColumns();
            }
            else
            {
                this.BeginGetColumnData();
            }
        }

        private void BeginGetColumnData()
        {
            List<string> queryOids = new List<string>();

            foreach (string col in _columns)
            {
                // Cell OID is column OID + "." + index. For example, column 1.3.6.1.2.1.2.2.1.2
                // with index 5 gives 1.3.6.1.2.1.2.2.1.2.5.
                queryOids.Add(string.Format("{0}.{1}", col, _index));
            }

            // All cells go in one request, with count equal to the number of OIDs.
            SNMPRequest request = SnmpObjectPool.TranslateRequest(_context, queryOids, SNMPQueryType.WalkGetList, queryOids.Count, 0);
            SnmpObjectPool.BeginGetSnmpData(request, EndGetColumnData);
        }

        private void EndGetColumnData(List<OidValue> vals, SnmpErrorCode code)
        {
            this.Values = vals;
            this.ReturnCode = code;
            this.Finished(this, EventArgs.Empty);
        }

        private void BeginGetDataDeduceColumns()
        {
            // get the first object after the root of the table
            SNMPRequest request = SnmpObjectPool.TranslateRequest(_context, new string[] { _tableOid.Oid }, SNMPQueryType.Walk, 1, 0);
            SnmpObjectPool.BeginGetSnmpData(request, GetFirstCellCallback);
        }

        private void GetFirstCellCallback(List<OidValue> vals, SnmpErrorCode code)
        {
            try
            {
                // Anything other than exactly one value ends the query with the received code.
                // That code can be Success while Values stays null.
                if (code != SnmpErrorCode.Success || vals.Count != 1)
                {
                    this.ReturnCode = code;
                    this.Finished(this, EventArgs.Empty);
                    return;
                }

                // since the first thing we got *after* the table is on the first column we know where to start walking since that is left-most column
                // in that row.
                _prevIndex = OidHelper.ExtractIndex(_tableOid.Oid, vals[0].Oid);
                _curColumn = OidHelper.ExtractColumnIndex(_tableOid.Oid, vals[0].Oid);

                // if we guessed correctly, the wanted row is the very first row of the table; it has
                // no prior index, so each column is walked from its start.
                if (String.Equals(_index, _prevIndex))
                {
                    _prevIndex = null;
                    this.BeginWalkColumns();
                    return;
                }

                // PriorIndexFinder searches this column from its start for the index before _index.
                _idxFinder = new PriorIndexFinder(_tableOid.Oid, _index, _curColumn.ToString(), _prevIndex, _context);
                _idxFinder.Finished += FindPrevIndexCallback;
                _idxFinder.BeginFind();
            }
            catch (Exception ex)
            {
                // Any failure becomes UnknownError. Finished is raised before the exception is
                // logged.
                this.ReturnCode = SnmpErrorCode.UnknownError;
                this.Finished(this, EventArgs.Empty);
                myLog.Debug(ex);
            }
        }

        private void FindPrevIndexCallback(object sender, EventArgs e)
        {
            try
            {
                if (_idxFinder.ReturnCode != SnmpErrorCode.Success)
                {
                    this.ReturnCode = _idxFinder.ReturnCode;
                    this.Finished(this, EventArgs.Empty);
                    return;
                }

                // save the prior index.
                _prevIndex = _idxFinder.PriorIndex;

                this.BeginWalkColumns();
            }
            catch (Exception ex)
            {
                this.ReturnCode = SnmpErrorCode.UnknownError;
                this.Finished(this, EventArgs.Empty);
                myLog.Debug(ex);
            }
        }

        private void BeginWalkColumns()
        {
            // Cells live under the table's entry node ".1": table OID, ".1", column number and the
            // prior index, if any. For example, 1.3.6.1.2.1.2.2, column 3 and index 4 give
            // 1.3.6.1.2.1.2.2.1.3.4; with no prior index the walk starts at 1.3.6.1.2.1.2.2.1.3.
            string queryOid = _tableOid.Oid + ".1." + _curColumn + (_prevIndex == null ? "" : "." + _prevIndex);
            SNMPRequest request = SnmpObjectPool.TranslateRequest(_context, new string[] { queryOid }, SNMPQueryType.Walk, 1, 0);
            SnmpObjectPool.BeginGetSnmpData(request, WalkColumnsCallback);
        }

        private void WalkColumnsCallback(List<OidValue> vals, SnmpErrorCode code)
        {
            try
            {
                if ((code != SnmpErrorCode.Success) || (vals.Count != 1))
                {
                    this.ReturnCode = code;
                    this.Finished(this, EventArgs.Empty);
                    return;
                }

                if (this.Values == null)
                {
                    this.Values = new List<OidValue>();
                }

                string colOid = _tableOid.Oid + ".1." + _curColumn + '.' + _index;

                // The position of the returned OID against the wanted cell picks one of three
                // branches: past it, before it, or on it.
                int compareResult = OidStringComparer.Instance.Compare(vals[0].Oid, colOid);
                if (compareResult > 0)
                {
                    // if what we got is still inside the table, then advance to the next column
                    if (_tableOid.IsParent(vals[0]))
                    {
                        // or if it's not the next one, then we should advance to the correct value
                        int newColumn = OidHelper.ExtractColumnIndex(_tableOid.Oid, vals[0].Oid);
                        // Jumps ahead to the returned column, skipping columns that have no cell.
                        // For example, current column 3 with column 5 returned moves to 5.
                        // Otherwise it steps by one so the same column is not asked again.
                        if (newColumn > _curColumn)
                        {
                            _curColumn = newColumn;
                        }
                        else
                        {
                            _curColumn++;
                        }
                    }
                    else
                    {
                        // otherwise we've gone past the end of the table and can step out
                        this.ReturnCode = SnmpErrorCode.Success;
                        this.Finished(this, EventArgs.Empty);
                        return;
                    }
                }
                else if (compareResult < 0)
                {
                    // Landed before the wanted cell, so the returned index becomes the new start
                    // and the same column is retried. Progress depends on the device returning
                    // ever larger OIDs.
                    _prevIndex = OidHelper.ExtractIndex(_tableOid.Oid, vals[0].Oid);
                    // and try again with the new index
                }
                else
                {
                    // otherwise it was exactly the right thing and we should store
                    // it and advance to the next column
                    this.Values.Add(vals[0]);
                    _curColumn++;
                }

                // Every branch that doesn't finish issues the next request. The loop ends only on
                // an error, a reply that is not exactly one value, or leaving the table.
                this.BeginWalkColumns();
            }
            catch (Exception ex)
            {
                this.ReturnCode = SnmpErrorCode.UnknownError;
                this.Finished(this, EventArgs.Empty);
                myLog.Debug(ex);
            }
        }
    }
}
