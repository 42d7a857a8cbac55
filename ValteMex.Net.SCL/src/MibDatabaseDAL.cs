using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;

namespace ValteMex.Net.SCL
{
    /// <summary>
    /// Provides access to the MIB database.
    /// </summary>
    internal class MibDatabaseDAL : IMibDatabaseDAL
    {
        private const string DB_CONNECTION_FORMAT = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Jet OLEDB:Database Password=<MIB_DATABASE_PASSWORD>";
        private static string DB_FILE;

        /// <summary>
        /// Gets the enumerated values associated with the provided type name.
        /// </summary>
        /// <param name="name">Enumerated type name to search for.</param>
        /// <returns>A dictionary of the associated values keyed by their number.
        /// If no values are found, the dictionary is empty.</returns>
        public Dictionary<int, string> GetEnumValues(string name)
        {
            // Stays empty when no rows match, so callers get an empty dictionary rather than null.
            Dictionary<int, string> returnVal = new Dictionary<int, string>();

            using (OleDbConnection conn = OpenConnection())
            using (OleDbCommand select = new OleDbCommand("SELECT Value, Enum FROM Enums WHERE Name LIKE @Name", conn))
            {
                // OLE DB binds parameters by position, not by name, so Add calls must follow
                // placeholder order. The name is matched with LIKE, so wildcard characters in it
                // widen the match.
                select.Parameters.AddWithValue("Name", name);

                using (OleDbDataReader da = select.ExecuteReader())
                {
                    while (da.Read())
                    {
                        // Add throws ArgumentException if two matching rows share the same Value.
                        returnVal.Add(Convert.ToInt32(da["Value"]), Convert.ToString(da["Enum"]));
                    }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Attempts to find the OID that matches a MIB/Entity combination.
        /// </summary>
        /// <param name="mibName">Name of the MIB.</param>
        /// <param name="entityName">Name of the Entity.</param>
        /// <param name="OID">The corrisponding OID.</param>
        /// <returns><c>true</c> if an OID is found; <c>false</c> otherwise.</returns>
        public bool TryFindOID(string mibName, string entityName, out string OID)
        {
            // Set before the query so the out value is empty on every false return.
            OID = string.Empty;
            using (OleDbConnection conn = OpenConnection())
            using (OleDbCommand select = new OleDbCommand("SELECT OID FROM Tree WHERE MIB LIKE @MibName AND Name LIKE @Name", conn))
            {
                // Must stay ahead of the Name parameter, because placeholders are filled in order.
                select.Parameters.AddWithValue("MibName", mibName);
                select.Parameters.AddWithValue("Name", entityName);
                // ExecuteScalar reads the first column of the first row. It gives null when no row
                // matches and DBNull when the column is empty. Any further matches are ignored.
                object oidObj = select.ExecuteScalar();

                if (oidObj != null && DBNull.Value != oidObj)
                {
                    OID = Convert.ToString(oidObj);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Attempts to find the OID that matches a MIB/Entity combination.
        /// </summary>
        /// <param name="entityName">Name of the Entity.</param>
        /// <param name="OID">The corrisponding OID.</param>
        /// <returns><c>true</c> if an OID is found; <c>false</c> otherwise.</returns>
        public bool TryFindOID(string entityName, out string OID)
        {
            OID = string.Empty;
            using (OleDbConnection conn = OpenConnection())
            using (OleDbCommand select = new OleDbCommand("SELECT OID FROM Tree WHERE Name LIKE @Name AND Primary = -1 ORDER BY OID", conn))
            {
                select.Parameters.AddWithValue("Name", entityName);
                object oidObj = select.ExecuteScalar();

                if (oidObj != null && DBNull.Value != oidObj)
                {
                    OID = Convert.ToString(oidObj);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Attempts to get the name of a MIB and entity given its OID.
        /// </summary>
        /// <param name="OID">The OID we want to find.</param>
        /// <param name="entityName">Out parameter for the entity name.</param>
        /// <param name="mibName">Out parameter for the MIB name.</param>
        /// <returns><c>true</c> if the OID was found; <c>false</c> otherwise.</returns>
        public bool TryGetName(string OID, out string entityName, out string mibName)
        {
            entityName = string.Empty;
            mibName = string.Empty;
            using (OleDbConnection conn = OpenConnection())
            using (OleDbCommand select = new OleDbCommand("SELECT MIB, Name FROM Tree WHERE OID LIKE @OID AND Primary = -1", conn))
            {
                select.Parameters.AddWithValue("OID", OID);
                using (OleDbDataReader rdr = select.ExecuteReader())
                {
                    // Only the first matching row is used.
                    if (rdr.Read())
                    {
                        mibName = rdr[0].ToString();
                        entityName = rdr[1].ToString();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Columns live under the table's entry node, tableOid + ".1". For example, table
        /// 1.3.6.1.2.1.2.2 searches parent 1.3.6.1.2.1.2.2.1. Returns false with an empty columnOid
        /// when nothing matches.
        /// </summary>
        public bool TryGetTableColumnOID(string tableOid, string columnName, out string columnOid)
        {
            columnOid = string.Empty;
            string parentOid = tableOid + ".1";
            using (OleDbConnection conn = OpenConnection())
            using (OleDbCommand select = new OleDbCommand("SELECT OID FROM Tree WHERE ParentOID LIKE @parentOID AND Name LIKE @colName AND Primary = -1", conn))
            {
                select.Parameters.AddWithValue("parentOID", parentOid);
                select.Parameters.AddWithValue("colName", columnName);
                object obj = select.ExecuteScalar();

                if (obj == null || DBNull.Value == obj)
                {
                    return false;
                }

                columnOid = obj.ToString();
                return true;
            }
        }

        /// <summary>
        /// True only when the first matching row's TypeI equals 16. A missing row or a null type
        /// gives false. A non-numeric type makes Convert.ToInt32 throw.
        /// </summary>
        public bool IsTable(string OID)
        {
            using (OleDbConnection conn = OpenConnection())
            using (OleDbCommand select = new OleDbCommand("SELECT TypeI FROM Tree WHERE OID LIKE @oid", conn))
            {
                select.Parameters.AddWithValue("oid", OID);
                object obj = select.ExecuteScalar();
                if (obj == null || DBNull.Value == obj)
                {
                    return false;
                }
                else
                {
                    if (Convert.ToInt32(obj) == 16)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Keys are column names. DISTINCT removes only identical Name/OID pairs, so one name under
        /// two OIDs makes Add throw.
        /// </summary>
        public Dictionary<string, string> GetTableColumns(string tableOid)
        {
            // tables always have a tableOid + .1 that is a row element
            // and this row element contains all the columns in the table
            string rowElement = tableOid + ".1";

            Dictionary<string, string> tableContents = new Dictionary<string, string>();

            using (OleDbConnection conn = OpenConnection())
            using (OleDbCommand select = new OleDbCommand("SELECT DISTINCT Name,OID FROM Tree WHERE ParentOID LIKE @oid", conn))
            {
                select.Parameters.AddWithValue("oid", rowElement);
                using (OleDbDataReader rdr = select.ExecuteReader())
                {
                    while (rdr.Read())
                    {// column name, column OID
                        tableContents.Add(rdr["Name"].ToString(), rdr["OID"].ToString());
                    }
                }
            }
            return tableContents;
        }

        /// <summary>
        /// The database path is resolved once and cached in DB_FILE. The caller owns the returned
        /// open connection and must dispose it.
        /// </summary>
        private OleDbConnection OpenConnection()
        {
            if (string.IsNullOrEmpty(DB_FILE))
            {
                FileInfo file = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ValteMex\Toolset\MIBs.cfg"));
                if (!file.Exists)
                {
                    // Nothing is cached when the file is missing, so the next call looks again.
                    throw new FileNotFoundException("Could not locate file \"MIBs.cfg\".");
                }

                DB_FILE = file.FullName;
            }

            // The cached path becomes the Data Source of the Jet connection string.
            OleDbConnection conn = new OleDbConnection(String.Format(DB_CONNECTION_FORMAT, DB_FILE));
            conn.Open();

            return conn;
        }
    }
}
