using System.Collections.Generic;

namespace ValteMex.Net.SCL {
	/// <summary>
	/// Defines an interface used by the <see cref="SnmpFetcher"/> and the <see cref="MibNameParser"/> to query for MIB information.
	/// </summary>
	/// <remarks>
	/// Added to version 1.7
	/// </remarks>
	public interface IMibDatabaseDAL {
		/// <summary>
		/// Gets a dictionary of the enum values for the specified OID name.  This method
		/// is used internally when looking up enum values.
		/// </summary>
		/// <param name="name">The name of the enum to query.</param>
		/// <returns>A dictionary of valid values where the key is the value of the variable and the value of that variable is the display name.</returns>
		Dictionary<int, string> GetEnumValues(string name);

		/// <summary>
		/// Tries to find the OID for the specified MIB and entity name.
		/// </summary>
		/// <param name="mibName">Name of the MIB file.</param>
		/// <param name="entityName">Name of the entity within a MIB.</param>
		/// <param name="OID">The OID of the specified entity.</param>
		/// <returns>True if the OID was found; otherwise, false</returns>
		bool TryFindOID(string mibName, string entityName, out string OID);
		/// <summary>
		/// Tries to find the OID for the specified entity name.
		/// </summary>
		/// <param name="entityName">Name of the entity.</param>
		/// <param name="OID">The OID.</param>
		/// <returns>True if the OID was found; otherwise, false</returns>
		bool TryFindOID(string entityName, out string OID);

		/// <summary>
		/// Tries to get the name of the entity that corresponds to the specified OID.
		/// </summary>
		/// <param name="OID">The OID of the entity.</param>
		/// <param name="entityName">Name of the entity that corresponds to the OID.</param>
		/// <param name="mibName">Name of the MIB file in which the entity resides.</param>
		/// <returns>True if the OID was found; otherwise, false</returns>
		bool TryGetName(string OID, out string entityName, out string mibName);

		/// <summary>
		/// Tries to get the column OID.
		/// </summary>
		/// <param name="tableOid">The table OID.</param>
		/// <param name="columnName">Name of the column.</param>
		/// <param name="columnOid">The column OID.</param>
		/// <returns>True if the column OID was found; otherwise, false</returns>
		bool TryGetTableColumnOID(string tableOid, string columnName, out string columnOid);

		/// <summary>
		/// Checks whether the specified OID is a table (true) or a row (false).
		/// </summary>
		/// <param name="OID">The OID.</param>
		/// <returns>True if the OID is a table; false if the OID is a row.</returns>
		bool IsTable(string OID);

		/// <summary>
		/// Gets all of the table columns for the given table OID.
		/// </summary>
		/// <param name="tableOid">The table OID.</param>
		/// <returns>A dictionary of column OIDs (key) with the display name of the variable</returns>
		Dictionary<string, string> GetTableColumns(string tableOid);		
	}
}
