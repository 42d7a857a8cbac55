using System;
using System.Text.RegularExpressions;

using System.Collections.Generic;

namespace ValteMex.Net.SCL
{

    /// <summary>
    /// Turns readable names into OIDs through the injected name database; table names with
    /// bracketed columns, "mib:entity" scalars and plain dotted OIDs are all accepted.
    /// </summary>
    internal class MibNameParser
    {
        private IMibDatabaseDAL _dal;

        public MibNameParser(IMibDatabaseDAL dal)
        {
            _dal = dal;
        }

        /// <summary>
        ///		Checks to see if name is in the format of [0-*].[0-*].[0-*].*
        ///		such as "1.3.6.1.2.1.1.2" for "sysObjectID"
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool IsOidOnly(string name)
        {
            return _regexOidTableColumns.IsMatch(name);
        }

        /// <summary>
        ///		Assumes name is in table column format, e.g. "demoTable[TableIndex, PortIndex]" where
        ///		both "TableIndex" and "PortIndex" are listed in the mib name table.  If "[....]" is missing,
        ///		then only OID for table is returned
        /// </summary>
        /// <param name="name"></param>
        /// <param name="tableOid"></param>
        /// <param name="columnOids"></param>
        /// <returns></returns>
        public bool TryParseTableName(string name, out string tableOid, out IList<string> columnOids)
        {
            columnOids = null;
            tableOid = string.Empty;

            if (_regexTableColumns.IsMatch(name))
            {
                Match m = _regexTableColumns.Match(name);
                string mib = m.Groups[2].Value;
                string tblName = m.Groups[4].Value;
                string cols = m.Groups[6].Value;

                // Try find the table in the MIB db
                if (string.IsNullOrEmpty(mib))
                {
                    // Without a "mib:" prefix the table is looked up by entity name alone; either
                    // lookup failing leaves tableOid as the lookup set it and returns false.
                    if (!_dal.TryFindOID(tblName, out tableOid)) return false;
                }
                else if (!_dal.TryFindOID(mib, tblName, out tableOid)) return false;

                // Compile the list of columns
                columnOids = new List<string>();
                if (!string.IsNullOrEmpty(cols))
                {
                    foreach (string col in cols.Split(','))
                    {
                        // See if the column is a number, assume it is an OID and convert it to a full OID
                        string colName = col.Trim();
                        int colNum = 0;
                        // A numeric column becomes tableOid + ".1." + number, the entry node of
                        // the table, e.g. table "1.3.6.1.2.1.2.2" and column 2 give
                        // "1.3.6.1.2.1.2.2.1.2".
                        if (int.TryParse(colName, out colNum))
                        {
                            columnOids.Add(tableOid + ".1." + col.Trim());
                            continue;
                        }

                        // Column is a name, try to lookup OID
                        string colOid = string.Empty;
                        if (!_dal.TryGetTableColumnOID(tableOid, colName, out colOid))
                        {
                            // One unknown column name fails the whole parse; columnOids then holds
                            // only the columns resolved so far.
                            return false;
                        }
                        columnOids.Add(colOid);
                    }
                }

                // With no bracket group the list stays empty rather than null, so callers can tell
                // "table only" from a failed parse.
                return true;
            }
            else if (_regexOidTableColumns.IsMatch(name))
            {
                Match m = _regexOidTableColumns.Match(name);
                tableOid = m.Groups[1].Value;

                string colgroup = m.Groups[4].Value;

                columnOids = new List<string>();

                if (!string.IsNullOrEmpty(colgroup))
                {
                    foreach (string col in colgroup.Split(','))
                    {
                        string trimmed = col.Trim();
                        int colNum = 0;
                        // The regex already limits columns to digits, but a value too large for an
                        // int still fails here.
                        if (!int.TryParse(trimmed.Trim(), out colNum)) return false;

                        columnOids.Add(tableOid + ".1." + trimmed.Trim());
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        ///		Assumes name is in scalar line format "entity:scalar" where "entity" and "scalar" are 
        ///		each listed in the MIB name tables.  If ':' is missing, only OID of scalar entity is returned.
        /// </summary>
        /// <param name="name">Name to parse</param>
        /// <param name="oid"></param>
        /// <returns>True if name was successfully parsed, false if otherwise</returns>
        public bool TryParseScalarName(string name, out string oid)
        {
            if (name == null) throw new ArgumentNullException("name");

            oid = string.Empty;

            if (name.Contains(":"))
            {
                string[] items = name.Split(':');
                if (items.Length != 2) return false;
                return _dal.TryFindOID(items[0], items[1], out oid);
            }
            else return _dal.TryFindOID(name, out oid);
        }

        /// <summary>
        /// Group 2 is the optional MIB name (followed by "::", ":" or "."), group 4 the table, group 6
        /// the comma-separated column list; whitespace in the pattern is ignored, so literal spaces
        /// are written as \s.
        /// </summary>
        private static Regex _regexTableColumns = new Regex(@"^ \s* (([\w-]+)(::|:|\.))? ([\w-]+) \s* ([[] \s* ([\w-]+(, \s* [\w-]+)*) \s* []])? \s* $", RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
        /// <summary>
        /// Group 1 is the dotted OID, group 4 the numeric column list; the same pattern also
        /// decides IsOidOnly, so "1.3.6[2]" counts as OID-only.
        /// </summary>
        private static Regex _regexOidTableColumns = new Regex(@"^ \s* (\d+(\.\d+)*) \s* ([[] \s* (\d+(, \s* \d+)*) \s* []])? \s* $", RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

    }
}
