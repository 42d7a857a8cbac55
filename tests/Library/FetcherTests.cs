using System;
using System.Data;
using System.Linq;
using ValteMex.Net.SCL;
using Xunit;

namespace Tests.Library
{
    [Collection("agent")]
    public class FetcherTests
    {
        [Fact]
        public void GetMultipleReadsScalarsByNumericOid()
        {
            DataTable table = new SnmpFetcher().GetMultiple(new[] { "1.3.6.1.2.1.1.3.0", "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.4.0" }, AgentFixture.V2c(), false);

            DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.IsType<TimeSpan>(row["1.3.6.1.2.1.1.3.0"]);
            Assert.Equal(AgentFixture.SysName, row["1.3.6.1.2.1.1.5.0"]);
            Assert.Equal(AgentFixture.SysContact, row["1.3.6.1.2.1.1.4.0"]);
        }
    }
}
