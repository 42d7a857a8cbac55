/*
 * An internal query contract pairs a BeginGetData start call and a Finished event with Values and
 * ReturnCode properties.
 */
using System;
using System.Collections.Generic;
using ValteMex.Net.SNMP;
using ValteMex.Logging;

namespace ValteMex.Net.SCL
{
    /// <summary>
    /// The manager interface
    /// </summary>
    internal interface ISnmpQuery
    {
        List<OidValue> Values { get; }
        SnmpErrorCode ReturnCode { get; }

        event EventHandler Finished;
        void BeginGetData();

    }
}
