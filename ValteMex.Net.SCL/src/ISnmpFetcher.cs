/*
 * Declares the public contract for fetching SNMP data into DataTables in both blocking and
 * callback forms, along with the callback delegate and the error codes it reports.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ValteMex.Net.SNMP;
using ValteMex.Logging;

namespace ValteMex.Net.SCL
{
    /// <summary>
    /// The userObject parameter has the same type as the one each Begin method accepts, so a caller
    /// can pair a callback with its request.
    /// </summary>
    public delegate void SnmpResponseHandler(DataTable responseData, Object userObject, SnmpErrorCode errorCode);
    
    /// <summary>
    /// the instance interface of what is exposed to outside for data fetch.
    /// </summary>
    public interface ISnmpFetcher
    {
        /// <summary>
        /// Each Begin method takes a handler and a userObject rather than returning a DataTable.
        /// </summary>
        void BeginGetMultiple(IEnumerable<string> identifier, SnmpContext context, bool lookupColumnNames, SnmpResponseHandler handler, object userObject);
        void BeginGetRow(string identifier, string index, SnmpContext context, bool lookupColumnNames, SnmpResponseHandler handler, object userObject);
        void BeginGetTable(string identifier, SnmpContext context, bool lookupColumnNames, SnmpResponseHandler handler, object userObject);

        /// <summary>
        /// These return the DataTable directly instead of going through a handler.
        /// </summary>
        DataTable GetMultiple(IEnumerable<string> identifier, SnmpContext context, bool lookupColumnNames);
        DataTable GetRow(string identifier, string index, SnmpContext context, bool lookupColumnNames);
        DataTable GetTable(string identifier, SnmpContext context, bool lookupColumnNames);
        /// <summary>
        /// Unlike the other Get methods, this one has no Begin counterpart and takes an int offset.
        /// </summary>
        DataTable GetColumnsByRange(string identifier, int offset, SnmpContext context, bool lookupColumnNames);
    }

    /// <summary>
    /// The numeric description of an error
    /// </summary>
    public enum SnmpErrorCode
    {
        /// <summary>
        /// Being first, Success is also the enum's default value.
        /// </summary>
        Success,
        MIBNameNotFound,
        ElementNameNotFound,
        OIDNotFound,
        NetworkFailure,
        AuthenticationFailure,
        ParameterProblem,
        Timeout,
        FIPSError,
        UnknownError,
        InsufficientData,
    }

}
