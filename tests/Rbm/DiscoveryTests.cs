/*
 * Runs InterfaceDiscovery against the local agent as the wizard does. Discover passes a progress
 * callback that collects the interfaces, and a completion callback that records the message and
 * releases the wait. It returns null on success, a message on cancel or failure, or "not finished"
 * if nothing ends within 10 s. Both tests use AgentTest's short timeout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RBM;
using Xunit;

namespace Tests.Rbm
{
    [Collection("agent")]
    public class DiscoveryTests : AgentTest
    {
        /// <summary>
        /// Runs discovery as the wizard does; cancels it at once when asked.
        /// </summary>
        static string Discover(InterfaceDiscovery discovery, List<PI_Interface> found, bool cancel = false)
        {
            string message = "not finished";
            using (var done = new ManualResetEvent(false))
            {
                // The progress callback adds each batch and checks that FinishedCount equals all
                // interfaces found so far. The completion callback stores the message, which is
                // null on success. BeginDiscoveryForAll returns the delegate that stops the
                // discovery.
                var stop = discovery.BeginDiscoveryForAll(
                    (sender, e) => { Assert.Same(discovery, sender); found.AddRange(e.Interfaces); Assert.Equal(found.Count, e.FinishedCount); },
                    (sender, e) => { message = e.Message; done.Set(); },
                    null);
                if (cancel)
                {
                    // Stopping right after the start makes the completion report a cancellation.
                    stop();
                }
                done.WaitOne(10000);
            }
            return message;
        }

        [Theory]
        [InlineData("public", 2, true)]
        [InlineData("v1only", 1, false)]
        public void DiscoveryListsTheAgentsInterfaces(string community, byte version, bool counters64)
        {
            Host host = Agent(community, version);
            var discovery = new InterfaceDiscovery(host);
            var found = new List<PI_Interface>();

            Assert.Null(Discover(discovery, found));

            // The interfaces must come back in the order of the agent's ifDescr walk, with the
            // same names.
            Assert.Equal(AgentFixture.Walk("1.3.6.1.2.1.2.2.1.2").Values, found.Select(i => i.LongDisplayName));
            Assert.Equal(10e6, found.Single(i => i.LongDisplayName == "lo").SpeedAtDiscovery);
            // 64-bit counters count as supported through v2c but not through the v1-only
            // community.
            Assert.All(found, i => Assert.Equal(counters64, discovery.Are64bitCountersSupported(i)));
            // Discovery also sets the host's display name to the agent's sysName.
            Assert.Equal(AgentFixture.SysName, host.DisplayName);
        }

        [Fact]
        public void DiscoveryEndsWithAMessageWhenCancelledOrUnanswered()
        {
            var found = new List<PI_Interface>();

            Assert.Equal("Discovery cancelled", Discover(new InterfaceDiscovery(Agent("public")), found, true));
            Assert.Equal("Discovery failed: Timeout", Discover(new InterfaceDiscovery(Agent("wrong")), found));
            // Neither a cancelled nor an unanswered discovery may report any interface.
            Assert.Empty(found);
        }
    }
}
