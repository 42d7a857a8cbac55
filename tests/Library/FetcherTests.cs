/*
 * Checks SnmpFetcher end to end against the snmpd agent that the "agent" collection fixture
 * starts. Expected values come from snmpwalk through AgentFixture.Walk rather than from fixed
 * data. Each kind of fetch is tried in its blocking form and in its Begin form. Begin waits for
 * the handler and checks that the user object comes back, and Ok also requires Success. Columns,
 * Indexes and MibNames reduce a result table to what the asserts compare, leaving out the Index
 * key and the "_hex" companion columns. The OID constants are public because RuleTests imports
 * them with using static.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using MibDatabase;
using ValteMex.Net.SCL;
using ValteMex.Net.SNMP;
using Xunit;

namespace Tests.Library
{
    /// <summary>
    /// Joining the "agent" collection gives these tests the one AgentFixture shared with RuleTests,
    /// so the agent starts once for both classes, and xUnit runs the collection's classes one after
    /// another.
    /// </summary>
    [Collection("agent")]
    public class FetcherTests
    {
        /// <summary>
        /// A cell OID under ifTable is IfTable + ".1." + column + "." + index. IfDescr and
        /// IfInOctets are columns 2 and 10, the numbers used by the "[2,10]" selection below.
        /// </summary>
        public const string IfTable = "1.3.6.1.2.1.2.2", IfDescr = IfTable + ".1.2", IfInOctets = IfTable + ".1.10";
        public const string IfName = "1.3.6.1.2.1.31.1.1.1.1", IfHCInOctets = "1.3.6.1.2.1.31.1.1.1.6", SysORTable = "1.3.6.1.2.1.1.9";

        /// <summary>
        /// This fetcher has a MIB database, which is needed wherever a name such as "ifTable" or
        /// "sysName" is given instead of a numeric OID.
        /// </summary>
        readonly SnmpFetcher _fetcher = new SnmpFetcher(new TextMibDatabase());

        [Fact]
        public void GetMultipleReadsScalarsByNumericOid()
        {
            // This fetcher is built without a MIB database, so only numeric OIDs are given. With
            // the third argument false, each column is keyed by the OID string exactly as passed.
            DataTable table = new SnmpFetcher().GetMultiple(new[] { "1.3.6.1.2.1.1.3.0", "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.4.0" }, AgentFixture.V2c(), false);

            DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
            // The timeticks value of 1.3.6.1.2.1.1.3.0 comes back converted to a TimeSpan, not as
            // a number.
            Assert.IsType<TimeSpan>(row["1.3.6.1.2.1.1.3.0"]);
            Assert.Equal(AgentFixture.SysName, row["1.3.6.1.2.1.1.5.0"]);
            Assert.Equal(AgentFixture.SysContact, row["1.3.6.1.2.1.1.4.0"]);
        }

        [Fact]
        public void GetMultipleReadsScalarsByMibNameAndNamesNumericOnes()
        {
            var walk = AgentFixture.Walk("1.3.6.1.2.1.1");
            // With the third argument true, the numeric 1.3.6.1.2.1.1.6.0 gets a column named by
            // its MIB name, while names given as text, qualified or not, keep their spelling.
            // MibNames reads the same names back from each column's "MibName" property.
            DataTable table = Ok((h, u) => _fetcher.BeginGetMultiple(new[] { "SNMPv2-MIB:sysName", "sysContact", "1.3.6.1.2.1.1.6.0" }, AgentFixture.V2c(), true, h, u));

            DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal(walk["1.3.6.1.2.1.1.5.0"], row["SNMPv2-MIB:sysName"]);
            Assert.Equal(walk["1.3.6.1.2.1.1.4.0"], row["sysContact"]);
            Assert.Equal(walk["1.3.6.1.2.1.1.6.0"], row["sysLocation"]);
            Assert.Equal(new[] { "SNMPv2-MIB:sysName", "sysContact", "sysLocation" }, MibNames(table));
        }

        [Fact]
        public void GetMultipleReportsUnknownNamesAndMissingObjects()
        {
            // The blocking form throws an unknown name as MIBNameNotFound. An OID the agent lacks,
            // 1.3.6.1.2.1.1.99.0, reaches the Begin form's handler as OIDNotFound even when it is
            // asked for beside one that exists.
            Assert.Equal(SnmpErrorCode.MIBNameNotFound, Assert.Throws<SnmpException>(() => _fetcher.GetMultiple(new[] { "sysName", "sysNoSuchThing" }, AgentFixture.V2c(), false)).ErrorCode);
            Assert.Equal(SnmpErrorCode.OIDNotFound, Begin((h, u) => _fetcher.BeginGetMultiple(new[] { "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.99.0" }, AgentFixture.V2c(), false, h, u)).Item2);
        }

        [Fact]
        public void GetTableReadsTheWholeIfTable()
        {
            var walk = AgentFixture.Walk(IfTable);
            // The -Ox walk prints column 6 as spaced hex bytes. Removing the spaces gives the text
            // expected in that column's "_hex" companion.
            var addresses = AgentFixture.Walk(IfTable + ".1.6", "-Ox");
            DataTable table = _fetcher.GetTable("ifTable", AgentFixture.V2c(), false);

            Assert.Equal("Index", table.PrimaryKey.Single().ColumnName);
            // Column 1 holds each interface's own index, so its walked values must equal the Index
            // keys in walk order.
            Assert.Equal(walk.Where(c => c.Key.StartsWith(IfTable + ".1.1.")).Select(c => c.Value), Indexes(table));
            // Cutting the last arc off each walked OID gives the column OIDs. The table must have
            // exactly these, in walk order, besides Index and the _hex companions.
            Assert.Equal(walk.Keys.Select(k => k.Substring(0, k.LastIndexOf('.'))).Distinct(), Columns(table));
            foreach (DataRow row in table.Rows)
            {
                string i = "." + row["Index"];
                Assert.Equal(walk[IfDescr + i], row[IfDescr]);
                Assert.Equal(int.Parse(walk[IfTable + ".1.4" + i]), row[IfTable + ".1.4"]);
                Assert.Equal(addresses[IfTable + ".1.6" + i].Replace(" ", ""), row[IfTable + ".1.6_hex"]);
                // Column 10 is a counter and is stored as uint.
                Assert.IsType<uint>(row[IfInOctets]);
            }
        }

        [Fact]
        public void GetTableReadsChosenColumnsByNameOrNumber()
        {
            var walk = AgentFixture.Walk(IfDescr);
            DataTable named = Ok((h, u) => _fetcher.BeginGetTable("ifTable[ifDescr, ifInOctets]", AgentFixture.V2c(), true, h, u));
            // Bracket numbers are column sub-identifiers under the entry, so 2 and 10 select the
            // same two columns as the names do.
            DataTable numbered = _fetcher.GetTable("1.3.6.1.2.1.2.2[2,10]", AgentFixture.V2c(), false);
            // All three ways of qualifying the table with its MIB, "::", ":" and ".", must resolve
            // to the same table.
            var withMib = new[] { "IF-MIB::ifTable[ifDescr, ifInOctets]", "IF-MIB:ifTable[ifDescr, ifInOctets]", "IF-MIB.ifTable[ifDescr, ifInOctets]" }
                .Select(name => _fetcher.GetTable(name, AgentFixture.V2c(), false));

            foreach (DataTable table in new[] { named, numbered }.Concat(withMib))
            {
                // The string column ifDescr is followed by its _hex companion in every result.
                Assert.Equal(new[] { "Index", IfDescr, IfDescr + "_hex", IfInOctets }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(walk.Values, table.Rows.Cast<DataRow>().Select(r => r[IfDescr]));
            }
            Assert.Equal(new[] { "ifDescr", "ifInOctets" }, MibNames(named));
        }

        [Fact]
        public void GetTableWalksWithGetNextOnV1AndWhenForced()
        {
            // A v1 context, which has no GetBulk, and a v2c fetcher with ForceGetNext set must
            // both walk with GetNext and still match snmpwalk.
            var walk = AgentFixture.Walk(IfDescr);
            var v1 = AgentFixture.V2c();
            v1.SnmpVersion = 1;
            var forced = new SnmpFetcher(new TextMibDatabase()) { ForceGetNext = true };

            foreach (DataTable table in new[] { _fetcher.GetTable("ifTable", v1, false), forced.GetTable("ifTable[ifDescr]", AgentFixture.V2c(), false) })
            {
                Assert.Equal(walk.Values, table.Rows.Cast<DataRow>().Select(r => r[IfDescr]));
            }
        }

        [Fact]
        public void GetRowReadsTheFirstRowALaterRowAndChosenColumns()
        {
            var ifWalk = AgentFixture.Walk(IfTable);
            var indexes = ifWalk.Where(c => c.Key.StartsWith(IfTable + ".1.1.")).Select(c => c.Value).ToList();
            DataRow first = Assert.Single(_fetcher.GetRow("ifTable", indexes[0], AgentFixture.V2c(), false).Rows.Cast<DataRow>());
            Assert.Equal(indexes[0], first["Index"]);
            // Cells keeps the walked cells that end in this index, so the row must hold every
            // readable ifTable column and no others.
            Assert.Equal(Cells(ifWalk, indexes[0]).Keys, Columns(first.Table));
            Assert.Equal(ifWalk[IfDescr + "." + indexes[0]], first[IfDescr]);

            // sysORTable has ten rows whatever the host; its first column (1) cannot be read.
            var orWalk = AgentFixture.Walk(SysORTable);
            DataRow later = Assert.Single(Ok((h, u) => _fetcher.BeginGetRow(SysORTable, "5", AgentFixture.V2c(), false, h, u)).Rows.Cast<DataRow>());
            // The cells are compared as text. Text turns the TimeSpan of the timeticks column back
            // into hundredths.
            Assert.Equal(Cells(orWalk, "5"), Columns(later.Table).ToDictionary(c => c, c => Text(later[c])));

            string last = indexes[indexes.Count - 1];
            // Chosen columns also work on the last row. ifMtu is column 4, which is why its cell
            // is read by that OID.
            DataTable chosen = _fetcher.GetRow("ifTable[ifDescr, ifMtu]", last, AgentFixture.V2c(), true);
            Assert.Equal(new[] { "ifDescr", "ifMtu" }, MibNames(chosen));
            Assert.Equal(ifWalk[IfDescr + "." + last], chosen.Rows[0][IfDescr]);
            Assert.Equal(int.Parse(ifWalk[IfTable + ".1.4." + last]), chosen.Rows[0][IfTable + ".1.4"]);
        }

        [Fact]
        public void GetTableJoinJoinsIfTableAndIfXTableByIndex()
        {
            var descr = AgentFixture.Walk(IfDescr);
            var names = AgentFixture.Walk(IfName);
            DataTable table = _fetcher.GetTableJoin(AgentFixture.V2c(), true, "ifTable[ifDescr, ifInOctets]", "ifXTable[ifName, ifHCInOctets]");

            Assert.Equal(descr.Count, table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                Assert.Equal(descr[IfDescr + "." + row["Index"]], row[IfDescr]);
                Assert.Equal(names[IfName + "." + row["Index"]], row[IfName]);
                // ifHCInOctets is a 64-bit counter and is stored as ulong, where the 32-bit
                // ifInOctets gives uint.
                Assert.IsType<ulong>(row[IfHCInOctets]);
            }
            Assert.Equal(new[] { "ifDescr", "ifInOctets", "ifName", "ifHCInOctets" }, MibNames(table));

            // The expected columns for the join with no selection are both walks together, ifTable
            // first and the entries under 1.3.6.1.2.1.31.1.1 after.
            var walk = AgentFixture.Walk(IfTable).Concat(AgentFixture.Walk("1.3.6.1.2.1.31.1.1")).ToDictionary(c => c.Key, c => c.Value);
            DataTable whole = _fetcher.GetTableJoin(AgentFixture.V2c(), false, "ifTable", "ifXTable");
            Assert.Equal(descr.Count, whole.Rows.Count);
            Assert.Equal(walk.Keys.Select(k => k.Substring(0, k.LastIndexOf('.'))).Distinct(), Columns(whole));
            foreach (DataRow row in whole.Rows)
            {
                Assert.Equal(walk[IfDescr + "." + row["Index"]], row[IfDescr]);
                Assert.Equal(walk[IfName + "." + row["Index"]], row[IfName]);
            }
        }

        [Fact]
        public void GetColumnsByRangeReadsTheRowsAfterTheOffset()
        {
            var walk = AgentFixture.Walk(SysORTable + ".1.3");
            // The offset 7 is exclusive: only rows whose index is above 7 come back, in walk
            // order, with only the two bracketed columns.
            DataTable table = Ok((h, u) => _fetcher.BeginGetColumnsByRange(SysORTable + "[2,3]", 7, AgentFixture.V2c(), false, h, u));

            Assert.Equal(walk.Keys.Select(k => k.Substring(k.LastIndexOf('.') + 1)).Where(i => int.Parse(i) > 7), Indexes(table));
            Assert.All(table.Rows.Cast<DataRow>(), r => Assert.Equal(walk[SysORTable + ".1.3." + r["Index"]], r[SysORTable + ".1.3"]));
            Assert.Equal(new[] { SysORTable + ".1.2", SysORTable + ".1.3" }, Columns(table));
            // A plain table name names no column to start from.
            Assert.Equal(SnmpErrorCode.ElementNameNotFound, Assert.Throws<SnmpException>(() => _fetcher.GetColumnsByRange(SysORTable, 7, AgentFixture.V2c(), false)).ErrorCode);
        }

        [Fact]
        public void ContextsReachTheAgentOverEveryVersionPortAndSecurityLevel()
        {
            // sysName is read once over each way of reaching the agent: v1; v2c on the second
            // port, 1161; v3 with authentication only; v3 with authentication and privacy from
            // passwords; and the same user given hex strings with both flags set.
            var v1 = AgentFixture.V2c();
            v1.SnmpVersion = 1;
            var contexts = new[]
            {
                v1,
                AgentFixture.V2c("public", 1161),
                V3(new V3Credentials("authOnlyUser", "", SNMPAuth.SHA1, "authPass123", false, SNMPPriv.None, "", false)),
                V3(new V3Credentials("authPrivUser", "", SNMPAuth.SHA1, "authPass123", false, SNMPPriv.AES128, "privPass123", false)),
                V3(new V3Credentials("authPrivUser", "", SNMPAuth.SHA1, "a49c0849fcf428bf83dd8bbd22fb55c2b1dcbcab", true,
                    SNMPPriv.AES128, "20b57a6174f980aa55fa3b168991b7d038583f8a", true)),
            };
            foreach (SnmpContext context in contexts)
            {
                // The column is keyed by the requested name "sysName" even though the third
                // argument is false.
                Assert.Equal(AgentFixture.SysName, _fetcher.GetMultiple(new[] { "sysName" }, context, false).Rows[0]["sysName"]);
            }
        }

        [Fact]
        public void FailuresComeBackAsErrorCodes()
        {
            var wrong = AgentFixture.V2c("wrong");
            // A wrong community gets no reply, so the fetch can only end by timing out. A 300 ms
            // timeout with two retries makes three tries.
            wrong.Timeout = TimeSpan.FromMilliseconds(300);
            wrong.Retries = 2;
            var clock = Stopwatch.StartNew();
            Assert.Equal(SnmpErrorCode.Timeout, Assert.Throws<SnmpException>(() => _fetcher.GetMultiple(new[] { "sysName" }, wrong, false)).ErrorCode);
            // The lower bound of 0.85 s sits just under the 0.9 s that three tries need, so a
            // fetch that gave up after fewer tries falls outside the range.
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.85, 5); // three tries of 0.3 s
            wrong.Retries = 0;
            // With no retries, the Begin form hands the timeout to its handler instead of
            // throwing.
            Assert.Equal(SnmpErrorCode.Timeout, Begin((h, u) => _fetcher.BeginGetTable("ifTable[ifDescr]", wrong, false, h, u)).Item2);

            var badPassword = V3(new V3Credentials("authOnlyUser", "", SNMPAuth.SHA1, "wrongPass123", false, SNMPPriv.None, "", false));
            Assert.Equal(SnmpErrorCode.AuthenticationFailure, Assert.Throws<SnmpException>(() => _fetcher.GetRow("ifTable[ifDescr]", "1", badPassword, false)).ErrorCode);
            Assert.Equal(SnmpErrorCode.AuthenticationFailure, Begin((h, u) => _fetcher.BeginGetMultiple(new[] { "sysName" }, badPassword, false, h, u)).Item2);

            // A context missing its v3 credentials or its community is refused before sending.
            Assert.Throws<InvalidOperationException>(() => _fetcher.GetTable("ifTable", V3(null), false));
            // The Begin form throws at the call itself for an empty community, rather than
            // reporting through its handler.
            Assert.Throws<InvalidOperationException>(() => _fetcher.BeginGetMultiple(new[] { "sysName" }, AgentFixture.V2c(""), false, (t, u, c) => { }, null));
        }

        /// <summary>
        /// Builds a v3 context with no community, a 1 s timeout and no retries. A null credentials
        /// argument gives the context that the refusal above depends on.
        /// </summary>
        static SnmpContext V3(V3Credentials credentials)
        {
            return new SnmpContext { HostAddress = IPAddress.Loopback, SnmpVersion = 3, Credentials = credentials, Timeout = TimeSpan.FromSeconds(1), Retries = 0 };
        }

        /// <summary>
        /// Runs a Begin form and waits for its handler, which must hand back the user object.
        /// </summary>
        static Tuple<DataTable, SnmpErrorCode> Begin(Action<SnmpResponseHandler, object> begin)
        {
            // A fresh object as the token lets Assert.Same prove that the handler gets back the
            // very object passed in, not just an equal one.
            object token = new object(), back = null;
            DataTable table = null;
            var code = SnmpErrorCode.UnknownError;
            using (var done = new ManualResetEvent(false))
            {
                // The handler stores its arguments before setting the event, so all three are
                // written by the time WaitOne returns.
                begin((t, u, c) => { table = t; back = u; code = c; done.Set(); }, token);
                // Thirty seconds bounds a handler that never fires, which would otherwise hang the
                // test.
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            }
            Assert.Same(token, back);
            return Tuple.Create(table, code);
        }

        static DataTable Ok(Action<SnmpResponseHandler, object> begin)
        {
            var result = Begin(begin);
            Assert.Equal(SnmpErrorCode.Success, result.Item2);
            return result.Item1;
        }

        static IEnumerable<string> Indexes(DataTable table)
        {
            // Index cells are cast to string, and a cell of any other type makes the cast throw.
            return table.Rows.Cast<DataRow>().Select(r => (string)r["Index"]);
        }

        static IEnumerable<string> Columns(DataTable table)
        {
            return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(n => n != "Index" && !n.EndsWith("_hex"));
        }

        static IEnumerable<object> MibNames(DataTable table)
        {
            return Columns(table).Select(c => table.Columns[c].ExtendedProperties["MibName"]);
        }

        /// <summary>
        /// The walked cells of one row (single-number index): column OID to value text.
        /// </summary>
        static Dictionary<string, string> Cells(Dictionary<string, string> walk, string index)
        {
            // For example, the key 1.3.6.1.2.1.1.9.1.3.5 with index 5 becomes 1.3.6.1.2.1.1.9.1.3.
            // The dot in the suffix keeps index 5 from matching a key that ends in 15. Values lose
            // the leading dot that -On prints on OID values.
            return walk.Where(c => c.Key.EndsWith("." + index))
                .ToDictionary(c => c.Key.Substring(0, c.Key.Length - index.Length - 1), c => c.Value.TrimStart('.'));
        }

        /// <summary>
        /// A cell as snmpwalk -Ot prints it: timeticks in hundredths.
        /// </summary>
        static string Text(object value)
        {
            // For example, 123.45 s is 123450 ms, and dividing by 10 gives 12345. The cast to long
            // drops any fraction before the division.
            return value is TimeSpan ? ((long)((TimeSpan)value).TotalMilliseconds / 10).ToString() : Convert.ToString(value);
        }
    }
}
