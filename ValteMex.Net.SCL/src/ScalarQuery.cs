using System;
using System.Collections.Generic;
using ValteMex.Logging;
using ValteMex.Net.SNMP;

namespace ValteMex.Net.SCL {
	internal class ScalarQuery : ISnmpQuery {
		static readonly Log myLog = new Log(typeof(ScalarQuery));
		SnmpContext _context;
		List<string> _oids;

		public List<OidValue> Values { get; private set; }

		public SnmpErrorCode ReturnCode { get; private set; }

		public event EventHandler Finished = new EventHandler((e, o) => { });

		public ScalarQuery(SnmpContext context, IEnumerable<string> OIDs) {
			_context = context;

			_oids = new List<string>();
			foreach (var t in OIDs) {
				// The constructor is used only for validation; an invalid OID fails before any
				// request is made.
				new OidValue(t); // Check whether the oid is valid
				_oids.Add(t);
			}
		}

		public void BeginGetData() {
			// Sends a single Get with every OID as a non-repeater.
			var request = SnmpObjectPool.TranslateRequest(_context, _oids, SNMPQueryType.Get, _oids.Count, 0);
			SnmpObjectPool.BeginGetSnmpData(request, GetDataCallback);
		}

		void GetDataCallback(List<OidValue> values, SnmpErrorCode code) {
			try {
				/* When the library detects an exception result, it returns a list of all possible OIDs with null values, which we need to eliminate from the result set.
				 * (Exception results are when a single object is retrieved but the value is empty.)
				 */
				var toRemove = new List<OidValue>();
				foreach (var val in values) {
					var found = false;
					foreach (var oid in _oids) {
						// The match is exact. A value whose OID differs in any way from the
						// requested one is dropped.
						if (val.Oid.Equals(oid)) {
							found = true;
						}
					}
					if (!found) {
						toRemove.Add(val);
					}
				}

				foreach (var val in toRemove) {
					values.Remove(val);
				}
				ReturnCode = code;

				// A call that succeeds but contained any extra entries is reported as OIDNotFound.
				// The values that did match are still kept.
				if (toRemove.Count > 0 && code == SnmpErrorCode.Success) {
					ReturnCode = SnmpErrorCode.OIDNotFound;
				}

				Values = values;
				Finished(this, EventArgs.Empty);
			}
			catch (Exception ex) {
				// Values is set just before Finished is raised, so an exception from a Finished
				// handler is only logged and Finished is not raised a second time.
				if (Values == null) {
					ReturnCode = SnmpErrorCode.UnknownError;
					Finished(this, EventArgs.Empty);
				}
				myLog.Debug(ex);
			}
		}
	}
}
