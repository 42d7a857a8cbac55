/*
 * Reads one or more SNMP table columns by walking them with GetBulk or GetNext requests, and
 * gathers the values under them into one list. The constructor sorts the column OIDs so the
 * columns are walked in OID order. BeginGetData starts the walk at the first column.
 * GetDataCallback handles each response: it pulls matching values out of the sorted batch, moves
 * on to the next column, and sends a follow-up request from where the batch stopped. Read Values
 * and ReturnCode only after Finished is raised.
 */
using System;
using System.Collections.Generic;
using ValteMex.Logging;
using ValteMex.Net.SNMP;

namespace ValteMex.Net.SCL {
	internal class ColumnQuery : ISnmpQuery {
		static readonly Log myLog = new Log(typeof(ColumnQuery));

		readonly SnmpContext _context;
		readonly List<OidValue> _oids = null;
		bool _forceGetNext;

		List<OidValue> _remainingOids;
		List<OidValue> _tmpValues;
		SNMPQueryType _queryType;


		public ColumnQuery(IEnumerable<string> columnOids, SnmpContext context) {
			this._oids = new List<OidValue>();
			foreach (var oid in columnOids) {

				// The parsed number is discarded; this call only makes a column OID whose last arc
				// is not a number throw before any request is sent.
				Convert.ToInt32(oid.Substring(oid.LastIndexOf('.') + 1));
				this._oids.Add(new OidValue(oid));
			}
			_oids.Sort(OidComparer.Instance);
			this._context = context;
		}

		public List<OidValue> Values { get; private set; }

		public SnmpErrorCode ReturnCode { get; private set; }

		public event EventHandler Finished = new EventHandler((e, o) => { });

		/// <summary>
		/// Forces the SNMP query engine to use GetNext queries instead of Bulk queries.
		/// This is useful for working with devices that have the bulk query feature
		/// disabled.  Added in version 1.6
		/// </summary>
		public bool ForceGetNext {
			get { return _forceGetNext; }
			set { _forceGetNext = value; }
		}

		public void BeginGetData() {
			// Version 1 agents get GetNext with one non-repeater. Version 2 and later agents use
			// bulk repetitions unless GetNext is forced.
			_queryType = _context.SnmpVersion >= 2 && !_forceGetNext ? SNMPQueryType.GetBulk : SNMPQueryType.GetNext;
			var nonRepeaters = _context.SnmpVersion < 2 ? 1 : 0;
			var repeaters = _context.SnmpVersion < 2 ? 0 : SnmpUtils.GET_BULK_COUNT;
			var request = SnmpObjectPool.TranslateRequest(_context, new string[0], _queryType, nonRepeaters, repeaters);

			// The walk state is rebuilt here, so a GetNext retry starts over from the first
			// column.
			this._remainingOids = new List<OidValue>(_oids);
			this._tmpValues = new List<OidValue>();

			request.OIDs.Add(_remainingOids[0].Oid);
			SnmpObjectPool.BeginGetSnmpData(request, GetDataCallback);
		}

		void GetDataCallback(List<OidValue> vals, SnmpErrorCode code) {
			try {
				vals.Sort(OidComparer.Instance);
				if (code != SnmpErrorCode.Success) {
					// In case the first row doesn't exist, switch to getnext
					if (!_forceGetNext && _queryType == SNMPQueryType.GetBulk && code != SnmpErrorCode.MIBNameNotFound && _remainingOids.Count == this._oids.Count && _tmpValues.Count == 0) {
						// The flag stays set, so BeginGetData now picks GetNext for this restart
						// and for any later call.
						_forceGetNext = true;
						BeginGetData();
						return;
					}
					ReturnCode = code;
					// Whatever the failing batch still holds for the current column is kept, and
					// the partial list is reported.
					SnmpUtils.ExtractChildren(vals, _tmpValues, _remainingOids[0]);
					Values = _tmpValues;
					Finished(this, EventArgs.Empty);
					return;
				}

				bool finished = false;
				var tmpValuesLength = _tmpValues.Count;
				// first batch
				if (vals.Count == 0 || SnmpUtils.ExtractChildren(vals, _tmpValues, _remainingOids[0])) {
					_remainingOids.RemoveAt(0);
					// Check for previous remnants
					while (_remainingOids.Count > 0) {
						if (tmpValuesLength < _tmpValues.Count) {
							// Freshly extracted values sit at the front of the sorted batch, so
							// that many are trimmed off before the next column is matched.
							vals.RemoveRange(0, _tmpValues.Count - tmpValuesLength);
						}
						tmpValuesLength = _tmpValues.Count;

						// get rid of results that are before the start of the column
						while (vals.Count > 0 && OidComparer.Instance.Compare(_remainingOids[0], vals[0]) > 0) {
							vals.RemoveAt(0);
						}

						if (vals.Count == 0) {
							// The batch ran out before reaching the next column, so the follow-up
							// request starts at that column's own OID.
							finished = true;
							break;
						}

						if (!SnmpUtils.ExtractChildren(vals, _tmpValues, _remainingOids[0])) {
							break;
						}
						_remainingOids.RemoveAt(0);
					}
					// everything was extracted => finish, we have everything we need
					if (_remainingOids.Count == 0) {
						Values = _tmpValues;
						Finished(this, EventArgs.Empty);
						return;
					}
				}

				var nonRepeaters = _context.SnmpVersion < 2 ? 1 : 0;
				var repeaters = _context.SnmpVersion < 2 ? 0 : SnmpUtils.GET_BULK_COUNT;
				var request = SnmpObjectPool.TranslateRequest(_context, new string[0], _queryType, nonRepeaters, repeaters);

				if (finished) {
					request.OIDs.Add(_remainingOids[0].Oid);
				}
				else if (vals.Count > 0) {
					// The current column is not yet complete, so the walk continues after the last
					// OID in the batch.
					request.OIDs.Add(vals[vals.Count - 1].Oid);
				}
				else {
					request.OIDs.Add(_tmpValues[_tmpValues.Count - 1].Oid);
				}
				SnmpObjectPool.BeginGetSnmpData(request, GetDataCallback);
			}
			catch (Exception ex) {
				// Any exception ends the walk with UnknownError rather than leaving the query
				// without a Finished event.
				ReturnCode = SnmpErrorCode.UnknownError;
				Finished(this, EventArgs.Empty);
				myLog.Debug(ex);
			}
		}
	}
}
