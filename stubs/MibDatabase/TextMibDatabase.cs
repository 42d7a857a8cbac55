// Stand-in for the Toolset MIB database (MIBs.cfg, read by MibDatabaseDAL through the Windows-only
// Jet provider): answers the library's name look-ups from the text table MibII.txt beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValteMex.Net.SCL;

namespace MibDatabase
{
    public class TextMibDatabase : IMibDatabaseDAL
    {
        private sealed class Row
        {
            public string Oid, Mib, Name, Kind;
        }

        private readonly List<Row> _rows = new List<Row>();

        public TextMibDatabase()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MibII.txt"))
        {
        }

        public TextMibDatabase(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 4 && !line.StartsWith("#"))
                {
                    _rows.Add(new Row { Oid = fields[0], Mib = fields[1], Name = fields[2], Kind = fields[3] });
                }
            }
        }

        /// <summary>
        /// The table holds no enumerations.
        /// </summary>
        public Dictionary<int, string> GetEnumValues(string name)
        {
            return new Dictionary<int, string>();
        }

        public bool TryFindOID(string mibName, string entityName, out string OID)
        {
            return Found(_rows.FirstOrDefault(r => Same(r.Mib, mibName) && Same(r.Name, entityName)), out OID);
        }

        public bool TryFindOID(string entityName, out string OID)
        {
            return Found(_rows.FirstOrDefault(r => Same(r.Name, entityName)), out OID);
        }

        public bool TryGetName(string OID, out string entityName, out string mibName)
        {
            Row row = _rows.FirstOrDefault(r => r.Oid == OID);
            entityName = row == null ? string.Empty : row.Name;
            mibName = row == null ? string.Empty : row.Mib;
            return row != null;
        }

        public bool TryGetTableColumnOID(string tableOid, string columnName, out string columnOid)
        {
            return Found(Columns(tableOid).FirstOrDefault(r => Same(r.Name, columnName)), out columnOid);
        }

        public bool IsTable(string OID)
        {
            return _rows.Any(r => r.Oid == OID && r.Kind == "table");
        }

        /// <summary>
        /// Column names (keys) with their OIDs: the rows under the table's entry node tableOid + ".1".
        /// </summary>
        public Dictionary<string, string> GetTableColumns(string tableOid)
        {
            return Columns(tableOid).ToDictionary(r => r.Name, r => r.Oid);
        }

        private IEnumerable<Row> Columns(string tableOid)
        {
            return _rows.Where(r => r.Kind == "column" && r.Oid.StartsWith(tableOid + ".1.") && r.Oid.LastIndexOf('.') == tableOid.Length + 2);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Found(Row row, out string OID)
        {
            OID = row == null ? string.Empty : row.Oid;
            return row != null;
        }
    }
}
