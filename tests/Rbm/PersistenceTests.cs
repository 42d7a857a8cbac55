/*
 * Checks that settings, the logging level and the saved application state survive a save and load.
 * Settings are saved, changed in memory, then reloaded, and the saved values must come back. The
 * state test writes Pollers and Hosts elements the way MainWindow saves them. It then reads them
 * back the way it restores them and checks them against the live agent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using RBM;
using Xunit;

namespace Tests.Rbm
{
    [Collection("agent")]
    public class PersistenceTests : AgentTest
    {
        [Fact]
        public void SavedSettingsLoadBack()
        {
            Settings.PollInterval = 1234;
            Settings.ShowDebugWindowOnError = true;
            Settings.WarningThreshold = "55";
            Settings.MarkTabAsViewed("news");
            DateTime viewed = Settings.DateTabLastViewed("news");
            Settings.SaveSettings();

            // These changes are made only in memory. CheckLoadSettings must replace them with the
            // saved values.
            Settings.PollInterval = 1;
            Settings.ShowDebugWindowOnError = false;
            Settings.WarningThreshold = "1";
            Settings.CheckLoadSettings();

            Assert.Equal(1234, Settings.PollInterval);
            Assert.True(Settings.ShowDebugWindowOnError);
            Assert.Equal("55", Settings.WarningThreshold);
            Assert.Equal(viewed, Settings.DateTabLastViewed("news"));
            // A tab that was never marked reads as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, Settings.DateTabLastViewed("never"));
        }

        [Fact]
        public void LoggingLevelChangeRewritesTheConfigRootLevel()
        {
            string config = typeof(Settings).Assembly.Location + ".config";
            // Setting 3 first makes sure that setting 4 is a change which gets written to the
            // config file.
            Settings.LoggingLevel = 3;
            Settings.LoggingLevel = 4;

            var doc = new XmlDocument();
            doc.Load(config);
            // Level 4 is written to the log4net root in the config file next to the assembly as
            // ALL.
            Assert.Equal("ALL", doc.SelectSingleNode("configuration/log4net/root/level/@value").Value);
        }

        [Fact]
        public void SavedStateRestoresTheHostAndItsPollers()
        {
            // Written as MainWindow.SaveState writes it.
            var info = new PollTaskInfo() { HostID = Guid.NewGuid(), PI_Interface = new PI_Interface() { Index = 1, LongDisplayName = "lo", SpeedAtDiscovery = 10e6, IfxCountersSupported = true }, Warning = 70, Critical = -1, WindowLocation = "1,2,3,4", LimitType = "Time", MaxPointsLimit = 10 };
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("AppState");
            doc.AppendChild(root);
            XmlElement el = doc.CreateElement("Pollers");
            root.AppendChild(el);
            info.SerializeToXML(el);
            el = doc.CreateElement("Hosts");
            root.AppendChild(el);
            // The saved host has the v1only community and a display name the agent will replace.
            new HostInfo() { HostID = info.HostID, IP = "127.0.0.1", DisplayName = "saved name", Community = "v1only", SNMPV3CredName = "" }.SerializeToXML(el);

            // Read as MainWindow.LoadState and RestorePollers read it.
            var loaded = doc.SelectSingleNode("/AppState/Pollers").ChildNodes.Cast<XmlElement>().Select(e => { var t = new PollTaskInfo(); t.DeserializeFromXML(e); return t; }).ToList();
            var hostInfo = new HostInfo();
            hostInfo.DeserializeFromXML((XmlElement)doc.SelectSingleNode("/AppState/Hosts/Host"));
            Host h = Host.ValidateHostInfo(hostInfo.IP);
            // The saved community is rebuilt as a v2c credential, even though this agent answers
            // it only at v1.
            SNMPCredential cred = new SNMPCredential(2, hostInfo.Community, null);
            h.Guid = hostInfo.HostID;
            h.SnmpCredentialInfo = new SNMPCredentialInfo(cred);

            // With true, the context comes back at version 1. The host also takes the agent's
            // sysName in place of the saved name.
            Assert.Equal(1, h.CreateAndTestSNMPContext(true).SnmpVersion);
            Assert.Equal(AgentFixture.SysName, h.DisplayName);
            PollTaskInfo task = Assert.Single(loaded, t => t.HostID == h.Guid);
            Assert.Equal("lo", task.PI_Interface.LongDisplayName);
            Assert.True(task.PI_Interface.IfxCountersSupported);
            Assert.Equal(new object[] { 70, -1, "1,2,3,4", "Time", 10, 10e6 }, new object[] { task.Warning, task.Critical, task.WindowLocation, task.LimitType, task.MaxPointsLimit, task.PI_Interface.SpeedAtDiscovery });
            // With false, the same v2c credential raises SnmpException instead.
            Assert.Throws<ValteMex.Net.SCL.SnmpException>(() => h.CreateAndTestSNMPContext(false));
        }
    }
}
