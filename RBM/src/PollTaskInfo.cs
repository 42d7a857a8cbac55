/*
 * Holds what one chart window monitors and the host it polls, and converts both to and from
 * elements of the XML state file. PollTaskInfo writes a "Poller" element with one "Interface"
 * child holding the interface's fields. HostInfo writes a separate "Host" element, and HostID is
 * the only link between them, since the interface's Host is neither written nor restored. Numbers
 * go through the invariant culture, so a file saved under one locale loads under another.
 * GetStatus rates a poll against the thresholds as percentages of the speed found at discovery.
 */
using System;
using System.Globalization;
using System.Xml;

namespace RBM
{
    /// <summary>
    /// What a chart window monitors and how, saved as a "Poller" element of the state file.
    /// </summary>
    public class PollTaskInfo
    {
        public Guid HostID { get; set; }

        public PI_Interface PI_Interface { get; set; }

        /// <summary>
        /// Thresholds in percent of the interface speed; -1 when unset.
        /// </summary>
        public int Warning { get; set; }

        public int Critical { get; set; }

        /// <summary>
        /// "Left,Top,Width,Height" of the chart window.
        /// </summary>
        public string WindowLocation { get; set; }

        /// <summary>
        /// "Time": the chart keeps MaxPointsLimit minutes; "Data": MaxPointsLimit points a plot.
        /// </summary>
        public string LimitType { get; set; }

        public int MaxPointsLimit { get; set; }

        /// <summary>
        /// The interface's load against the thresholds; Unknown while they are unset.
        /// </summary>
        public Status GetStatus(PollResult result)
        {
            // Stays Unknown unless both rates are valid and both thresholds are above zero, so the
            // unset value -1 in either threshold gives Unknown.
            Status status = Status.Unknown;
            if (result.IsTrafficInValid && result.IsTrafficOutValid && Warning > 0 && Critical > 0)
            {
                // Percent of the speed recorded at discovery, cut toward zero by the cast: 73.9
                // Mbit/s in on a 100 Mbit/s interface gives 100 × 73.9e6 / 1e8 = 73.9, so 73.
                int percentIn = (int)(100 * result.TrafficIn / PI_Interface.SpeedAtDiscovery);
                int percentOut = (int)(100 * result.TrafficOut / PI_Interface.SpeedAtDiscovery);
                // Critical is tested first and both tests are strict. With Warning 70 and Critical
                // 90, in 95 and out 10 gives Critical, in 80 gives Warning, and in exactly 90
                // gives Warning.
                if (percentIn > Critical || percentOut > Critical)
                {
                    status = Status.Critical;
                }
                else if (percentIn > Warning || percentOut > Warning)
                {
                    status = Status.Warning;
                }
                else
                {
                    status = Status.Good;
                }
            }
            return status;
        }

        public void SerializeToXML(XmlElement parent)
        {
            XmlDocument d = parent.OwnerDocument;
            XmlElement poller = d.CreateElement("Poller");
            parent.AppendChild(poller);
            // Guid.ToString writes the hyphenated form that Guid.Parse in DeserializeFromXML reads
            // back.
            XmlHelper.SetAttribute(d, poller, "HostID", HostID.ToString());
            XmlHelper.SetAttribute(d, poller, "Warning", Warning.ToString(CultureInfo.InvariantCulture));
            XmlHelper.SetAttribute(d, poller, "Critical", Critical.ToString(CultureInfo.InvariantCulture));
            XmlHelper.SetAttribute(d, poller, "WindowLocation", WindowLocation);
            XmlHelper.SetAttribute(d, poller, "LimitType", LimitType);
            XmlHelper.SetAttribute(d, poller, "MaxPointsLimit", MaxPointsLimit.ToString(CultureInfo.InvariantCulture));

            XmlElement pi = d.CreateElement("Interface");
            poller.AppendChild(pi);
            XmlHelper.SetAttribute(d, pi, "Index", PI_Interface.Index.ToString(CultureInfo.InvariantCulture));
            XmlHelper.SetAttribute(d, pi, "LongDisplayName", PI_Interface.LongDisplayName);
            // The "R" format writes a double that parses back to the same value, so a fractional
            // speed survives the round trip.
            XmlHelper.SetAttribute(d, pi, "SpeedAtDiscovery", PI_Interface.SpeedAtDiscovery.ToString("R", CultureInfo.InvariantCulture));
            // bool.ToString gives "True" or "False", which bool.Parse accepts.
            XmlHelper.SetAttribute(d, pi, "IfxCountersSupported", PI_Interface.IfxCountersSupported.ToString());
        }

        /// <summary>
        /// A missing or malformed value throws; the interface's Host is left for the caller.
        /// </summary>
        public void DeserializeFromXML(XmlElement poller)
        {
            HostID = Guid.Parse(poller.GetAttribute("HostID"));
            Warning = int.Parse(poller.GetAttribute("Warning"), CultureInfo.InvariantCulture);
            Critical = int.Parse(poller.GetAttribute("Critical"), CultureInfo.InvariantCulture);
            // GetAttribute gives an empty string for an absent attribute, so these two text values
            // load as empty, never null, while the numeric ones throw.
            WindowLocation = poller.GetAttribute("WindowLocation");
            LimitType = poller.GetAttribute("LimitType");
            MaxPointsLimit = int.Parse(poller.GetAttribute("MaxPointsLimit"), CultureInfo.InvariantCulture);

            // Only the first Interface child is read; any others are ignored.
            XmlElement pi = (XmlElement)poller.SelectSingleNode("Interface");
            PI_Interface = new PI_Interface();
            PI_Interface.Index = int.Parse(pi.GetAttribute("Index"), CultureInfo.InvariantCulture);
            PI_Interface.LongDisplayName = pi.GetAttribute("LongDisplayName");
            PI_Interface.SpeedAtDiscovery = double.Parse(pi.GetAttribute("SpeedAtDiscovery"), CultureInfo.InvariantCulture);
            PI_Interface.IfxCountersSupported = bool.Parse(pi.GetAttribute("IfxCountersSupported"));
        }
    }

    /// <summary>
    /// A polled host as the state file keeps it: the community for v1/v2c, the credential's name
    /// in the pool for v3.
    /// </summary>
    public class HostInfo
    {
        public Guid HostID { get; set; }

        public string IP { get; set; }

        public string DisplayName { get; set; }

        public string Community { get; set; }

        public string SNMPV3CredName { get; set; }

        public void SerializeToXML(XmlElement parent)
        {
            XmlDocument d = parent.OwnerDocument;
            XmlElement host = d.CreateElement("Host");
            parent.AppendChild(host);
            XmlHelper.SetAttribute(d, host, "HostID", HostID.ToString());
            XmlHelper.SetAttribute(d, host, "IP", IP);
            XmlHelper.SetAttribute(d, host, "DisplayName", DisplayName);
            XmlHelper.SetAttribute(d, host, "Community", Community);
            XmlHelper.SetAttribute(d, host, "SNMPV3CredName", SNMPV3CredName);
        }

        public void DeserializeFromXML(XmlElement host)
        {
            HostID = Guid.Parse(host.GetAttribute("HostID"));
            IP = host.GetAttribute("IP");
            DisplayName = host.GetAttribute("DisplayName");
            // Both are read whatever the SNMP version; an absent attribute loads as an empty
            // string rather than null.
            Community = host.GetAttribute("Community");
            SNMPV3CredName = host.GetAttribute("SNMPV3CredName");
        }
    }
}
