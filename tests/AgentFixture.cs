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
            // The agent reloads its interface counters every 3 s; make it read them on each request.
            Tool("snmpset", "-c private 127.0.0.1 1.3.6.1.4.1.8072.1.5.3.1.2.1.3.6.1.2.1.2.2 i 0");
            // A sysContact fixed in the config could not be written, so it is set here.
            Tool("snmpset", "-c private 127.0.0.1 1.3.6.1.2.1.1.4.0 s " + SysContact);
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
        /// What snmpwalk reads from the agent under the OID, with any extra output options (such as
        /// -Ox for hex): OID (no leading dot) to value text.
        /// </summary>
        public static Dictionary<string, string> Walk(string oid, string options = "")
        {
            return Tool("snmpwalk", "-c public -On -Oqt " + options + " 127.0.0.1 " + oid).Split('\n').Where(l => l.StartsWith("."))
                .ToDictionary(l => l.Substring(1, l.IndexOf(' ') - 1), l => l.Substring(l.IndexOf(' ') + 1).Trim('"'));
        }

        static bool Answers()
        {
            return Tool("snmpget", "-c public -t 0.2 -r 0 127.0.0.1 1.3.6.1.2.1.1.5.0") != null;
        }

        /// <summary>
        /// Runs a net-snmp tool on v2c; null when it fails.
        /// </summary>
        static string Tool(string name, string args)
        {
            var info = new ProcessStartInfo(name, "-m \"\" -v2c " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            using (var tool = Process.Start(info))
            {
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return tool.ExitCode == 0 ? output : null;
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
