/*
 * Drives PollTaskManager against the local agent and checks what it returns. Polls are counted
 * through an event that the manager's per-poll callback sets. The traffic test sends UDP over
 * loopback between polls and forces a 32-bit counter wrap. Other tests cover an unanswered poll,
 * how interfaces are grouped into tasks, and the pool threads held by response listeners. Two
 * tests with no agent check how rates are normalized and how a status is chosen from the
 * thresholds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RBM;
using Xunit;

namespace Tests.Rbm
{
    [Collection("agent")]
    public class MonitoringTests : AgentTest
    {
        static PI_Interface Interface(int index, bool counters64 = false)
        {
            // A speed of 10e6 gives the status thresholds a base: 70% is 7e6 bps.
            return new PI_Interface() { Index = index, IfxCountersSupported = counters64, SpeedAtDiscovery = 10e6 };
        }

        /// <summary>
        /// A manager made as MainWindow makes it, started, with its polls counted.
        /// </summary>
        static PollTaskManager StartManager(int pollInterval, AutoResetEvent polled)
        {
            Settings.PollInterval = pollInterval;
            // The callback runs after each poll, so every completed poll sets the event once.
            var manager = new PollTaskManager(task => polled.Set(), Settings.ThreadsCount, Settings.ThreadsCount, Settings.GroupingLimit);
            manager.PollInterval = Settings.PollInterval;
            manager.Start();
            return manager;
        }

        [Fact]
        public void TwoPollsGiveTheTrafficSentBetweenThemAndAcrossACounterWrap()
        {
            using (var polled = new AutoResetEvent(false))
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var sender = new UdpClient())
            {
                PollTaskManager manager = StartManager(1000, polled);
                int other = int.Parse(AgentFixture.Walk("1.3.6.1.2.1.2.2.1.1").Values.Last());
                // Interface 1 uses 64-bit counters, while the agent's last ifIndex is read with
                // 32-bit counters. That second interface is the one whose counter is made to wrap.
                PollTask task = manager.CreateTaskForInterfaces(new List<PI_Interface>() { Interface(1, true), Interface(other) }, Agent("public"), false);
                // Runs the task just created, which was made with false.
                manager.ExecutePendingTasks();

                // The first poll's stats can wait for the pool to start the listeners: count from the second.
                Assert.True(polled.WaitOne(5000) && polled.WaitOne(5000));
                // 1000 datagrams of 1000 bytes is 1,000,000 bytes. Loopback must count at least
                // this much both in and out.
                const int sent = 1000 * 1000;
                for (int i = 0; i < 1000; i++)
                {
                    sender.Send(new byte[1000], 1000, (IPEndPoint)receiver.Client.LocalEndPoint);
                }
                Assert.True(polled.WaitOne(8000));
                PollResult lo = task.BandwidthData[1];

                // The 32-bit counter stood just below its top at this poll, so at the next it has wrapped.
                string inOctets = "1.3.6.1.2.1.2.2.1.10." + other;
                // _newData holds the counter values read at the last poll, keyed by OID.
                // 4294967290 is 2^32 − 6, so after the wrap the true rise is the new reading plus
                // 6.
                task._newData.Rows[0][inOctets] = 4294967290u;
                Assert.True(polled.WaitOne(8000));
                manager.Stop();
                manager.CancelAll();

                PollResult wrapped = task.BandwidthData[other];
                uint now = (uint)task._newData.Rows[0][inOctets];
                // Rate times TimeDelta divided by 8000 turns bits per second over milliseconds
                // back into bytes. For example, 8e6 bps over 1000 ms gives 1e6 bytes. The bounds
                // let now + 6 through with a little rounding.
                Assert.InRange(wrapped.TrafficIn * wrapped.TimeDelta / 8000, now + 5.5, now + 6.01);
                Assert.True(lo.IsTrafficInValid && lo.IsTrafficOutValid && lo.IsStatusOK);
                Assert.True(lo.TrafficIn * lo.TimeDelta / 8000 >= sent, lo.TrafficIn + " bps over " + lo.TimeDelta + " ms");
                Assert.True(lo.TrafficOut * lo.TimeDelta / 8000 >= sent);
                Assert.True(task.BandwidthData[other].IsTrafficInValid);
                // CancelAll must leave every task marked as cancelled.
                Assert.All(manager.Tasks, t => Assert.True(t.IsCanceled));
            }
        }

        [Fact]
        public void UnansweredPollGivesNoData()
        {
            using (var polled = new AutoResetEvent(false))
            {
                // A 60 s interval means only the first poll falls within the 5 s wait.
                PollTaskManager manager = StartManager(60000, polled);
                PollTask task = manager.CreateTaskForInterfaces(new List<PI_Interface>() { Interface(1) }, Agent("wrong"));

                Assert.True(polled.WaitOne(5000));
                manager.Stop();

                // An unknown community gets no answer, so the interface gets NoData and the
                // timeout text.
                Assert.True(task.BandwidthData[1].NoData);
                Assert.Equal("Unable to communicate with host - Timeout", task.BandwidthData[1].ErrorMessage);
            }
        }

        [Fact]
        public void InterfacesAreGroupedByAddressAndCredentialUpToTheLimit()
        {
            // No poll callback, one thread for each setting, and a grouping limit of two
            // interfaces per task.
            var manager = new PollTaskManager(null, 1, 1, 2);
            Host host = Agent("public");
            PI_Interface second = Interface(2), third = Interface(3);

            PollTask first = manager.CreateTaskForInterfaces(new List<PI_Interface>() { Interface(1) }, host, false);
            // A second Host object with the same address and community still joins the first task.
            Assert.Same(first, manager.CreateTaskForInterfaces(new List<PI_Interface>() { second }, Agent("public"), false));
            // The first task already holds two interfaces, the limit, so a new task is made.
            PollTask full = manager.CreateTaskForInterfaces(new List<PI_Interface>() { third }, host, false);
            // A different community never shares a task, even on the same address.
            PollTask otherCredential = manager.CreateTaskForInterfaces(new List<PI_Interface>() { Interface(1) }, Agent("private"), false);

            Assert.NotSame(first, full);
            Assert.Same(host, full.Host);
            Assert.NotSame(first, otherCredential);
            Assert.True(manager.IsInterfaceMonitored(second, host));

            manager.RemoveInterfacesFromTask(first, new List<PI_Interface>() { second });
            Assert.False(manager.IsInterfaceMonitored(second, host));
            manager.RemoveInterfacesFromTask(full, new List<PI_Interface>() { third });
            // Removing a task's last interface cancels the task and drops it from Tasks.
            Assert.True(full.IsCanceled);
            Assert.Equal(new[] { first, otherCredential }, manager.Tasks);

            manager.ClearPendingTasks();
            Assert.Empty(manager.Tasks);

            // Tasks come and go on one thread while another cancels them all and copies the list.
            var changer = new Thread(() => { for (int i = 0; i < 20000; i++) manager.RemoveTasks(new List<PollTask>() { manager.CreateTaskForInterfaces(new List<PI_Interface>() { Interface(1) }, host, false) }); });
            changer.Start();
            while (changer.IsAlive)
            {
                manager.CancelAll();
                Assert.DoesNotContain(null, manager.Tasks);
            }
        }

        /// <summary>
        /// The fewest pool threads busy over a tenth of a second: a waiting listener holds one for
        /// good, the test host's own work only for a moment.
        /// </summary>
        static int BusyPoolThreads()
        {
            // Busy threads are the pool's maximum minus those available. The fewest of ten
            // samples, 10 ms apart, ignores short bursts of other work.
            int fewest = int.MaxValue, max, available, ports;
            ThreadPool.GetMaxThreads(out max, out ports);
            for (int i = 0; i < 10; i++, Thread.Sleep(10))
            {
                ThreadPool.GetAvailableThreads(out available, out ports);
                fewest = System.Math.Min(fewest, max - available);
            }
            return fewest;
        }

        [Fact]
        public void AStartReplacesTheListenersAndStopEndsEveryWaitingOne()
        {
            int before = BusyPoolThreads();
            using (var polled = new AutoResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                // The callback blocks until release, which keeps the first poll's listener busy
                // while Start runs again.
                var manager = new PollTaskManager(task => { polled.Set(); release.WaitOne(); }, 2, 2, Settings.GroupingLimit);
                manager.PollInterval = 60000;
                manager.Start();
                manager.CreateTaskForInterfaces(new List<PI_Interface>() { Interface(1) }, Agent("public"));

                // A response listener is still in the first poll's callback when the manager starts again.
                Assert.True(polled.WaitOne(5000));
                manager.Start();
                release.Set();
                // The pool may take half a second to start a thread; then the new four stay, and no more.
                Thread.Sleep(2500);
                // Once the old listener is released, one to four extra pool threads may stay busy.
                Assert.InRange(BusyPoolThreads() - before, 1, 4);
                manager.Stop();
                // After Stop, the count must drop back to where it was before the test.
                Assert.True(SpinWait.SpinUntil(() => BusyPoolThreads() <= before, 5000), BusyPoolThreads() - before + " listeners left");
            }
        }

        [Fact]
        public void NormalizeSharesTheRateOverTheDelayedPollsAndCapsIt()
        {
            var result = new PollResult() { TimeDelta = 10000, TrafficIn = 8e6, TrafficOut = 40e6 };

            // The earlier poll's 30000 ms and this one's 10000 ms make a 40000 ms span, and 5e6 is
            // the cap. TrafficIn becomes 8e6 × 10000 / 40000 = 2e6. TrafficOut becomes 40e6 ×
            // 10000 / 40000 = 10e6, which is then capped to 5e6.
            PollTask.NormalizeResults(new List<PollResult>() { new PollResult() { TimeDelta = 30000 }, result }, result, 5e6);

            Assert.Equal(2e6, result.TrafficIn);
            Assert.Equal(5e6, result.TrafficOut);
        }

        /// <summary>
        /// At 10e6 bps, 70% is 7e6 and 90% is 9e6. The busier direction counts, and exactly 7e6 is
        /// still Good. A warning of −1 gives Unknown even above the critical level.
        /// </summary>
        [Theory]
        [InlineData(70, 90, 5e6, 7e6, Status.Good)]
        [InlineData(70, 90, 7.1e6, 0, Status.Warning)]
        [InlineData(70, 90, 0, 9.1e6, Status.Critical)]
        [InlineData(-1, 90, 9.5e6, 0, Status.Unknown)]
        public void StatusComparesTheLoadWithTheThresholds(int warning, int critical, double trafficIn, double trafficOut, Status expected)
        {
            var info = new PollTaskInfo() { PI_Interface = Interface(1), Warning = warning, Critical = critical };
            var result = new PollResult() { IsTrafficInValid = true, IsTrafficOutValid = true, TrafficIn = trafficIn, TrafficOut = trafficOut };

            Assert.Equal(expected, info.GetStatus(result));
        }
    }
}
