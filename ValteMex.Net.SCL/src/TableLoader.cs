/*
 * Turns lists of OidValue results into DataTable objects: one row per table index with a typed
 * column per column OID, or a single row of scalars. A table is built in a fixed order.
 * LoadAsnTypes fixes each column's type, LoadColumnMap maps each value OID to its column OID,
 * BuildDataTable creates the Index key and the sorted columns, and LoadDataTable fills the rows.
 * Column names are OIDs; ApplyColumnNames can attach readable names under MibName. String-like
 * types also get a companion "_hex" column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ValteMex.Logging;
using ValteMex.Net.SNMP;

namespace ValteMex.Net.SCL
{
    internal class TableLoader
    {
        /// <summary>
        /// Extended-property keys set on columns: MibName holds a readable column name, and ASNType
        /// holds the SNMPValueType cast to a byte.
        /// </summary>
        public const string COLUMN_MIB_NAME_KEY = "MibName";
        public const string COLUMN_ASN_TYPE_KEY = "ASNType";

        private static readonly Log myLog = new Log();

        #region Loader Functions

        /// <summary>
        /// The root OID goes to the shared helpers as a one-element tableOids array, so this is the
        /// single-table case of LoadJoinedTable.
        /// </summary>
        public DataTable LoadTable(string tableRootOid, List<OidValue> values)
        {
            // first lets get all the asn types
            Dictionary<string, SNMPValueType> asnTypesDict = LoadAsnTypes(values, tableRootOid);
            // and sort out our column identifiers while we're here
            Dictionary<string, string> columnDict = LoadColumnMap(values, tableRootOid);

            // build our datatable since we have the asn type map
            DataTable table = BuildDataTable(asnTypesDict);
            LoadDataTable(values, columnDict, table, tableRootOid);

            return table;
        }

        public DataTable LoadTable(string tableRootOid, List<OidValue> values, Dictionary<string, string> columnOidToNameMap)
        {
            DataTable table = LoadTable(tableRootOid, values);
            // Names are applied after loading, so the map's keys must be column OIDs; a column
            // whose OID is not in the map gets no MibName.
            ApplyColumnNames(table, columnOidToNameMap);

            return table;
        }

        /// <summary>
        /// Values from several tables are merged by index. A value with index 5 from any listed
        /// table lands in the same row, and all tables' columns are sorted together by OID.
        /// </summary>
        public DataTable LoadJoinedTable(List<OidValue> values, params string[] tableOids)
        {
            Dictionary<string, SNMPValueType> asnTypesDict = LoadAsnTypes(values, tableOids);
            Dictionary<string, string> columnDict = LoadColumnMap(values, tableOids);

            DataTable table = BuildDataTable(asnTypesDict);
            LoadDataTable(values, columnDict, table, tableOids);

            return table;
        }

        public DataTable LoadJoinedTable(List<OidValue> values, Dictionary<string, string> columnOidToNameMap, params string[] tableOids)
        {
            DataTable table = this.LoadJoinedTable(values, tableOids);
            ApplyColumnNames(table, columnOidToNameMap);

            return table;
        }

        public DataTable LoadScalars(List<OidValue> values)
        {
            Dictionary<string, OidValue> valDict = new Dictionary<string, OidValue>();
            foreach (OidValue val in values)
            {
                // Dictionary.Add throws ArgumentException if the list holds the same OID twice.
                valDict.Add(val.Oid, val);
            }

            return LoadScalars(valDict);
        }

        public DataTable LoadScalars(Dictionary<string, OidValue> values)
        {
            DataTable scalars = new DataTable();

            // load all the data
            DataColumn col;
            // There is one column per entry, named by the dictionary key, which may be a readable
            // name or the OID. When the key differs from the value's OID, the key is also stored
            // under MibName, and a string-like type adds a key + "_hex" column right after.
            foreach (KeyValuePair<string, OidValue> kvp in values)
            {
                // add the name of the value column
                col = new DataColumn(kvp.Key, GetColumnType(kvp.Value.ValueType));

                // if this column's name is *not* the OID, then store the name as an extended property
                if (!kvp.Key.Equals(kvp.Value.Oid))
                {
                    col.ExtendedProperties.Add(COLUMN_MIB_NAME_KEY, kvp.Key);
                }

                col.ExtendedProperties.Add(COLUMN_ASN_TYPE_KEY, Convert.ToByte(kvp.Value.ValueType));

                scalars.Columns.Add(col);

                // add any extra columns required
                if (UseHexColumn(kvp.Value.ValueType))
                {
                    scalars.Columns.Add(kvp.Key+"_hex", typeof(string));
                }
            }
            // fill the row
            DataRow row = scalars.NewRow();
            foreach (KeyValuePair<string, OidValue> kvp in values)
            {
                // All entries share one row, and each value is converted to its column's type
                // through ChangeType.
                row[kvp.Key] = ChangeType(kvp.Value.Value, scalars.Columns[kvp.Key].DataType);
                if (UseHexColumn(kvp.Value.ValueType))
                {
                    row[kvp.Key + "_hex"] = kvp.Value.HexString;
                }
            }
            scalars.Rows.Add(row);

            return scalars;
        }

        private static object ChangeType(string obj, Type t)
        {
            // TimeSpan columns come only from asnTimeTicks, which counts hundredths of a second:
            // 12345 ticks become 123450 ms, which is 2 minutes 3.45 seconds.
            if (typeof(TimeSpan).Equals(t))
            {
                //assume this is Timeticks, which is measured in .01 seconds
                long ticksValue = Convert.ToInt64(obj);
                return TimeSpan.FromMilliseconds(ticksValue * 10);
            }
            else
            {
                // An empty or null value for an integer column becomes 0 instead of reaching
                // Convert.ChangeType, which would throw on it; other text that does not parse
                // still throws there.
                if ((string.IsNullOrEmpty(obj))
                    && ((typeof(int).Equals(t))
                    || (typeof(uint).Equals(t))
                    || (typeof(long).Equals(t))
                    || (typeof(ulong).Equals(t))))
                {
                    return 0;
                }
                else
                {
                    return Convert.ChangeType(obj, t);
                }
            }
        }
        #endregion

        #region Helper Functions

        private static Type GetColumnType(SNMPValueType asnType)
        {
            // Integer maps to Int32, Counter64 to UInt64, and Counter, Gauge and UInt32 to UInt32.
            // asnString and every other type, listed or not, become string columns.
            switch (asnType)
            {
                case SNMPValueType.asnInteger:
                    return typeof(Int32);
                case SNMPValueType.asnTimeTicks:
                    return typeof(TimeSpan);
                case SNMPValueType.asnCounter64:
                    return typeof(UInt64);
                case SNMPValueType.asnCounter:
                case SNMPValueType.asnGuage:
                case SNMPValueType.asnUInt32:
                    return typeof(UInt32);
                case SNMPValueType.asnOid:
                case SNMPValueType.asnBits:
                case SNMPValueType.asnIpAddress:
                case SNMPValueType.asnNull:
                case SNMPValueType.asnOpaque:
                case SNMPValueType.asnNsapAddress:
                default:
                    return typeof(System.String);
            }
        }

        private static bool UseHexColumn(SNMPValueType asnType)
        {
            // Only these five types get a "_hex" companion column; Counter64, Gauge and any
            // unlisted type fall to the default and do not.
            switch (asnType)
            {
                case SNMPValueType.asnString:
                case SNMPValueType.asnBits:
                case SNMPValueType.asnIpAddress:
                case SNMPValueType.asnNull:
                case SNMPValueType.asnOpaque:
                    return true;
                case SNMPValueType.asnInteger:
                case SNMPValueType.asnOid:
                case SNMPValueType.asnCounter:
                case SNMPValueType.asnTimeTicks:
                case SNMPValueType.asnNsapAddress:
                case SNMPValueType.asnUInt32:
                default:
                    return false;
            }
        }

        private void ApplyColumnNames(DataTable table, Dictionary<string, string> columnOidToNameMap)
        {
            // Matching is by exact column name, so Index and "_hex" columns are named only if the
            // map holds those exact strings; an existing MibName is overwritten.
            foreach (DataColumn col in table.Columns)
            {
                if (columnOidToNameMap.ContainsKey(col.ColumnName))
                {
                    col.ExtendedProperties[COLUMN_MIB_NAME_KEY] = columnOidToNameMap[col.ColumnName];
                }
            }
        }

        /// <summary>
        /// Loads the asn types for the provided oid collection
        /// </summary>
        /// <param name="values">the values we have</param>
        /// <param name="tableOids">The root oids of the tables we're loading</param>
        /// <returns>A dictionary of column oids to asn type</returns>
        private Dictionary<string, SNMPValueType> LoadAsnTypes(List<OidValue> values, params string[] tableOids)
        {
            Dictionary<string, SNMPValueType> asnTypesDict = new Dictionary<string, SNMPValueType>();
            foreach (OidValue val in values)
            {
                foreach (string tableOid in tableOids)
                {
                    // The trailing dot stops a table OID from claiming a neighbour that merely
                    // shares its text: table 1.3.6.1.2.1.2.2 does not take 1.3.6.1.2.1.2.20.1.
                    if (val.Oid.StartsWith(tableOid + "."))
                    {
                        string columnOid = OidHelper.ExtractColumnOid(tableOid, val.Oid);
                        // Only the first value seen for a column sets its type; later values of
                        // another type are still converted to this type in LoadDataTable.
                        if (!asnTypesDict.ContainsKey(columnOid))
                        {
                            asnTypesDict[columnOid] = val.ValueType;
                        }
                    }
                }
            }

            return asnTypesDict;
        }

        private Dictionary<string, string> LoadColumnMap(List<OidValue> values, params string[] tableOids)
        {
            Dictionary<string, string> columnDict = new Dictionary<string, string>();
            foreach (OidValue val in values)
            {
                foreach (string tableOid in tableOids)
                {
                    if (val.Oid.StartsWith(tableOid + "."))
                    {
                        string columnOid = OidHelper.ExtractColumnOid(tableOid, val.Oid);
                        // The indexer overwrites, so if a value falls under more than one listed
                        // table, the last matching table in tableOids decides its column.
                        columnDict[val.Oid] = columnOid;
                    }
                }
            }
            return columnDict;
        }

        private DataTable BuildDataTable(Dictionary<string, SNMPValueType> columnOidToAsnTypeMap)
        {
            DataTable table = new DataTable();
            DataColumn col;

            // add the index column
            table.Columns.Add("Index", typeof(string));
            // Index is a string primary key, so each index can hold only one row; LoadDataTable
            // keeps its own index-to-row map so it never adds a second.
            table.PrimaryKey = new DataColumn[] { table.Columns[0] };

            // sort the column oids so the table is in the correct order
            List<string> columnOids = new List<string>(columnOidToAsnTypeMap.Keys);
            // OidStringComparer sorts numerically node by node, so column ...1.10 follows ...1.2.
            // Each "_hex" column is added right after its typed column.
            columnOids.Sort(OidStringComparer.Instance);

            // loop over the column names and add them to the table
            foreach (string columnOid in columnOids)
            {
                col = new DataColumn(columnOid, GetColumnType(columnOidToAsnTypeMap[columnOid]));
                col.ExtendedProperties.Add(COLUMN_ASN_TYPE_KEY, Convert.ToByte(columnOidToAsnTypeMap[columnOid]));
                table.Columns.Add(col);

                // if this is a type where we need a _hex generating a second string representation for the value
                if (UseHexColumn(columnOidToAsnTypeMap[columnOid]))
                {
                    col = new DataColumn(columnOid + "_hex", typeof(string));
                    table.Columns.Add(col);
                }
            }

            return table;
        }

        private void LoadDataTable(List<OidValue> values, Dictionary<string, string> valueOidToColumnNameMap, DataTable table, params string[] tableOids)
        {
            // The capacity is only a size hint of values per column. The Index column means
            // table.Columns.Count is at least one, so the division is never by zero.
            Dictionary<string, DataRow> indexToRowMap = new Dictionary<string, DataRow>(values.Count / table.Columns.Count);
            string index;
            DataRow row;
            string parsedValue;
            foreach (OidValue val in values)
            {
                // A value whose index cannot be extracted for any listed table is logged and
                // skipped.
                if (OidHelper.TryExtractIndex(val.Oid, out index, tableOids))
                {// load the proper info into the table

                    // find the right datarow
                    if (!indexToRowMap.ContainsKey(index))
                    {
                        // Rows are added in the order their index first appears in values, not in
                        // sorted order.
                        row = table.NewRow();
                        row[0] = index;
                        table.Rows.Add(row);
                        indexToRowMap[index] = row;
                    }

                    // The cell is first set from the converted value. When UseCiscoType returns
                    // true, parsedValue replaces it and the hex column stays empty; otherwise
                    // string-like types also get HexString in their "_hex" column.
                    indexToRowMap[index][valueOidToColumnNameMap[val.Oid]] = ChangeType(val.Value, table.Columns[valueOidToColumnNameMap[val.Oid]].DataType);
                    if (this.UseCiscoType(val, out parsedValue))
                    {
                        indexToRowMap[index][valueOidToColumnNameMap[val.Oid]] = parsedValue;
                    }
                    else if (UseHexColumn(val.ValueType))
                    {
                        indexToRowMap[index][valueOidToColumnNameMap[val.Oid] + "_hex"] = val.HexString;
                    }
                }
                else
                {
                    myLog.DebugFormat("Found a returned OID that didn't fit in any of the tables.  OID: \"{0}\", Table OIDs: \"{1}\"", val.Oid, string.Join(string.Format("{0}\t", Environment.NewLine), tableOids));
                }
            }
        }

        private bool UseCiscoType(OidValue val, out string parsedValue)
        {
            // parsedValue is set before any test, so it is an empty string whenever the method
            // returns false.
            parsedValue = string.Empty;
            if ((val.ValueType == SNMPValueType.asnString) && (!string.IsNullOrEmpty(val.Value)) && (val.Value.Length != 16))
            {
                return false;
            }
            return false;
        }

        #endregion // Helper Functions
    }
}
