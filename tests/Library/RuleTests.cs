/*
 * Tests the parts that SnmpFetcher rests on, mostly by calling them directly: TableLoader's
 * conversion and joining of OidValue lists, OidHelper's splitting of cell OIDs,
 * OidStringComparer's ordering, ScalarQuery's reply filtering and CachedMibDatabaseDAL's preload.
 * The bulk fallback test does go through SnmpFetcher, but it sends its requests through
 * BulkDroppingRelay. The relay is a UDP socket on a free loopback port whose background thread
 * forwards each request to the agent on port 161 and counts and drops every GetBulk. The OID
 * constants come from FetcherTests through using static.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MibDatabase;
using ValteMex.Net.SCL;
using ValteMex.Net.SNMP;
using Xunit;
using static Tests.Library.FetcherTests;

namespace Tests.Library
{
    /// <summary>
    /// The rules the fetches rest on: bulk fallback, value conversion, OID arithmetic, the reply
    /// filter of scalar reads and the MIB name cache.
    /// </summary>
    [Collection("agent")]
    public class RuleTests
    {
        [Fact]
        public void BulkRequestsTheAgentDropsFallBackToGetNext()
        {
            // The expected values are walked straight from the agent, so they never pass through
            // the relay.
            var descr = AgentFixture.Walk(IfDescr);
            var orDescr = AgentFixture.Walk(SysORTable + ".1.3");
            var fetcher = new SnmpFetcher(new TextMibDatabase());
            using (var relay = new BulkDroppingRelay())
            {
                // The context points at the relay's port. Its 500 ms timeout and zero retries
                // bound how long each dropped GetBulk is waited on.
                var context = AgentFixture.V2c("public", relay.Port);
                // Whole table, chosen columns, and the prior index of a later row.
                Assert.Equal(descr.Values, fetcher.GetTable(IfTable, context, false).Rows.Cast<DataRow>().Select(r => r[IfDescr]));
                Assert.Equal(descr.Values, fetcher.GetTable("ifTable[ifDescr]", context, false).Rows.Cast<DataRow>().Select(r => r[IfDescr]));
                Assert.Equal(orDescr[SysORTable + ".1.3.5"], fetcher.GetRow(SysORTable, "5", context, false).Rows[0][SysORTable + ".1.3"]);
                // Exactly three drops means each of the three fetches sent one GetBulk and, once
                // it was lost, finished with GetNext alone.
                Assert.Equal(3, relay.Dropped);
            }
        }

        [Fact]
        public void TableLoaderConvertsCountersTimeticksAndBinaryStrings()
        {
            // Builds an ifTable cell OID from a column and an index; for example, cell(10, 2) is
            // IfTable + ".1.10.2".
            Func<int, int, string> cell = (column, index) => IfTable + ".1." + column + "." + index;
            // Each value tests one conversion: an integer with empty text, a string given with its
            // hex form, timeticks, a counter at its largest value, a second row holding only a
            // counter, and a cell from outside ifTable.
            var values = new List<OidValue>
            {
                new OidValue(cell(4, 1), "", SNMPValueType.asnInteger),
                new OidValue(cell(6, 1), "\u0002\u00fc", "02FC00000001", SNMPValueType.asnString),
                new OidValue(cell(9, 1), "12345", SNMPValueType.asnTimeTicks),
                new OidValue(cell(10, 1), "4294967295", SNMPValueType.asnCounter),
                new OidValue(cell(10, 2), "7", SNMPValueType.asnCounter),
                new OidValue("1.3.6.1.2.1.3.1.1.1.4.1", "4", SNMPValueType.asnInteger),
            };
            // LoadTable keeps only the cells under the given table OID, so the OID under
            // 1.3.6.1.2.1.3 adds neither a row nor a column.
            DataTable table = new TableLoader().LoadTable(IfTable, values);

            Assert.Equal(new[] { "Index", IfTable + ".1.4", IfTable + ".1.6", IfTable + ".1.6_hex", IfTable + ".1.9", IfInOctets }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            DataRow row = table.Rows.Find("1");
            // An integer with empty text is stored as 0 rather than failing the load.
            Assert.Equal(0, row[IfTable + ".1.4"]);
            // The _hex cell holds the hex text that the OidValue carried.
            Assert.Equal("02FC00000001", row[IfTable + ".1.6_hex"]);
            // Timeticks are hundredths of a second, so 12345 becomes 123.45 s.
            Assert.Equal(TimeSpan.FromSeconds(123.45), row[IfTable + ".1.9"]);
            // 4294967295 is the largest 32-bit counter value and fits a uint exactly.
            Assert.Equal(4294967295u, row[IfInOctets]);
            Assert.Equal(7u, table.Rows.Find("2")[IfInOctets]);
            // There are two rows: index 1, built from five cells, and index 2, built from its
            // single counter.
            Assert.Equal(2, table.Rows.Count);
            // Each column records its value's ASN.1 tag, as a byte, in the "ASNType" property.
            Assert.Equal((byte)SNMPValueType.asnCounter, table.Columns[IfInOctets].ExtendedProperties["ASNType"]);
        }

        [Fact]
        public void OidHelpersSplitCellsAndOrderOids()
        {
            // The column OID is the cell OID with its index arc removed. ExtractColumnIndex gives
            // the column number, 10, which is the arc after the entry.
            Assert.Equal(IfInOctets, OidHelper.ExtractColumnOid(IfTable, IfInOctets + ".4"));
            Assert.Equal(10, OidHelper.ExtractColumnIndex(IfTable, IfInOctets + ".4"));
            // An index can span several arcs: after the table OID, the entry arc 1 and the column
            // arc 2 are skipped, and the rest, 3.192.0.2.1, is the index.
            Assert.Equal("3.192.0.2.1", OidHelper.ExtractIndex("1.3.6.1.2.1.4.22", "1.3.6.1.2.1.4.22.1.2.3.192.0.2.1"));
            string index;
            // Given several tables, the one the cell lies under is used; a scalar under none of
            // them gives false.
            Assert.True(OidHelper.TryExtractIndex(IfName + ".7", out index, IfTable, "1.3.6.1.2.1.31.1.1"));
            Assert.Equal("7", index);
            Assert.False(OidHelper.TryExtractIndex("1.3.6.1.2.1.1.5.0", out index, IfTable));
            // A table whose OID is a textual prefix of another's (laTable .10 and mrTable .102).
            string laTable = "1.3.6.1.4.1.2021.10", mrTable = "1.3.6.1.4.1.2021.102", columnOid;
            // Table OIDs must match on whole arcs, because a plain text prefix test would place
            // mrTable's cell under laTable.
            Assert.True(OidHelper.TryExtractIndex(mrTable + ".1.2.5", out index, laTable, mrTable));
            Assert.Equal("5", index);
            Assert.True(OidHelper.TryExtractColumnOid(mrTable + ".1.2.5", out columnOid, laTable, mrTable));
            Assert.Equal(mrTable + ".1.2", columnOid);
            // Joining by index 5 gives one row. Only laTable's string column gets a _hex
            // companion, and mrTable's integer stays an int.
            DataTable joined = new TableLoader().LoadJoinedTable(new List<OidValue> { new OidValue(laTable + ".1.2.5", "Load-1", SNMPValueType.asnString), new OidValue(mrTable + ".1.2.5", "7", SNMPValueType.asnInteger) }, laTable, mrTable);
            Assert.Equal(new[] { "Index", laTable + ".1.2", laTable + ".1.2_hex", mrTable + ".1.2" }, joined.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            DataRow both = Assert.Single(joined.Rows.Cast<DataRow>());
            Assert.Equal(new object[] { "5", "Load-1", 7 }, new[] { both["Index"], both[laTable + ".1.2"], both[mrTable + ".1.2"] });
            // A valid OID has no leading dot, no trailing dot and no empty arc.
            Assert.Equal(new[] { true, false, false, false }, new[] { "1.3.6", ".1.3.6", "1..3", "1.3." }.Select(OidHelper.IsValidOid));

            var oids = new List<string> { "1.3.6.1.10", "1.3.6.1.9.1", "1.3.6.1", "1.3.6.1.9" };
            // Arcs compare as numbers and a prefix sorts before its extensions, so 1.3.6.1.10
            // comes after 1.3.6.1.9.1, where ordinal string order would put it first.
            oids.Sort(OidStringComparer.Instance);
            Assert.Equal(new[] { "1.3.6.1", "1.3.6.1.9", "1.3.6.1.9.1", "1.3.6.1.10" }, oids);

            // IsScalarFor accepts both the object OID without its .0 arc and the full instance
            // OID, but not the enclosing group.
            var upTime = new OidValue("1.3.6.1.2.1.1.3.0");
            Assert.True(upTime.IsScalarFor("1.3.6.1.2.1.1.3") && upTime.IsScalarFor("1.3.6.1.2.1.1.3.0"));
            Assert.False(upTime.IsScalarFor("1.3.6.1.2.1.1"));
        }

        [Fact]
        public void ScalarQueryDropsOidsItDidNotAskFor()
        {
            // The agent answers "….4.00" as "….4.0", an OID the query did not ask for.
            var query = new ScalarQuery(AgentFixture.V2c(), new[] { "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.4.00" });
            using (var done = new ManualResetEvent(false))
            {
                query.Finished += (s, e) => done.Set();
                // The handler is attached before BeginGetData, so a reply that arrives at once
                // still sets the event.
                query.BeginGetData();
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(10)));
            }
            // Dropping the OID nobody asked for leaves one requested OID unanswered, so the query
            // reports OIDNotFound while keeping the value it did get.
            Assert.Equal(SnmpErrorCode.OIDNotFound, query.ReturnCode);
            Assert.Equal("1.3.6.1.2.1.1.5.0", Assert.Single(query.Values).Oid);
        }

        [Fact]
        public void MibCacheAnswersPreloadedNamesAndFallsThroughOnAMiss()
        {
            string empty = Path.GetTempFileName();
            // The preload is written under its fixed name in the working directory and names only
            // IF-MIB's ifTable.
            File.WriteAllText("MIBs.preload", "<preload><mib mibName=\"IF-MIB\" entityName=\"ifTable\"/></preload>");
            try
            {
                new CachedMibDatabaseDAL(new TextMibDatabase()); // fills the caches from the preload
                // Because this database is read from an empty temp file, whatever this instance
                // finds must come from the caches filled just above, which shows the caches
                // outlive the instance that filled them.
                var cached = new CachedMibDatabaseDAL(new TextMibDatabase(empty));
                string oid, name, mib;
                // Preloading the table also caches its columns, both by name and by OID, along
                // with the reverse lookup that gives the MIB name.
                Assert.True(cached.TryFindOID("ifDescr", out oid) && oid == IfDescr);
                Assert.True(cached.TryFindOID("IF-MIB", "ifTable", out oid) && oid == IfTable && cached.IsTable(oid));
                Assert.True(cached.TryGetTableColumnOID(IfTable, "ifInOctets", out oid) && oid == IfInOctets);
                Assert.True(cached.TryGetName(IfInOctets, out name, out mib) && name == "ifInOctets" && mib == "IF-MIB");

                // Not preloaded: the wrapped database answers.
                Assert.False(cached.TryFindOID("sysName", out oid));
                // A wrapper around the full database answers sysName with the scalar's .0 instance
                // OID.
                Assert.True(new CachedMibDatabaseDAL(new TextMibDatabase()).TryFindOID("sysName", out oid) && oid == "1.3.6.1.2.1.1.5.0");
            }
            finally
            {
                // Both files are removed even when an assert fails, so later tests do not find the
                // preload.
                File.Delete("MIBs.preload");
                File.Delete(empty);
            }
        }

        /// <summary>
        /// Hands v1/v2c requests on to the agent on port 161 but drops every GetBulk, as a device with
        /// bulk requests turned off does.
        /// </summary>
        sealed class BulkDroppingRelay : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free loopback port, which Port reads back.
            /// </summary>
            readonly UdpClient _front = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            /// <summary>
            /// Written by Dispose on the test thread and read by the relay thread, hence volatile.
            /// </summary>
            volatile bool _closed;
            /// <summary>
            /// Incremented on the relay thread through Interlocked and read by the test after its
            /// fetches.
            /// </summary>
            int _dropped;

            public BulkDroppingRelay()
            {
                new Thread(Run) { IsBackground = true }.Start();
            }

            public int Port { get { return ((IPEndPoint)_front.Client.LocalEndPoint).Port; } }

            public int Dropped { get { return _dropped; } }

            void Run()
            {
                while (!_closed)
                {
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] request = _front.Receive(ref from);
                        // 0xA5 is the GetBulkRequest PDU tag. Such a request is swallowed with no
                        // reply, so the sender can only time out.
                        if (PduTag(request) == 0xA5)
                        {
                            Interlocked.Increment(ref _dropped);
                            continue;
                        }
                        // Each forwarded request gets its own socket to the agent, and the reply
                        // that socket receives is sent back to the endpoint the request came from.
                        using (var agent = new UdpClient("127.0.0.1", 161))
                        {
                            // Two seconds bounds a lost reply: the timeout throws, and the catch
                            // moves on to the next request.
                            agent.Client.ReceiveTimeout = 2000;
                            agent.Send(request, request.Length);
                            var source = new IPEndPoint(IPAddress.Any, 0);
                            byte[] reply = agent.Receive(ref source);
                            _front.Send(reply, reply.Length, from);
                        }
                    }
                    catch (Exception)
                    {
                        // a lost reply, or the relay closed
                    }
                }
            }

            /// <summary>
            /// Steps over the message header, the version and the community to the PDU's tag.
            /// </summary>
            static int PduTag(byte[] message)
            {
                // i starts on the outer SEQUENCE tag. The first Header call leaves i on the
                // SEQUENCE content instead of skipping it.
                int i = 0;
                Header(message, ref i);
                // The two elements skipped are the version INTEGER and the community OCTET STRING,
                // in the order of a v1 or v2c message.
                for (int skip = 0; skip < 2; skip++)
                {
                    int length = Header(message, ref i);
                    i += length;
                }
                return message[i];
            }

            /// <summary>
            /// Reads a BER tag and length at i, leaving i on the content; returns the content length.
            /// </summary>
            static int Header(byte[] message, ref int i)
            {
                // The tag is taken as one byte.
                i++;
                int length = message[i++];
                // In the short form, a byte below 0x80 is the length itself.
                if (length < 0x80)
                {
                    return length;
                }
                // In the long form, the low seven bits count the length bytes that follow, which
                // are read big-endian; for example, 0x82 0x01 0x2C gives 0x012C, which is 300.
                int count = length & 0x7F;
                for (length = 0; count > 0; count--)
                {
                    length = length << 8 | message[i++];
                }
                return length;
            }

            public void Dispose()
            {
                // The flag is set before the socket closes. The close makes the pending Receive
                // throw into the catch, and the loop then sees the flag and ends.
                _closed = true;
                _front.Close();
            }
        }
    }
}
