using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ValteMex.Net.SCL;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts snmpd with the tests' config on 127.0.0.1:161 and :1161 for the collection's tests,
    /// and stops it after them.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public const string SysName = "rbm-test-agent";
        public const string SysContact = "admin@example.test";

        readonly Process _agent;

        public AgentFixture()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rbm-snmpd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snmpd.conf");
            var info = new ProcessStartInfo("snmpd", string.Format("-f -C -m \"\" -c \"{0}\" -Lf \"{1}\"", config, Path.Combine(dir, "snmpd.log")));
            info.UseShellExecute = false;
            info.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = dir;
            _agent = Process.Start(info);

            for (int i = 0; i < 50 && !Answers(); i++)
            {
                Thread.Sleep(100);
            }
        }

        public static SnmpContext V2c(string community = "public", int port = 161)
        {
            return new SnmpContext
            {
                HostAddress = IPAddress.Loopback,
                CommunityString = community,
                TargetPort = port,
                Timeout = TimeSpan.FromMilliseconds(500),
                Retries = 0
            };
        }

        /// <summary>
        /// What snmpwalk reads from the agent under the OID: OID (no leading dot) to value text.
        /// </summary>
        public static Dictionary<string, string> Walk(string oid)
        {
            var info = new ProcessStartInfo("snmpwalk", "-m \"\" -On -Oqt -v2c -c public 127.0.0.1 " + oid);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (var walk = Process.Start(info))
            {
                return walk.StandardOutput.ReadToEnd().Split('\n').Where(l => l.StartsWith("."))
                    .ToDictionary(l => l.Substring(1, l.IndexOf(' ') - 1), l => l.Substring(l.IndexOf(' ') + 1).Trim('"'));
            }
        }

        static bool Answers()
        {
            var info = new ProcessStartInfo("snmpget", "-m \"\" -v2c -c public -t 0.2 -r 0 127.0.0.1 1.3.6.1.2.1.1.5.0");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            using (var probe = Process.Start(info))
            {
                probe.WaitForExit();
                return probe.ExitCode == 0;
            }
        }

        public void Dispose()
        {
            // An agent that could not bind because another one holds the port has exited already.
            if (!_agent.HasExited)
            {
                _agent.Kill();
                _agent.WaitForExit();
            }
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
