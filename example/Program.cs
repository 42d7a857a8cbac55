// Reads a device over SNMP with ValteMex.Net.SCL: Example <host> <community> <port>
using System;
using System.Data;
using System.Linq;
using System.Net;
using MibDatabase;
using ValteMex.Net.SCL;

namespace Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example <host> <community> <port>");
                return 2;
            }
            var context = new SnmpContext
            {
                HostAddress = Dns.GetHostAddresses(args[0])[0],
                CommunityString = args[1],
                TargetPort = int.Parse(args[2])
            };
            // Names resolve through the MIB database handed in here.
            var fetcher = new SnmpFetcher(new TextMibDatabase());
            try
            {
                DataRow system = fetcher.GetMultiple(new[] { "sysName", "sysUpTime" }, context, true).Rows[0];
                Console.WriteLine("{0}, up {1}", system["sysName"], system["sysUpTime"]);

                Console.WriteLine();
                DataTable interfaces = fetcher.GetTable("ifTable[ifIndex, ifDescr, ifType, ifSpeed, ifInOctets, ifOutOctets]", context, true);
                Print(interfaces);

                Console.WriteLine();
                string last = (string)interfaces.Rows[interfaces.Rows.Count - 1]["Index"];
                Console.WriteLine("Interface {0}, every column:", last);
                Print(fetcher.GetRow("ifTable", last, context, true));
                return 0;
            }
            catch (SnmpException ex)
            {
                Console.Error.WriteLine("SNMP error: {0} ({1})", ex.ErrorCode, ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// One line a row: each value under the column's MIB name (its OID when the name is not known);
        /// binary strings such as ifPhysAddress are shown in hex.
        /// </summary>
        static void Print(DataTable table)
        {
            var columns = table.Columns.Cast<DataColumn>().Where(c => !c.ColumnName.EndsWith("_hex")).ToList();
            Console.WriteLine(string.Join("\t", columns.Select(c => c.ExtendedProperties["MibName"] ?? c.ColumnName)));
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine(string.Join("\t", columns.Select(c => row[c] is string text && text.Any(char.IsControl) ? row[c.ColumnName + "_hex"] : row[c])));
            }
        }
    }
}
