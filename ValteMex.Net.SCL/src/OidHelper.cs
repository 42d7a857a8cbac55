using System;
using System.Text.RegularExpressions;

namespace ValteMex.Net.SCL {
	/// <summary>
	/// This class is used for determining if an OID is valid.
	/// </summary>
	/// <remarks>
	/// Added in version 1.7.3
	/// </remarks>
	public static class OidHelper {
		/// <summary>
		/// Determines whether the supplied OID string is valid OID.
		/// Added to version 1.7.3
		/// </summary>
		/// <param name="oid">The OID to check for validity.</param>
		/// <returns>
		/// 	<c>true</c> if the supplied OID string is valid OID; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsValidOid(string oid) {
			return OID_REGEX.IsMatch(oid);
		}

		/// <summary>
		/// Extracts the column OID by removing the index portion.
		/// </summary>
		/// <param name="tableOid">The OID of the table.</param>
		/// <param name="returnedOid">The OID that was returned in the query.</param>
		/// <returns>The column OID</returns>
		/// <exception cref="ArgumentOutOfRangeException">If <paramref name="tableOid"/> or <paramref name="returnedOid"/> are not valid OIDs.</exception>
		public static string ExtractColumnOid(string tableOid, string returnedOid) {
			if (!IsValidOid(tableOid)) {
				throw new ArgumentOutOfRangeException("tableOid", "Not a valid OID.");
			}
			if (!IsValidOid(returnedOid)) {
				throw new ArgumentOutOfRangeException("returnedOid", "Not a valid OID.");
			}

			var idx = returnedOid.IndexOf('.', tableOid.Length + 3);
			if (idx != -1) {
				return returnedOid.Substring(0, idx);
			}
			return returnedOid;
		}

		/// <summary>
		/// Extracts the index from a table OID that has arbitrary number of manually specified elements.
		/// </summary>
		/// <param name="tableOid">The OID of the table.</param>
		/// <param name="returnedOid">The OID that was returned from the query.</param>
		/// <returns>The index portion of the <paramref name="returnedOid"/> parameter.</returns>
		/// <exception cref="ArgumentOutOfRangeException">If <paramref name="tableOid"/> or <paramref name="returnedOid"/> are not valid OIDs.</exception>
		public static string ExtractIndex(string tableOid, string returnedOid) {
			if (!IsValidOid(tableOid)) {
				throw new ArgumentOutOfRangeException("tableOid", "Not a valid OID.");
			}
			if (!IsValidOid(returnedOid)) {
				throw new ArgumentOutOfRangeException("returnedOid", "Not a valid OID.");
			}

			var idx = returnedOid.IndexOf('.', tableOid.Length + 3);
			// When there is no further dot, idx is -1 and the whole returnedOid is returned.
			return returnedOid.Substring(idx + 1);
		}

		/// <summary>
		/// Extracts the column idx.
		/// </summary>
		/// <param name="tableOid">The table OID.</param>
		/// <param name="returnedOid">The returned OID.</param>
		/// <returns>The last element of the column OID as a number.</returns>
		public static int ExtractColumnIndex(string tableOid, string returnedOid) {
			var lastCol = ExtractColumnOid(tableOid, returnedOid);
			return Convert.ToInt32(lastCol.Substring(lastCol.LastIndexOf('.') + 1));
		}

		/// <summary>
		/// Tries to match an oid against a table of tableOids and returns the index of the matched oid within this table.
		/// </summary>
		/// <param name="oid">The oid.</param>
		/// <param name="index">The index.</param>
		/// <param name="tableOids">The table oids.</param>
		/// <returns><c>true</c> if there was a match; <c>false</c> otherwise.</returns>
		public static bool TryExtractIndex(string oid, out string index, params string[] tableOids) {
			index = String.Empty;
			foreach (var tableOid in tableOids) {
				// The table OID must be followed by a dot, so table 1.3.1 does not match 1.3.10.x.
				// The first table in the array that matches wins.
				if (oid.StartsWith(tableOid + ".")) {
					index = ExtractIndex(tableOid, oid);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tries to match an oid against a table of tableOids and returns the column Oid contained in this oid.
		/// </summary>
		/// <param name="oid">The oid.</param>
		/// <param name="columnOid">The column oid.</param>
		/// <param name="tableOids">The table oids.</param>
		/// <returns><c>true</c> if there was a match; <c>false</c> otherwise.</returns>
		public static bool TryExtractColumnOid(string oid, out string columnOid, params string[] tableOids) {
			columnOid = String.Empty;
			foreach (var tableOid in tableOids) {
				if (oid.StartsWith(tableOid + ".")) {
					columnOid = ExtractColumnOid(tableOid, oid);
					return true;
				}
			}
			return false;
		}

		// Numbers separated by single dots, without leading or trailing dot
		static Regex OID_REGEX = new Regex(@"^[0-9]+(\.[0-9]+)*$", RegexOptions.Compiled);
	}
}
