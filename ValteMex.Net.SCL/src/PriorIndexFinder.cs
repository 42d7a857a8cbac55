using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.Net.SNMP;

namespace ValteMex.Net.SCL {
	/// <summary>
	/// Walks a table column with GetBulk or GetNext to find the index of the entry just before
	/// TargetOid. That index is returned as PriorIndex, or OIDNotFound if there is none.
	/// </summary>
	internal sealed class PriorIndexFinder {

		bool _forceGetNext;
		SNMPQueryType _queryType;

		/// <summary>
		/// Initializes a new instance of the <see cref="PriorIndexFinder"/> class.
		/// </summary>
		/// <param name="tableOid">The table OID.</param>
		/// <param name="rowIndex">Index of the row.</param>
		/// <param name="columnIdx">Index of the column.</param>
		/// <param name="startIdx">The start index.</param>
		/// <param name="ctx">The context.</param>
		public PriorIndexFinder(string tableOid, string rowIndex, string columnIdx, string startIdx,SnmpContext ctx) {
			this.Context = ctx;
			this.TableOid = tableOid.Trim('.');
			this.RowIdx = rowIndex.Trim('.');
			this.StartIndex = startIdx.Trim('.');
			this.ColumnIdx = columnIdx.Trim('.');
			this.TargetOid = this.TableOid + ".1." + this.ColumnIdx + '.' + this.RowIdx;
		}

		/// <summary>
		/// Gets the table OID.
		/// </summary>
		/// <value>The table OID.</value>
		public string TableOid { get; private set; }

		/// <summary>
		/// Gets the target OID, which is the value of the column OID concatenated with the row OID.
		/// </summary>
		/// <value>The target OID.</value>
		public string TargetOid { get; private set; }

		/// <summary>
		/// Gets the row idx.
		/// </summary>
		/// <value>The row idx.</value>
		public string RowIdx { get; private set; }

		/// <summary>
		/// Gets the column idx.
		/// </summary>
		/// <value>The column idx.</value>
		public string ColumnIdx { get; private set; }
		
		/// <summary>
		/// Gets the start index.
		/// </summary>
		/// <value>The start index.</value>
		public string StartIndex { get; private set; }

		/// <summary>
		/// Gets the SNMP context.
		/// </summary>
		/// <value>The SNMP context.</value>
		public SnmpContext Context { get; private set; }

		/// <summary>
		/// Fires when the query has finished and the results have been converted to native objects.
		/// </summary>
		public event EventHandler Finished = new EventHandler((e, o) => { });

		/// <summary>
		/// Gets the return code of query.  This will be set once the query has finished; do not use it until the query has actually returned.
		/// </summary>
		/// <value>The return code of the query.</value>
		public SnmpErrorCode ReturnCode { get; private set; }

		/// <summary>
		/// Gets the value of the OID of the object prior to the object being updated.
		/// </summary>
		/// <value>The prior column value.</value>
		public string PriorIndex { get; private set; }

		/// <summary>
		/// Begins to find the prior index.  This will trigger the <see cref="Finished"/> event when complete.
		/// </summary>
		public void BeginFind() {
			// Start at the beginning of the column, under the table's entry node ".1"
			string oid = this.TableOid + ".1." + this.ColumnIdx;
			BeginFindInternal(oid);
		}

		void BeginFindInternal(string oid) {
			// SNMP v1 has no GetBulk, so GetNext is used there, or when the caller forces it.
			_queryType = Context.SnmpVersion >= 2 && !_forceGetNext ? SNMPQueryType.GetBulk : SNMPQueryType.GetNext;
			// Asks for up to 100 repetitions per bulk request.
			var request = SnmpObjectPool.TranslateRequest(Context, new[] { oid }, _queryType, 0, SnmpUtils.GET_BULK_COUNT);
			SnmpObjectPool.BeginGetSnmpData(request, FindCallback);
		}

		void FindCallback(List<OidValue> vals, SnmpErrorCode code) {

			// If using getbulk, a failure could be attributed to a device problem, so switch to getnext
			if (!this._forceGetNext && _queryType == SNMPQueryType.GetBulk && code != SnmpErrorCode.Success && code != SnmpErrorCode.MIBNameNotFound) {
				_forceGetNext = true;
				BeginFind();
				return;
			}

			// In case of a failure
			if (code != SnmpErrorCode.Success) {
				ReturnCode = code;
				Finished(this, EventArgs.Empty);
				return;
			}

			// If the list is empty it is because we've hit the end of the tree and then it looped around to the beginning, so the prior index should be retrieved from the other function
			if (vals.Count == 0) {
				// An empty batch means nothing follows the start OID, so no prior index exists.
				ReturnCode = SnmpErrorCode.OIDNotFound;
				Finished(this, EventArgs.Empty);
				return;
			}

			string lastIndex = null;
			foreach (var val in vals) {

				// End of table reached
				if (!OidValue.IsParentOf(TableOid, val.Oid)) {
					ReturnCode = SnmpErrorCode.OIDNotFound;
					Finished(this, EventArgs.Empty);
					return;
				}

				// Hit a row greater than the target row, no idx exists
				if (OidStringComparer.Instance.Compare(val.Oid, this.TargetOid) > 0) {
					ReturnCode = SnmpErrorCode.OIDNotFound;
					Finished(this, EventArgs.Empty);
					return;
				}
				
				// Found the target
				if (val.Oid.Equals(TargetOid)) {
					// PriorIndex stays null when the target is the first entry found.
					this.PriorIndex = lastIndex;
					this.ReturnCode = SnmpErrorCode.Success;
					Finished(this, EventArgs.Empty);
					return;
				}

				lastIndex = OidHelper.ExtractIndex(this.TableOid, val.Oid);

			}

			// Recurse
			BeginFindInternal(vals[vals.Count - 1].Oid);
		}
	}

}
