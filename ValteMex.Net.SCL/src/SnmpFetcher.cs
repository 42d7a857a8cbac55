using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using ValteMex.Logging;

namespace ValteMex.Net.SCL {
	/// <summary>
	/// Fetches SNMP data by MIB name or OID and returns it as DataTables. Each Begin* method
	/// reports through its handler, and the matching blocking method waits on that handler.
	/// </summary>
	public sealed class SnmpFetcher : ISnmpFetcher {
		IMibDatabaseDAL _dal;
		MibNameParser _parser;
		TableLoader _loader;

		bool _forceGetNext;

		/// <summary>
		/// Forces the SNMP query engine to use GetNext queries instead of Bulk queries.
		/// This is useful for working with devices that have the bulk query feature
		/// disabled.  Added in version 1.6
		/// </summary>
		public bool ForceGetNext {
			get { return _forceGetNext; }
			set { _forceGetNext = value; }
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="SnmpFetcher"/> class. This will use the default
		/// internal MIB data access layer.
		/// </summary>
		public SnmpFetcher()
			: this(null) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SnmpFetcher"/> class and allows for using a custom
		/// MIB database.
		/// </summary>
		/// <param name="mibDatabaseDal">The MIB database data access layer.</param>
		/// <remarks>
		/// Add an optional paramater for a dataset of custom MIB data to be passed
		/// into this object.  A cache of the MIB data is always used to accelerate
		/// MIB lookups on a large number of enumerated database rows.
		/// Added to version 1.7
		/// </remarks>
		public SnmpFetcher(IMibDatabaseDAL mibDatabaseDal) {
			// If there is no explicit MIB database, use the default, compiled one
			if (mibDatabaseDal == null) {
				mibDatabaseDal = new MibDatabaseDAL();
			}

			// Every lookup goes through the cache wrapper, so a custom DAL passed in is also
			// wrapped and is never queried directly.
			_dal = new CachedMibDatabaseDAL(mibDatabaseDal); // The cached MIB DAL makes enumerations much faster
			_parser = new MibNameParser(_dal);
			_loader = new TableLoader();
		}

		/// <summary>
		/// Asynchronously gets a table of all of the rows in the MIB of the specified name.
		/// The <paramref name="handler"/> delegate will be invoked passing the results.
		/// </summary>
		/// <param name="identifier">The name of the MIB in the form [MIB Name]::[Table Name]
		/// where the MIB Name is optional.
		/// A dot or colon can also be used in place of the double colon, yielding the format
		/// [MIB Name]:[Table Name] or [MIB Name].[Table Name]</param>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupNames">If <c>true</c>, this will replace the SNMP OID columns with the name of the MIB variable in the results table.</param>
		/// <param name="handler">The delegate to invoke with the results.</param>
		/// <param name="userObject">A custom value that will be returned to the delegate.</param>
		public void BeginGetTable(string identifier, SnmpContext context, bool lookupNames, SnmpResponseHandler handler, object userObject) {
			CheckNullContext(context);
			CheckNullIdentifier(identifier);
			CheckNullCallback(handler);

			// Only filled in when the parse succeeds. After that, columnOids is non-empty only
			// when the identifier names specific columns rather than a whole table.
			string tableOid = string.Empty;
			IList<string> columnOids = null;
			// Make sure that the MIB name is valid before passing it to SNMP
			if (!this._parser.TryParseTableName(identifier, out tableOid, out columnOids)) {
				// An unknown name is reported through the handler, not thrown. The callback then
				// runs on the caller's thread before this method returns.
				handler(null, userObject, SnmpErrorCode.MIBNameNotFound);
				return;
			}

			// Use an intermediate event handler to convert whatever type of data we retrieved into a data table

			var intermediateEvent = new EventHandler((o, e) =>
				{
					try {
						// The query object raises Finished with itself as sender, so the lambda
						// gets it back from o.
						var set = o as ISnmpQuery;

						// When set is null, set.ReturnCode here throws. The catch below then turns
						// it into UnknownError.
						if (set == null || set.ReturnCode != SnmpErrorCode.Success || set.Values == null) {
							handler(null, userObject, set.ReturnCode);
							return;
						}

						DataTable tbl = LoadTable(lookupNames, tableOid, set.Values);
						handler(tbl, userObject, SnmpErrorCode.Success);
					}
					catch (Exception ex) {
						// Every failure in the conversion step is logged and reported as
						// UnknownError. None is thrown out of the query thread.
						myLog.Debug(ex);
						handler(null, userObject, SnmpErrorCode.UnknownError);
					}
				});

			// Use a special filter query if only certain columns are desired, otherwise get the full table
			ISnmpQuery query = null;
			// When columns are named, only those columns are walked; otherwise the whole table
			// subtree is walked.
			if (columnOids.Count > 0) {
				var lQuery = new ColumnQuery(columnOids, context);
				lQuery.ForceGetNext = _forceGetNext;
				query = lQuery;
			}
			else {
				var lQuery = new TableQuery(tableOid, context);
				lQuery.ForceGetNext = _forceGetNext;
				query = lQuery;
			}

			// Attach the event and start the query process
			query.Finished += intermediateEvent;
			// The Finished handler is attached before the query starts, so a completion that comes
			// back right away is not missed.
			query.BeginGetData();
		}


		/// <summary>
		/// Synchronously gets a table of all of the rows in the MIB of the specified name.
		/// </summary>
		/// <param name="identifier">The name of the MIB in the form [MIB Name]::[Table Name]
		/// where the MIB Name is optional.
		/// A dot or colon can also be used in place of the double colon, yielding the format
		/// [MIB Name]:[Table Name] or [MIB Name].[Table Name]</param>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupColumnNames">If <c>true</c>, this will replace the SNMP OID columns with the name of the MIB variable in the results table.</param>
		public DataTable GetTable(string identifier, SnmpContext context, bool lookupColumnNames) {
			DataTable table = null;
			// Stays UnknownError only if the handler never assigns it. The handler runs on every
			// path, so WaitOne returns.
			var retCode = SnmpErrorCode.UnknownError;

			using (var evt = new ManualResetEvent(false)) {
				SnmpResponseHandler handler = (tbl, o, code) => {
					table = tbl;
					retCode = code;
					evt.Set();
				};
				BeginGetTable(identifier, context, lookupColumnNames, handler, null);
				// Blocks with no timeout. It relies on the query always raising Finished,
				// including on error.
				evt.WaitOne();
			}

			if (retCode != SnmpErrorCode.Success) {
				// The blocking form turns every non-success code into an SnmpException instead of
				// returning null.
				throw new SnmpException(retCode);
			}
			return table;
		}

		/// <summary>
		/// Asynchronously gets a row from the specified MIB table of the specified name.
		/// The <paramref name="handler"/> delegate will be invoked passing the results.
		/// </summary>
		/// <param name="identifier">The name of the MIB in the form [MIB Name]::[Table Name]
		/// where the MIB Name is optional.
		/// A dot or colon can also be used in place of the double colon, yielding the format
		/// [MIB Name]:[Table Name] or [MIB Name].[Table Name]</param>
		/// <param name="index">The index of the row in the MIB.</param>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupNames">If <c>true</c>, this will replace the SNMP OID columns with the name of the MIB variable in the results table.</param>
		/// <param name="handler">The delegate to invoke with the results.</param>
		/// <param name="userObject">A custom value which will be returned to the delegate.</param>
		public void BeginGetRow(string identifier, string index, SnmpContext context, bool lookupNames, SnmpResponseHandler handler, object userObject) {
			CheckNullContext(context);
			CheckNullIdentifier(identifier);
			CheckNullCallback(handler);

			string tableOid = string.Empty;
			IList<string> columnOids = null;
			if (!this._parser.TryParseTableName(identifier, out tableOid, out columnOids)) {
				handler(null, userObject, SnmpErrorCode.MIBNameNotFound);
				return;
			}

			RowQuery query = null;
			// With no column list the whole row is fetched; otherwise only the named columns at
			// that index.
			if (columnOids.Count == 0) {
				query = new RowQuery(tableOid, index, context);
			}
			else {
				query = new RowQuery(tableOid, columnOids, index, context);
			}

			var intermediateEvent = new EventHandler((o, e) =>
			{
				try {
					// Here the query is captured directly, not taken from the sender.
					if (query.ReturnCode != SnmpErrorCode.Success || query.Values == null) {
						handler(null, userObject, query.ReturnCode);
						return;
					}

					var tbl = LoadTable(lookupNames, tableOid, query.Values);
					handler(tbl, userObject, SnmpErrorCode.Success);
				}
				catch (Exception ex) {
					myLog.Debug(ex);
					handler(null, userObject, SnmpErrorCode.UnknownError);
				}
			});

			query.Finished += intermediateEvent;
			query.BeginGetData();
		}

		/// <summary>
		/// Synchronously gets a row from the specified MIB table of the specified name.
		/// </summary>
		/// <param name="identifier">The name of the MIB in the form [MIB Name]::[Table Name]
		/// where the MIB Name is optional.
		/// A dot or colon can also be used in place of the double colon, yielding the format
		/// [MIB Name]:[Table Name] or [MIB Name].[Table Name]</param>
		/// <param name="index">The index of the row in the MIB.</param>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupColumnNames">If <c>true</c>, this will replace the SNMP OID columns with the name of the MIB variable in the results table.</param>
		public DataTable GetRow(string identifier, string index, SnmpContext context, bool lookupColumnNames) {
			DataTable table = null;
			var retCode = SnmpErrorCode.UnknownError;

			using (var evt = new ManualResetEvent(false)) {
				SnmpResponseHandler handler = (tbl, o, code) => {
					table = tbl;
					retCode = code;
					evt.Set();
				};
				BeginGetRow(identifier, index, context, lookupColumnNames, handler, null);
				evt.WaitOne();
			}

			if (retCode != SnmpErrorCode.Success) {
				throw new SnmpException(retCode);
			}
			return table;
		}

		/// <summary>
		/// Asynchronously gets the values of the specified MIBs and returns them in a single row table.
		/// The <paramref name="handler"/> delegate will be invoked passing the results.
		/// </summary>
		/// <param name="identifiers">The collection of MIB identifiers</param>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupNames">If <c>true</c>, this will replace the SNMP OID columns with the name of the MIB variable in the results table.</param>
		/// <param name="handler">The delegate to invoke with the results.</param>
		/// <param name="userObject">A custom value that will be returned to the delegate.</param>
		public void BeginGetMultiple(IEnumerable<string> identifiers, SnmpContext context, bool lookupNames, SnmpResponseHandler handler, object userObject) {
			CheckNullContext(context);

			if (identifiers == null) {
				// An empty list passes this check. Only a null list is rejected here.
				throw new ArgumentNullException("identifiers", "Identifier list must not be empty.");
			}
			// All identifiers are checked before any lookup, so one null or empty entry throws
			// before a request is sent.
			foreach (var identifier in identifiers) {
				CheckNullIdentifier(identifier);
			}

			CheckNullCallback(handler);

			var OIDs = new List<string>();
			var oidToNameMap = new Dictionary<string, string>();
			foreach (var identifier in identifiers) {
				var trimmed = identifier.Trim();
				// A numeric OID is used as given and gets no name-map entry. Its column name then
				// comes only from the lookupNames path below.
				if (OidHelper.IsValidOid(trimmed)) {
					OIDs.Add(trimmed);
				}
				else {
					var oid = string.Empty;
					if (!_parser.TryParseScalarName(trimmed, out oid)) {
						// The first name that cannot be resolved ends the call with
						// MIBNameNotFound, and no request is sent.
						handler(null, userObject, SnmpErrorCode.MIBNameNotFound);
						return;
					}
					OIDs.Add(oid);
					// If two names resolve to the same OID, the later name wins.
					oidToNameMap[oid] = trimmed;
				}
			}

			var query = new ScalarQuery(context, OIDs);

			var intermediateEvent = new EventHandler((o, e) =>
			{
				try {
					if (query.ReturnCode != SnmpErrorCode.Success || query.Values == null) {
						handler(null, userObject, query.ReturnCode);
						return;
					}

					var convertedResults = new Dictionary<string, OidValue>(); // Keeps track of the converted OIDs to names
																																			// Loop through the list and convert the OIDs to names
																																			// Note that since SNMP results are always sorted by OID, we can't just match them up directly in the for loop

					foreach (var result in query.Values) {
						var matched = false;
						// Each returned value goes to the first name whose OID it is the scalar
						// for. Order does not matter because SNMP returns the values sorted by
						// OID.
						foreach (var kvp in oidToNameMap) {
							if (result.IsScalarFor(kvp.Key)) {
								convertedResults[kvp.Value] = result;
								matched = true;
								break;
							}
						}

						// Values the caller asked for by numeric OID land here. They get a MIB
						// name only when lookupNames is set and the DAL knows the OID, and are
						// otherwise keyed by raw OID.
						if (!matched) {
							if (lookupNames) {
								var mibName = string.Empty;
								var entityName = string.Empty;
								if (!_dal.TryGetName(result.Oid, out entityName, out mibName)) {
									convertedResults[result.Oid] = result;
								}
								else {
									convertedResults[entityName] = result;
								}
							}
							else {
								convertedResults[result.Oid] = result;
							}
						}
					}
					var tbl = _loader.LoadScalars(convertedResults);
					handler(tbl, userObject, SnmpErrorCode.Success);
				}
				catch (Exception ex) {
					myLog.Debug(ex);
					handler(null, userObject, SnmpErrorCode.UnknownError);
				}
			});


			query.Finished += intermediateEvent;
			query.BeginGetData();
		}

		/// <summary>
		/// Synchronously gets the values of the specified MIBs and returns them in a single row table.
		/// </summary>
		/// <param name="identifiers">The collection of MIB identifiers</param>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupColumnNames">If <c>true</c>, this will replace the SNMP OID columns with the name of the MIB variable in the results table.</param>
		public DataTable GetMultiple(IEnumerable<string> identifiers, SnmpContext context, bool lookupColumnNames) {
			DataTable table = null;
			var retCode = SnmpErrorCode.UnknownError;

			using (var evt = new ManualResetEvent(false)) {
				SnmpResponseHandler handler = (tbl, o, code) => {
					table = tbl;
					retCode = code;
					evt.Set();
				};
				BeginGetMultiple(identifiers, context, lookupColumnNames, handler, null);
				evt.WaitOne();
			}

			if (retCode != SnmpErrorCode.Success) {
				throw new SnmpException(retCode);
			}

			return table;
		}

		/// <summary>
		/// Gets a combined table of all of the values of the specified tables, merged together by matching the table indexes.
		/// </summary>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupColumnNames">Whether or not to look up the column names in the MIB database.</param>
		/// <param name="tableQueries">An array of MIB identifiers (Table or column names)</param>
		/// <returns>A DataTable object containing the values</returns>
		public DataTable GetTableJoin(SnmpContext context, bool lookupColumnNames, params string[] tableQueries) {
			// Blocking only. Unlike the other fetches, errors are thrown directly instead of going
			// through a handler.
			CheckNullContext(context);

			var columns = new List<string>();
			// Maps a table OID to true when only selected columns were asked for, and to false
			// when the whole table must be walked. If the same table is named both ways, the later
			// entry wins.
			var tables = new Dictionary<string, bool>();
			foreach (var tableQuery in tableQueries) {
				string tableOid;
				IList<string> columnOids;
				if (!this._parser.TryParseTableName(tableQuery, out tableOid, out columnOids)) {
					throw new SnmpException(SnmpErrorCode.MIBNameNotFound, new FormatException(string.Format("Could not recognize \"{0}\" as a valid table.", tableQuery)));
				}

				if (columnOids.Count > 0) {
					columns.AddRange(columnOids);
					// Column requests are collected into one ColumnQuery, shared across all
					// tables.
					tables[tableOid] = true;
				}
				else {
					tables[tableOid] = false;
				}
			}


			// Column requests, when there are any, are fetched first in one query.
			SnmpErrorCode code;
			var allValues = new List<OidValue>();
			if (columns.Count > 0) {
				var columnQuery = new ColumnQuery(columns, context);
				columnQuery.ForceGetNext = _forceGetNext;

				using (var evt = new ManualResetEvent(false)) {
					EventHandler eh = (o, e) =>
					{
						evt.Set();
					};

					columnQuery.Finished += eh;
					columnQuery.BeginGetData();

					evt.WaitOne();

					allValues = columnQuery.Values;
					code = columnQuery.ReturnCode;
				}


				if (code != SnmpErrorCode.Success) {
					throw new SnmpException(code);
				}
			}

			// Whole tables are fetched one after another and their values are appended after the
			// column values.
			foreach (var tableOid in tables) {
				if (!tableOid.Value) {
					var tableQuery = new TableQuery(tableOid.Key, context);
					tableQuery.ForceGetNext = _forceGetNext;

					List<OidValue> values;
					using (var evt = new ManualResetEvent(false)) {
						EventHandler eh = (o, e) => {
							evt.Set();
						};

						tableQuery.Finished += eh;
						tableQuery.BeginGetData();

						evt.WaitOne();
						values = tableQuery.Values;
						code = tableQuery.ReturnCode;
					}

					if (code != SnmpErrorCode.Success) {
						throw new SnmpException(code);
					}

					allValues.AddRange(values);
				}
			}

			var tableArray = new string[tables.Count];
			// Every table's OID is passed to the loader, so rows can be matched by index across
			// tables.
			tables.Keys.CopyTo(tableArray, 0);

			if (lookupColumnNames) {
				var columnNames = new Dictionary<string, string>();
				foreach (var value in allValues) {
					string columnOid;
					if (OidHelper.TryExtractColumnOid(value.Oid, out columnOid, tableArray)) {
						// Each column OID is looked up once. Columns the DAL does not know keep
						// their OID as the name.
						if (!columnNames.ContainsKey(columnOid)) {
							var mibName = string.Empty;
							var entityName = string.Empty;
							if (_dal.TryGetName(columnOid, out entityName, out mibName)) {
								columnNames[columnOid] = entityName;
							}
						}
					}
				}
				return _loader.LoadJoinedTable(allValues, columnNames, tableArray);
			}
			else {
				return _loader.LoadJoinedTable(allValues, tableArray);
			}
		}


		/// <summary>
		/// Asynchronously gets a table of columns beginning with the specified MIB variable and ending with that variable plus an offset.
		/// The <paramref name="handler"/> delegate will be invoked passing the results.
		/// </summary>
		/// <param name="identifier">The name of the MIB in the form [MIB Name]::[Table Name]
		/// where the MIB Name is optional.
		/// A dot or colon can also be used in place of the double colon, yielding the format
		/// [MIB Name]:[Table Name] or [MIB Name].[Table Name]</param>
		/// <param name="offset">The number of columns to retrieve, starting with the first column in the given query. A positive value indicates columns ascending from the first column's value. A negative
		/// value indicates columns descending from the first column's value.</param>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupNames">If <c>true</c>, this will replace the SNMP OID columns with the name of the MIB variable in the results table.</param>
		/// <param name="handler">The delegate to invoke with the results.</param>
		/// <param name="userObject">A custom value that will be returned to the delegate.</param>
		public void BeginGetColumnsByRange(string identifier, int offset, SnmpContext context, bool lookupNames, SnmpResponseHandler handler, object userObject) {
			CheckNullContext(context);
			CheckNullIdentifier(identifier);
			CheckNullCallback(handler);

			string tableOid = string.Empty;
			IList<string> columnOids = null;
			// Make sure that the MIB name is valid before passing it to SNMP
			if (!this._parser.TryParseTableName(identifier, out tableOid, out columnOids)) {
				handler(null, userObject, SnmpErrorCode.MIBNameNotFound);
				return;
			}

			// Use an intermediate event handler to convert whatever type of data we retrieved into a data table
			var intermediateEvent = new EventHandler((o, e) =>
			{
				try {
					var set = o as ISnmpQuery;

					if (set == null || set.ReturnCode != SnmpErrorCode.Success || set.Values == null) {
						handler(null, userObject, set.ReturnCode);
						return;
					}

					var tbl = LoadTable(lookupNames, tableOid, set.Values);
					handler(tbl, userObject, SnmpErrorCode.Success);
				}
				catch (Exception ex) {
					myLog.Debug(ex);
					handler(null, userObject, SnmpErrorCode.UnknownError);
				}
			});

			// Use a range query over the requested columns
			ISnmpQuery query = null;
			// The range query is only built for column identifiers. A plain table name names no
			// column to start from and is reported through the handler.
			if (columnOids.Count > 0) {
				query = new RangeColumnQuery(columnOids, offset, context) { ForceGetNext = _forceGetNext };
			}
			else {
				handler(null, userObject, SnmpErrorCode.ElementNameNotFound);
				return;
			}

			// Attach the event and start the query process
			query.Finished += intermediateEvent;
			query.BeginGetData();
		}


		/// <summary>
		/// Synchronously gets a table of columns beginning with the specified MIB variable and ending with that variable plus an offset.
		/// </summary>
		/// <param name="identifier">The name of the MIB in the form [MIB Name]::[Table Name]
		/// where the MIB Name is optional.
		/// A dot or colon can also be used in place of the double colon, yielding the format
		/// [MIB Name]:[Table Name] or [MIB Name].[Table Name].</param>
		/// <param name="offset">The number of columns to retrieve, starting with the first column in the given query. A positive value indicates columns ascending from the first column's value. A negative
		/// value indicates columns descending from the first column's value.</param>
		/// <param name="context">The SNMP credentials and destination.</param>
		/// <param name="lookupColumnNames">If <c>true</c>, this will replace the SNMP OID columns with the name of the MIB variable in the results table.</param>
		public DataTable GetColumnsByRange(string identifier, int offset, SnmpContext context, bool lookupColumnNames) {
			DataTable table = null;
			var retCode = SnmpErrorCode.UnknownError;

			using (var evt = new ManualResetEvent(false)) {
				SnmpResponseHandler handler = (tbl, o, code) => {
					table = tbl;
					retCode = code;
					evt.Set();
				};
				BeginGetColumnsByRange(identifier, offset, context, lookupColumnNames, handler, null);
				evt.WaitOne();
			}

			if (retCode != SnmpErrorCode.Success) {
				throw new SnmpException(retCode);
			}
			return table;
		}

		#region internal methods
		#region Parameter checking
		/// <summary>
		/// The parameter name given to ArgumentNullException is "Context", which does not match the
		/// parameter's actual name. A context that lacks its v3 credentials or its community throws
		/// InvalidOperationException before anything is sent.
		/// </summary>
		void CheckNullContext(SnmpContext context) {
			if (context == null) {
				throw new ArgumentNullException("Context", "SnmpContext object must not be null.");
			}
			context.CheckQueryReadiness();
		}

		void CheckNullIdentifier(string identifier) {
			if (string.IsNullOrEmpty(identifier)) {
				throw new ArgumentNullException("identifier", "Query identifier must not be null or empty string.");
			}
		}

		void CheckNullCallback(SnmpResponseHandler handler) {
			if (handler == null) {
				throw new ArgumentNullException("handler", "SnmpResponseHandler must not be null.");
			}
		}
		#endregion

		DataTable LoadTable(bool lookupColumnNames, string tableOid, List<OidValue> values) {
			if (lookupColumnNames) {
				var names = new Dictionary<string, string>();
				foreach (var value in values) {
					// The column OID is the table OID plus one more element. For example, table
					// 1.3.6 and value 1.3.6.1.5.7 give column 1.3.6.1.5.
					var columnOid = OidHelper.ExtractColumnOid(tableOid, value.Oid);
					var mibName = string.Empty;
					var entityName = string.Empty;
					if (_dal.TryGetName(columnOid, out entityName, out mibName)) {
						names[columnOid] = entityName;
					}
				}
				return _loader.LoadTable(tableOid, values, names);
			}
			else {
				return _loader.LoadTable(tableOid, values);
			}
		}
		#endregion

		static readonly Log myLog = new Log(typeof(SnmpFetcher));
	}
}
